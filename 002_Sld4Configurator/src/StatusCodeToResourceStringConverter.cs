/*
 * Turns device log events into readable, localized text, and shows raw debug bytes as decimal
 * numbers. WPF multi-bindings call Convert, and code calls the typed static overload, which packs
 * the same four fields into an array. Both paths go through one private method. It builds a
 * resource key from the extension id and status code and looks it up. For two known codes it fills
 * a {0} placeholder with an area or sensor name taken from the additional data bytes. It then
 * falls back to a generic status text if nothing was found, and marks events that have cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using GspiLibrary;
using System.Collections.ObjectModel;

namespace Sld4Configurator
{
    public class StatusCodeToResourceStringConverter : System.Windows.Data.IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            return ConvertToResourceString(values);
        }

        /// <summary>
        /// The array order (ext id, status code, additional data, event active) must match the
        /// order of the values the multi-binding supplies, because the private method reads them by
        /// index.
        /// </summary>
        public static string ConvertToResourceString(byte extId, byte statusCode, Collection<byte> additionalData, int? eventActive)
        {
            object[] values = new object[] { extId, statusCode, additionalData, eventActive };
            return ConvertToResourceString(values);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// This function converts the log event into a printable resource string.
        /// </summary>
        /// <param name="values">List of parameters, retrieved from the log message</param>
        private static string ConvertToResourceString(object[] values)
        {
            // Only values[0] and values[1] are used, as two-digit uppercase hex, so they must be
            // integral types. For example, ext id 0x65 with status 0x01 gives
            // "loc_Status_0x65_0x01".
            string resourceString = string.Format(CultureInfo.CurrentCulture, "loc_Status_0x{0:X2}_0x{1:X2}", values);
            string result = SharedInfo.GetStringResource(resourceString);
            // A null value, or one that is not a byte collection, becomes empty, so the count
            // checks below fail and the Unknown text is used.
            Collection<byte> additionalData = (values[2] as Collection<byte>) ?? new Collection<byte>();
            // Parsing the ToString form accepts any boxed numeric type, but the value must lie in
            // 0 to 255 or byte.Parse throws.
            switch (byte.Parse(values[0].ToString(), CultureInfo.InvariantCulture))
            {
                case 0x60:      // SYS
                    switch (byte.Parse(values[1].ToString(), CultureInfo.InvariantCulture))
                    {
                        case 0x10:
                        case 0x11:
                            if (additionalData.Count >= 2 && ((additionalData[1] & 0x80) == 0)) // check valid expanded range bit
                            {
                                // Byte 1 supplies the low seven bits and byte 0 is shifted up by
                                // seven. For example, [0x01, 0x05] gives 0x05 | 0x80 = 0x85, so
                                // the key is "loc_Area_0x85".
                                byte area = (byte)((additionalData[1] & 0x7f) | ((additionalData[0] & 0x7f) << 7));
                                string areaString = SharedInfo.GetStringResource(string.Format(CultureInfo.CurrentCulture, "loc_Area_0x{0:X2}", area));
                                // The looked-up status text is used as a format string, and its
                                // {0} receives the area name. An empty status text stays empty and
                                // is handled by the fallback below.
                                result = string.Format(CultureInfo.CurrentCulture, result, areaString);
                            }
                            else
                            {
                                result = string.Format(CultureInfo.CurrentCulture, result, SharedInfo.GetStringResource("loc_Unknown"));
                            }
                            break;
                    }
                    break;
                case 0x65:      // HDI
                case 0x66:      // HDI
                    switch (byte.Parse(values[1].ToString(), CultureInfo.InvariantCulture))
                    {
                        case 0x01:
                            if (additionalData.Count >= 1 && ((additionalData[0] & 0x80) == 0)) // check valid sensor bit
                            {
                                // Bit 7 is clear here, so the number is 0 to 127 and goes into the
                                // key in decimal, for example "loc_Sensor_5".
                                byte sensorNumber = additionalData[0]; // assume byte 0 is sensor number
                                string sensorAreaString = SharedInfo.GetStringResource(string.Format(CultureInfo.CurrentCulture, "loc_Sensor_{0}", sensorNumber));
                                result = string.Format(CultureInfo.CurrentCulture, result, sensorAreaString);
                            }
                            else
                            {
                                result = string.Format(CultureInfo.CurrentCulture, result, SharedInfo.GetStringResource("loc_Unknown"));
                            }
                            break;
                    }
                    break;
            }

            // An empty result covers both a missing key and an empty resource. The unformatted key
            // is written to the debug log.
            if (string.IsNullOrEmpty(result))
            {
                result = SharedInfo.GetStringResource("loc_Status_0x60_0x00");
                GspiDebug.WriteDebugGeneral("Status code could not be found in dictionary: " + resourceString);
            }

            // Only an event-active value that parses to exactly 0 appends the cleared suffix; null
            // or non-zero leaves the text as it is. The length check lets bindings that supply
            // only three values skip this step.
            if (values.Length > 3 && values[3] != null && int.Parse(values[3].ToString(), CultureInfo.InvariantCulture) == 0)
            {
                // event cleared
                result = result + " " + SharedInfo.GetStringResource("loc_EventCleared");
            }

            return result;
        }
    }

    /// <summary>
    /// This converter is for some debug data which is a byte array - but it just displays them on the UI as ints 
    /// which is more human readable.
    /// </summary>
    public class ByteArrayToStringOfIntegers : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a Collection<byte>, otherwise log is null and reading Count
            // throws.
            Collection<byte> log = value as Collection<byte>;
            string result = string.Empty;
            for (int i = 0; i < log.Count; i++)
            {
                // Every byte is followed by two spaces, so {1, 200} gives "1  200  ", with
                // trailing spaces.
                result += log[i].ToString(CultureInfo.InvariantCulture) + "  ";
            }
            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
