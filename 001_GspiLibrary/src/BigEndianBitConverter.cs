using System;
using System.Globalization;

namespace GspiLibrary
{
    public static class BigEndianBitConverter
    {
        public static byte[] GetBytes(ushort value)
        {
            // Writes the value to the debug output on every call, formatted with the current
            // culture.
            System.Diagnostics.Debug.WriteLine(value.ToString(CultureInfo.CurrentCulture));
            // Most significant byte first: 0x1234 gives { 0x12, 0x34 }.
            return new[]
                   {
                       (byte)((value & 0xFF00) >> 8),
                       (byte)(value & 0xFF)
                   };
        }

         /// <summary>
         /// Layout of the 16-byte result: byte 0 holds the sign bit as 0x80, byte 1 holds the
         /// scale, bytes 2 and 3 stay zero, and bytes 4 to 19 would hold the four parts of
         /// decimal.GetBits.
         /// </summary>
         public static byte[] GetBytes(decimal value)
         {
             //  Obtain 128-bit (16-byte) array representation of the decimal value.
                byte[] ConvertedBytes = new byte[16];
                int[] bits = decimal.GetBits(value);
                // The scale sits in bits 16 to 23 of the flags word and runs from 0 to 28.
                int scale = (bits[3] & 0xff0000) >> 16;
                ConvertedBytes[0] = (byte)((bits[3] & 0x80000000) >> 24);       // Sign bit.
                ConvertedBytes[1] = (byte)scale;                                // Scale factor bit.

                for (int index = 0; index < 4; index++)
                {
                   // Convert each int32 to 4 bytes in big endian order.
                     byte[] intBytes = BitConverter.GetBytes(bits[index]);
                        if (BitConverter.IsLittleEndian)
                            Array.Reverse(intBytes);
                        // Writes each part at offset 4 + 4 * index, so the parts land at offsets
                        // 4, 8, 12 and 16.
                        Array.ConstrainedCopy(intBytes, 0, ConvertedBytes, 4 + (4 * index), 4);
                }
                return ConvertedBytes;
             }

         public static byte[] GetBytes(UInt32 value)
         {
             // BitConverter follows the machine's byte order, so on little-endian machines the
             // bytes are reversed to get network order.
             byte[] intBytes = BitConverter.GetBytes(value);
             if (BitConverter.IsLittleEndian)
                 Array.Reverse(intBytes);

             return intBytes;
         }

        public static short ToInt16(byte[] value, int startIndex)
        {
            var num = FromBigEndianFormat(value, startIndex, sizeof(Int16));
            return unchecked((Int16)num);
        }

        public static int ToInt32(byte[] value, int startIndex)
        {
            var num = FromBigEndianFormat(value, startIndex, sizeof(Int32));
            return unchecked((Int32)num);
        }

        public static ushort ToUInt16(byte[] value, int startIndex)
        {
            var num = FromBigEndianFormat(value, startIndex, sizeof(UInt16));
            return unchecked((UInt16)num);
        }

        public static uint ToUInt32(byte[] value, int startIndex)
        {
            var num = FromBigEndianFormat(value, startIndex, sizeof(UInt32));
            return unchecked((UInt32)num);
        }

        public static decimal ToDecimal(byte[] value, int startIndex)
        {
            // Reads the scale from the byte after the sign byte, matching the layout GetBytes
            // writes.
            int scale = value[startIndex + 1];
            int[] bits = new int[0];
            for (int index = 0; index < 4; index++)
            {
                byte[] bitBytes = { value[index + 3], value[index + 2], value[index + 1], value[index] };
                bits[index] = BitConverter.ToInt32(bitBytes, 0);
            }
            decimal ConvertedValue  = new decimal(bits);
            bool isSigned = ((value[startIndex] & 0x80000000) == 0x80000000);
            ConvertedValue *= (decimal)Math.Pow(10, -scale);
            if (isSigned)
                ConvertedValue *= -1;
            return ConvertedValue;
        }
        /// <summary>
        /// Builds the value one byte at a time, most significant byte first. With length 2 and
        /// bytes { 0x01, 0x02 } the result is 0x0102 = 258. The length must stay at 8 or less to
        /// fit in a ulong.
        /// </summary>
        private static ulong FromBigEndianFormat(byte[] bigEndianFormat, int startIndex, int length)
        {
            ulong num = 0;
            for (var index = 0; index < length; index++)
            {
                num <<= 8;
                num |= bigEndianFormat[startIndex + index];
            }
            return num;
        }
    }
}
