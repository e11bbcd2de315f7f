/*
 * Collects integers from decoded Ember frames, as LabelCollector does, but into Nodes. Whenever
 * the reader's current tag is the context-specific tag with EndOfContent's number, the big-endian
 * integer in the frame state's buffer becomes an IntegerValue appended to the list; other tags are
 * ignored.
 */
using System.Collections.Generic;
using System.Text;
using Crestron.SimplSharp;

namespace selvanix
{
    internal sealed class ValueCollector : EmberNode
    {
        /// <summary>
        /// Entries keep arrival order; repeated values are kept, and nothing here clears the list.
        /// </summary>
        public List<IntegerValue> Nodes = new List<IntegerValue>();

        /// <summary>
        /// Instantiate the collector
        /// </summary>
        /// <param name="elementType"></param>
        public ValueCollector(EmberElementType elementType)
        {
            this.SetElementType(elementType);
            // The collector starts inactive through SetIsActive(false).
            this.SetIsActive(false);
        }

        public override void ProcessMessage(FrameState state)
        {
            var header = new Header
            {
                Context = BerTagClass.ContextSpecific,
                Encoding = EmberElementType.EndOfContent
            };
            if (BerCodec.TagsEqual(state.GetReader(), header))
            {
                var value = new IntegerValue();
                value.SetIntegerValue(BerCodec.ReadBigEndianInt(state.GetBuffer()));
                this.Nodes.Add(value);
            }
        }

        private string ToHexString(byte[] data)
        {
            StringBuilder builder = new StringBuilder(data.Length * 2);
            foreach (byte value in data)
            {
                // Each byte becomes two lowercase hex digits, so {0x01, 0xab} gives "01ab".
                builder.AppendFormat("{0:x2}", value);
            }
            return builder.ToString();
        }

        /// <summary>
        /// This overload is empty, so calls through it leave Nodes unchanged.
        /// </summary>
        public override void ProcessMessage(EmberElementType elementType, FrameState state)
        {
        }
    }
}
