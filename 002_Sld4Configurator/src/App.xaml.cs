/*
 * Sets up global exception reporting, shared defaults and the working directory at construction,
 * and manages the UI language dictionaries for the session. LoadLanguages seeds the language list
 * with en-GB as the neutral entry, then passes each dict_* file from the translations directory
 * beside the executable to AddLanguage. AddLanguage copies files from elsewhere into that
 * directory and takes the culture from the file name. ChangeLanguage swaps a loaded dictionary
 * into the merged resource dictionaries and relies on index 2 holding the neutral dictionary. At
 * startup, a single command-line file is recorded as the config or vehicle path according to its
 * extension.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.IO;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Shapes;
using GspiLibrary;

namespace Sld4Configurator
{
  /// <summary>
  /// Interaction logic for App.xaml
  /// </summary>
  public partial class App : Application
  {
    #region Constructor

    /// <summary>
    /// Both handlers lead to HandleException: the dispatcher event covers exceptions on the UI
    /// thread, and the AppDomain event covers the rest.
    /// </summary>
    public App()
    {
      // Set up exception handling for any unexpected errors
      Application.Current.DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(Current_DispatcherUnhandledException);
      AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

      // The collection must exist before LoadLanguages or AddLanguage add entries to it.
      Languages = new System.Collections.ObjectModel.ObservableCollection<LanguageInfo>();
      // Init the path info.
      ConfigPath = string.Empty;
      VehiclePath = string.Empty;

      // Initialisation of the shared binding object. This must be done before making any attempt to find
      // device configuration schemas or load them.
      SharedInfo.SharedBindings = new SharedBindings();

      // Default to the Master.
      SharedInfo.CardAddress = SharedInfo.CardMaster;
      SharedInfo.NumberOfCards = 1; // Default to a single card. This will be overwritten when a device is connected.

      // Use the actual executing directory of the application when the assembly was called from a shortcut
      // This is essential for loading default style from App.xaml
      System.IO.Directory.SetCurrentDirectory(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location));
    }

    #endregion

    #region Public Properties

    public static string VersionNumber
    {
      get
      {
        System.Reflection.Assembly assembly;

        // Specify the version as the version on the build
        assembly = System.Reflection.Assembly.GetEntryAssembly();
        System.Reflection.AssemblyName aName = assembly.GetName();
        string Version = String.Format(System.Globalization.CultureInfo.InvariantCulture, "Version {0}.{1}.{2}", aName.Version.Major, aName.Version.Minor, aName.Version.Build);

        return Version;
      }
    }

    public static string ExecutablePath
    {
      get
      {
        // CodeBase is a URI, and LocalPath turns it back into a file-system path before the
        // directory is taken.
        Uri codeBase = new Uri(System.Reflection.Assembly.GetEntryAssembly().GetName().CodeBase);
        string path = System.IO.Path.GetDirectoryName(codeBase.LocalPath);
        return path;
      }
    }

    public static string LogsPath
    {
      get
      {
        string commonData = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        // The logs folder sits under the machine-wide application data folder rather than the user
        // profile.
        return System.IO.Path.Combine(commonData.ToString(), "Siemens SLD4 Configurator\\Logs");
      }
    }
    #endregion

    #region Public Members

    /// <summary>
    /// The Vehicle file to be opened at startup
    /// </summary>
    public static string VehiclePath { get; private set; }

    /// <summary>
    /// The Config file to be opened at startup
    /// </summary>
    public static string ConfigPath { get; private set; }

    /// <summary>
    /// Gets and sets the current language for this session
    /// </summary>
    public ResourceDictionary CurrentLanguage { get; private set; }

    /// <summary>
    /// The language that contains the neutral information loaded from the UI definition
    /// </summary>
    public ResourceDictionary NeutralLanguage
    {
      // Assumes at least three merged dictionaries and throws if there are fewer; ChangeLanguage
      // uses the same index.
      get { return Resources.MergedDictionaries[2]; }
    }

    /// <summary>
    /// A list of the avaiable languages for this application
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<LanguageInfo> Languages { get; private set; }

    #endregion

    #region Public Methods

    /// <summary>
    /// Loads the available languages from the Translations dir located beside the executable
    /// </summary>
    public void LoadLanguages()
    {
      CultureInfo neutral = new CultureInfo("en-GB");
      // The neutral entry has no file, which matches ChangeLanguage treating a null argument as a
      // return to the neutral dictionary.
      Languages.Add(new LanguageInfo { AssemblyFile = null, ReadableName = neutral.NativeName, Culture = neutral });

      // The parts are joined by plain concatenation rather than Path.Combine, so any separator
      // must come from DictionaryDirectory's value.
      string directory = ExecutablePath + SharedInfo.DictionaryDirectory;

      if (!Directory.Exists(directory))
      {
        MessageBox.Show(SharedInfo.GetStringResource("loc_Error_NoTranslationDir"),
          SharedInfo.GetStringResource("loc_Caption_Languages"),
          MessageBoxButton.OK,
          MessageBoxImage.Asterisk);
        // With no translations directory, only the neutral entry stays in Languages.
        Sld4MainWindow.Instance.DisableLanguageSelection();
        return;
      }

      DirectoryInfo info = new DirectoryInfo(directory);
      FileInfo[] fis = info.GetFiles("dict_*");
      foreach (FileInfo fi in fis)
      {
        AddLanguage(fi);
      }
    }

    public void AddLanguage(FileInfo info)
    {
      AddLanguage(info, null);
    }

    public void AddLanguage(FileInfo info, CultureInfo culture)
    {
      string directory = ExecutablePath + SharedInfo.DictionaryDirectory;
      // A file whose directory string differs from the translations directory is treated as
      // external and copied in before it is parsed.
      if (System.IO.Path.GetDirectoryName(info.FullName).Equals(directory) == false) // If external dict file given
      {

        // With a culture given, the copy is named dict_<culture> with the source's extension, so
        // culture fr-FR and source french.pot give dict_fr-FR.pot; otherwise the source name is
        // kept.
        string filename = culture != null ? "dict_" + culture.Name : info.Name;
        filename = System.IO.Path.ChangeExtension(filename, System.IO.Path.GetExtension(info.Name));
        // Files with the same base name and any extension are removed, so adding dict_fr-FR.pot
        // deletes an older dict_fr-FR.xaml and each culture keeps one file. An IOException on a
        // delete is ignored.
        IEnumerable<string> existingFiles = Directory.GetFiles(directory).Where(f => System.IO.Path.GetFileNameWithoutExtension(filename)
          .Equals(System.IO.Path.GetFileNameWithoutExtension(f)));
        if (existingFiles != null && existingFiles.Any())
        {
          foreach (string file in existingFiles)
          {
            try
            {
              File.Delete(file);
            }
            catch (IOException) { }
          }
        }

        File.Copy(info.FullName, System.IO.Path.Combine(directory, filename), true);
        // From here on, info points at the copy, so the culture is parsed from the new name.
        info = new FileInfo(System.IO.Path.Combine(directory, filename));
      }


      int pos = info.Name.LastIndexOf('_') + 1;
      // The culture is the text between the last underscore and the last dot: for dict_de-DE.xaml,
      // pos is 5 and the result is de-DE. A name with no dot uses everything after the underscore.
      string cultureStr = info.Name.Contains(".") ? info.Name.Substring(pos, info.Name.LastIndexOf('.') - pos) : info.Name.Substring(pos);
      // en-GB is already present as the neutral entry, so its file is never listed again.
      if (string.Compare(cultureStr, "en-GB", StringComparison.Ordinal) == 0) return;

      try
      {
        // An unknown culture name throws an ArgumentException (or a derived type), which is
        // reported to the user and otherwise ignored.
        CultureInfo ci = new CultureInfo(cultureStr);
        if (Languages.Any(l => l.Culture.Name.Equals(ci.Name)) == false)
        {
          Languages.Add(new LanguageInfo { AssemblyFile = info, ReadableName = ci.NativeName, Culture = ci });
        }
        else
        {
          // A culture already in the list has its entry updated in place rather than added twice.
          LanguageInfo temp = Languages.First(l => l.Culture.Name.Equals(ci.Name));
          temp.AssemblyFile = info;
          temp.ReadableName = ci.NativeName;
          temp.Culture = ci;
        }
      }
      catch (ArgumentException)
      {
        MessageBox.Show(string.Format(CultureInfo.InvariantCulture, SharedInfo.GetStringResource("loc_Error_InvalidCulture"), cultureStr),
          SharedInfo.GetStringResource("loc_Caption_Languages"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
      }
    }

    public void ChangeLanguage(System.IO.FileSystemInfo newLang)
    {
      ResourceDictionary curDict = CurrentLanguage;

      // For the 'Default' Culture with en-GB the neutral resource info at index 2 is all
      // that needs to be used.
      if ((newLang == null) && (Resources.MergedDictionaries.Count > 2))
      {
        if (curDict != Resources.MergedDictionaries[2])
        {
          Resources.MergedDictionaries.Remove(curDict);
        }

        CurrentLanguage = Resources.MergedDictionaries[2];
        return;
      }

      // The extension picks the loader: the dictionary extension is parsed as XAML, and .pot goes
      // to PotResourceReader.
      if (SharedInfo.DictionaryExtension.Equals(System.IO.Path.GetExtension(newLang.Name), StringComparison.OrdinalIgnoreCase))
      {
        using (FileStream stream = new FileStream(newLang.FullName, FileMode.Open, FileAccess.Read))
        {
          CurrentLanguage = (ResourceDictionary)System.Windows.Markup.XamlReader.Load(stream);
        }
      }
      else if (".pot".Equals(System.IO.Path.GetExtension(newLang.Name), StringComparison.OrdinalIgnoreCase))
      {
        CurrentLanguage = PotResourceReader.Load(newLang.FullName);
      }
      else
      {
        MessageBox.Show(SharedInfo.GetStringResource("loc_Error_InvalidDictionary"), SharedInfo.GetStringResource("loc_FatalError"),
          MessageBoxButton.OK, MessageBoxImage.Hand);
        // On an unsupported file, CurrentLanguage and the merged dictionaries stay unchanged.
        return;
      }

      // The new dictionary is added after the neutral one, so its keys take precedence, and it is
      // added before the old one is removed so keys stay resolvable in between.
      Resources.MergedDictionaries.Add(CurrentLanguage);

      // Remove the old language if it isn't the neutral language and doesn't equal the current language.
      if ((curDict != null) && (curDict != Resources.MergedDictionaries[2]))
      {
        Resources.MergedDictionaries.Remove(curDict);
      }
    }
    #endregion

    #region Unhandled Exceptions Methods and Event Handlers

    private static void HandleException(object exceptionObject)
    {
      // The AppDomain event can carry a non-Exception object; the cast then yields null and
      // nothing is shown or logged.
      Exception runTimeEx = exceptionObject as Exception;

      // Exceptions raised through reflection are wrapped in a TargetInvocationException,
      // so report the inner exception instead.
      if ((runTimeEx is System.Reflection.TargetInvocationException) && (runTimeEx.InnerException != null))
      {
        runTimeEx = runTimeEx.InnerException as Exception;
      }

      if (runTimeEx != null)
      {
        MessageBox.Show(SharedInfo.GetStringResource("loc_Fatal_Exception") + ": \r\n" + runTimeEx.Message, SharedInfo.GetStringResource("loc_FatalError"),
          MessageBoxButton.OK, MessageBoxImage.Hand);

        GspiLibrary.GspiDebug.WriteException("Exception Unhandled:", runTimeEx);
      }
    }

    void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
      HandleException(e.Exception);
      // Leaving Handled false keeps WPF's default handling after the message and log entry, so the
      // exception is not swallowed here.
      e.Handled = false;
    }

    void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
      HandleException(e.ExceptionObject);
    }

    #endregion

    #region Event Handlers and Callbacks

    private void Application_Startup(object sender, StartupEventArgs e)
    {
      // Only exactly one argument is considered. A path that matches neither extension leaves both
      // paths empty.
      if (e.Args.Length == 1)
      {
        string param = e.Args[0];
        if (param.EndsWith(SharedInfo.ConfigExtension, StringComparison.OrdinalIgnoreCase))
        {
          ConfigPath = param;
        }
        else if (param.EndsWith(SharedInfo.SimulationExtension, StringComparison.OrdinalIgnoreCase))
        {
          VehiclePath = param;
        }
      }
    }

    #endregion
  }
}
