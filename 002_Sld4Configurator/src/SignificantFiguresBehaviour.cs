namespace Sld4Configurator
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    using TypeExtensions;

    /// <summary>
    /// Class SignificantFiguresBehaviour.
    /// </summary>
    public static class SignificantFiguresBehaviour
    {
        /// <summary>
        /// The significant figures property
        /// </summary>
        public static readonly DependencyProperty SignificantFiguresProperty =
            DependencyProperty.RegisterAttached(
            "SignificantFigures",
            typeof(int),
            typeof(SignificantFiguresBehaviour),
            new FrameworkPropertyMetadata(0,
                new PropertyChangedCallback(OnSignificantFiguresChanged)));

        /// <summary>
        /// Gets the significant figures.
        /// </summary>
        /// <param name="d">The d.</param>
        /// <returns>System.Int32.</returns>
        public static int GetSignificantFigures(DependencyObject d)
        {
            return (int)d.GetValue(SignificantFiguresProperty);
        }

        /// <summary>
        /// Sets the significant figures.
        /// </summary>
        /// <param name="d">The d.</param>
        /// <param name="value">The value.</param>
        public static void SetSignificantFigures(DependencyObject d, int value)
        {
            d.SetValue(SignificantFiguresProperty, value);
        }

        /// <summary>
        /// Called when [significant figures changed].
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <param name="args">The <see cref="DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
        private static void OnSignificantFiguresChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            var aTextBox = obj as TextBox;

            if (aTextBox != null)
            {
                // The new value is a boxed int, so it is never null and the handler is added again
                // on every change. Setting the property to 0 disables the check only through the
                // test in OnPreviewTextInput.
                if (args.NewValue != null)
                {
                    // register PreviewTextInput event handler
                    aTextBox.PreviewTextInput += OnPreviewTextInput;
                }
                else
                {
                    aTextBox.PreviewTextInput -= OnPreviewTextInput;
                }
            }
        }

        /// <summary>
        /// Handles the <see cref="E:PreviewTextInput" /> event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="TextCompositionEventArgs"/> instance containing the event data.</param>
        private static void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox != null)
            {
                var maxSignificantFigures = GetSignificantFigures(textBox);
                // A limit below 1 lets every keystroke through.
                if (maxSignificantFigures < 1)
                {
                    return;
                }

                var startIndex = textBox.SelectionStart;
                var selectionLength = textBox.SelectionLength;
                var endIndex = startIndex + selectionLength;

                // The text is rebuilt as it would look after the keystroke, with any selection
                // replaced, so that the check judges the final value and not only the typed
                // character.
                var newContent = textBox.Text;

                if (startIndex >= newContent.Length)
                {
                    newContent = newContent + e.Text;
                }
                else if (endIndex > startIndex)
                {
                    // text will be removed
                    // first delete selected text, then insert new one
                    newContent = newContent.Remove(startIndex, endIndex - startIndex).Insert(startIndex, e.Text);
                }
                else
                {
                    // text will be inserted in place of startindex
                    newContent = newContent.Insert(startIndex, e.Text);
                }

                // handle minus sign
                if (newContent == "-")
                {
                    // A lone minus sign cannot be parsed yet but starts a valid negative number,
                    // so it is allowed.
                    e.Handled = false;
                    return;
                }

                // convert it into 3.15159|26535 form to count digits
                decimal d;
                // Text that does not parse as a decimal in the current culture is rejected,
                // because the input falls through to the handled line.
                if (decimal.TryParse(newContent, out d))
                {
                    // The rounding keeps the input only when it loses nothing. With a limit of 3,
                    // 123 is accepted but 123.2 rounds to 123 and is rejected.
                    var rounded = decimal.Round(d.ToSignificantFigures(maxSignificantFigures), maxSignificantFigures);

                    // equal means number of significant digits in whole number is equal or less than maxSignificantFigures
                    // for example 123.25 clamps to 123
                    if (rounded == d)
                    {
                        e.Handled = false;
                        return;
                    }
                }
            }

            // Marking the event handled blocks the typed text from reaching the box.
            e.Handled = true;
        }
    }
}
