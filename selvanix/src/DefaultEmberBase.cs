using Crestron.SimplSharp;

namespace selvanix
{
    /// <summary>
    /// A node-kind element with no contents of its own; the constructor only fixes the kind.
    /// </summary>
    internal sealed class DefaultEmberBase : Element
    {
        public DefaultEmberBase() => Kind = EmberElementKind.Node;
    }
}
