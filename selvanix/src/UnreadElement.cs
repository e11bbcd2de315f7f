using Crestron.SimplSharp;

namespace selvanix
{
    /// <summary>
    /// A node-kind element with no contents of its own; the constructor only fixes the kind.
    /// The decoder gives it the fields of an element that it does not read.
    /// </summary>
    internal sealed class UnreadElement : Element
    {
        public UnreadElement() => Kind = EmberElementKind.Node;
    }
}
