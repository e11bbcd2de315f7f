/*
 * Routes a node's fields into five TypedValue slots by context-specific tag. Each
 * ProcessMessage(FrameState) call tests the reader's current tag against up to five headers in a
 * fixed order and passes the first match to DecodeValue with the state's mode, then returns. Only
 * a Slot1 decode raises ValueChanged, so listeners hear nothing when the other slots change.
 */
using System;
using Crestron.SimplSharp;

namespace selvanix
{
    internal sealed class NodeContents : EmberNode
    {
        /// <summary>
        /// Each slot stays null until a frame carries its tag; while the contents are inactive, a
        /// repeated tag overwrites the slot.
        /// </summary>
        public TypedValue Slot1;
        public TypedValue Slot2;
        public TypedValue Slot3;
        public TypedValue Slot4;
        public TypedValue Slot5;

        /// <summary>
        /// Instantiate the contents
        /// </summary>
        /// <param name="elementType"></param>
        public NodeContents(EmberElementType elementType)
        {
            this.SetElementType(elementType);
        }

        public override void ProcessMessage(FrameState state)
        {

            // Active contents ignore further input, so slots keep their first decoded values.
            if (this.IsActive())
                return;

            // In these headers the enum member supplies the context tag's number.
            var tag1 = new Header { Context = BerTagClass.ContextSpecific, Encoding = EmberElementType.EndOfContent };

            if (BerCodec.TagsEqual(state.GetReader(), tag1))
            {
                this.DecodeValue(ref Slot1, state.GetMode(), state);
                // Raised after the decode, so a handler reading Slot1 sees the new value.
                this.RaiseValueChanged();
                return;
            }

            var tag2 = new Header { Context = BerTagClass.ContextSpecific, Encoding = EmberElementType.Boolean };
            if (BerCodec.TagsEqual(state.GetReader(), tag2))
            {
                this.DecodeValue(ref Slot2, state.GetMode(), state);
                return;
            }

            var tag3 = new Header { Context = BerTagClass.ContextSpecific, Encoding = EmberElementType.Integer };

            // Integer goes to Slot4 and BitString to Slot3. That order differs from
            // ParameterContents, so consumers must read the slots this class uses.
            if (BerCodec.TagsEqual(state.GetReader(), tag3))
            {
                this.DecodeValue(ref Slot4, state.GetMode(), state);
                return;
            }

            var tag4 = new Header { Context = BerTagClass.ContextSpecific, Encoding = EmberElementType.BitString };
            if (BerCodec.TagsEqual(state.GetReader(), tag4))
            {
                this.DecodeValue(ref Slot3, state.GetMode(), state);
                return;
            }

            // OctetString fills Slot5; a tag matching none of the five headers is dropped without
            // error.
            var tag5 = new Header { Context = BerTagClass.ContextSpecific, Encoding = EmberElementType.OctetString };

            if (BerCodec.TagsEqual(state.GetReader(), tag5))
            {
                this.DecodeValue(ref Slot5, state.GetMode(), state);
            }
        }

        /// <summary>
        /// This overload does nothing; only the FrameState overload fills slots.
        /// </summary>
        public override void ProcessMessage(EmberElementType elementType, FrameState state)
        {
        }
    }
}
