/*
 * Decodes a parameter's fields into eighteen TypedValue slots keyed by context-specific tag. Each
 * ProcessMessage(FrameState) call compares the reader's current tag with up to eighteen headers in
 * a fixed order, hands the first match to DecodeValue along with the frame state's mode, and
 * returns, so one call fills at most one slot. Once the contents are active, calls are ignored.
 * QualifiedParameterElement listens for the ValueChanged raised on Slot1.
 */
using System;

namespace selvanix
{
    /// <summary>
    /// Eighteen-slot form of NodeContents. The Nth tag tested fills SlotN, in the order the
    /// encodings are listed below.
    /// </summary>
    internal sealed class ParameterContents : EmberNode
    {
        /// <summary>
        /// Each slot is null until a frame carries its tag; while the contents are inactive, a
        /// repeated tag overwrites the earlier value.
        /// </summary>
        public TypedValue Slot1;
        public TypedValue Slot2;
        public TypedValue Slot3;
        public TypedValue Slot4;
        public TypedValue Slot5;
        public TypedValue Slot6;
        public TypedValue Slot7;
        public TypedValue Slot8;
        public TypedValue Slot9;
        public TypedValue Slot10;
        public TypedValue Slot11;
        public TypedValue Slot12;
        public TypedValue Slot13;
        public TypedValue Slot14;
        public TypedValue Slot15;
        public TypedValue Slot16;
        public TypedValue Slot17;
        public TypedValue Slot18;


        /// <summary>
        /// Instantiate the contents
        /// </summary>
        /// <param name="elementType"></param>
        public ParameterContents(EmberElementType elementType)
        {
            // Unlike the collectors, this constructor does not call SetIsActive, so whether
            // decoding starts enabled rests on the base class default.
            this.SetElementType(elementType);
        }

        /// <summary>
        /// This overload is empty; only the FrameState overload fills slots.
        /// </summary>
        public override void ProcessMessage(EmberElementType elementType, FrameState state)
        {
        }

