using System;
using System.Globalization;
using System.Windows.Data;

namespace Sld4Configurator
{
  /// <summary>
  /// Works as a converter for binding conversion during UI shown as Card Address current values.
  /// </summary>
  public class CardAddressToZeroBased : IValueConverter
  {
    /// <summary>
    /// Converts cardaddress value into value used in UI (card address minus one)
    /// </summary>
    /// <param name="value"></param>
    /// <param name="targetType"></param>
    /// <param name="parameter"></param>
    /// <param name="culture"></param>
    /// <returns></returns>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      // An empty string gives null. Non-numeric text makes int.Parse throw.
      if (value.ToString().Length != 0)
      {
        int CurValue = int.Parse(value.ToString(), System.Globalization.CultureInfo.InvariantCulture);
        // The master card address 1 is shown as 0.
        return (CurValue -= 1);
      }
      return null;
    }

    /// <summary>
    /// Converts value used in UI (card address minus one) into card address value
    /// </summary>
    /// <param name="value"></param>
    /// <param name="targetType"></param>
    /// <param name="parameter"></param>
    /// <param name="culture"></param>
    /// <returns></returns>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      if (value.ToString().Length != 0)
      {
        int CurValue = int.Parse(value.ToString(), System.Globalization.CultureInfo.InvariantCulture);
        // The shown 0 goes back to card address 1, the master.
        return (CurValue += 1);
      }
      return null;
    }
  }
}
