namespace Sld4Configurator
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;

    /// <summary>
    /// Converts a Vehicle Item error string to a translated error message. 
    /// </summary>
    public class VehicleItemErrorToResourceString : IValueConverter
    {
        /// <summary>
        /// Converts a Vehicle Item error string to a translated error message.
        /// </summary>
        /// <param name="value">Vehicle Item name.</param>
        /// <param name="targetType">Not used.</param>
        /// <param name="parameter">Not used.</param>
        /// <param name="culture">Not used.</param>
        /// <returns>Translated Vehicle Item error.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null item name maps to the generic "not valid" message.
            if (value == null)
            {
                return SharedInfo.GetStringResource("loc_VehicleItemError_NotValid");
            }

            var itemName = (string)value;
            var resourceString = "loc_VehicleItemError_" + itemName;
            var translation = SharedInfo.GetStringResource(resourceString);

            // Without a translation for this item, the binding gets UnsetValue and falls back to
            // its own fallback value.
            if (string.IsNullOrEmpty(translation))
            {
                return DependencyProperty.UnsetValue;
            }

            // A null maximum becomes an empty string, so the {0} placeholder is filled with
            // nothing instead of throwing.
            var max = GspiLibrary.VehicleItem.GetMaxValue(itemName);

            return string.Format(CultureInfo.InvariantCulture, translation, (max ?? string.Empty).ToString());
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
