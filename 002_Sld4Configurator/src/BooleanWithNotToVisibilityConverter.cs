using System;
using System.Windows;
using System.Windows.Data;

namespace Sld4Configurator
{
    /// <summary>
    /// Converts Boolean values to Visibility values
    /// </summary>
    public class BooleanWithNotToVisibilityConverter : IValueConverter
    {
        // This method converts a Boolean value to a Visibility value

        /// <summary>
        /// Converts Boolean values to Visibility values
        /// </summary>
        /// <param name="value">Boolean value to be converted</param>
        /// <param name="targetType">Visibility type</param>
        /// <param name="parameter">Not is treated like a boolean parameter, allowing the user to convert from false to visible/true to visible</param>
        /// <param name="culture">Culture.  Not used.</param>
        /// <returns>Visibility of the element parented by this object</returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            bool not = false;
            Visibility status = Visibility.Visible;

            // The value goes through ToString, so a bool or the text "true"/"false" in any case is
            // accepted. Other text throws FormatException.
            bool val = bool.Parse(value.ToString());

            // A missing parameter means no inversion.
            if (parameter != null)
            {
                not = bool.Parse(parameter.ToString());
            }

            // This is visible exactly when the value differs from the parameter. For example, true
            // with parameter "True" gives Collapsed.
            if ((val == true && not == false) || (not == true && val == false))
            {
                status = Visibility.Visible;
            }
            else
            {
                // Collapsed rather than Hidden, so the element takes no layout space.
                status = Visibility.Collapsed;
            }

            return status;
        }

        // Conversion from a Visibility value to a Boolean value is not used

        /// <summary>
        /// Not Used
        /// </summary>
        /// <exception cref="NotSupportedException">throws to notify that this is not used</exception>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only one-way bindings are supported; binding back throws.
            throw new NotSupportedException();
        }
    }
}
