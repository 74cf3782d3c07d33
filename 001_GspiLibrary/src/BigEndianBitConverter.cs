namespace GspiLibrary
{
    using System;
    using System.Linq;
    using TypeExtensions;

    /// <summary>
    /// Converts base data types into their big-endian representation
    /// </summary>
    public static class BigEndianBitConverter
    {
        /// <summary>
        /// Converts two big-endian bytes to a 16-bit unsigned integer.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="startIndex">The start index.</param>
        /// <returns>A 16-bit unsigned integer</returns>
        /// <exception cref="System.ArgumentException">
        /// 1. Starting index must be at least 1 less than int.MaxValue and greater than 0
        /// 2. The number of bytes available from start index are 1 less than the length of the array
        /// </exception>
        public static UInt16 ToUInt16(byte[] value, int startIndex)
        {
            // The int.MaxValue check guards only one exact value. Negative indexes are turned away
            // here, and the length check below handles every other case.
            if (startIndex == int.MaxValue - 1 || startIndex < 0)
            {
                throw new ArgumentOutOfRangeException("startIndex", "Starting index must be at least 1 less than int.MaxValue and greater than 0");
            }

            // There must be two bytes from startIndex. With a 2-byte array only 0 passes.
            if (startIndex + 1 >= value.Length)
            {
                throw new ArgumentException("A startIndex must be provided that is at least 1 less than the number of bytes in value");
            }

            // The bytes are swapped by hand into little-endian order for BitConverter. This
            // assumes a little-endian machine.
            byte[] reversedbytes = new[] { value[startIndex + 1], value[startIndex] };
            return BitConverter.ToUInt16(reversedbytes, 0);
        }

        /// <summary>
        /// Converts four big-endian bytes to a 32-bit unsigned integer.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="startIndex">The start index.</param>
        /// <returns>An unsigned 32-bit integer.</returns>
        /// <exception cref="System.ArgumentException">
        /// 1. Starting index must be at least 3 less than int.MaxValue and greater than 0
        /// 2. The number of bytes available from start index are 3 less than the length of the array
        /// </exception>
        public static UInt32 ToUInt32(byte[] value, int startIndex)
        {
            if (startIndex == int.MaxValue - 3 || startIndex < 0)
            {
                throw new ArgumentOutOfRangeException("startIndex", "Starting index must be at least 3 less than int.MaxValue and greater than 0");
            }

            if (startIndex + 3 >= value.Length)
            {
                throw new ArgumentException("A startIndex must be provided that is at least 3 less than the number of bytes in value");
            }

            // Reversing four bytes makes { 0x00, 0x00, 0x01, 0x02 } into 258 on a little-endian
            // machine.
            byte[] reversedbytes = new[] { value[startIndex + 3], value[startIndex + 2], value[startIndex + 1], value[startIndex] };
            return BitConverter.ToUInt32(reversedbytes, 0);
        }

        /// <summary>
        /// Converts a System.UInt16 to a System.Byte[] containing the 
        /// bytes representing the System.UInt16 value in big-endian format.
        /// </summary>
        /// <param name="value">16-bit unsigned integer.</param>
        /// <returns>A byte array in big-endian format representing the 16-bit unsigned integer value.</returns>
        public static byte[] GetBytes(UInt16 value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            return new[] { bytes[1], bytes[0] };
        }

        /// <summary>
        /// Converts a System.UInt32 to a System.Byte[] containing the 
        /// bytes representing the System.UInt32 value in big-endian format.
        /// </summary>
        /// <param name="value">32-bit unsigned integer.</param>
        /// <returns>A byte array in big-endian format representing the 32-bit unsigned integer value.</returns>
        public static byte[] GetBytes(UInt32 value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            // BitConverter gives the bytes low first on a little-endian machine, so reversing them
            // makes the result big-endian: 258 becomes { 0, 0, 1, 2 }.
            return new[] { bytes[3], bytes[2], bytes[1], bytes[0] };
        }

        /// <summary>
        /// Converts a floating point value to a big-endian byte array. This format is ALIF compliant.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>An array of bytes representing the floating point value.</returns>
        public static byte[] GetBytes(decimal value)
        {
            ///This function will be supported as a floating point value
            ///it will have the next format.
            ///
            /// 31     30 - 24         23 - 0
            /// Sign   Exponent        Mantissa
            ///
            ///the sign bit will be
            ///0 for positive
            ///1 for negative
            ///
            ///This format of representing the floating point
            ///will not be supported as the System.Single format
            ///
            uint val = 0;

            // The sign is kept as bit 31 and the value then goes on as a positive number, so -0
            // and 0 give the same bytes.
            if (value < 0)
            {
                val |= 0x80000000; //Set sign to negative
                value = value * -1; //Get the absolute value
            }

            // Only the whole-number part is used to choose the exponent. The fraction is kept
            // later by scaling before the cast.
            int mantissa = (int)value;
            // This works out how many times the value can be doubled and still stay below 2^24
            // (0x01000000), the 24-bit mantissa limit.
            int multipleByTwoExp = (0x01000000 / (mantissa + 1));
            int exp = 0;

            //This step will get you the value of the exponent AND
            // keep the shifted value below 16777216
            while (multipleByTwoExp > 0 && exp < 32)
            {
                multipleByTwoExp = multipleByTwoExp >> 1;
                exp++;
            }

            // The loop counts one shift too many, so one is taken off. For 1.5, 16777216 / 2 =
            // 8388608 needs 24 shifts, so exp is 23.
            exp--;

            // The value is scaled by 2^exp and the fraction is cut off. 1.5 * 2^23 = 12582912 =
            // 0xC00000.
            mantissa = (int)(value * (1 << exp));
            // The exponent goes in bits 24 to 30. 1.5 encodes as 0x17C00000.
            val |= ((uint)exp << 24);

            val |= (uint)mantissa;
            return GetBytes(val);
        }

        /// <summary>
        /// This function will take a byte[] and convert it to a floating point
        /// number of 4 bytes long. The byte array has to be at least 4 bytes long.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="startIndex">The start index.</param>
        /// <returns>A decimal number</returns>
        /// <exception cref="System.ArgumentException">
        /// 1. Starting index must be at least 3 less than int.MaxValue and greater than 0
        /// 2. The number of bytes available from start index are 3 less than the length of the array
        /// </exception>
        public static decimal ToDecimal(byte[] value, int startIndex)
        {
            ///This function will be supported as a floating point value
            ///it will have the next format.
            ///
            /// 31     30 - 24         23 - 0
            /// Sign   Exponent        Mantissa
            ///
            ///the sign bit will be
            ///0 for positive
            ///1 for negative
            ///
            ///This format of representing the floating point
            ///will not be supported as the System.Single format

            if (startIndex == int.MaxValue - 3 || startIndex < 0)
            {
                throw new ArgumentOutOfRangeException("startIndex", "Starting index must be at least 3 less than int.MaxValue and greater than 0");
            }

            if (startIndex + 3 >= value.Length)
            {
                throw new ArgumentException("A startIndex must be provided that is at least 3 less than the number of bytes in value");
            }

            byte[] values = value.Skip(startIndex).Take(4).ToArray();

            uint val = ToUInt32(values, 0);
            // Only five exponent bits are read, which is enough for exponents up to 31.
            uint exponent = (val >> 24) & 0x0000001F;

            // This is the sign bit of the whole value, bit 31.
            uint sign = ((val >> 31) == 0) ? (uint)0 : (uint)1;

            decimal mantissa = (decimal)(val & 0x00FFFFFF);

            // This reverses GetBytes(decimal): 0xC00000 / 2^23 = 1.5.
            mantissa = mantissa / (1 << (int)exponent);

            //Readjust for sign
            if (sign > 0)
            {
                mantissa = -mantissa;
            }

            // The result is rounded to five significant figures and then to five decimal places,
            // so a value does not always come back exactly as it was encoded.
            return Math.Round(mantissa.ToSignificantFigures(5), 5);
        }

        /// <summary>
        /// Converts two big-endian bytes to a 16-bit signed integer.
        /// </summary>
        /// <param name="value">The byte array.</param>
        /// <param name="startIndex">The start index.</param>
        /// <returns>A 16-bit signed integer.</returns>
        public static Int16 ToInt16(byte[] value, int startIndex)
        {
            //This function will take a byte[] and convert it to a signed int 16
            ///which is always 2 bytes long. The byte array has to be at least
            ///2 bytes long.

            if (startIndex == int.MaxValue - 1 || startIndex < 0)
            {
                throw new ArgumentOutOfRangeException("startIndex", "Starting index must be at least 1 less than int.MaxValue and greater than 0");
            }

            if (startIndex + 1 >= value.Length)
            {
                throw new ArgumentException("A startIndex must be provided that is at least 1 less than the number of bytes in value");
            }

            // This is the same byte swap as ToUInt16. The top bit of the first byte is the sign,
            // so { 0xFF, 0xFE } gives -2.
            byte[] reversedbytes = new[] { value[startIndex + 1], value[startIndex] };
            return BitConverter.ToInt16(reversedbytes, 0);
        }

        /// <summary>
        /// Converts four big-endian bytes to a 32-bit signed integer.
        /// </summary>
        /// <param name="value">The byte array.</param>
        /// <param name="startIndex">The start index.</param>
        /// <returns>A 32-bit signed integer.</returns>
        public static Int32 ToInt32(byte[] value, int startIndex)
        {
            //This function will take a byte[] and convert it to a signed int 32
            ///which is always 4 bytes long. The byte array has to be at least
            ///4 bytes long.
            ///
            if (startIndex == int.MaxValue - 3 || startIndex < 0)
            {
                throw new ArgumentOutOfRangeException("startIndex", "Starting index must be at least 3 less than int.MaxValue and greater than 0");
            }

            if (startIndex + 3 >= value.Length)
            {
                throw new ArgumentException("A startIndex must be provided that is at least 3 less than the number of bytes in value");
            }

            byte[] reversedbytes = new[] { value[startIndex + 3], value[startIndex + 2], value[startIndex + 1], value[startIndex] };
            return BitConverter.ToInt32(reversedbytes, 0);
        }

        /// <summary>
        /// Converts a System.Int16 to a System.Byte[] containing the 
        /// bytes representing the System.Int16 value in big-endian format.
        /// </summary>
        /// <param name="value">16-bit signed integer.</param>
        /// <returns>A byte array in big-endian format representing the 16-bit signed integer value.</returns>
        public static byte[] GetBytes(Int16 value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            return new[] { bytes[1], bytes[0] };
        }

        /// <summary>
        /// Converts a System.Int32 to a System.Byte[] containing the 
        /// bytes representing the System.Int32 value in big-endian format.
        /// </summary>
        /// <param name="value">32-bit signed integer.</param>
        /// <returns>A byte array in big-endian format representing the 32-bit signed integer value.</returns>
        public static byte[] GetBytes(Int32 value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            // The two's complement bytes are reversed as for unsigned values, so -1 gives { 0xFF,
            // 0xFF, 0xFF, 0xFF }.
            return new[] { bytes[3], bytes[2], bytes[1], bytes[0] };
        }
    }
}
