/*
 * Checks BerCodec, EmberEncoder and FrameCodec against bytes built in the tests. Frames are
 * assembled with the Tlv helpers and read back through Decode, which looks up one path and expects
 * a string there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using selvanix;
using Xunit;

namespace Selvanix.Tests
{
    /// <summary>
    /// The codec rules the jobs rest on, with bytes written here.
    /// </summary>
    public class CodecTests
    {
        /// <summary>
        /// The header every encode here passes in: a context-specific tag with the Integer
        /// encoding.
        /// </summary>
        static readonly Header ValueHeader = new Header { Context = BerTagClass.ContextSpecific, Encoding = EmberElementType.Integer };

        [Fact]
        public void RealsEncodeAndDecodeAsEmberPlusWritesThem()
        {
            // Skip(2) drops the first two octets EncodeReal writes; what is asserted begins with
            // tag 9, Real in EmberElementType, then a one-octet length matching the three contents
            // octets.
            Assert.Equal(new byte[] { 0x09, 0x03, 0x80, 0xFF, 0x01 }, BerCodec.EncodeReal(ValueHeader, 0.5).Skip(2));
            Assert.Equal(new byte[] { 0x09, 0x03, 0xC0, 0x05, 0x05 }, BerCodec.EncodeReal(ValueHeader, -40).Skip(2));
            Assert.Equal(new byte[] { 0x09, 0x00 }, BerCodec.EncodeReal(ValueHeader, 0).Skip(2));
            Assert.Equal(0.5, BerCodec.DecodeReal(new byte[] { 0x80, 0xFF, 0x01 }));
            Assert.Equal(-40, BerCodec.DecodeReal(new byte[] { 0xC0, 0x05, 0x05 }));
            Assert.Equal(0, BerCodec.DecodeReal(new byte[0]));
            // The mantissa may run on to the end of the contents with trailing zero octets.
            Assert.Equal(-90, BerCodec.DecodeReal(new byte[] { 0xC0, 0x06, 0x16, 0x80, 0, 0, 0, 0, 0 }));
            // Skip(4) leaves only the contents: the two leading octets, the tag and the length.
            // The value sits on the scale used by
            // RangedValuesReachTheDeviceAsRealsAndReceivedRealsAreScaled.
            Assert.Equal(-40.0008f, (float)BerCodec.DecodeReal(BerCodec.EncodeReal(ValueHeader, -40.0008f).Skip(4).ToArray()));
        }

        [Fact]
        public void ValuesWithMultiOctetOrZeroLengthsDecode()
        {
            foreach (int length in new[] { 200, 300, 0 })
            {
                string text = new string('x', length);
                // A string of 200 octets needs one extra length octet in BER's long form and one
                // of 300 needs two, while 0 gives empty contents; each must come back unchanged
                // from path 1.2.
                Assert.Equal(text, Decode(new EmberEncoder().EncodeSetValue(new[] { 1, 2 }, ValueHeader, new StringValue(text)), new[] { 1, 2 }));
            }
        }

        [Fact]
        public void NegativeIntegersDecodeSignExtended()
        {
            // 0xEC is 236 unsigned, and 236 - 256 = -20; the leading 0x00 in 0x00 0xC8 keeps 200
            // positive.
            Assert.Equal(-20, BerCodec.ReadBigEndianInt(new byte[] { 0xEC }));
            Assert.Equal(-32768, BerCodec.ReadBigEndianInt(new byte[] { 0x80, 0x00 }));
            Assert.Equal(200, BerCodec.ReadBigEndianInt(new byte[] { 0x00, 0xC8 }));
        }

        [Fact]
        public void AFunctionBetweenParametersLeavesBothParametersReadable()
        {
            // A function whose contents nest a tuple sits between parameters 1.1 and 1.3 in one
            // root collection, so the decoder must step over the whole function to reach 1.3.
            byte[] tuple = Tlv(0xA0, Tlv(0x75, Tlv(0xA0, Tlv(0x02, 1)).Concat(Tlv(0xA1, Tlv(0x0C, (byte)'a')))));
            byte[] function = Tlv(0xA0, Tlv(0x74, Tlv(0xA0, Tlv(0x0D, 1, 2))
                .Concat(Tlv(0xA1, Tlv(0x31, Tlv(0xA0, Tlv(0x0C, Encoding.ASCII.GetBytes("add"))).Concat(Tlv(0xA2, Tlv(0x30, tuple))))))));
            byte[] frame = new byte[] { 0, 14, 0, 1, 0xC0, 1, 2, 31, 2 }
                .Concat(Tlv(0x60, Tlv(0x6B, Parameter(1, "first").Concat(function).Concat(Parameter(3, "third")).ToArray()))).ToArray();
            Assert.Equal("first", Decode(frame, new[] { 1, 1 }));
            Assert.Equal("third", Decode(frame, new[] { 1, 3 }));
        }

        [Fact]
        public void ElementsAfterOneOfIndefiniteLengthAreRead()
        {
            // The encoder writes indefinite lengths; an element is what it writes between the root
            // collection's opening and its two closing end-of-contents.
            byte[] first = new EmberEncoder().EncodeSetValue(new[] { 1, 1 }, ValueHeader, new StringValue("first"));
            byte[] third = new EmberEncoder().EncodeSetValue(new[] { 1, 3 }, ValueHeader, new StringValue("third"));
            // Keeps first up to its element, dropping its two closing end-of-contents (four
            // octets), then appends third from its element on, so one root collection holds both
            // elements and closes once.
            byte[] frame = first.Take(first.Length - 4).Concat(third.Skip(13)).ToArray();
            Assert.Equal("first", Decode(frame, new[] { 1, 1 }));
            Assert.Equal("third", Decode(frame, new[] { 1, 3 }));
        }

        [Fact]
        public void FramesCarryTheCcittCrcAndEscapeReservedBytes()
        {
            byte[] frame = FrameCodec.EncodeFrame(Encoding.ASCII.GetBytes("123456789"));
            // The nine ASCII digits are the usual CRC check input; the frame must end with the two
            // checksum octets 0x6E 0x90 and then 0xFF.
            Assert.Equal(new byte[] { 0x6E, 0x90, 0xFF }, frame.Skip(frame.Length - 3));
            byte[] reserved = new byte[] { 0x01, 0xFE, 0xFD, 0xF8 };
            // The output opens with 0xFE before the payload; 0x01 passes as it is, while 0xFE,
            // 0xFD and 0xF8 are each written as 0xFD and the octet less 0x20, e.g. 0xFE becomes
            // 0xFD 0xDE.
            Assert.Equal(new byte[] { 0xFE, 0x01, 0xFD, 0xDE, 0xFD, 0xDD, 0xFD, 0xD8 }, FrameCodec.EncodeFrame(reserved).Take(8));
            Assert.Equal(reserved, FrameCodec.DecodeFrame(FrameCodec.EncodeFrame(reserved)));
        }

        /// <summary>
        /// Fails with a null reference if nothing is found at the path or the value there isn't a
        /// StringValue.
        /// </summary>
        static string Decode(byte[] frame, int[] path)
        {
            var decoder = new EmberEncoder();
            decoder.DecodeFrame(frame);
            return (decoder.FindNodeByPath(path) as StringValue).GetStringValue();
        }

        /// <summary>
        /// Builds qualified parameter 1.number with identifier "p" and the string as value; number
        /// must stay below 128 to fit one relative-OID octet.
        /// </summary>
        static byte[] Parameter(int number, string value)
        {
            return Tlv(0xA0, Tlv(0x69, Tlv(0xA0, Tlv(0x0D, 1, (byte)number))
                .Concat(Tlv(0xA1, Tlv(0x31, Tlv(0xA0, Tlv(0x0C, (byte)'p')).Concat(Tlv(0xA2, Tlv(0x0C, Encoding.ASCII.GetBytes(value)))))))));
        }

        /// <summary>
        /// Writes a single length octet, so contents must stay under 128 octets, the limit of BER's
        /// short length form.
        /// </summary>
        static byte[] Tlv(byte tag, IEnumerable<byte> contents)
        {
            byte[] bytes = contents.ToArray();
            return new[] { tag, (byte)bytes.Length }.Concat(bytes).ToArray();
        }

        /// <summary>
        /// Lets a caller list literal contents octets.
        /// </summary>
        static byte[] Tlv(byte tag, params byte[] contents) => Tlv(tag, (IEnumerable<byte>)contents);
    }
}
