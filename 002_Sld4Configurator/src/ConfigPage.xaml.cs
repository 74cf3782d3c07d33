/*
 * Drives the configuration page. It loads a device schema into a SchemaParser held by
 * ConfigPageViewModel, binds that parser to an empty document, a saved .conf XML file or data read
 * from the device, and shows the parser's top-level groups as tabs. The digital output group is
 * edited through a separate DigitalOutputViewModel, so UpdateDigitalOutput copies item values into
 * the view model after each load and copies them back to the items before validating, saving or
 * writing. Device reads and writes run on background threads, and the SharedInfo.SharedBindings
 * flags IsCommunicating and HasOpenDocument track that shared state. LoadSchema must run before
 * any binding, because it replaces Model.Parser and refills the first merged resource dictionary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Xml.Linq;
using GspiLibrary;
using Microsoft.Win32;

namespace Sld4Configurator
{
  /// <summary>
  /// Interaction logic for ConfigPage.xaml
  /// </summary>
  [SuppressMessage("Microsoft.Usage", "CA2236:CallBaseClassMethodsOnISerializableTypes", Justification = "Not Serializable")]
  public sealed partial class ConfigPage : Page
  {
    /// <summary>
    /// Tab index saved by Read_Click when the connected device matches the loaded schema, so
    /// ReadComplete can reselect that tab; null when there is nothing to restore.
    /// </summary>
    private int? selectedIndex;
    /// <summary>
    /// The reader in progress. Read_Click sets it, and ReadComplete or ReadError detaches its
    /// handlers and clears it, so each read uses a fresh instance.
    /// </summary>
    private ReadConfiguration readConfiguration;
    public string CombineOutputsVisible = "Hidden";

    public ConfigPage()
    {
      // Check if folder exists and if not, create one
      DirectoryInfo schemaDirectory = new DirectoryInfo(SharedInfo.SchemaDirectoryPath);
      // The schema folder must exist before any schema lookup; it is created on first start.
      if (!schemaDirectory.Exists)
      {
        try
        {
          Directory.CreateDirectory(schemaDirectory.FullName);
        }
        catch (IOException)
        {
          MessageBox.Show(SharedInfo.GetStringResource("loc_Error_NoSchemaFolder"), SharedInfo.GetStringResource("loc_FatalError"), MessageBoxButton.OK, MessageBoxImage.Error);
          // Returning before InitializeComponent leaves the controls and Model unset, so nothing
          // else may run once Shutdown has been requested.
          Application.Current.Shutdown(exitCode: 1);
          return;
        }
      }

      InitializeComponent();
      this.Model = new ConfigPageViewModel();
      this.DataContext = this.Model;

      // A configuration path given to the application is opened as soon as the page exists, after
      // Model and DataContext are set.
      if (App.ConfigPath != string.Empty)
      {
        LoadConfig(App.ConfigPath);
      }
    }

    /// <summary>
    /// Matches StepProgress so the write thread can queue progress updates on the page's
    /// Dispatcher.
    /// </summary>
    private delegate void RunFunction(object sender, ProgressChangedEventArgs e);

    private delegate void SetMinMax(object sender, MinMaxEventArgs e);

    public ConfigPageViewModel Model
    {
      get;
      set;
    }

    /// <summary>
    /// Null-safe path to the current parser; returns null before a schema is loaded or after
    /// Close_Click clears it.
    /// </summary>
    public SchemaParser Parser
    {
      get
      {
        if (this.Model == null)
        {
          return null;
        }

        return this.Model.Parser;
      }
    }

    /// <summary>
    /// Schema of the loaded parser; Read_Click compares its firmware and part number with the
    /// device.
    /// </summary>
    private SchemaInfo CurrentSelection
    {
      get
      {
        if (this.Parser == null)
        {
          return null;
        }

        return this.Parser.Info;
      }
    }

    /// <summary>
    /// Returns the save dialog's result: true when a file was written, false or null when it was
    /// cancelled. It also returns false when the user declines to save data that fails validation.
    /// </summary>
    public bool? SaveConfig()
    {
      // Digital output edits live only in the view model, so they are copied into the items before
      // validation; this step is skipped when no document is open.
      if (SharedInfo.SharedBindings.HasOpenDocument)
      {
        this.UpdateDigitalOutput(false);
      }

      // Valid data goes straight to the dialog. Invalid data, or a missing parser, needs the user
      // to answer Yes to the warning first.
      if ((this.Parser != null && this.Parser.ValidateSchemaData()) || MessageBox.Show(SharedInfo.GetStringResource("loc_Warning_SchemaInvalid"), SharedInfo.GetStringResource("loc_Warning_SchemaInvalidTitle"), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
      {
        SaveFileDialog sfd = new SaveFileDialog();
        sfd.DefaultExt = ".conf";
        sfd.Filter = string.Format(CultureInfo.CurrentCulture, "SLD4 Configuration File (*{0})|*{0}", ".conf");
        sfd.FileName = "*.conf";
        sfd.RestoreDirectory = true;
        bool? result = sfd.ShowDialog();
        // The file is written first, and then the items and the digital output view model are
        // saved, the same calls the device write makes when it finishes.
        if (result == true)
        {
          this.Parser.Save(sfd.FileName);
          this.Parser.Items.Save();
          this.Model.DigitalOutput.Save();
        }

        return result;
      }

      return false;
    }

    // Provides the current schema items to the interface again
    public void ReloadInterface(bool updateDigitalIOSource)
    {
      // Nothing to show until a schema has been loaded and bound.
      if (this.Parser == null || this.Parser.Items == null)
      {
        return;
      }

      this.UpdateDigitalOutput(updateDigitalIOSource);
      // The digital output group is left out as a raw item tab and replaced by the view model,
      // which is always added as the last tab.
      IEnumerable<object> sections = this.Parser.Items.Children
        .Where(c => c.Name != "Digital Outputs" && c.Name != "DigitalOutputs")
        .Select(c => (object)c)
        .Concat(new object[] { this.Model.DigitalOutput });

      // Setting to null forces update for repeated schemas
      tabConfig.ItemsSource = null;
      tabConfig.ItemsSource = sections;
      // The first tab is reselected and the help text reset after every rebuild; ReadComplete may
      // select a different tab afterwards.
      tabConfig.SelectedIndex = 0;
      txtHelp.Text = SharedInfo.GetStringResource("loc_DefaultHelpText");
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
      // Closing discards the parser without saving, so the user has to confirm it.
      if (MessageBox.Show(SharedInfo.GetStringResource("loc_ConfigCheckClose"), SharedInfo.GetStringResource("loc_Configuration"), MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
      {
        this.Model.Parser = null;
        SharedInfo.SharedBindings.HasOpenDocument = false;
      }
    }

    // Returns true if the configuration should be written after this call independently
    // of whether the conversion was necessary or not
    private bool ConvertConfiguration()
    {
      // Conversion is considered only when the loaded schema does not match the connected device.
      // It returns true only when a conversion was actually done.
      if (this.Model.CurrentDeviceSchemaMatch == false)
      {
        SchemaInfo connectedDevice = SchemaParser.ConnectedDeviceSchema;
        // The device's schema file must validate; otherwise an error is shown and false is
        // returned.
        if (SchemaValidation.ValidateSchema(connectedDevice.FilePath))
        {
          // A mismatch without a difference in firmware or part number falls through and returns
          // false.
          if (connectedDevice.FirmwareVersion != this.Model.CurrentSchema.FirmwareVersion || connectedDevice.HardwarePartNumber != this.Model.CurrentSchema.HardwarePartNumber)
          {
            if (MessageBox.Show(SharedInfo.GetStringResource("loc_ConfigChangedVersion"), SharedInfo.GetStringResource("loc_Configuration"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
            {
              return false;
            }

            // Convert schemas
            ItemGroup oldItems = this.Model.Parser.Items;

            // oldItems is read before this call because the call replaces Model.Parser, so the
            // values being carried over must already be held.
            ConvertConfiguration(connectedDevice, oldItems);

            return true;
          }
        }
        else
        {
          MessageBox.Show(SharedInfo.GetStringResource("loc_Error_SchemaInvalid"), SharedInfo.GetStringResource("loc_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
      }

      return false;
    }

    // Method to convert the old configuration values to the new schema and then open the new schema
    private void ConvertConfiguration(SchemaInfo newSchema, ItemGroup oldItems)
    {
      // Load the new schema
      LoadSchema(newSchema);

      // LoadSchema has already refreshed the menus. This second parser takes the values converted
      // from oldItems and replaces the one LoadSchema created.
      SchemaParser converter = new SchemaParser(newSchema, "Configuration");
      converter.ConvertToSchema(oldItems, false);
      this.Model.Parser = converter;

      ReloadInterface(true);
    }

    private void Convert_Click(object sender, RoutedEventArgs e)
    {
      this.ConvertConfiguration();
    }

    private void Write_Click(object sender, RoutedEventArgs e)
    {
      // Pushes the digital output view model into the items so that validation and the write both
      // include those edits.
      this.UpdateDigitalOutput(false);
      if (this.Parser.ValidateSchemaData())
      {
        // When a Loop or Lane tab has changed, SwitchConfig is set to Disabled in the items before
        // the write, so the device receives that value together with the changes.
        if (this.SwitchConfigIsEnabled() && this.LoopOrLaneIsDirty())
        {
          this.DisableSwitchConfig();
          MessageBox.Show(SharedInfo.GetStringResource("loc_FollowingConfigWrite"), SharedInfo.GetStringResource("loc_ConfigSwitchesDisabled"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        // If the loaded schema does not match the device, the write goes ahead only when the user
        // agrees and the conversion runs; any other outcome ends the write here.
        if (this.Model.CurrentDeviceSchemaMatch == false)
        {
          if (this.ConvertConfiguration() == false)
          {
            return;
          }
        }

        SharedInfo.SharedBindings.IsCommunicating = true;
        // The device write runs on a background thread; IsCommunicating stays true until
        // WriteDataToDevice finishes.
        new Thread(WriteDataToDevice) { IsBackground = true }.Start();
      }
      else
      {
        MessageBox.Show(SharedInfo.GetStringResource("loc_Error_InvalidConfig"), SharedInfo.GetStringResource("loc_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
      }
    }

    /// <summary>
    /// Sends the schema items to the device as message sets and then reports one summary message
    /// box.
    /// </summary>
    private void WriteDataToDevice()
    {
      int repeat = 0;
      bool receivedReplyError = false;
      bool otherError = false;
      List<Item> allNoReply = new List<Item>();
      List<Item> allReply = new List<Item>();

      // Runs on a background thread. Each message set is sent as one sequence, and a set answered
      // with a reply error is sent again, up to five times in a row; a set that succeeds resets
      // the retry counter.
      List<Item> items = this.Parser.GetSchemaItems(true);
      // Items are grouped into the message sets that are sent one at a time below.
      List<List<Item>> messageSets = SchemaParser.GetMessagesForItems(items);

      // Write an eeprom application of some item with the proper string format to the module.
      GenericModule module = new GenericModule(SharedInfo.Gspi);

      // The loop index is also lowered inside the body to repeat a set, so this is not a plain
      // pass over the sets.
      for (int set = 0; set < messageSets.Count; set++)
      {
        List<Item> messageSet = messageSets[set];
        // A lost connection stops the loop before the next send, including before a retry.
        if (!SharedInfo.SharedBindings.IsConnected)
        {
          break;
        }

        try
        {
          // Items returned by SetItems are collected and reported later as not acknowledged; they
          // do not cause a retry.
          IEnumerable<Item> results = module.SetItems(SharedInfo.CardAddress, messageSet);
          // The call is marshalled to the UI thread with a null sender and sets the progress bar
          // to 100 percent after each set.
          this.Dispatcher.BeginInvoke(new RunFunction(this.StepProgress), null, new ProgressChangedEventArgs(100, null));
          allNoReply.AddRange(results);
          repeat = 0;
          // The resent set went through, so its earlier reply errors no longer count.
          allReply.Clear();
          receivedReplyError = false;
        }
        catch (GspiMessageStatusException exc)
        {
          // Due to sequence manager, we don't know which messages were responded to, we can only repeat the communication a several times.
          if (exc.Status < GspiMessageStatus.MessageErrors)
          {
            repeat++;
            // The fifth consecutive reply error stops the write, leaving repeat at 5. The closing
            // branches use repeat < 5 to tell an exhausted retry apart from a recoverable one.
            if (repeat > 4) // If we repeat 5 times that's enough
            {
              break;
            }

            // Reply came with error, therefore we retry the sequence write for all messages in this messageSet.
            foreach (var item in messageSet)
            {
              // Every item of the failed set is recorded, because the code cannot tell which
              // message in the set failed.
              allReply.Add(item);
            }

            receivedReplyError = true;
            this.Dispatcher.BeginInvoke(new RunFunction(this.StepProgress), null, new ProgressChangedEventArgs(100, null));
            // Lowering set undoes the loop's increment, so the same set is sent again. For
            // example, set 2 failing three times and then passing sends set 2 four times and
            // leaves repeat at 0.
            set--;
          }
          else
          { // OH NO! Something bad happend. Better to stop trying.
            // Any status other than a reply error ends the loop at once and is reported like a
            // lost connection.
            otherError = true;
            break;
          }
        }
      }

      // A disconnect or non-retryable error takes priority over every other outcome.
      if (!SharedInfo.SharedBindings.IsConnected || otherError)
      {
        MessageBox.Show(SharedInfo.GetStringResource("loc_Error_WriteConnectionLost"), SharedInfo.GetStringResource("loc_Caption_ConnectionLost"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
      }
      else if (allNoReply.Count != 0 || (receivedReplyError && repeat < 5))
      {
        // The warning lists each failure kind that applies; the items themselves go only to the
        // debug log.
        string resultText = SharedInfo.GetStringResource("loc_Caption_WriteConfigFailed") + "\n\n";

        // Not-acknowledged items are reported even when the retries for a set ran out.
        if (allNoReply.Count != 0)
        {
          string noacklist = string.Empty;

          foreach (Item s in allNoReply)
          {
            noacklist = noacklist + s + ", ";
          }

          GspiDebug.WriteDebugGeneral("No Acknowledge: " + noacklist);
          resultText = resultText + SharedInfo.GetStringResource("loc_WriteNotAcknowledged") + "\n";
        }

        // The reply error part appears only while retries were still left.
        if (receivedReplyError && repeat < 5)
        {
          string replyerr = string.Empty;

          foreach (Item s in allReply)
          {
            replyerr = replyerr + s + ", ";
          }

          GspiDebug.WriteDebugGeneral("Reply Error: " + replyerr);
          resultText = resultText + SharedInfo.GetStringResource("loc_WriteMessagesFailed") + "\n";
        }

        MessageBox.Show(resultText, SharedInfo.GetStringResource("loc_Caption_MessagesFailed"), MessageBoxButton.OK, MessageBoxImage.Warning);
      }
      else if (repeat >= 5)
      {
        // All five tries of one set failed and no items were returned as not acknowledged.
        MessageBox.Show(SharedInfo.GetStringResource("loc_Error_NoDataReceived"), SharedInfo.GetStringResource("loc_Caption_MessagesFailed"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
      }
      else if (allNoReply.Count == 0)
      {
        // Reached only when there was no disconnect, no error, no unacknowledged item and no
        // exhausted retry.
        MessageBox.Show(SharedInfo.GetStringResource("loc_ConfigWriteSuccess"), SharedInfo.GetStringResource("loc_Caption_Success"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
      }

      // Items and digital outputs are saved whatever the outcome, before the busy flag is cleared.
      this.Parser.Items.Save();
      this.Model.DigitalOutput.Save();
      SharedInfo.SharedBindings.IsCommunicating = false;
    }

    private void Read_Click(object sender, RoutedEventArgs e)
    {
      // Reading replaces the open document, so the user has to confirm first when one is open.
      if (!SharedInfo.SharedBindings.HasOpenDocument || MessageBox.Show(SharedInfo.GetStringResource("loc_ConfigLossOfData"), SharedInfo.GetStringResource("loc_Warning"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
      {
        SharedInfo.SharedBindings.IsCommunicating = true;
        GenericModule module = new GenericModule(SharedInfo.Gspi);
        PeripheralTypeDataItem peripheralData;

        try
        {
          peripheralData = module.GetPeripheralData(SharedInfo.CardAddress);
          // The device matches the loaded schema only if both the firmware and the part number are
          // equal.
          bool currentSchemaCompatible = (this.CurrentSelection != null && peripheralData.FirmwareFullVersion == this.CurrentSelection.FirmwareVersion && peripheralData.HardwarePartNumber == this.CurrentSelection.HardwarePartNumber);
          // The current tab is remembered only when the schema stays the same, because tab
          // positions then mean the same groups after the read.
          this.selectedIndex = currentSchemaCompatible ? (int?)this.tabConfig.SelectedIndex : null;
          IEnumerable<SchemaInfo> fileSchemas = SchemaParser.GetSchemas();
          // The device's schema is looked up among the schema files by part number and firmware.
          SchemaInfo schema = fileSchemas.SingleOrDefault(s => s.HardwarePartNumber == peripheralData.HardwarePartNumber && s.FirmwareVersion == peripheralData.FirmwareFullVersion);
          if (schema != null)
          {
            SchemaParser oldParser = this.Parser;
            this.LoadSchema(schema);
            // An unchanged parser means LoadSchema failed and has already shown its error, so the
            // read is abandoned.
            if (this.Parser == oldParser)
            {
              SharedInfo.SharedBindings.IsCommunicating = false;
              return;
            }

            // The new parser starts from an empty document that the background read then fills.
            this.Parser.BindToEmptyDocument(false);

            this.readConfiguration = new ReadConfiguration(this);
            this.readConfiguration.ProgressUpdate += StepProgress;
            this.readConfiguration.ReadComplete += ReadComplete;
            this.readConfiguration.ReadError += ReadError;

            progressConfiguration.Visibility = System.Windows.Visibility.Visible;
            progressConfiguration.Value = 0;
            // The parser is passed as the thread's start argument to ReadData; the progress bar is
            // shown and reset to 0 before the thread starts.
            new Thread(this.readConfiguration.ReadData) { IsBackground = true }.Start(this.Parser);

          }
          else
          {
            MessageBox.Show(SharedInfo.GetStringResource("loc_Error_SchemaNotFoundForRead"), SharedInfo.GetStringResource("loc_Caption_SchemaNotFound"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
            SharedInfo.SharedBindings.IsCommunicating = false;
          }
        }
        catch (GspiMessageStatusException em)
        {
          MessageBox.Show(SharedInfo.GetStringResource("loc_Error_FirmwareVersionNotReceived"), SharedInfo.GetStringResource("loc_Error"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
          GspiDebug.WriteDebugGspiInterrogationResponseStatus("ConfigReadClick", em.Status);
          SharedInfo.SharedBindings.IsCommunicating = false;
        }
      }
    }

    private void StepProgress(object sender, ProgressChangedEventArgs e)
    {
      // Progress is shown as the percentage carried by the event argument.
      this.progressConfiguration.Value = e.ProgressPercentage;
    }

    private void ReadError(object sender, ErrorEventArgs e)
    {
      // Cannot close the document because it may continue to read the data
      SharedInfo.SharedBindings.HasOpenDocument = false;
      SharedInfo.SharedBindings.IsCommunicating = false;
      // detach events
      this.readConfiguration.ProgressUpdate -= StepProgress;
      this.readConfiguration.ReadComplete -= ReadComplete;
      this.readConfiguration.ReadError -= ReadError;
      this.readConfiguration = null;
      this.progressConfiguration.Visibility = Visibility.Collapsed;
    }

    private void ReadComplete(object sender, EventArgs e)
    {
      this.ReloadInterface(true);
      SharedInfo.SharedBindings.IsCommunicating = false;
      SharedInfo.SharedBindings.HasOpenDocument = true;
      SharedInfo.SharedBindings.IsCommunicating = false;
      // A saved index of 0 or null both select the first tab. For example, a read started on tab 3
      // with a matching schema reselects tab 3.
      this.tabConfig.SelectedIndex = this.selectedIndex > 0 ? (int)this.selectedIndex : 0;
      this.selectedIndex = null;

      // detach events
      this.readConfiguration.ProgressUpdate -= StepProgress;
      // Detaching and clearing the reader lets the next Read_Click create and wire a new one.
      this.readConfiguration.ReadComplete -= ReadComplete;
      this.readConfiguration.ReadError -= ReadError;
      this.readConfiguration = null;
      this.progressConfiguration.Visibility = Visibility.Collapsed;
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
      if (!SharedInfo.SharedBindings.HasOpenDocument || MessageBox.Show(SharedInfo.GetStringResource("loc_ConfigLossOfData"), SharedInfo.GetStringResource("loc_Warning"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
      {
        SchemaInfo newSchema = null;
        // With no connected device the user chooses a schema; otherwise the connected device's
        // schema is used without asking.
        if (SharedInfo.ConnectedDeviceDetails == null)
        {
          SelectSchemaDialog schemaSelection = new SelectSchemaDialog();
          schemaSelection.Left = Sld4MainWindow.Instance.Left + 20;
          schemaSelection.Top = Sld4MainWindow.Instance.Top + 20;
          // The dialog is placed 20 units right of and below the main window's top-left corner;
          // cancelling ends New without changes.
          if (schemaSelection.ShowDialog() == true)
          {
            newSchema = schemaSelection.SelectedSchema;
          }
          else
          {
            return;
          }
        }
        else
        {
          newSchema = SchemaParser.ConnectedDeviceSchema;
        }

        // Only a schema file that validates is loaded.
        if (SchemaValidation.ValidateSchema(newSchema.FilePath))
        {
          SchemaParser oldParser = this.Parser;
          this.LoadSchema(newSchema);
          if (this.Parser != oldParser)
          {
            // Binding, the tab rebuild and the open-document flag happen only when LoadSchema
            // produced a new parser.
            this.Parser.BindToEmptyDocument(true);
            this.ReloadInterface(true);

            SharedInfo.SharedBindings.HasOpenDocument = true;
          }
        }
        else
        {
          MessageBox.Show(
              SharedInfo.GetStringResource("loc_Error_SchemaInvalid"),
              SharedInfo.GetStringResource("loc_Error"),
              MessageBoxButton.OK,
              MessageBoxImage.Error);
        }
      }
    }

    // This method is used to merge the given schema into the resource dictionary
    // for binding for the menus
    private void LoadSchema(SchemaInfo schema)
    {
      try
      {
        // The parser is built first; if its constructor throws, Model.Parser keeps its previous
        // value.
        this.Model.Parser = new SchemaParser(schema, "Configuration");

        // Simply reuse the dictionary in the environment
        DictionaryUtility.PopulateDictionary(this.Model.Parser.Items, Application.Current.Resources.MergedDictionaries[0]);
      }
      catch (System.OverflowException)
      {
        // An OverflowException while loading is reported as a missing schema, and a
        // FileFormatException as a corrupt one; neither is rethrown.
        MessageBox.Show(SharedInfo.GetStringResource("loc_Error_SchemaNotFoundForNew"), SharedInfo.GetStringResource("loc_Error"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
      }
      catch (FileFormatException)
      {
        MessageBox.Show(SharedInfo.GetStringResource("loc_Error_CorruptSchema"), SharedInfo.GetStringResource("loc_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
      }
    }

    private void Default_Click(object sender, RoutedEventArgs e)
    {
      // note this sender can potentially be a custom user control
      object item = tabConfig.SelectedItem;
      // The digital output tab holds the view model rather than an ItemGroup, so in that case the
      // digital output group is looked up by either of its two names.
      if (item as ItemGroup == null)
      {
        item = this.Parser.Items.Children.SingleOrDefault(c => c.Name == "Digital Outputs" || c.Name == "DigitalOutputs");
      }

      if (item != null && item is ItemGroup)
      {
        ItemGroup gitem = item as ItemGroup;
        this.RevertToDefault(gitem);
        // After the digital output items are reset, the view model is rebuilt from them and saved
        // so the tab shows the defaults.
        if (gitem.Name == "Digital Outputs" || gitem.Name == "DigitalOutputs")
        {
          this.UpdateDigitalOutput(true);
          this.Model.DigitalOutput.Save();
        }
      }
    }

    private void RevertToDefault(ItemBase group)
    {
      // Non-group items are ignored, so only groups are reset.
      if (group is ItemGroup)
      {
        foreach (ItemBase item in ((ItemGroup)group).Children)
        {
          if (item is ItemGroup)
          {
            // Nested groups are reset depth-first, and each one is saved on its own before its
            // parent.
            this.RevertToDefault(item);
          }
          else if (!(item is ReadOnlyItem) && !(item is ReadOnlyEnumItem))
          {
            if (item is EnumItem)
            {
              EnumItem enumItem = item as EnumItem;
              List<EnumItem.EnumSubItem> eitems = enumItem.EnumItems;
              // The enum option whose Value equals the default is chosen; with no match the first
              // option is used, so the enum needs at least one option.
              EnumItem.EnumSubItem defaultItem = eitems.FirstOrDefault(i => i.Value == item.DefaultValue);
              enumItem.SelectedItem = defaultItem ?? enumItem.EnumItems[0];  // default to the first
            }
            else
            {
              item.Value = item.DefaultValue;
            }
          }
        }

        // Saving runs once per group, after all its children have been reset.
        group.Save();
      }
    }

    private void UpdateDigitalOutput(bool toSource)
    {
      // Both digital output group names are accepted; when the group is absent nothing is copied
      // in either direction.
      ItemGroup digitalOutputGroup = this.Parser.Items.Children.SingleOrDefault(i => i.Name == "Digital Outputs" || i.Name == "DigitalOutputs") as ItemGroup;
      if (digitalOutputGroup != null)
      {
        // true copies items to the view model, false copies the view model to the items.
        if (toSource)
        {
          this.UpdateDigitalOutputViewModel(digitalOutputGroup);
        }
        else
        {
          this.UpdateDigitalOutputItems(digitalOutputGroup, this.Model.DigitalOutput);
        }
      }
    }

    private void UpdateDigitalOutputItems(ItemGroup digitalOutputGroup, DigitalOutputViewModel viewModel)
    {
      IEnumerable<ItemBase> doitems = digitalOutputGroup.FlattenChildren();
      // Names are looked up in the flattened tree, so each name may occur only once, because
      // SingleOrDefault throws on duplicates.
      ItemBase doinvert = doitems.SingleOrDefault(item => item.Name.Equals("OutInversion"));
      if (doinvert != null)
      {
        // All values are written as invariant-culture strings, so they parse back the same way in
        // UpdateDigitalOutputViewModel.
        doinvert.Value = viewModel.GetOutputInversionMask().ToString(CultureInfo.InvariantCulture);
      }
      for (int i = 0; i < viewModel.Outputs.Count; ++i)
      {
        OutputViewModel vm = viewModel.Outputs[i];
        // Item names are built from the output index; output 3, for example, writes O3_Selection,
        // O3_Inversion, O3_Pulse, O3_Delay, O3_Extension and O3_CombineSelection. Names the schema
        // lacks are skipped.
        ItemBase selection = doitems.SingleOrDefault(item => item.Name.Equals(string.Format("O{0}_Selection", i)));
        ItemBase inversion = doitems.SingleOrDefault(item => item.Name.Equals(string.Format("O{0}_Inversion", i)));
        ItemBase pulse = doitems.SingleOrDefault(item => item.Name.Equals(string.Format("O{0}_Pulse", i)));
        ItemBase delay = doitems.SingleOrDefault(item => item.Name.Equals(string.Format("O{0}_Delay", i)));
        ItemBase extension = doitems.SingleOrDefault(item => item.Name.Equals(string.Format("O{0}_Extension", i)));
        ItemBase combineSelection = doitems.SingleOrDefault(item => item.Name.Equals(string.Format("O{0}_CombineSelection", i)));

        if (selection != null)
        {
          selection.Value = vm.SelectionMask.ToString(CultureInfo.InvariantCulture);
        }

        if (inversion != null)
        {
          inversion.Value = vm.InversionMask.ToString(CultureInfo.InvariantCulture);
        }

        if (pulse != null)
        {
          // Pulse is stored as the text True or False, which the reverse copy compares without
          // regard to case.
          pulse.Value = vm.Pulse ? "True" : "False";
        }

        if (delay != null)
        {
          delay.Value = vm.Delay.ToString(CultureInfo.InvariantCulture);
        }

        if (extension != null)
        {
          extension.Value = vm.Extension.ToString(CultureInfo.InvariantCulture);
        }

        if (combineSelection != null)
        {
          combineSelection.Value = vm.CombineOutputsSelection.ToString(CultureInfo.InvariantCulture);
        }
      }
    }

    // Function to update the View Model from the ItemGroup
    private void UpdateDigitalOutputViewModel(ItemGroup digitalOutputGroup)
    {
      // The view model is created on first use and its Outputs list is then rebuilt in place.
      if (this.Model.DigitalOutput == null)
      {
        this.Model.DigitalOutput = new DigitalOutputViewModel();
      }

      DigitalOutputViewModel current = this.Model.DigitalOutput;

      IEnumerable<ItemBase> doitems = digitalOutputGroup.FlattenChildren();
      ItemBase inversion = doitems.SingleOrDefault(item => item.Name.Equals("OutInversion"));
      // Without an OutInversion item every output starts with its inversion bit off.
      BitArray outputInversion = new BitArray(9);
      if (inversion != null)
      {
        // The mask's four bytes give 32 bits, with bit i for output i. For example, a value of 5
        // sets bits 0 and 2, so outputs 0 and 2 are inverted. A value that is not a whole number
        // makes uint.Parse throw.
        outputInversion = new BitArray(BitConverter.GetBytes(uint.Parse(inversion.Value ?? "0", CultureInfo.InvariantCulture)));
      }

      // Outputs are rebuilt from scratch, so the view model always ends up with exactly the 9
      // outputs numbered 0 to 8.
      current.Outputs.Clear();
      bool i1OutputCombined = true;

      // Every field defaults to 0 or false when its item is missing, and a missing Value is read
      // as 0.
      for (int i = 0; i < 9; ++i)
      {
        ItemBase selection = doitems.SingleOrDefault(item => item.Name.Equals(string.Format("O{0}_Selection", i)));
        ItemBase inv = doitems.SingleOrDefault(item => item.Name.Equals(string.Format("O{0}_Inversion", i)));
        ItemBase pulse = doitems.SingleOrDefault(item => item.Name.Equals(string.Format("O{0}_Pulse", i)));
        ItemBase delay = doitems.SingleOrDefault(item => item.Name.Equals(string.Format("O{0}_Delay", i)));
        ItemBase extension = doitems.SingleOrDefault(item => item.Name.Equals(string.Format("O{0}_Extension", i)));
        ItemBase combineSelection = doitems.SingleOrDefault(item => item.Name.Equals(string.Format("O{0}_CombineSelection", i)));

        uint selectionValue = 0;
        uint invValue = 0;
        bool pulseValue = false;
        uint delayValue = 0;
        uint extensionValue = 0;
        int combineSelectionValue = 0;

        if (selection != null)
        {
          selectionValue = uint.Parse(selection.Value ?? "0", CultureInfo.InvariantCulture);
        }

        if (inv != null)
        {
          invValue = uint.Parse(inv.Value ?? "0", CultureInfo.InvariantCulture);
        }

        if (pulse != null)
        {
          // Any casing of true counts as true; every other text, null included, counts as false.
          pulseValue = bool.TrueString.Equals(pulse.Value, StringComparison.OrdinalIgnoreCase);
        }

        if (delay != null)
        {
          delayValue = uint.Parse(delay.Value ?? "0", CultureInfo.InvariantCulture);
        }

        if (extension != null)
        {
          extensionValue = uint.Parse(extension.Value ?? "0", CultureInfo.InvariantCulture);
        }

        if (combineSelection != null)
        {
          combineSelectionValue = int.Parse(combineSelection.Value ?? "0", CultureInfo.InvariantCulture);
        }
        else
        {
          // -1 marks an output without a CombineSelection item. Only output 0 decides the
          // visibility of the combine option.
          combineSelectionValue = -1;
          if (i == 0)
          {
            i1OutputCombined = false;
          }
        }

        // A missing Selection or Inversion item does not keep the output from being edited.
        OutputViewModel ovm = new OutputViewModel(i.ToString(), selectionValue, invValue, pulseValue, delayValue, extensionValue, outputInversion[i], ((selection == null || selection.WriteEnabled) && (inv == null || inv.WriteEnabled)), combineSelectionValue);

        current.Outputs.Add(ovm);
      }

      // The combine controls are shown only when output 0 has a CombineSelection item.
      current.SetCombineOutputsVisibility(i1OutputCombined);
    }

    private void LoadConfig(string configFilePath)
    {
      // The document is marked closed first, so any failure below leaves no document open.
      SharedInfo.SharedBindings.HasOpenDocument = false;

      XDocument configurationDocument = new XDocument();
      try
      {
        // DTDs are ignored, no external resolver is used, and whitespace is dropped.
        XmlReaderSettings readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, IgnoreWhitespace = true };
        using (XmlReader reader = XmlReader.Create(configFilePath, readerSettings))
        {
          configurationDocument = XDocument.Load(reader);
        }

        // A file without firmware and partNumber attributes on its root is treated like malformed
        // XML and reported as corrupt.
        if (configurationDocument.Root.Attribute("firmware") == null || configurationDocument.Root.Attribute("partNumber") == null)
        {
          throw new XmlException("Invalid Configuration, missing part and firmware attributes");
        }
      }
      catch (XmlException)
      {
        MessageBox.Show(SharedInfo.GetStringResource("loc_Error_CorruptData"), SharedInfo.GetStringResource("loc_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        return;
      }
      catch (IOException)
      {
        MessageBox.Show(SharedInfo.GetStringResource("loc_Error_ConfigNotRead"), SharedInfo.GetStringResource("loc_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        return;
      }
      catch (UnauthorizedAccessException)
      {
        MessageBox.Show(SharedInfo.GetStringResource("loc_Error_ConfigNotRead"), SharedInfo.GetStringResource("loc_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        return;
      }

      string firmware = configurationDocument.Root.Attribute("firmware").Value;
      string partNumber = configurationDocument.Root.Attribute("partNumber").Value;
      // The culture attribute is optional; when it is absent the thread culture is left as it is.
      string culture = configurationDocument.Root.Attribute("culture") != null ? configurationDocument.Root.Attribute("culture").Value : null;

      // Attributes that are present but empty are rejected in the same way.
      if (string.IsNullOrEmpty(firmware) || string.IsNullOrEmpty(partNumber))
      {
        MessageBox.Show(SharedInfo.GetStringResource("loc_Error_CorruptData"), SharedInfo.GetStringResource("loc_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        return;
      }

      // Get all Schemas in the Schema Directory
      IEnumerable<SchemaInfo> validSchemaFiles = SchemaParser.GetSchemas(SharedInfo.SchemaDirectoryPath);

      // With no schema files at all, the message names the part and firmware the file needs, and
      // loading stops.
      if (validSchemaFiles == null || validSchemaFiles.Count() < 1)
      {
        MessageBox.Show(string.Format(SharedInfo.GetStringResource("loc_Error_NoSchemas"), partNumber, firmware), SharedInfo.GetStringResource("loc_Caption_SchemaNotFound"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
        return;
      }

      // The first schema matching both firmware and part number is used. If none matches, the user
      // is told and may choose another schema.
      SchemaInfo schema = validSchemaFiles.FirstOrDefault(s => s.FirmwareVersion == firmware && s.HardwarePartNumber == partNumber);
      if (schema == null)
      {
        MessageBox.Show(string.Format(SharedInfo.GetStringResource("loc_Error_SchemaNotFound"), partNumber, firmware), SharedInfo.GetStringResource("loc_Caption_SchemaNotFound"), MessageBoxButton.OK, MessageBoxImage.Exclamation);

        // Ask the user to select the schema
        SelectSchemaDialog schemaSelection = new SelectSchemaDialog();
        if (schemaSelection.ShowDialog() == true)
        {
          schema = schemaSelection.SelectedSchema;
        }
        else
        {
          return;
        }
      }

      CultureInfo oldCulture = System.Globalization.CultureInfo.CurrentCulture;
      // The file's culture is applied to the current thread only for schema loading and binding;
      // both exits below restore the previous culture.
      CultureInfo newCulture = string.IsNullOrEmpty(culture) ? null : new System.Globalization.CultureInfo(culture);
      if (newCulture != null)
      {
        System.Threading.Thread.CurrentThread.CurrentCulture = newCulture;
      }

      // LoadSchema shows its own error and leaves the old parser, or null, when the schema
      // cannot be loaded; the file is then not bound and the culture is restored.
      SchemaParser oldParser = this.Parser;
      this.LoadSchema(schema);
      if (this.Parser == oldParser)
      {
        System.Threading.Thread.CurrentThread.CurrentCulture = oldCulture;
        return;
      }

      // The parsed XML values are bound onto the freshly loaded schema items.
      this.Model.Parser.BindToXDocument(configurationDocument, false);

      System.Threading.Thread.CurrentThread.CurrentCulture = oldCulture;
      // Items are saved straight after binding, before the tabs are rebuilt.
      this.Model.Parser.Items.Save();

      // Rebuilding with true fills the digital output view model from the loaded items.
      this.ReloadInterface(true);
      SharedInfo.SharedBindings.HasOpenDocument = true;
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
      OpenFileDialog ofd = new OpenFileDialog();
      ofd.DefaultExt = ".conf";
      ofd.Filter = string.Format(CultureInfo.CurrentCulture, "SLD4 Configuration File (*{0})|*{0}", ".conf");
      ofd.RestoreDirectory = true;
      // Only a confirmed selection loads a file, and the current document is replaced without
      // asking.
      bool? result = ofd.ShowDialog();
      if (result == true)
      {
        this.LoadConfig(ofd.FileName);
      }
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
      // The save result is not used here.
      this.SaveConfig();
    }

    private void Field_GotFocus(object sender, RoutedEventArgs e)
    {
      // Each field keeps its help text in its Tag; a Tag that is not a string clears the help box.
      txtHelp.Text = (sender as Control).Tag as string;
    }

    private void TabConfig_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      object item = tabConfig.SelectedItem;
      // The digital output tab is not an ItemGroup and shows no help text; group tabs show the
      // default text.
      if (item as ItemGroup == null)
      {
        txtHelp.Text = string.Empty;
      }
      else
      {
        txtHelp.Text = SharedInfo.GetStringResource("loc_DefaultHelpText");
      }
    }

    private void Null_Click(object sender, RoutedEventArgs e)
    {
      CheckBox check = sender as CheckBox;
      if (check != null)
      {
        // Each check box named here has a fixed state that is set again after every click, so
        // clicking never changes it.
        if ("chkFalse".Equals(check.Name, StringComparison.Ordinal))
        {
          check.IsChecked = false;
        }
        else if ("chkTrue".Equals(check.Name, StringComparison.Ordinal))
        {
          check.IsChecked = true;
        }
        else if ("chkNull".Equals(check.Name, StringComparison.Ordinal))
        {
          check.IsChecked = null;
        }

        // Handled is set for any check box, named or not, which stops the click from routing
        // further.
        e.Handled = true;
      }
    }

    public bool LoopOrLaneIsDirty()
    {
      bool result = false;
      // Only top-level groups with these six exact names are checked.
      var LoopAndLaneTabs = new List<string> { "Loop 1", "Loop 2", "Loop 3", "Loop 4", "Lane 1 (L1,L2)", "Lane 2 (L3,L4)" };

      var itemGroups = Parser.Items.Children.Where(x =>
        LoopAndLaneTabs.Contains(x.Name)).ToList();

      foreach (var group in itemGroups)
      {
        // The first dirty group is enough to return true.
        if (group.Dirty)
        {
          result = true;
          break;
        }
      }
      return result;
    }

    public bool SwitchConfigIsEnabled()
    {
      // Requires a General group with a SwitchConfig child; any value other than Disabled counts
      // as enabled.
      return
        (((Parser.Items.Children.FirstOrDefault(x => x.Name.Equals("General")) as ItemGroup)
        .Children.FirstOrDefault(ab => ab.Name.Equals("SwitchConfig"))).Value.Equals("Disabled"))
        ? false : true;
    }

    /// <summary>
    /// Uses the same lookup as SwitchConfigIsEnabled and sets the value Disabled, which Write_Click
    /// does before a write.
    /// </summary>
    public void DisableSwitchConfig()
    {
      ((Parser.Items.Children.FirstOrDefault(x => x.Name.Equals("General")) as ItemGroup)
        .Children.FirstOrDefault(ab => ab.Name.Equals("SwitchConfig"))).Value = "Disabled";
    }

  }
}
