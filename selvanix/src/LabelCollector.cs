/*
 * Collects integers from decoded Ember frames. Whenever the reader's current tag is the
 * context-specific tag with EndOfContent's number, the big-endian integer in the frame state's
 * buffer is wrapped in an IntegerValue and appended to Labels; every other tag is ignored.
 */
using System.Collections.Generic;
using Crestron.SimplSharp;

namespace selvanix
{
    internal sealed class LabelCollector : EmberNode
    {
        /// <summary>
        /// Grows by one entry per matching tag, in arrival order; repeated values are kept, and
        /// nothing here clears the list.
        /// </summary>
        public List<IntegerValue> Labels = new List<IntegerValue>();

        /// <summary>
        /// Instantiate the collector
        /// </summary>
        /// <param name="elementType"></param>
        public LabelCollector(EmberElementType elementType)
        {
            // The collector starts inactive through SetIsActive(false).
            this.SetElementType(elementType);
            this.SetIsActive(false);
        }

        public override void ProcessMessage(FrameState state)
        {
            var header = new Header { Context = BerTagClass.ContextSpecific, Encoding = EmberElementType.EndOfContent };
            if (BerCodec.TagsEqual(state.GetReader(), header))
            {
                var value = new IntegerValue();
                value.SetIntegerValue(BerCodec.ReadBigEndianInt(state.GetBuffer()));
                this.Labels.Add(value);
            }
        }

        private string ToHexString(byte[] data)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder(data.Length*2);
            foreach (byte value in data)
            {
                // Each byte becomes two lowercase hex digits, so {0x0a, 0xff} gives "0aff".
                builder.AppendFormat("{0:x2}", value);
            }
            return builder.ToString();
        }

        /// <summary>
        /// This overload is empty, so calls through it leave Labels unchanged.
        /// </summary>
        public override void ProcessMessage(EmberElementType elementType, FrameState state)
        {
        }
    }
}
