/*
 * An Ember node that records only its element type; both ProcessMessage overloads discard their
 * input, so nothing is decoded.
 */
namespace selvanix
{
    internal sealed class UnsupportedNode : EmberNode
    {
        /// <summary>
        /// Instantiate the node
        /// </summary>
        /// <param name="elementType"></param>
        public UnsupportedNode(EmberElementType elementType)
        {
            this.SetElementType(elementType);
        }

        public override void ProcessMessage(EmberElementType elementType, FrameState state)
        {
        }

        public override void ProcessMessage(FrameState state)
        {
        }
    }
}
