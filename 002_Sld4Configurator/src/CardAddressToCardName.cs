namespace Sld4Configurator
{
    using System;
    using System.Globalization;
    using System.Resources;
    using System.Windows.Data;
    using System.Windows.Markup;

    /// <summary>
    /// Converts card address to its name. 0 - Slave, 1 - Master, 2... - Slave 1 .. 
    /// </summary>
    /// <seealso cref="System.Windows.Data.IValueConverter" />
    public class CardAddressToCardName : IValueConverter
    {
        /// <summary>
        /// Converts the specified specified card address to card name.
        /// </summary>
        /// <param name="cardAddress">The card address.</param>
        /// <returns>System.String.</returns>
        public static string Convert(int cardAddress)
        {
            // Address 0 and address 2 both show the same plain slave label. From 2 upward the
            // address is shifted down by one, so 2 gives "Slave 1" and 5 gives "Slave 4".
            if (cardAddress == 0)
            {
                return SharedInfo.GetStringResource("loc_Slave");
            }

            if (cardAddress == 1)
            {
                return SharedInfo.GetStringResource("loc_Master");
            }

            cardAddress--;
            return SharedInfo.GetStringResource("loc_Slave") + " " + cardAddress.ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Converts a value. 
        /// </summary>
        /// <param name="value">The value produced by the binding source.</param>
        /// <param name="targetType">The type of the binding target property.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>A converted value. If the method returns null, the valid null value is used.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string result = null;

            // An empty string gives null, which the binding shows as an empty value. A null value
            // throws here, and text that is not a number throws in int.Parse.
            if (value.ToString().Length != 0)
            {
                // The invariant culture is used so that the address string parses the same way
                // whatever the user's locale.
                var cardAddress = int.Parse(value.ToString(), CultureInfo.InvariantCulture);
                result = Convert(cardAddress);
            }

            return result;
        }

        /// <summary>
        /// Converts a value.
        /// </summary>
        /// <param name="value">The value that is produced by the binding target.</param>
        /// <param name="targetType">The type to convert to.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>A converted value. If the method returns null, the valid null value is used.</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // This converter works one way only, from address to name.
            throw new NotSupportedException();
        }
    }
}
