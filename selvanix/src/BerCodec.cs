/*
 * Encodes and decodes the BER form Ember+ uses, in which each value sits under an outer
 * constructed tag that wraps an inner universal or application tag, and tag numbers below 31 take
 * one octet. Encoders build byte lists from small helpers: EncodeTagWithLength writes the outer
 * tag and its length, EncodeTagNumber or EncodeIdentifier writes the inner tag, EncodeLength
 * writes its length, and the contents follow. Containers use indefinite lengths and are closed by
 * the shared end marker. Decoding is a byte-at-a-time state machine: DecodeAll hands each byte to
 * the tag, length or value handler that FrameState selects, and these move the state on and pass
 * types and values to an EmberEncoder.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;

namespace selvanix
{
    internal static class BerCodec
    {
        /// <summary>
        /// BER constructed bit (0x20) of an identifier octet; it is ORed in when encoding container
        /// tags and tested when decoding inner tags.
        /// </summary>
        static byte constructedFlag;

        /// <summary>
        /// Sentinel length -1, meaning indefinite; EncodeLength turns it into the single octet
        /// 0x80.
        /// </summary>
        static int indefiniteLength;

        /// <summary>
        /// Four zero octets, which are two end-of-contents pairs (tag 0, length 0): the first
        /// closes the inner constructed type and the second the outer tag that EncodeIndefinite
        /// opened.
        /// </summary>
        static byte[] endMarker;

        /// <summary>
        /// Collects the long-form octets of the length being decoded; DecodeLengthByte allocates it
        /// on the first octet and fills it by position, with index 0 holding the count octet
        /// itself. It is static, so every decode shares it.
        /// </summary>
        static byte[] lengthOctets;

        static BerCodec()

        {
            constructedFlag = 32;
            indefiniteLength = -1;

            byte[] data = new byte[4];
            endMarker = data;
        }

        /// <summary>
        ///   Reads an int from big-endian ordered bytes.
        /// </summary>
        public static int ReadBigEndianInt(byte[] data)
        {
            // The input array is reversed in place on little-endian hosts, so callers see their
            // buffer changed. Inputs longer than 4 bytes make Array.Copy throw. A negative value
            // (top bit of the first octet set) is sign-extended.
            byte[] result = (data.Length > 0 && (data[0] & 128) != 0) ? new byte[] { 255, 255, 255, 255 } : new byte[4];
            if (System.BitConverter.IsLittleEndian)
            {
                // Reverse order so that the least significant byte comes first.
                System.Array.Reverse(data);
            }
            // On a little-endian host the reversed input puts the least significant octet first,
            // so copying it into the low end of result and reading it with ToInt32 gives the
            // value: [0x01, 0x2C] becomes 2C 01 00 00 and reads as 300, and [0xFF] lands on the
            // sign-filled FF FF FF FF and reads as -1.
            System.Array.Copy(data, result, data.Length);
            int i = System.BitConverter.ToInt32(result, 0);
            return i;
        }

        private static bool IsApplication(Header header)
        {
            // Bit 32768 (0x8000) in the encoding value flags an application type. It is stripped
            // before the tag number is written.
            return ((int)header.Encoding & 32768) != 0;
        }

        /// <summary>
        /// Compares two identifiers.
        /// </summary>
        /// <param name="first">The first identifier.</param><param name="second">The second identifier.</param>
        /// <returns>
        ///   <c>true</c> if the specified classes are equal; otherwise, <c>false</c>.
        /// </returns>
        public static bool TagsEqual(Header first, Header second)
        {
            // The constructed bit is held in Context, so the primitive and constructed forms of
            // the same tag compare unequal.
            if (first.Context != second.Context)
            {
                return false;
            }
            if (first.Encoding != second.Encoding)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Creates a byte encoded class.
        /// </summary>
        /// <param name="header">The identifier to encode.</param><param name="constructed">Whether the constructed bit is set.</param>
        /// <returns>A byte range containing with the encoded class.</returns>
        public static byte[] EncodeTagHeader(Header header, bool constructed)
        {
            BerTagClass tagClass;
            // A zero context means no class was given; the class then comes from the 0x8000
            // application flag in the encoding, and is Universal without it.
            if (header.Context == 0)
            {
                tagClass = (BerCodec.IsApplication(header)
                            ? BerTagClass.Application
                            : BerTagClass.Universal);
            }
            else
            {
                tagClass = header.Context;
            }
            // Only the top two bits (0xC0), the BER class field, are kept from the class value;
            // the constructed bit is added below only when it is asked for.
            byte identifier = (byte)((int)tagClass & 192);
            // 4294934527 is 0xFFFF7FFF; it clears the 0x8000 application flag so the bare tag
            // number is tested against 31.
            uint j = (uint)((int)header.Encoding) & 4294934527U;

            if (constructed)
            {
                identifier |= constructedFlag;
            }

            // Tag numbers 0 to 30 fit in the low five bits of one identifier octet; 31 marks the
            // multi-octet form, which this method does not write and throws for instead.
            if (j < 31U)
            {
                byte[] bytearray = new byte[1];
                bytearray[0] = (byte)(identifier | j);
                return bytearray;
            }
            else
            {
                throw new System.NotImplementedException("Tag numbers > 0x1F not implemented!");
            }
        }

        /// <summary>
        /// Encodes an int as length field
        /// </summary>
        /// <param name="length">The length to encode.</param>
        /// <returns></returns>
        public static byte[] EncodeLength(int length)
        {
            // This is checked before the range test below because -1 is also <= 127 and would
            // otherwise be written as 0x7F.
            if (length == indefiniteLength)
            {
                // Indefinite length
                byte[] bytearray = new byte[1];
                bytearray[0] = (byte)128;
                return bytearray;
            }

            // Short form: a length of 0 to 127 is its own length octet, so 5 is written as 0x05.
            if (length <= 127)
            {
                // Length fits in only one octet
                byte[] bytearray = new byte[1];
                bytearray[0] = (byte)(length & 127);
                return bytearray;
            }
            else
            {
                // Length will use multiple octets
                // First identify how many octets we will need
                int i = CountLengthBytes(length);
                // Now get the bytes of the value
                byte[] bytes = BerCodec.EncodeIntFixed(length, i);
                // Now allocate new byte array that will hold value and length bytes
                byte[] output = new byte[1 + bytes.Length];
                // The first octet is 0x80 plus the number of length octets that follow. 300 gives
                // 0x82 0x01 0x2C, and 200 gives 0x82 0x00 0xC8 because CountLengthBytes sizes the
                // length as a signed value.
                output[0] = (byte)(128 | i);
                // Copy value bytes into output
                System.Array.Copy(bytes, 0, output, 1, bytes.Length);
                return output;
            }
        }

        /// <summary>
        /// Encodes an int as BER with a fixed number of octets
        /// </summary>
        /// <param name="value">The value to encode.</param>
        /// <param name="octets">The number of octets.</param>
        public static byte[] EncodeIntFixed(int value, int octets)
        {
            byte[] bytearray = new byte[octets];
            uint i = (uint)value;
            // Writes the low octets of value most significant first, shifting down eight bits per
            // octet. Value 300 in 2 octets gives 0x01 0x2C, and -1 in 1 octet gives 0xFF; with up
            // to 4 octets, higher octets that do not fit are dropped.
            int j = octets * 8;
            int k = 0;
            while (j > 0)
            {
                j -= 8;
                bytearray[k++] = (byte)(i >> j & 255U);
            }
            return bytearray;
        }

        /// <summary>
        /// How many bytes are necessary to encode the length field for a given length.
        /// </summary>
        /// 
        public static int CountLengthBytes(int value)
        {
            // Determine number of octets required to encode length
            int oct;
            uint filter;
            uint mask;
            // Always at least one octet
            oct = 4;
            // filter covers the top nine bits (0xFF800000). A leading octet can be dropped while
            // those nine bits are all equal, because the top bit of the next octet still carries
            // the sign.
            filter = 4286578688U;
            if (value < 0)
            {
                // For negative values, leading 0xFF octets are dropped while the bit below them
                // stays set. -1 ends at one octet (0xFF) and -129 at two (0xFF 0x7F).
                for (; ((uint)value & filter) == filter && oct > 1; oct--)
                {
                    // Skip "empty" octets at the end
                    filter >>= 8;
                }
            }
            else
            {
                mask = 2147483648U;
                // For non-negative values, leading zero octets are dropped while the bit below
                // them stays clear. 0 and 127 need one octet, while 128 and 200 need two (0x00
                // 0x80 and 0x00 0xC8).
                for (; ((uint)value & filter) == 0U && oct > 1; oct--)
                {
                    // Skip "empty" octets at the end
                    filter >>= 8;
                    mask >>= 8;
                }
                if (((uint)value & mask) != 0U)
                {
                    oct++;
                }
            }
            return oct;
        }

        /// <summary>
        /// Opens a container with the caller's outer tag and a constructed universal Sequence tag,
        /// both with indefinite length. Its contents must be followed by GetEndMarker's four zero
        /// octets to close both levels.
        /// </summary>
        public static byte[] EncodeSequenceTag(Header header)
        {
            return BerCodec.EncodeIndefinite(header, EmberElementType.Sequence);
        }

        public static byte[] EncodeElement(Header header, EmberElementType type, InvocationRequest request)
        {
            List<byte> list = new List<byte>();
            list.AddRange(BerCodec.EncodeIndefinite(header, type));
            // The invocation id is written as an Integer under the caller's header, the same
            // header that opened the container.
            list.AddRange(BerCodec.EncodeInteger(header, request.GetInvocationId()));

            // Arguments are written only when present, as a relative OID under a context-specific
            // tag whose number is taken from the Boolean enum value.
            if (request.GetArguments() != null)
            {
                Header argumentsHeader = new Header();
                argumentsHeader.Context = BerTagClass.ContextSpecific;
                argumentsHeader.Encoding = EmberElementType.Boolean;
                list.AddRange(BerCodec.EncodeRelativeOid(argumentsHeader, request.GetArguments()));
            }

            // A callback or error handler whose int value is 0 is left out. Otherwise each is
            // written as an Integer under a context-specific tag numbered by the Integer or
            // BitString enum value.
            if ((int)request.GetCallback() != 0)
            {
                Header callbackHeader = new Header();
                callbackHeader.Context = BerTagClass.ContextSpecific;
                callbackHeader.Encoding = EmberElementType.Integer;
                list.AddRange(BerCodec.EncodeInteger(callbackHeader, (int)request.GetCallback()));
            }

            if ((int)request.GetErrorHandler() != 0)
            {
                Header errorHeader = new Header();
                errorHeader.Context = BerTagClass.ContextSpecific;
                errorHeader.Encoding = EmberElementType.BitString;
                list.AddRange(BerCodec.EncodeInteger(errorHeader, (int)request.GetErrorHandler()));
            }

            // Closes the two indefinite-length levels that were opened at the start of the
            // element.
            list.AddRange(BerCodec.GetEndMarker());
            return list.ToArray();
        }

        /// <summary>
        /// Every call returns the same shared array, so a caller that writes into the result
        /// changes the marker for every later element.
        /// </summary>
        public static byte[] GetEndMarker()
        {
            return endMarker;
        }

        /// <summary>
        /// Writes the outer tag with the constructed bit and 0x80, then the type's tag with the
        /// constructed bit and 0x80 again. This leaves two levels open, which is why the end marker
        /// holds two end-of-contents pairs.
        /// </summary>
        public static byte[] EncodeIndefinite(Header header, EmberElementType type)
        {
            List<byte> list = new List<byte>();
            list.AddRange(BerCodec.EncodeTagWithLength(header, indefiniteLength));
            list.AddRange(BerCodec.EncodeTagNumber(type, true));
            list.AddRange(BerCodec.EncodeLength(indefiniteLength));
            return list.ToArray();
        }

        public static byte[] EncodeTagWithLength(Header header, int length)
        {
            List<byte> list = new List<byte>();
            Header key = new Header();
            // The constructed bit is set on a new header, so the caller's header is left
            // unchanged; the outer tag always wraps an inner tag and is therefore constructed.
            key.Context = (BerTagClass)((byte)(header.Context) | constructedFlag);
            key.Encoding = header.Encoding;
            list.AddRange(BerCodec.EncodeIdentifier(key));
            list.AddRange(BerCodec.EncodeLength(length));
            return list.ToArray();
        }

        /// <summary>
        ///   Checks whether the type is an application type.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if the specified type is an application type; otherwise, <c>false</c>.
        /// </returns>
        private static bool IsApplication(EmberElementType type)
        {
            return ((int)type & 32768) != 0;
        }

        /// <summary>
        /// Creates a BER encoded type.
        /// </summary>
        /// <param name="type">The type to encode.</param>
        /// <param name="constructed">Whether the constructed bit is set.</param>
        /// <returns>ByteList containing the BER encoded class.</returns>
        public static byte[] EncodeTagNumber(EmberElementType type, bool constructed)
        {
            Header header = new Header();
            // Types carrying the 0x8000 flag get the Application class, and the flag is masked off
            // before the number is written. An application type numbered 1 and universal type 1
            // therefore differ only in their class bits.
            BerTagClass tagClass = (BerCodec.IsApplication(type) ? BerTagClass.Application : BerTagClass.Universal);
            header.Context = (BerTagClass)((int)tagClass & 192);
            header.Encoding = (EmberElementType)((int)type & ~32768);
            if (constructed)
                header.Context = (BerTagClass)((byte)header.Context | constructedFlag);

            // The same single-octet limit as EncodeTagHeader applies: only tag numbers below 31
            // are written.
            if ((byte)header.Encoding < 31)
            {
                byte[] givenP = new byte[1];
                givenP[0] = (byte)((byte)(header.Context) | (byte)(header.Encoding));
                return givenP;
            }
            else
            {
                throw new System.NotImplementedException("Tag numbers > 0x1F not implemented!");
            }
        }

        public static byte[] EncodeRelativeOid(Header header, int[] oid)
        {
            List<byte> list = new List<byte>();
            int num;
            Header oidHeader = new Header();
            num = BerCodec.SumOidLength(oid);
            oidHeader.Context = 0;
            oidHeader.Encoding = EmberElementType.RelativeOid;
            // The outer length also counts the inner header. For {1, 200} the contents are 1 + 2 =
            // 3 octets (0x01, then 0x81 0x48), the inner tag and length add 2, and the outer
            // length is 5.
            list.AddRange(BerCodec.EncodeTagWithLength(header, num + BerCodec.GetHeaderLength(oidHeader, num)));
            list.AddRange(BerCodec.EncodeIdentifier(oidHeader));
            list.AddRange(BerCodec.EncodeLength(num));
            list.AddRange(BerCodec.EncodeOidComponents(oid));
            return list.ToArray();
        }

        /// <summary>
        /// Gives the same count that EncodeOidComponents produces, because GetSubIdentifierLength
        /// tests the same masks as EncodeSubIdentifier. The outer length written first depends on
        /// the two agreeing.
        /// </summary>
        private static int SumOidLength(int[] values)
        {
            int num = 0;
            for (int i = 0; i < values.Length; i++)
            {
                num += BerCodec.GetSubIdentifierLength(values[i]);
            }
            return num;
        }

        public static byte[] EncodeInteger(Header header, int value)
        {
            List<byte> list = new List<byte>();
            int num = BerCodec.CountLengthBytes(value);

            // The outer length is the inner tag octet, one length octet and the content octets;
            // one length octet is enough since an int needs at most 4 content octets. Value 5
            // gives an outer length of 3, with 0x01 0x05 after the Integer tag.
            list.AddRange(BerCodec.EncodeTagWithLength(header, num + 2));
            list.AddRange(BerCodec.EncodeTagNumber(EmberElementType.Integer, false));
            list.AddRange(BerCodec.EncodeLength(num));
            list.AddRange(BerCodec.EncodeIntFixed(value, num));
            return list.ToArray();
        }

        private static byte[] EncodeOidComponents(int[] values)
        {
            List<byte> list = new List<byte>();
            for (int i = 0; i < values.Length; i++)
            {
                list.AddRange(EncodeSubIdentifier(values[i]));
            }
            return list.ToArray();
        }

        private static byte[] EncodeIdentifier(Header header)
        {
            List<byte> list = new List<byte>();
            Header value = header;
            // value is the same object as header, so the masked Context (class and constructed
            // bits, 0xE0) is written back into the caller's header. Every caller here passes a
            // header it built itself.
            value.Context = (BerTagClass)((byte)(header.Context) & 224);
            if ((byte)(value.Encoding) < 31)
            {
                list.Add((byte)((byte)(value.Context) | (byte)(value.Encoding) & 31));
            }
            else
            {
                list.Add((byte)((byte)(value.Context) | 31));
            }
            return list.ToArray();
        }

        private static int GetHeaderLength(Header header, int length)
        {
            int num = BerCodec.GetTagLength(header);
            // Short and indefinite lengths take one octet. A long form takes the count octet plus
            // CountLengthBytes octets, which matches what EncodeLength writes.
            if (length <= 127 || length == BerCodec.indefiniteLength)
            {
                return num + 1;
            }
            return num + 1 + BerCodec.CountLengthBytes(length);
        }

        private static int GetTagLength(Header header)
        {
            // Tag numbers below 31 take one octet; above that, the high-tag form adds the number's
            // base-128 octets.
            if ((byte)(header.Encoding) < 31)
            {
                return 1;
            }
            int result = 1;
            return result + GetSubIdentifierLength((int)header.Encoding);
        }

        private static byte[] EncodeSubIdentifier(int value)
        {
            List<byte> list = new List<byte>();
            // Writes base 128, most significant group first, with the 0x80 continuation bit on
            // every octet except the last. Each mask tests for any set bit at or above a seven-bit
            // group boundary (28, 21, 14, 7), so 200 gives 0x81 0x48 and 0 to 127 give one octet.
            // A negative value sign-extends to long, sets every mask and gives five octets.
            if ((value & 4026531840L) != 0L)
            {
                list.Add((byte)(128 | value >> 28 & 15));
            }
            if ((value & 4292870144L) != 0L)
            {
                list.Add((byte)(128 | value >> 21 & 127));
            }
            if ((value & 4294950912L) != 0L)
            {
                list.Add((byte)(128 | value >> 14 & 127));
            }
            if ((value & 4294967168L) != 0L)
            {
                list.Add((byte)(128 | value >> 7 & 127));
            }
            list.Add((byte)(value & 127));
            return list.ToArray();
        }

        private static int GetSubIdentifierLength(int value)
        {
            // Mirrors EncodeSubIdentifier's tests one for one and counts the octets it would
            // write.
            int result = 1;
            if ((value & 4026531840L) != 0L)
            {
                result++;
            }
            if ((value & 4292870144L) != 0L)
            {
                result++;
            }
            if ((value & 4294950912L) != 0L)
            {
                result++;
            }
            if ((value & 4294967168L) != 0L)
            {
                result++;
            }
            return result;
        }

        /// <summary>
        /// Decodes a BER encoded relative OID.
        /// </summary>
        /// <returns></returns>
        public static int[] DecodeRelativeOid(byte[] data)
        {
            List<int> list = new List<int>();
            int num = 0;
            for (int i = 0; i < data.Length; i++)
            {
                // -129 clears the 0x80 continuation bit, so each octet adds seven bits to the
                // running sub-identifier: 0x81 0x48 gives (1 << 7) | 72 = 200.
                num = (num << 7 | (int)(data[i] & -129));
                // A sub-identifier ends at the first octet with its top bit clear. Octets after
                // the last such octet are not added, and empty input gives an empty array.
                if ((data[i] & 128) == 0)
                {
                    list.Add(num);
                    num = 0;
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Decodes a BER encoded binary REAL, base 2, as Ember+ encodes it: a first octet with the
        /// sign and the exponent's length, the exponent of the mantissa's leading bit, then the
        /// mantissa up to the end of the contents. No contents is 0.
        /// </summary>
        public static double DecodeReal(byte[] data)
        {
            if (data.Length == 0)
                return 0;
            // The low two bits of the first octet hold the exponent length minus one; the value 3
            // means the length is held in the next octet instead.
            int exponentStart = ((data[0] & 3) == 3) ? 2 : 1;
            int exponentLength = ((data[0] & 3) == 3) ? data[1] : (data[0] & 3) + 1;
            // Skip and Take build a new array, so ReadBigEndianInt reverses that copy and not
            // data. A first exponent octet with its top bit set gives a negative exponent, so 0xFF
            // reads as -1.
            int exponent = BerCodec.ReadBigEndianInt(data.Skip(exponentStart).Take(exponentLength).ToArray());
            double mantissa = 0;
            for (int i = exponentStart + exponentLength; i < data.Length; i++)
            {
                // The rest of the contents is read as one unsigned big-endian mantissa: 0xC0 0x05
                // 0x05 gives exponent 5 and mantissa 5.
                mantissa = mantissa * 256 + data[i];
            }
            // The leading bit of the mantissa stands for 1, the ones after it for the fraction.
            while (mantissa >= 2)
            {
                // Halving into [1, 2) makes the leading bit worth 1. Mantissa 5 becomes 1.25, and
                // 1.25 times 2^5 is 40, which is negated because bit 0x40 of the first octet is
                // set.
                mantissa /= 2;
            }
            double value = mantissa * Math.Pow(2, exponent);
            return ((data[0] & 64) != 0) ? -value : value;
        }

        /// <summary>
        /// Tag state. A zero octet at the start is end-of-contents: it and its zero length octet
        /// are passed over, and the next tag starts a new element. The first
        /// tag seen is stored as the outer reader tag; the next is the inner type, which either
        /// opens a container in the encoder or is applied directly.
        /// </summary>
        private static bool DecodeTagByte(byte value, ref FrameState state, EmberEncoder encoder)
        {
            bool result;
            if ((int)value == 0 && state.GetPosition() == 0)
            {
                state.Reset(FrameState.ReaderState.Length);
                result = false;
                return result;
            }
            bool result2;
            // A tag is complete at a first octet whose low five bits are not 31, or at a later
            // octet whose top bit is clear. Octets of a multi-octet tag before that only advance
            // the position.
            if ((state.GetPosition() == 0 && ((int)value & 31) != 31) || (state.GetPosition() > 0 && ((int)value & 128) == 0))
            {
                // An all-zero reader means no outer tag has been seen for the current element, so
                // this octet is the outer tag; its constructed bit is cleared before it is stored.
                if (state.GetReader().Context == 0 && state.GetReader().Encoding == 0)
                {
                    state.SetReader(BerCodec.ParseIdentifier(value));
                    state.SetReader(BerCodec.SetConstructedBit(state.GetReader(), false));
                }
                else
                {
                    Header identifier = BerCodec.ParseIdentifier(value);
                    // The constructed bit of the inner tag is kept. A constructed inner tag has no
                    // primitive value bytes to wait for.
                    state.SetConstructed(((byte)identifier.Context & BerCodec.constructedFlag) != 0);
                    // An application-class tag is mapped back to the 0x8000-flagged type value,
                    // the same convention EncodeTagNumber uses.
                    state.SetMode(BerCodec.GetElementType(identifier));

                    // An application type is handed to the encoder as a new container. A
                    // constructed universal type is applied at once because it has no value
                    // octets, and a primitive one waits for its length and value.
                    if (((int)state.GetMode() & 32768) == 32768)
                    {
                        // Value is constructed
                        encoder.DecodeTag(state.GetMode());
                    }
                    else if (state.IsConstructed())
                    {
                        encoder.ApplyValue(state.GetMode(), state.IsConstructed());
                    }
                }
                // In every case the next octet is a length, either for the outer tag or for the
                // inner type.
                state.Reset(FrameState.ReaderState.Length);
                result2 = false;
                return result2;
            }

            // This octet is part of a multi-octet tag: it is counted and the state stays in Tag.
            state.SetPosition(state.GetPosition() + 1);
            result = false;
            return result;
        }

        private static EmberElementType GetElementType(Header header)
        {
            bool flag = (BerTagClass)((int)header.Context & 192) == BerTagClass.Application;
            if (flag)
                return (EmberElementType)((int)header.Encoding | 32768);
            else
                return header.Encoding;
        }

        private static Header SetConstructedBit(Header header, bool set)
        {
            if (header == null)
                return null;

            // Changes the header passed in and returns that same object, so the reader stored in
            // the state is updated in place.
            if (set)
                header.Context = (BerTagClass)((int)header.Context | BerCodec.constructedFlag);
            else
                header.Context = (BerTagClass)((int)header.Context & ~BerCodec.constructedFlag);

            return header;
        }

        private static Header ParseIdentifier(byte value)
        {
            byte b = value;
            Header result = new Header();
            // -32 keeps the top three bits, class and constructed, in Context and leaves the low
            // five as the tag number: 0xA1 gives Context 0xA0 and Encoding 1.
            result.Context = (BerTagClass)(b & -32);
            result.Encoding = (EmberElementType)(b & 31);
            return result;
        }

        /// <summary>
        /// Length state. The first octet fixes how many octets follow, at most 5 in total. The
        /// collected length goes to OuterLength for the outer tag and to ValueLength for the inner
        /// one.
        /// </summary>
        private static bool DecodeLengthByte(byte value, ref FrameState state, EmberEncoder encoder)
        {
            // A field length of 0 marks the first length octet, which fixes how many octets this
            // length takes in total.
            if (state.GetFieldLength() == 0)
            {
                if ((value & 128) != 0)
                {
                    // Long form: the low seven bits count the octets that follow, plus one for
                    // this octet, so 0x82 means three octets in all and 0x80 means one.
                    state.SetFieldLength((value & 127) + 1);
                    BerCodec.lengthOctets = new byte[state.GetFieldLength()];
                }
                else
                {
                    state.SetFieldLength(1);
                }
                // More than four following octets are rejected. Decoding moves to EndOfContents,
                // and DispatchByte then drops the remaining bytes of this call.
                if (state.GetFieldLength() > 5)
                {
                    string message = "Number of length octets out of bounds";
                    Console.WriteLine(message);
                    state.Reset(FrameState.ReaderState.EndOfContents);
                    return false;
                }
            }

            // Long-form octets are stored by position; index 0 holds the count octet and is
            // skipped when the length is assembled.
            if (state.GetFieldLength() > 1)
                BerCodec.lengthOctets[state.GetPosition()] = value;
            state.SetPosition(state.GetPosition() + 1);
            bool result;
            if (state.GetPosition() == state.GetFieldLength())
            {
                // Mode 0 means no inner type is known yet, so this is the outer tag's length and
                // the next octet is the inner tag.
                if (state.GetMode() == 0)
                {
                    if (state.GetFieldLength() > 1)
                    {
                        // Builds the length big-endian from octet 1 onward, ORing into the current
                        // value, which relies on it having been zeroed when the last element
                        // finished. For 0x82 0x01 0x2C this gives 1, then (1 << 8) | 0x2C = 300.
                        for (int i = 1; i <= state.GetFieldLength() - 1; i++)
                        {
                            state.SetOuterLength(state.GetOuterLength() << 8 | BerCodec.lengthOctets[i]);
                        }
                    }
                    else
                    {
                        state.SetOuterLength(BerCodec.DecodeLengthOctet(value));
                    }
                    state.Reset(FrameState.ReaderState.Tag);
                }
                else
                {
                    if (state.GetFieldLength() > 1)
                    {
                        for (int j = 1; j <= state.GetFieldLength() - 1; j++)
                        {
                            state.SetValueLength(state.GetValueLength() << 8 | BerCodec.lengthOctets[j]);
                        }
                    }
                    else
                    {
                        state.SetValueLength(BerCodec.DecodeLengthOctet(value));
                    }
                    // A zero-length inner value is reported as done at once, with no Value state:
                    // a primitive one is applied empty.
                    bool flag = state.GetValueLength() == 0;
                    if (flag && !state.IsConstructed())
                    {
                        state.SetBuffer(new byte[0]);
                        encoder.ApplyValue(state.GetMode(), false);
                        state.SetConstructed(true);
                    }
                    // A constructed inner type, or a primitive one just applied empty, has no
                    // value octets, so the element is finished. The reader, lengths and mode are
                    // cleared so that the next octet is read as a new outer tag.
                    if (state.IsConstructed())
                    {
                        state.Reset(FrameState.ReaderState.Tag);
                        state.GetReader().Context = 0;
                        state.GetReader().Encoding = 0;
                        state.SetValueLength(0);
                        state.SetMode(0);
                        state.SetConstructed(false);
                        state.SetOuterLength(0);
                        result = flag;
                        return result;
                    }
                    // A primitive with octets to read goes to the Value state, which copies them
                    // once the last one arrives.
                    if (state.GetValueLength() != 0)
                    {
                        state.Reset(FrameState.ReaderState.Value);
                    }
                    result = flag;
                    return result;
                }
            }
            result = false;
            return result;
        }

        private static int DecodeLengthOctet(byte value)
        {
            // A short-form octet, with its top bit clear, is the length itself, from 0 to 127.
            int result = (int)value;
            if ((result & 128) == 128)
            {
                int num = value & 127;
                if (num == 0)
                {
                    result = (byte)BerCodec.indefiniteLength;
                }
                else
                {
                    result = 0;
                    for (; num > 0; num--)
                    {
                        result = (byte)(result << 8 | (int)value);
                    }
                }
            }
            return result;
        }

        private static bool DecodeValueByte(byte value, ref FrameState state, ref EmberEncoder encoder)
        {
            // The first value octet checks that ValueLength octets starting at the current data
            // index lie inside the state's data array, then records that index as the copy offset.
            if (state.GetPosition() == 0)
            {
                var source = state.GetData();
                if (state.GetValueLength() < 0 || source == null || state.GetDataIndex() < 0 || state.GetValueLength() > source.Length - state.GetDataIndex())
                {
                    Console.WriteLine("Value length out of bounds");
                    state.Reset(FrameState.ReaderState.EndOfContents);
                    return false;
                }
                state.SetFieldLength(state.GetValueLength());
                state.SetBuffer(new byte[state.GetFieldLength()]);
                state.SetOffset(state.GetDataIndex());
            }
            // Later octets are only counted; the value is copied in one step from the recorded
            // offset when the count reaches the length.
            state.SetPosition(state.GetPosition() + 1);
            bool result;
            if (state.GetPosition() == state.GetFieldLength())
            {
                if (state.GetFieldLength() != state.GetValueLength())
                {
                    result = false;
                    return result;
                }
                System.Array.Copy(state.GetData(), state.GetOffset(), state.GetBuffer(), 0, state.GetFieldLength());
                // The encoder is called once the buffer is filled. The state is then cleared so
                // that the next octet is read as a new outer tag.
                encoder.ApplyValue(state.GetMode(), state.IsConstructed());
                state.Reset(FrameState.ReaderState.Tag);
                state.GetReader().Context = 0;
                state.GetReader().Encoding = 0;
                state.SetValueLength(0);
                state.SetMode(0);
                state.SetConstructed(false);
                state.SetOuterLength(0);
                result = true;
                return result;
            }
            result = false;
            return result;
        }

        /// <summary>
        /// Iterates over the encoded class to decode it.
        /// </summary>
        public static void DecodeAll(byte[] data, ref FrameState state, EmberEncoder encoder)
        {
            // Null data returns before the state is touched.
            if (data == null)
                return;

            // Each call starts in the Tag state with an empty reader.
            state.SetReader(new Header());
            state.Reset(FrameState.ReaderState.Tag);
            for (int i = 0; i < data.Length; i++)
            {
                // The index is stored before dispatch because DecodeValueByte copies value octets
                // from state.GetData() at this index, not from the byte passed in.
                state.SetDataIndex(i);
                BerCodec.DispatchByte(state.GetState(), data[i], ref state, encoder);
            }
        }

        private static void DispatchByte(FrameState.ReaderState readerState, byte value, ref FrameState state, EmberEncoder encoder)
        {
            switch (readerState)
            {
            case FrameState.ReaderState.Tag:
                BerCodec.DecodeTagByte(value, ref state, encoder);
                break;
            case FrameState.ReaderState.Length:
                BerCodec.DecodeLengthByte(value, ref state, encoder);
                break;
            case FrameState.ReaderState.Value:
                BerCodec.DecodeValueByte(value, ref state, ref encoder);
                break;
            // Once the state is EndOfContents, nothing moves it on, so the rest of this call's
            // data is ignored.
            case FrameState.ReaderState.EndOfContents:
                break;
            }
        }

        public static byte[] EncodeUtf8String(Header header, string text)
        {
            List<byte> list = new List<byte>();
            int num;
            Header key = new Header();
            key.Context = 0;
            key.Encoding = EmberElementType.UTF8String;
            // The length counts UTF-8 octets, not characters. "ab" is 2 octets and the inner
            // header adds 2 more, so the outer length is 4.
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            num = bytes.Length;
            list.AddRange(BerCodec.EncodeTagWithLength(header, num + BerCodec.GetHeaderLength(key, num)));
            list.AddRange(BerCodec.EncodeIdentifier(key));
            list.AddRange(BerCodec.EncodeLength(num));
            list.AddRange(bytes);
            return list.ToArray();
        }

        public static byte[] EncodeBoolean(Header header, bool value)
        {
            List<byte> list = new List<byte>();
            // Outer length 3 covers the inner tag, the length octet 0x01 and one content octet,
            // which is 0xFF for true and 0x00 for false.
            list.AddRange(BerCodec.EncodeTagWithLength(header, 3));
            list.AddRange(BerCodec.EncodeTagNumber(EmberElementType.Boolean, false));
            list.AddRange(BerCodec.EncodeLength(1));
            list.Add((byte)(value ? 255 : 0));
            return list.ToArray();
        }

        /// <summary>
        /// A binary REAL, base 2, as Ember+ encodes it: the exponent of the leading mantissa bit,
        /// then the mantissa with its trailing zero bits dropped. 0.5 is 0x80 0xFF 0x01, -40 is
        /// 0xC0 0x05 0x05, and 0 has no contents.
        /// </summary>
        public static byte[] EncodeReal(Header header, double value)
        {
            List<byte> contents = new List<byte>();
            if (value != 0)
            {
                long bits = BitConverter.DoubleToInt64Bits(value);
                // Removes the IEEE 754 bias of 1023 from the 11-bit exponent field; for -40 (1.25
                // × 2^5) this gives 5.
                int exponent = (int)((bits >> 52) & 2047) - 1023;
                // Keeps the 52 fraction bits and adds the implicit leading 1 at bit 52.
                long mantissa = (bits & 4503599627370495L) | 4503599627370496L;
                // Dropping trailing zero bits leaves the exponent of the leading bit unchanged:
                // 1.25 × 2^52 shrinks to 5 (binary 101), and the single bit of 0.5 shrinks to 1.
                while ((mantissa & 1) == 0)
                {
                    mantissa >>= 1;
                }
                byte[] exponentOctets = BerCodec.EncodeIntFixed(exponent, BerCodec.CountLengthBytes(exponent));
                // The first octet holds 0x80 for binary, 0x40 when the value is negative, and the
                // exponent's octet count minus one in the low bits, which is how DecodeReal reads
                // them.
                contents.Add((byte)(128 | (value < 0 ? 64 : 0) | (exponentOctets.Length - 1)));
                contents.AddRange(exponentOctets);
                int octets = 1;
                // Counts the octets the mantissa needs, at most 7 for 53 bits. With at most 2
                // exponent octets, the contents never exceed 10 octets, so the single length
                // octets below are enough.
                while ((mantissa >> (8 * octets)) != 0)
                {
                    octets++;
                }
                for (int i = octets - 1; i >= 0; i--)
                {
                    contents.Add((byte)(mantissa >> (8 * i)));
                }
            }
            List<byte> list = new List<byte>();
            // The outer length is the contents plus the inner tag and one length octet, so 0 gives
            // an outer length of 2 and an empty inner value.
            list.AddRange(BerCodec.EncodeTagWithLength(header, contents.Count + 2));
            list.AddRange(BerCodec.EncodeTagNumber(EmberElementType.Real, false));
            list.AddRange(BerCodec.EncodeLength(contents.Count));
            list.AddRange(contents);
            return list.ToArray();
        }

        public static byte[] EncodeIntegerTagged(Header header, int value)
        {
            List<byte> list = new List<byte>();
            // Writes the same bytes as EncodeInteger for the same arguments.
            int num = BerCodec.CountLengthBytes(value);
            list.AddRange(BerCodec.EncodeTagWithLength(header, num + 2));
            list.AddRange(BerCodec.EncodeTagNumber(EmberElementType.Integer, false));
            list.AddRange(BerCodec.EncodeLength(num));
            list.AddRange(BerCodec.EncodeIntFixed(value, num));
            return list.ToArray();
        }
    }
}
