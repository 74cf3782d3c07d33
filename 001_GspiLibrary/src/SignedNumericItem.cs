namespace GspiLibrary
{
    /// <summary>
    /// Represents a numeric item with a signed integer value
    /// </summary>
    public class SignedNumericItem : NumericItem<int>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SignedNumericItem"/> class.
        /// </summary>
        public SignedNumericItem()
        {
        }

        /// <summary>
        /// Tries to parse the input into a signed integer.
        /// </summary>
        /// <param name="input">The input text.</param>
        /// <param name="value">The parsed value.</param>
        /// <returns>True, if the input was parsed.</returns>
        protected override bool TryGetValue(string input, out int value)
        {
            // The text is parsed with the current culture's number format.
            return int.TryParse(input, out value);
        }
    }
}
