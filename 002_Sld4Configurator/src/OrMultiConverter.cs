using System;
using System.Globalization;
using System.Windows.Data;

namespace Sld4Configurator
{
    /// <summary>
    /// Parses an array of boolean values with an OR operator, any of which is required to be TRUE to return TRUE.
    /// </summary>
    public class OrMultiConverter : IMultiValueConverter
    {
        /// <summary>
        /// Disjunction of Boolean arguments.  Either Boolean argument must be `true` for the result to be `true`.
        /// </summary>
        /// <param name="values">Boolean arguments.</param>
        /// <param name="targetType">Not used.</param>
        /// <param name="parameter">Not used.</param>
        /// <param name="culture">Not used.</param>
        /// <returns>Disjunction of boolean arguments. </returns>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Simply checks if any parameter is true.
            foreach (var value in values)
            {
                // A null, an unset value or any other non-bool counts as false.
                if (value is bool && (bool)value)
                {
                    // Returns at the first true and never inspects the remaining values.
                    return true;
                }
            }

            // An empty array yields false.
            return false;
        }

        /// <summary>
        /// Not supported.
        /// </summary>
        /// <param name="value">Not used.</param>
        /// <param name="targetTypes">Not used.</param>
        /// <param name="parameter">Not used.</param>
        /// <param name="culture">Not used.</param>
        /// <returns>Never returns.</returns>
        /// <exception cref="System.NotSupportedException">Always.</exception>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
