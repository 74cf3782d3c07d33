using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;

// ReSharper disable once CheckNamespace
namespace TypeExtensions
{
    /// <summary>
    /// Various type extensions to help simplify code.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Encodes a BitArray into a byte array.
        /// </summary>
        /// <param name="bits">The bits to encode.</param>
        /// <returns>A byte array representing the bits passed where each byte is represented right to left.</returns>
        public static byte[] ToByteArray(this BitArray bits)
        {
            // Rounded up so a partial byte still gets room, e.g. 10 bits need two bytes.
            int numberOfBytes = bits.Count / 8;
            if (bits.Count % 8 != 0)
            {
                numberOfBytes++;
            }

            var bytes = new byte[numberOfBytes];
            int bytesIdx = 0;
            int shifter = 0;
            for (int bitIdx = 0; bitIdx < numberOfBytes * 8; bitIdx++)
            {
                // Bit 0 of each group of eight reads the group's last entry, so the bits are
                // reversed within a byte: entry 7 ends up as 0x80.
                int index = (7 - (bitIdx % 8)) + (bytesIdx * 8);

                // In a last, partial byte the entries past the end of the array stay 0.
                if (index < bits.Count && bits[index])
                    bytes[bytesIdx] |= (byte) (1 << (7 - shifter));

                shifter++;

                if (shifter == 8)
                {
                    shifter = 0;
                    bytesIdx++;
                }
            }

            return bytes;
        }

        /// <summary>
        /// Converts the byte collection into a byte array.
        /// </summary>
        /// <param name="collection">The collection to convert.</param>
        /// <returns>A byte array containing the same elements as the collection supplied.</returns>
        public static byte[] ToBytes(this Collection<byte> collection)
        {
            var bytes = new byte[collection.Count];
            collection.CopyTo(bytes, 0);
            return bytes;
        }

        /// <summary>
        /// Adds a range of elements to a collection.
        /// </summary>
        /// <typeparam name="T">The type of collection this method takes in.</typeparam>
        /// <param name="collection">The collection to extend.</param>
        /// <param name="values">The values to add to the collection.</param>
        public static void AddRange<T> (this Collection<T> collection, IEnumerable<T> values)
        {
            foreach (var val in values)
            {
                collection.Add(val);
            }
        }

        /// <summary>
        /// Returns a numeric rounded to a specific number of significant (rounded) figures using the standard rounding scheme.
        /// </summary>
        /// <param name="number">The original decimal number to be rounded.</param>
        /// <param name="significantFigures">The specified number of significant figures to round to from left to right beginning with the first non-zero digit.</param>
        /// <returns>A decimal value equal to the value of the original number parameter when rounded to the user specified number of significant figures.</returns>
        public static decimal ToSignificantFigures(this decimal number, int significantFigures)
        {
            // Zero or negative figures return the number unchanged.
            if (significantFigures <= 0) return number;
            var str = number.ToString(CultureInfo.InvariantCulture);
            var result = number;

            if (number < 1 && number > -1)
            {
                // 对于小于1，大于-1的小数
                var test = (str.Contains(".") ? str.Substring(str.IndexOf('.') + 1) : str);
                // Leading zeros after the point add decimals: 0.00456 to 2 figures has two zeros,
                // so 4 places give 0.0046.
                var digits = significantFigures + test.Length
                    - test.TrimStart('0').Length;
                result = decimal.Round(number, digits);
            }
            else if (number >= 1000000 || number <= -1000000)
            {
                // 大于100万，小于-100万
                var intpart = decimal.Truncate(number);
                // The sign is left out, so it is not counted as a digit.
                var intstr = Math.Abs(intpart).ToString(CultureInfo.InvariantCulture);
                var len = intstr.Trim('0').Length;
                if (len <= significantFigures)
                {
                    result = intpart;
                }
                else
                {
                    var numofzero = (intstr.Length -
                        intstr.Trim('0').Length);
                    var decipad = (intstr.Trim('0').Length -
                        significantFigures);

                    // Dividing by 10 raised to zeros plus excess digits keeps only the wanted
                    // figures before rounding back up, e.g. 12345000 to 2 figures gives 12000000.
                    decimal newints = intpart /
                        (decimal)Math.Pow(10, numofzero + decipad);
                    newints = decimal.Round(newints);
                    result = newints * (decimal)Math.Pow(10,
                        numofzero + decipad);
                }
            }
            else
            {
                // The integer part's digit count limits the decimals; once it meets the figure
                // count the fraction is cut off, not rounded.
                var integer = Math.Abs((int)number).ToString(CultureInfo.InvariantCulture).Length;
                int digits = significantFigures - integer;
                if (digits > 0)
                    result = decimal.Round(number, digits);
                else
                    result = decimal.Truncate(number);
            }

            var denominator = 1.0000000000000000000000000000m;
            
            // Dividing by one with 28 decimals gives the value a fixed scale, changing how it
            // prints but not what it equals.
            return result / denominator;
        }
    }
}
