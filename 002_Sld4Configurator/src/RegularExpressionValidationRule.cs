namespace Sld4Configurator
{
    using System.Globalization;
    using System.Text.RegularExpressions;
    using System.Windows.Controls;

    /// <summary>
    ///    Text matches regular expression validation rule
    /// </summary>
    /// <seealso cref="System.Windows.Controls.ValidationRule" />
    public class RegularExpressionValidationRule : ValidationRule
    {
        /// <summary>
        /// Gets or sets the expression.
        /// </summary>
        /// <value>The expression.</value>
        public string Expression { get; set; }

        /// <summary>
        /// Gets or sets the options.
        /// </summary>
        /// <value>The options.</value>
        public RegexOptions Options { get; set; }

        /// <summary>
        /// Gets or sets the error message.
        /// </summary>
        /// <value>The error message.</value>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// When overridden in a derived class, performs validation checks on a value.
        /// </summary>
        /// <param name="value">Payload value returned from source control.</param>
        /// <param name="cultureInfo">The culture to use in  the rule validation</param>
        /// <returns>An invalid result if the value does not match the expression; otherwise, the valid result.</returns>
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var result = ValidationResult.ValidResult;

            // When there is no expression, every input passes, including null.
            if (string.IsNullOrEmpty(this.Expression))
            {
                // nothing to check
                return result;
            }

            // A value that is not a string is checked as an empty string, so it passes only if the
            // pattern matches empty input.
            var str = value as string ?? string.Empty;

            // IsMatch looks for a match anywhere in the text. The pattern needs ^ and $ anchors to
            // require a match of the whole text.
            if (!Regex.IsMatch(str, this.Expression, this.Options))
            {
                result = new ValidationResult(false, this.ErrorMessage);
            }

            return result;
        }
    }
}
