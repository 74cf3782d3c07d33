namespace GspiLibrary
{
    /// <summary>
    /// Represents an unsigned numeric managed item.
    /// </summary>
    public class UnsignedNumericItem : NumericItem<uint>
    {
        /// <summary>
        /// Creates a new instance of <see cref="UnsignedNumericItem"/>.
        /// </summary>
        public UnsignedNumericItem()
        {
        }

        /// <summary>
        /// Attempts to convert the string value into the proper Value type for the item.
        /// </summary>
        /// <param name="input">The string value to convert.</param>
        /// <param name="value">The proper Value value for the Value type.</param>
        /// <returns>True if the conversion is successful; otherwise, false.</returns>
        protected override bool TryGetValue(string input, out uint value)
        {
            // Parsing uses the current culture and rejects negatives and values over
            // uint.MaxValue.
            return uint.TryParse(input, out value);
        }
    }
}