        public override void ProcessMessage(FrameState state)
        {
            // Returning at once keeps the values decoded before activation.
            if (this.IsActive())
                return;

            // The enum member in each header supplies the context tag's number, not its universal
            // meaning.
            var tag1 = new Header { Context = BerTagClass.ContextSpecific, Encoding = EmberElementType.EndOfContent };

            // Slot1 is the only slot that notifies. QualifiedParameterElement relies on that to take its name
            // from Slot1.
            if (BerCodec.TagsEqual(state.GetReader(), tag1))
            {
                // The slot is passed by reference, so DecodeValue can assign the slot itself
                // rather than only changing an existing object.
                this.DecodeValue(ref Slot1, state.GetMode(), state);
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

            // Here Integer fills Slot3, unlike NodeContents, where it fills Slot4.
            if (BerCodec.TagsEqual(state.GetReader(), tag3))
            {
                this.DecodeValue(ref Slot3, state.GetMode(), state);
                return;
            }

            // BitString fills Slot4, the slot NodeContents uses for Integer.
            var tag4 = new Header { Context = BerTagClass.ContextSpecific, Encoding = EmberElementType.BitString };

            if (BerCodec.TagsEqual(state.GetReader(), tag4))
            {
                this.DecodeValue(ref Slot4, state.GetMode(), state);
                return;
            }

            var tag5 = new Header { Context = BerTagClass.ContextSpecific, Encoding = EmberElementType.OctetString };

            if (BerCodec.TagsEqual(state.GetReader(), tag5))
            {
                this.DecodeValue(ref Slot5, state.GetMode(), state);
                return;
            }

            // Null, ObjectIdentifier and ObjectDescriptor tags fill Slot6 to Slot8.
            var tag6 = new Header { Context = BerTagClass.ContextSpecific, Encoding = EmberElementType.Null };

            if (BerCodec.TagsEqual(state.GetReader(), tag6))
            {
                this.DecodeValue(ref Slot6, state.GetMode(), state);
                return;
            }

            var tag7 = new Header { Context = BerTagClass.ContextSpecific, Encoding = EmberElementType.ObjectIdentifier };

            if (BerCodec.TagsEqual(state.GetReader(), tag7))
            {
                this.DecodeValue(ref Slot7, state.GetMode(), state);
                return;
            }

            var tag8 = new Header { Context = BerTagClass.ContextSpecific, Encoding = EmberElementType.ObjectDescriptor };

            if (BerCodec.TagsEqual(state.GetReader(), tag8))
            {
                this.DecodeValue(ref Slot8, state.GetMode(), state);
                return;
            }

            // For example, a current tag with Real's number fails the first nine tests and fills
            // Slot10 at the next one.
            var tag9 = new Header { Context = BerTagClass.ContextSpecific, Encoding = EmberElementType.External };

            if (BerCodec.TagsEqual(state.GetReader(), tag9))
            {
                this.DecodeValue(ref Slot9, state.GetMode(), state);
                return;
            }

            var tag10 = new Header { Context = BerTagClass.ContextSpecific, Encoding = EmberElementType.Real };

            if (BerCodec.TagsEqual(state.GetReader(), tag10))
            {
                this.DecodeValue(ref Slot10, state.GetMode(), state);
                return;
            }

            // Enumerated and EmbeddedPdv fill Slot11 and Slot12.
            var tag11 = new Header { Context = BerTagClass.ContextSpecific, Encoding = EmberElementType.Enumerated };

            if (BerCodec.TagsEqual(state.GetReader(), tag11))
            {
                this.DecodeValue(ref Slot11, state.GetMode(), state);
                return;
            }

            var tag12 = new Header { Context = BerTagClass.ContextSpecific, Encoding = EmberElementType.EmbeddedPdv };

            if (BerCodec.TagsEqual(state.GetReader(), tag12))
            {
                this.DecodeValue(ref Slot12, state.GetMode(), state);
                return;
            }

            // UTF8String fills Slot13, RelativeOid Slot14 and Time Slot15.
            var tag13 = new Header { Context = BerTagClass.ContextSpecific, Encoding = EmberElementType.UTF8String };

            if (BerCodec.TagsEqual(state.GetReader(), tag13))
            {
                this.DecodeValue(ref Slot13, state.GetMode(), state);
                return;
            }

            var tag14 = new Header { Context = BerTagClass.ContextSpecific, Encoding = EmberElementType.RelativeOid };

            if (BerCodec.TagsEqual(state.GetReader(), tag14))
            {
                this.DecodeValue(ref Slot14, state.GetMode(), state);
                return;
            }

            var tag15 = new Header { Context = BerTagClass.ContextSpecific, Encoding = EmberElementType.Time };

            if (BerCodec.TagsEqual(state.GetReader(), tag15))
            {
                this.DecodeValue(ref Slot15, state.GetMode(), state);
                return;
            }

            // Reserved, Sequence and Set close the chain at Slot16 to Slot18.
            var tag16 = new Header { Context = BerTagClass.ContextSpecific, Encoding = EmberElementType.Reserved };

            if (BerCodec.TagsEqual(state.GetReader(), tag16))
            {
                this.DecodeValue(ref Slot16, state.GetMode(), state);
                return;
            }

            var tag17 = new Header { Context = BerTagClass.ContextSpecific, Encoding = EmberElementType.Sequence };

            if (BerCodec.TagsEqual(state.GetReader(), tag17))
            {
                this.DecodeValue(ref Slot17, state.GetMode(), state);
                return;
            }

            // This is the last test; a tag matching none of the eighteen headers leaves every slot
            // unchanged and raises nothing.
            var tag18 = new Header { Context = BerTagClass.ContextSpecific, Encoding = EmberElementType.Set };

            if (BerCodec.TagsEqual(state.GetReader(), tag18))
            {
                this.DecodeValue(ref Slot18, state.GetMode(), state);
            }
        }
    }
}
