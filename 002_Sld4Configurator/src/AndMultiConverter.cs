namespace Sld4Configurator
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Windows.Data;

    /// <summary>
    /// This converter only returns true if all of the value are true.
    /// </summary>
    public class AndMultiConverter : IMultiValueConverter
    {
        /// <summary>
        /// Converts source values to a value for the binding target. The data binding engine calls this method when it propagates the values from source bindings to the binding target.
        /// </summary>
        /// <param name="values">The array of values that the source bindings in the MultiBinding produces. 
        /// The value DependencyProperty.UnsetValue indicates that the source binding has no value to provide for conversion.</param>
        /// <param name="targetType">The type of the binding target property.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>
        /// A converted value.If the method returns null, the valid null value is used.A return value of "DependencyProperty.UnsetValue" indicates that the converter did not produce a value.
        /// </returns>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Values that are not bool, such as DependencyProperty.UnsetValue, are ignored rather
            // than counted as false.
            foreach (bool b in values.OfType<bool>())
            {
                if (!b)
                {
                    return false;
                }
            }

            // If there are no bool values at all, the result is true.
            return true;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // Only one-way bindings are supported. Any attempt to convert back throws.
            throw new NotSupportedException();
        }
    }
}
