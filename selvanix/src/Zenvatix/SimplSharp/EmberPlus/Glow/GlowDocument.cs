using System.Collections.Generic;

namespace Zenvatix.SimplSharp.EmberPlus.Glow
{
    /// <summary>
    /// One decoded Ember+ reply, as the browser reads it.
    /// </summary>
    public class GlowDocument
    {
        public GlowRootElementCollection Root;
    }

    public class GlowRootElementCollection
    {
        public List<TestingEmberPlusApp.Glow.GlowElement> Children = new List<TestingEmberPlusApp.Glow.GlowElement>();
    }
}
