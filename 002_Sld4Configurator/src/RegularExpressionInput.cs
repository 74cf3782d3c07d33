using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using System.Windows.Input;

namespace Sld4Configurator
{
    /// <summary>
    /// Provides an attached property <see cref="Expression"/> which can be used
    /// on <see cref="TextBox"/> objects to specify an input validation Regular
    /// Expression.
    /// <para>
    /// For each <see cref="TextBox"/>, if the attached property is set, the
    /// value is used as an input validation Regular Expression. Any input
    /// that does not match the resultant text will be rejected.
    /// </para>
    /// </summary>
    public static class RegularExpressionInput
    {
        /// <summary>
        /// Gets the input validation Regular Expression.
        /// </summary>
        public static string GetExpression(DependencyObject d)
        {
            // Returns null when the property was never set on this object.
            return (string)d.GetValue(ExpressionProperty);
        }

        /// <summary>
        /// Sets the input validation Regular Expression.
        /// </summary>
        public static void SetExpression(DependencyObject d, string value)
        {
            d.SetValue(ExpressionProperty, value);
        }

        /// <summary>
        /// The validate callback rejects a new value before it is stored, so an invalid setting
        /// leaves the previous expression in place.
        /// </summary>
        public static readonly DependencyProperty ExpressionProperty =
            DependencyProperty.RegisterAttached(
                "Expression",
                typeof(string),
                typeof(RegularExpressionInput),
                new FrameworkPropertyMetadata(null,
                    new PropertyChangedCallback(OnInputMaskChanged)),
                new ValidateValueCallback(IsMaskValid));

        /// <summary>
        /// A non-null value subscribes the TextBox and null unsubscribes it. Setting a new non-null
        /// value over an existing one subscribes the same handler again.
        /// </summary>
        private static void OnInputMaskChanged(DependencyObject obj,
            DependencyPropertyChangedEventArgs args)
        {
            var textBox = obj as TextBox;
            // On elements other than TextBox the attached value is stored but has no effect.
            if (textBox is null) return;

            if (!(args.NewValue is null))
                textBox.PreviewTextInput += OnPreviewTextInput;
            else
                textBox.PreviewTextInput -= OnPreviewTextInput;
        }

        /// <summary>
        /// Null or empty passes. Otherwise every character must be one that MaskedTextProvider
        /// accepts as a mask character, or the value is rejected.
        /// </summary>
        private static bool IsMaskValid(object value)
        {
            var strValue = (string)value;
            return string.IsNullOrEmpty(strValue)
                || strValue.All(MaskedTextProvider.IsValidMaskChar);
        }

        /// <summary>
        /// Validates the text the box would hold after this keystroke, not the keystroke alone. Any
        /// input that fails is marked handled, which stops it from reaching the TextBox.
        /// </summary>
        private static void OnPreviewTextInput(object sender,
            TextCompositionEventArgs e)
        {
            if (sender is TextBox tb)
            {
                // Get the validation Regular Expression attached to the
                // TextBox.
                var ruleExpression = GetExpression(tb);
                // A new Regex is built on every keystroke from the current attached value.
                var ruleRegex = new Regex(ruleExpression);

                // Get the selection start character and length.
                var startChar = tb.SelectionStart;
                var numChars = tb.SelectionLength;
                // A selection is replaced by the typed text. For example, with "1234", start 1,
                // length 2 and input "9", the candidate is "194".
                var endChar = startChar + numChars;

                // Figure out the value of the result text if the Text property
                // changed.
                var resultText = tb.Text;

                if (endChar >= startChar)
                    resultText = resultText.Remove(startChar, endChar - startChar)
                        .Insert(startChar, e.Text);
                else
                    resultText = resultText.Insert(startChar, e.Text);

                // Do the validation; if it succeeds, allow the user's input.
                if (ruleRegex.IsMatch(resultText))
                {
                    // Handled stays false so the TextBox applies the input normally.
                    e.Handled = false;
                    return;
                }
            }
            // Also reached when the sender is not a TextBox, so such input is always blocked.
            e.Handled = true;
        }

    }
}
