using System;
using GspiLibrary;
using System.IO;

namespace Sld4Configurator
{
  /// <summary>
  /// Class to house global properties and constant values to be shared globally.
  /// </summary>
  public static class SharedInfo
  {
    public const string ConfigExtension = ".conf";
    public const string SchemaExtension = ".mid";
    public const string SchemaGroupingExtension = ".grp";
    public const string DictionaryExtension = ".xaml";
    public const string SimulationExtension = ".veh";
    public const string FirmwareExtension = ".fwr";

    public const string DigitalOutputSchemaName = "Digital Outputs";

    // Directory that holds translation dictionaries
    public const string DictionaryDirectory = "\\Translations";

    // Chip type for loading chip specific configuration information
    public const string StmChipType = "STM32_High-density_256K";

    // Directory that holds configuration definition files
    public const string SchemaDirectoryName = "ConfigurationDefinitions";

    // Card Address of Master in device
    public const int CardMaster = 1;

    public static IGSPI Gspi { get; set; }

    public static SharedBindings SharedBindings { get; set; }

    public static byte CardAddress { get; set; }

    public static int NumberOfCards { get; set; }

    public static DeviceDetails ConnectedDeviceDetails { get; set; }

    /// <summary>
    /// Simple property to get the common directory path for all configuration definition (schema) files
    /// </summary>
    public static string SchemaDirectoryPath
    {
      get
      {
        string commonData = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return System.IO.Path.Combine(commonData.ToString(), "Siemens SLD4 Configurator\\ConfigurationDefinitions");
      }
    }

    /// <summary>
    /// Use this utility function instead of explicitly calling the FindResource on
    /// the Application.Current object, so the resource finding is consistent
    /// and avoids timing related issues that would frequently make this call invalid.
    /// </summary>
    /// <param name="key"></param>
    /// <returns></returns>
    public static string GetStringResource(string key)
    {
      // An item without <help> has no HelpText, and TryFindResource throws on a null key.
      if (key == null) { return string.Empty; }
      object resource = System.Windows.Application.Current.TryFindResource(key);
      if (resource != null) { return (string)resource; }
      return string.Empty;
    }

    /// <summary>
    /// Overload that allows you to pass in an optional flag and have the key returned as the default value
    /// if the resource could not be found. This is useful in development as during translations it can often
    /// be left out, and also if this function returns null in a binding instead of a blank value the warnings
    /// in the designer become very obscure.
    /// </summary>
    /// <param name="key"></param>
    /// <param name="returnKeyAsDefault"></param>
    /// <returns></returns>
    public static string GetStringResource(string key, bool returnKeyAsDefault)
    {
      string res = GetStringResource(key);
      if (returnKeyAsDefault && string.IsNullOrEmpty(res))
      {
        res = key;
      }
      return res;
    }

  }
}
