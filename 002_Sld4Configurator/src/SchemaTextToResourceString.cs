namespace Sld4Configurator
{
    using System;
    using System.Globalization;
    using System.Windows.Data;

    /// <summary>
    /// Converts a schema text (a group name, item title or choice text, which the string table holds
    /// under the text itself) to its translation; a text with no entry is shown as it is.
    /// </summary>
    public class SchemaTextToResourceString : IValueConverter
    {
        /// <summary>
        /// Converts a schema text to its translation.
        /// </summary>
        /// <param name="value">The schema text.</param>
        /// <param name="targetType">Not used.</param>
        /// <param name="parameter">Not used.</param>
        /// <param name="culture">Not used.</param>
        /// <returns>The translated text, or the text itself.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var text = value as string;
            return string.IsNullOrEmpty(text) ? text : SharedInfo.GetStringResource(text, true);
        }

        /// <summary>
        /// Not supported.
        /// </summary>
        /// <param name="value">Not used.</param>
        /// <param name="targetType">Not used.</param>
        /// <param name="parameter">Not used.</param>
        /// <param name="culture">Not used.</param>
        /// <returns>Never returns.</returns>
        /// <exception cref="System.NotSupportedException">Always.</exception>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
