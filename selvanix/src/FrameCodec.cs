using System;
using Crestron.SimplSharp;

namespace selvanix
{
    /// <summary>
    /// Frame encoding and decoding for the Ember+ S101 protocol.
    /// </summary>
    internal static class FrameCodec
    {
        private static readonly ushort[] CrcTable;

        static FrameCodec()
        {
            // CRC-16/CCITT, bit-reflected: polynomial 0x8408.
            CrcTable = new ushort[256];
            for (int i = 0; i < 256; i++)
            {
                ushort crc = (ushort) i;
                for (int bit = 0; bit < 8; bit++)
                    crc = (ushort) (((crc & 1) != 0) ? ((crc >> 1) ^ 0x8408) : (crc >> 1));
                CrcTable[i] = crc;
            }
        }

        private static ushort ComputeCrc(byte[] data)
        {
            // CRC-16 starts at 0xFFFF and covers every byte, and the result is inverted. On send,
            // the low byte is written before the high byte.
            ushort crc = 65535;
            for (int i = 0; i < data.Length; i++)
            {
                crc = (ushort) ((crc >> 8) ^ (CrcTable[((crc ^ data[i]) & 255)]));
            }
            return (ushort) ~crc;
              
        }

        /// <summary>
        /// Encode package
        /// To prepare commands for sending to the Ember device, we must encode them for S101.
        /// </summary>
        /// <param name="data">A byte array containing the data to encode</param>
        /// <returns>A byte array containing the encoded data</returns>
        public static byte[] EncodeFrame(byte[] data)
        {
            ushort length = 0;
            // Worst case for the buffer: every byte escaped, plus start, two escaped CRC bytes and
            // the end marker.
            byte[] buffer = new byte[6 + data.Length*2];

            buffer[length++] = 254;
            

            ushort crc = (ushort) (ComputeCrc(data));

            for (int i = 0; i < data.Length + 2; i++)
            {
                byte value;
                if (i == data.Length)
                    value = (byte) crc;
                else if (i == data.Length + 1)
                    value = (byte) (crc >> 8);
                else
                    value = (byte) data[i];
                // Bytes 248 and above are reserved for framing. They are sent as 253 followed by
                // the byte XOR 32, so 254 goes out as 253 then 222.
                if (value >= 248)
                {
                    buffer[length++] = 253;
                    value = (byte) (value ^ 32);
                }
                buffer[length++] = value;
            }
            buffer[length++] = 255;
            byte[] result = new byte[length];
            Array.Copy(buffer, result, length);
            return result;
        }

        private static ushort ComputeCrc(byte[] data, int count)
        {
            ushort crc = 65535;
            for (int i = 0; i < count; i++)
            {
                if ((byte) data[i] != 254)
                    crc = (ushort) ((crc >> 8) ^ (CrcTable[((crc ^ data[i]) & 255)]));
            }
            return crc;
        }

        /// <summary>
        /// Decode package
        /// Here we decode response packets from our ember device.
        /// </summary>
        /// <param name="data">A byte array pulled from the stream to decode</param>
        /// <returns>A byte array containing decoded data</returns>
        public static byte[] DecodeFrame(byte[] data)
        {
            // Reads only up to the first 255 (end of frame). A 253 marks the next byte to be XORed
            // with 32. Other raw bytes of 248 and above, such as the 254 start marker, are
            // dropped.
            byte[] decoded = new byte[data.Length];
            bool escaped = false;
            int length = 0;

            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] == 255)
                    break;

                if (data[i] != 255)
                {
                    if (data[i] == 253)
                        escaped = true;
                    else if (escaped)
                    {
                        decoded[length++] = (byte) (data[i] ^ 32);
                        escaped = false;
                    }
                    else if (data[i] < 248)
                        decoded[length++] = data[i];
                }
            }
            if (length < 2)
                return null;
            // Running the CRC over the data plus its appended inverted CRC leaves the fixed
            // residue 61624 (0xF0B8). Anything else means corruption, and the frame is returned as
            // null.
            if (ComputeCrc(decoded, 0, length) != 61624) 
                return null;
            // Removes the two trailing CRC bytes. If only the CRC arrives, the result is empty.
            byte[] result = new byte[length - 2];
            Array.Copy(decoded, result, result.Length);
            return result;
        }

        private static ushort ComputeCrc(byte[] data, int start, int end)
        {
            ushort crc = 65535;
            int i = start;
            while (i < end)
            {
                crc = (ushort) ((crc >> 8) ^ (CrcTable[((crc ^ data[i]) & 255)]));
                i++;
            }
            return crc;
        }
    }
}
