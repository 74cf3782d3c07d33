using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using Microsoft.Win32;
using System.Threading;
using GspiLibrary;
using Sld4Configurator.Properties;

namespace Sld4Configurator
{
    /// <summary>
    /// This is the main window of the application.
    /// </summary>
    public sealed partial class Sld4MainWindow : Window
    {
        /// <summary>
        /// This Sld4MainWindow.
        /// </summary>
        public static Sld4MainWindow Instance { get; private set; }

        /// <summary>
        /// The active tab.
        /// </summary>
        private ToggleButton activeTab;

        /// <summary>
        /// The user-configuration menu page.
        /// </summary>
        private ConfigPage configPage = new ConfigPage();

        /// <summary>
        /// The status monitor page.
        /// </summary>
        private StatusPage monitorPage = new StatusPage();

        /// <summary>
        /// The simulation page.
        /// </summary>
        private SimulationPage simulationPage = new SimulationPage();

        /// <summary>
        /// The system log page.
        /// </summary>
        private SystemLogPage systemLogPage = new SystemLogPage();

        /// <summary>
        /// The firmware and tools page.
        /// </summary>
        private ToolsPage firmwarePage = new ToolsPage();

        /// <summary>
        /// The application object for the GUI.
        /// </summary>
        private App app = Application.Current as App;

        /// <summary>
        /// The number of items to get from the schema upon connect.
        /// </summary>
        private int itemsToGetFromSchemaUponConnect = 4;

        /// <summary>
        /// Initializes a new instance of the Sld4MainWindow class.
        /// </summary>
        public Sld4MainWindow()
        {
            this.InitializeComponent();
            Instance = this;
            this.Title += string.Format(CultureInfo.CurrentCulture, " ({0})", App.VersionNumber);

            // When a vehicle path was supplied the window opens on the simulation page instead of
            // configuration.
            if (App.VehiclePath != string.Empty)
            {
                this.fraScreens.Navigate(this.simulationPage);
                this.activeTab = this.btnSimulation;
                this.btnSimulation.IsChecked = true;
            }
            else
            {
                this.fraScreens.Navigate(this.configPage);
                this.activeTab = this.btnConfig;
                this.btnConfig.IsChecked = true;
            }

            cmbLanguage.SelectionChanged += new SelectionChangedEventHandler(this.Language_SelectionChanged);
            btnConnect.Click += new RoutedEventHandler(this.Connect_Click);
            btnDisconnect.Click += new RoutedEventHandler(this.Disconnect_Click);
            btnConfigureConnection.Click += new RoutedEventHandler(this.ConfigureConnection_Click);
            this.Loaded += new RoutedEventHandler(this.MainWindow_Loaded);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.MainWindow_Closing);
            this.PreviewKeyUp += new KeyEventHandler(this.MainWindow_PreviewKeyUp);

            // PageTab_Click navigates to whatever page is in the clicked tab's Tag, so each tab
            // button must carry its page here.
            btnConfig.Tag = configPage;
            btnMonitor.Tag = monitorPage;
            btnSystemLog.Tag = systemLogPage;
            btnSimulation.Tag = simulationPage;
            btnFirmware.Tag = firmwarePage;
            btnConfig.Focus();
            this.btnAbout.Click += new RoutedEventHandler(this.About_Click);
            // Before any device is read the card list holds just Master, so selection index 0 maps
            // to card address 1.
            this.cmbCardAddress.Items.Add(SharedInfo.GetStringResource("loc_Master"));
            this.cmbCardAddress.SelectedIndex = 0;

            // When the configuration model swaps its parser, the status page is refreshed with the
            // new schema.
            configPage.Model.PropertyChanged += (sender, args) =>
            {
                if ("Parser".Equals(args.PropertyName))
                {
                    this.monitorPage.ShowSchemaStatus(this.configPage.Model.CurrentSchema, false);
                }
            };
        }

        /// <summary>
        /// Connect to configured device.
        /// </summary>
        /// <param name="suppressMessages">Whether to suppress error / warning messages.</param>
        /// <param name="downloadSchema">Whether to download the schema.</param>
        public void Connect(bool suppressMessages, bool downloadSchema)
        {
            ConnectionStatus connectionStatus = ConnectionStatus.Success;
            bool connected = false;
            Settings settings = Settings.Default;

            // UseSim is read from Settings.Default, the same object held in settings.
            if (Settings.Default.UseSim)
            {
                // An empty or malformed SimIP falls back to the loopback address.
                IPAddress ipAddr;
                if (!IPAddress.TryParse(settings.SimIP, out ipAddr))
                {
                    ipAddr = IPAddress.Loopback;
                }

                SharedInfo.Gspi = new SimGSPI(ipAddr, settings.SimPort, settings.GSPIReadTimeout);
                // The simulator path counts as connected before any network traffic; the real
                // result comes from Gspi.Connect below.
                connected = true;
            }
            else
            {
                if (settings.COMPort == null || settings.COMPort.Length == 0)
                {
                    connected = false;
                    if (suppressMessages == false)
                    {
                        MessageBox.Show(
                            SharedInfo.GetStringResource("loc_NoCOMPortSelected"),
                            SharedInfo.GetStringResource("loc_ConnectionConfiguration"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Asterisk);
                    }
                }
                else
                {
                    SharedInfo.Gspi = new SerialGSPI(
                        settings.COMPort,
                        ConnectionInformation.BaudRate,
                        ConnectionInformation.Parity,
                        ConnectionInformation.DataBits,
                        ConnectionInformation.StopBits,
                        ConnectionInformation.Handshake,
                        settings.GSPIReadTimeout);
                    connected = true;
                }
            }

            if (connected)
            {
                // Handlers are attached to each newly created Gspi, so the connect and disconnect
                // handlers fire once per instance.
                SharedInfo.Gspi.SyncObject = this;
                SharedInfo.Gspi.Connected += new EventHandler(this.GSPIConnection_Connected);
                SharedInfo.Gspi.Disconnected += new EventHandler(this.GSPIConnection_Disconnected);
                connectionStatus = SharedInfo.Gspi.Connect();
                if (connectionStatus != ConnectionStatus.Success)
                {
                    // The message key is built from the numeric value of the status, for example
                    // status 3 gives "loc_ConnectionStatus_3"; each failure status needs a
                    // matching resource.
                    string resource = "loc_ConnectionStatus_";
                    resource += connectionStatus.ToString("d");
                    if (suppressMessages == false)
                    {
                        MessageBox.Show(
                        SharedInfo.GetStringResource(resource),
                        SharedInfo.GetStringResource("loc_Caption_ConnectionError"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Asterisk);
                    }
                }
                else
                {
                    // The device is identified only after a successful connect; SLD4Check may
                    // disconnect again.
                    this.SLD4Check(suppressMessages, downloadSchema);
                }
            }
        }

        /// <summary>
        /// Disable the language selection dropdown.
        /// </summary>
        public void DisableLanguageSelection()
        {
            this.cmbLanguage.IsEnabled = false;
        }

        /// <summary>
        /// Show the application version and build details in a dialog box.
        /// </summary>
        /// <param name="sender">The sender of this event.</param>
        /// <param name="e">The routed event arguments.</param>
        private void About_Click(object sender, RoutedEventArgs e)
        {
            Splash frmSplash = new Splash();
            frmSplash.IsAbout = true;
            frmSplash.Owner = this;
            frmSplash.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            frmSplash.ShowDialog();
        }

        /// <summary> 
        /// Handles the PreviewKeyUp event of the MainWindow control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.KeyEventArgs"/> instance containing the event data.</param>
        private void MainWindow_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F12)
            {
                this.ExportTranslations();
            }

            if (e.Key == Key.F11)
            {
                this.ImportTranslations();
            }
        }

        /// <summary>
        /// Show the connection configuration window.
        /// </summary>
        /// <param name="sender">The sender of this event.</param>
        /// <param name="e">The event arguments.</param>
        private void ConfigureConnection_Click(object sender, RoutedEventArgs e)
        {
            ConnectWindow connectDlg = new ConnectWindow();
            connectDlg.Owner = this;
            connectDlg.ShowDialog();
        }

        /// <summary>
        /// Update the status display upon disconnect.
        /// </summary>
        /// <param name="sender">The sender of this event.</param>
        /// <param name="e">The event arguments.</param>
        private void GSPIConnection_Disconnected(object sender, EventArgs e)
        {
            // Clearing these shared flags lets every page fall back to its disconnected state;
            // SchemaKnown must go false so a later device does not reuse the old schema.
            SharedInfo.ConnectedDeviceDetails = null;
            SharedInfo.SharedBindings.IsConnected = false;
            SharedInfo.SharedBindings.SchemaKnown = false;
            this.cmbCardAddress.SelectedIndex = 0;
            // Card addresses are 1-based, matching index 0 of the list plus one.
            SharedInfo.CardAddress = SharedInfo.CardMaster;
            this.simulationPage.ViewModel.NotifyPropertyChanged("CardAddresses");
        }

        /// <summary>
        /// Update the status display upon connect.
        /// </summary>
        /// <param name="sender">The sender of this event.</param>
        /// <param name="e">The event arguments.</param>
        private void GSPIConnection_Connected(object sender, EventArgs e)
        {
            SharedInfo.SharedBindings.IsConnected = true;
            txtConnected.Text = SharedInfo.GetStringResource("loc_Connected") + "\r\n" + SharedInfo.Gspi.AddressDescription;
        }

        /// <summary>
        /// Handles main window closing events.
        /// May cancel event if configuration has changed or still connected.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">The event arguments.</param>
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (SharedInfo.SharedBindings.HasOpenDocument)
            {
                MessageBoxResult messageBoxResult =
                    MessageBox.Show(
                        SharedInfo.GetStringResource("loc_Window_ConfirmCloseWindow"),
                        SharedInfo.GetStringResource("loc_Window_ConfirmCloseWindow_Title"),
                        MessageBoxButton.YesNoCancel,
                        MessageBoxImage.Question);
                if (messageBoxResult == MessageBoxResult.Cancel)
                {
                    e.Cancel = true;
                }
                else if (messageBoxResult == MessageBoxResult.Yes)
                {
                    // The window closes only if saving returns true; a cancelled or failed save
                    // keeps it open. Answering No closes without saving.
                    bool? configSaveResult = this.configPage.SaveConfig();
                    if (configSaveResult == false || configSaveResult == null)
                    {
                        e.Cancel = true;
                    }
                }
            }

            // The device is disconnected only when the close actually proceeds.
            if (!e.Cancel)
            {
                if (SharedInfo.Gspi != null)
                {
                    SharedInfo.Gspi.Disconnect();
                }
            }
        }

        /// <summary>
        /// Handles main window loaded event.
        /// Loads available language resource dlls.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">The event arguments.</param>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            this.app.LoadLanguages();
            this.cmbLanguage.ItemsSource = this.app.Languages;
            SetSelectedLanguage(Settings.Default.Language);
        }

        /// <summary>
        /// Sets the selected language to the given culture name
        /// Disables selection if there is only one language.
        /// </summary>
        /// <param name="cultureName">Name of the culture.</param>
        private void SetSelectedLanguage(string cultureName)
        {
            // With one language it is forced as the selection and the list is disabled. With
            // several, an unmatched name leaves the selection as it was, yet the name is still
            // saved as the setting.
            if (this.app.Languages.Count == 1)
            {
                this.cmbLanguage.SelectedItem = this.app.Languages[0];
                this.DisableLanguageSelection();
            }
            else
            {
                foreach (LanguageInfo item in this.app.Languages)
                {
                    if (item.Culture.Name.Equals(cultureName))
                    {
                        this.cmbLanguage.SelectedItem = item;
                    }
                }
            }

            Settings.Default.Language = cultureName;
            Settings.Default.Save();
        }

        /// <summary>
        /// Handles the SelectionChanged event of the Language control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Controls.SelectionChangedEventArgs"/> instance containing the event data.</param>
        private void Language_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The cast throws if SelectedItem is null or not a LanguageInfo; only FormatException
            // from loading a language file is handled.
            LanguageInfo selectedLanguage = (LanguageInfo)cmbLanguage.SelectedItem;

            try
            {
                // The language resources are swapped first, then pages that cached text rebuild
                // it; the setting is saved only after all of this succeeds.
                app.ChangeLanguage(selectedLanguage.AssemblyFile);
                configPage.ReloadInterface(false);
                monitorPage.SetTabsSource();
                Settings.Default.Language = selectedLanguage.Culture.Name;
                Settings.Default.Save();
            }
            catch (FormatException ex)
            {
                GspiDebug.WriteException("Error opening language file", ex);
                MessageBox.Show(
                        SharedInfo.GetStringResource("loc_Error_CannotChangeLanguage"),
                        SharedInfo.GetStringResource("loc_Error"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Connect to the configured device, downloading the schema if required.
        /// </summary>
        /// <param name="sender">The sender of this event.</param>
        /// <param name="e">The event arguments.</param>
        private void Connect_Click(object sender, RoutedEventArgs e)
        {
            Connect(false, true);
        }

        /// <summary>
        /// Check GSPI is an SLD4 device.
        /// </summary>
        /// <param name="suppressMessages">Whether to suppress error / warning messages.</param>
        /// <param name="downloadSchema">Whether to download the schema</param>
        private void SLD4Check(bool suppressMessages, bool downloadSchema)
        {
            bool scanSucceeded = false;
            SharedInfo.ConnectedDeviceDetails = null;
            GenericModule module = new GenericModule(SharedInfo.Gspi);

            try
            {
                PeripheralTypeDataItem deviceData = module.GetPeripheralData(SharedInfo.CardMaster);

                SchemaInfo connectedDeviceSchema = SchemaParser.GetSchemas().FirstOrDefault(s =>
                    s.FirmwareVersion == deviceData.FirmwareFullVersion
                    && s.HardwarePartNumber == deviceData.HardwarePartNumber);

                // When a download starts, scanSucceeded stays false, so ConnectedDeviceDetails is
                // cleared below; ConnectDeviceSchema fills it later from the download's completion
                // handler.
                if (connectedDeviceSchema == null)
                {
                    if (downloadSchema)
                    {
                        connectedDeviceSchema = this.DownloadSchema(deviceData);
                    }

                    // Else wait until we have connected to device and downloaded schema.
                }
                else
                {
                    // Else just read the device parameters relevant to the configurator.
                    scanSucceeded = ConnectDeviceSchema(deviceData, connectedDeviceSchema);
                }
            }
            catch (GspiMessageStatusException status)
            {
                // Any status error while identifying the device drops the connection before any
                // message is shown.
                SharedInfo.Gspi.Disconnect();
                GspiDebug.WriteDebugGspiInterrogationResponseStatus("SLD4Check", status.Status);
                if (suppressMessages == false)
                {
                    // Statuses ordered below MessageErrors are taken to mean the device
                    // does not speak this protocol; higher statuses are reported as a
                    // communication error.
                    if (status.Status < GspiMessageStatus.MessageErrors)
                    {
                        MessageBox.Show(
                            SharedInfo.GetStringResource("loc_DeviceNotSLD4"),
                            SharedInfo.GetStringResource("loc_Error"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Hand);
                    }
                    else
                    {
                        MessageBox.Show(
                            SharedInfo.GetStringResource("loc_Error_IO"),
                            SharedInfo.GetStringResource("loc_Error"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Hand);
                    }
                }
            }

            // Guarantees ConnectedDeviceDetails is null whenever the schema was not applied here,
            // including the download path and failures.
            if (!scanSucceeded)
            {
                SharedInfo.ConnectedDeviceDetails = null;
            }
        }

        /// <summary>
        /// Downloads updated schema for the device.
        /// </summary>
        /// <param name="peripheralData">Peripheral data for the device. Identifies the schema required.</param>
        /// <returns>The Schema for an SLD4 device.</returns>
        private SchemaInfo DownloadSchema(PeripheralTypeDataItem peripheralData)
        {
            SchemaInfo connectedDeviceSchema = null;
            SharedInfo.SharedBindings.IsCommunicating = true;
            this.pbDownloadSchema.Value = 0;
            this.pnlDownloadSchema.Visibility = Visibility.Visible;

            ReadConfiguration reader = new ReadConfiguration(this);
            // The progress, completion and error handlers are raised by ReadConfiguration, which
            // was given this window; they touch controls directly, so they rely on being raised on
            // the UI thread.
            reader.ProgressUpdate += new ReadConfiguration.ReadUpdate((sender, args) =>
            {
                this.pbDownloadSchema.Value = args.ProgressPercentage;
            });

            reader.ReadComplete += new ReadConfiguration.ReadUpdate((sender, args) =>
            {
                SharedInfo.SharedBindings.IsCommunicating = false;
                // Only a report of exactly 100 percent counts as a finished download; any lower
                // value is treated as an I/O failure and the device is disconnected.
                if (args.ProgressPercentage == 100)
                {
                    // The schema list is searched again because the download is expected to add
                    // the new schema; if it still matches nothing, ConnectDeviceSchema reports it
                    // and disconnects.
                    connectedDeviceSchema = SchemaParser.GetSchemas().FirstOrDefault(s =>
                        s.FirmwareVersion == peripheralData.FirmwareFullVersion
                        && s.HardwarePartNumber == peripheralData.HardwarePartNumber);

                    ConnectDeviceSchema(peripheralData, connectedDeviceSchema);
                }
                else
                {
                    MessageBox.Show(
                        SharedInfo.GetStringResource("loc_Error_IO"),
                        SharedInfo.GetStringResource("loc_Error"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Hand);
                    SharedInfo.Gspi.Disconnect();
                }

                this.pnlDownloadSchema.Visibility = Visibility.Collapsed;
            });

            reader.ReadError += new ErrorEventHandler((sender, args) =>
            {
                SharedInfo.SharedBindings.IsCommunicating = false;
                Exception ex = args.GetException();
                if (ex != null)
                {
                    // EndOfStreamException derives from IOException, so this exact-type test must
                    // come before the IOException branch or a dropped device would get the generic
                    // read message.
                    if (ex.GetType() == typeof(EndOfStreamException))
                    {
                        MessageBox.Show(
                            SharedInfo.GetStringResource("loc_Error_DeviceDisconnected"),
                            SharedInfo.GetStringResource("loc_Error"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Hand);
                    }
                    else if (ex is IOException)
                    {
                        MessageBox.Show(
                            SharedInfo.GetStringResource("loc_Error_UnableToReadConfigurationDefinition"),
                            SharedInfo.GetStringResource("loc_Error"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Hand);
                    }
                    else if (ex.GetType() == typeof(InvalidDataException))
                    {
                        MessageBox.Show(
                            SharedInfo.GetStringResource("loc_Error_DeviceDataInvalid"),
                            SharedInfo.GetStringResource("loc_Error"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Hand);
                    }
                    else
                    {
                        MessageBox.Show(
                            SharedInfo.GetStringResource("loc_Error_IO"),
                            SharedInfo.GetStringResource("loc_Error"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Hand);
                    }
                }

                // Every download error ends the session; the device is never left connected
                // without a known schema.
                this.pnlDownloadSchema.Visibility = Visibility.Collapsed;
                SharedInfo.Gspi.Disconnect();
            });

            // The download runs on a foreground thread, so this method returns before the schema
            // is read; its result is always null here, and the ReadComplete handler does the real
            // connect work.
            Thread schemaDownload = new Thread(reader.DownloadSchema) { IsBackground = false };
            schemaDownload.Start(SharedInfo.CardMaster);

            return connectedDeviceSchema;
        }

        /// <summary>
        /// Connect the Sld4 device using the given schema.
        /// </summary>
        /// <param name="peripheralData">The peripheral data of the device to connect.</param>
        /// <param name="connectedDeviceSchema">The schema info to use for the connection.</param>
        /// <returns>Whether the connect succeeded.</returns>
        private bool ConnectDeviceSchema(PeripheralTypeDataItem peripheralData, SchemaInfo connectedDeviceSchema)
        {
            // A schema entry whose file has since gone missing is handled the same as no schema at
            // all: disconnect and name the hardware part number and firmware version, for example
            // "P123 - 1.2.3".
            if (connectedDeviceSchema == null || !File.Exists(connectedDeviceSchema.FilePath))
            {
                SharedInfo.Gspi.Disconnect();
                string hwFw = peripheralData.HardwarePartNumber + " - " + peripheralData.FirmwareFullVersion;
                MessageBox.Show(
                    string.Format(CultureInfo.InvariantCulture, SharedInfo.GetStringResource("loc_Configuration_Schema_Not_Recognised"), hwFw),
                    SharedInfo.GetStringResource("loc_Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand);
                return false;
            }

            bool connectResult = false;
            try
            {
                // Since we know all these items are in the schema, we can use schema to get ids rather than hard coding them!
                SharedInfo.ConnectedDeviceDetails = new DeviceDetails();
                SchemaParser parser = new SchemaParser(connectedDeviceSchema, "Status");
                parser.BindToEmptyDocument(false);

                // All four of LifeTime, UpTime, LinkCards and EventTime must be found in the
                // General and Time groups; a missing or duplicated item changes the count and
                // refuses the connection.
                if (this.SetUpCommonItemIDs(parser) != this.itemsToGetFromSchemaUponConnect)
                {
                    MessageBox.Show(
                        SharedInfo.GetStringResource("loc_Error_ItemsNotRetreived"),
                        SharedInfo.GetStringResource("loc_Error"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Hand);
                    SharedInfo.Gspi.Disconnect();
                    return false;
                }

                SharedInfo.ConnectedDeviceDetails.PartNumber = peripheralData.FirmwarePartNumber;
                SharedInfo.ConnectedDeviceDetails.HardwarePartNumber = peripheralData.HardwarePartNumber;
                SharedInfo.ConnectedDeviceDetails.FirmwareFullVersion = peripheralData.FirmwareFullVersion;
                SharedInfo.ConnectedDeviceDetails.Description = parser.Info.Description;

                // SchemaKnown is set before GetCardCount, which needs the LinkCards ids taken from
                // the schema just above.
                SharedInfo.SharedBindings.NotifyPartNumberKnown();
                connectResult = true;
                SharedInfo.SharedBindings.SchemaKnown = true;
                this.GetCardCount();
            }
            catch (OverflowException)
            {
                MessageBox.Show(
                    SharedInfo.GetStringResource("loc_Error_CorruptSchemaOnConnection"),
                    SharedInfo.GetStringResource("loc_Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);
            }

            return connectResult;
        }

        /// <summary>
        /// Recursively process the schema tree, assigning ids
        /// to the items in the General and Time groups.
        /// </summary>
        /// <param name="parser">The parser instance.</param>
        /// <returns>Returns the number of Items retrieved. Should be 4.</returns>
        private int SetUpCommonItemIDs(SchemaParser parser)
        {
            int itemCount = 0;

            // Just search through General and Time.
            foreach (ItemGroup rootGroup in parser.Items.Children)
            {
                if (rootGroup.Name == "General" || rootGroup.Name == "Time")
                {
                    this.SetUpCommonItemIDs(rootGroup, ref itemCount);
                }
            }

            return itemCount;
        }

        /// <summary>
        /// Recursively process the schema tree, assigning ids
        /// to the items in the given group.
        /// </summary>
        /// <param name="rootGroup">The root group.</param>
        /// <param name="count">The count.</param>
        private void SetUpCommonItemIDs(ItemBase rootGroup, ref int count)
        {
            foreach (ItemBase item in (rootGroup as ItemGroup).Children)
            {
                // Is it a group or a leaf?
                if (item is ItemGroup)
                {
                    this.SetUpCommonItemIDs(item, ref count);
                }
                else
                {
                    switch (item.Name)
                    {
                        case "LifeTime":
                            SharedInfo.ConnectedDeviceDetails.LifetimeExtensionId = item.GSPIExtID;
                            SharedInfo.ConnectedDeviceDetails.LifetimeItemId = item.GSPIItemID;
                            count++;
                            break;
                        case "UpTime":
                            SharedInfo.ConnectedDeviceDetails.UptimeExtensionId = item.GSPIExtID;
                            SharedInfo.ConnectedDeviceDetails.UptimeItemId = item.GSPIItemID;
                            count++;
                            break;
                        case "LinkCards":
                            SharedInfo.ConnectedDeviceDetails.LinkCardsExtensionId = item.GSPIExtID;
                            SharedInfo.ConnectedDeviceDetails.LinkCardsItemId = item.GSPIItemID;
                            count++;
                            break;
                        case "EventTime":
                            SharedInfo.ConnectedDeviceDetails.EventTimeExtensionId = item.GSPIExtID;
                            SharedInfo.ConnectedDeviceDetails.EventTimeItemId = item.GSPIItemID;
                            count++;
                            break;
                        default:
                            // Do nothing.
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Disconnect from the configured device.
        /// </summary>
        /// <param name="sender">The sender of this event.</param>
        /// <param name="e">The event arguments.</param>
        private void Disconnect_Click(object sender, RoutedEventArgs e)
        {
            SharedInfo.Gspi.Disconnect();
        }

        /// <summary>
        /// Select a page when switching between pages of the UI.
        /// </summary>
        /// <param name="sender">The sender of this event.</param>
        /// <param name="e">The event arguments.</param>
        private void PageTab_Click(object sender, RoutedEventArgs e)
        {
            // Clicking the active tab would otherwise uncheck it and leave no page selected, so it
            // is re-checked below.
            ToggleButton selectedButton = sender as ToggleButton;
            if (this.activeTab != selectedButton)
            {
                this.activeTab.IsChecked = false;
                this.activeTab = selectedButton;
                this.fraScreens.Navigate(selectedButton.Tag as Page);
            }
            else
            {
                /* Keep the active click tab checked. User can deselect
                 * the current tab by clicking, but then it will retain
                 * focus, so is not allowed by the UI.
                */
                this.activeTab.IsChecked = true;
            }
        }

        /// <summary>
        /// Get the count of SLD4 cards connected.
        /// </summary>
        private void GetCardCount()
        {
            Item item = new Item();
            item.ExtId = SharedInfo.ConnectedDeviceDetails.LinkCardsExtensionId;
            item.ItemId = SharedInfo.ConnectedDeviceDetails.LinkCardsItemId;
            GenericModule module = new GenericModule(SharedInfo.Gspi);

            try
            {
                Item cardsItem = module.GetItem(SharedInfo.CardMaster, item);
                if (cardsItem != null)
                {
                    // Only the first byte of the value is used, so card counts above 255 cannot be
                    // represented.
                    int cards = cardsItem.Value[0];
                    cmbCardAddress.Items.Clear();
                    if (cards == 0)
                    {
                        cmbCardAddress.Items.Add(SharedInfo.GetStringResource("loc_Slave"));
                        SharedInfo.NumberOfCards = 1;
                    }
                    else
                    {
                        cmbCardAddress.Items.Add(SharedInfo.GetStringResource("loc_Master"));
                        for (int card = 1; card < cards; card++)
                        {
                            string slaveName = SharedInfo.GetStringResource("loc_Slave");
                            slaveName += " ";
                            slaveName += card.ToString(CultureInfo.InvariantCulture);
                            cmbCardAddress.Items.Add(slaveName);
                        }

                        SharedInfo.NumberOfCards = cards;
                        // The simulation page is notified only when cards is non-zero; the
                        // single-slave case does not raise it here.
                        this.simulationPage.ViewModel.NotifyPropertyChanged("CardAddresses");
                    }

                    // Setting index 0 raises CardAddress_SelectionChanged, which sets CardAddress
                    // to 1.
                    cmbCardAddress.SelectedIndex = 0;
                }
                else
                {
                    GspiDebug.WriteDebugGeneral("CardAddressDropOpened:No items received");
                    MessageBox.Show(
                        SharedInfo.GetStringResource("loc_GetSlavesFailed"),
                        SharedInfo.GetStringResource("loc_Error"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Hand);
                }
            }
            catch (GspiMessageStatusException status)
            {
                GspiDebug.WriteDebugGspiInterrogationResponseStatus("CardAddressDropOpened", status.Status);
                MessageBox.Show(
                    SharedInfo.GetStringResource("loc_GetSlavesFailed"),
                    SharedInfo.GetStringResource("loc_Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Handles the SelectionChanged event of the CardAddress control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Controls.SelectionChangedEventArgs"/> instance containing the event data.</param>
        private void CardAddress_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when the list is cleared, giving 0 here; Items.Clear in
            // GetCardCount triggers this branch.
            int selValue = (sender as ComboBox).SelectedIndex + 1;
            if (selValue > 0)
            {
                SharedInfo.CardAddress = (byte)selValue;
            }
            else
            {
                // Selecting index 0, the entry for card address 1, re-enters this handler when the
                // list has entries; an empty list leaves the selection unchanged.
                SharedInfo.CardAddress = SharedInfo.CardMaster;
                this.cmbCardAddress.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Export the application language strings for translation.
        /// This produces the application's template (*.pot) file.
        /// </summary>
        private void ExportTranslations()
        {
            var dialog = new SaveFileDialog();
            dialog.DefaultExt = ".conf";
            dialog.Filter = string.Format(CultureInfo.CurrentCulture, "Portable Object Translation File (*{0})|*{0}", ".pot");
            dialog.FileName = "*.pot";
            dialog.Title = SharedInfo.GetStringResource("loc_Window_Export_Translations_Title");
            dialog.RestoreDirectory = true;
            bool? dialogResult = dialog.ShowDialog();
            Dictionary<string, string> neutralLanguageStrings;
            // A null or false dialog result both mean the user cancelled.
            if (dialogResult != null && dialogResult == true)
            {
                try
                {
                    // Only a .pot file name produces output; any other extension writes nothing
                    // and shows no message.
                    if (".pot".Equals(Path.GetExtension(dialog.FileName), StringComparison.OrdinalIgnoreCase)) // writing out translation template
                    {
                        neutralLanguageStrings = this.GetNeutralStringResources();
                        File.WriteAllText(dialog.FileName, PotResourceReader.GeneratePotResources(neutralLanguageStrings), Encoding.UTF8);
                    }
                }
                catch (IOException ex)
                {
                    GspiDebug.WriteException("Error saving translations file", ex);
                    MessageBox.Show(
                        SharedInfo.GetStringResource("loc_Error_UnableToExportTranslations"),
                        SharedInfo.GetStringResource("loc_Error"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Hand);

                    // After a failed save the dialog is reopened so the user can pick another
                    // location; cancelling that dialog ends the loop.
                    this.ExportTranslations();
                }
                catch (UnauthorizedAccessException ex)
                {
                    GspiDebug.WriteException("Unauthorized to save translations file", ex);
                    MessageBox.Show(
                        SharedInfo.GetStringResource("loc_Error_UnableToExportTranslations"),
                        SharedInfo.GetStringResource("loc_Error"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Hand);

                    this.ExportTranslations();
                }
            }
        }

        /// <summary>
        /// Construct the special XAML to build a resource dictionary with the given string resources.
        /// </summary>
        /// <param name="stringResources">Dictionary between string resource string keys and string translations.</param>
        /// <returns>Returns the string that is a XAML resource.</returns>
        private string GetXamlResourceFile(Dictionary<string, string> stringResources)
        {
            XNamespace xaml = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            XAttribute defaultXmlns = new XAttribute(XNamespace.Xmlns + "x", x);
            XNamespace sys = "clr-namespace:System;assembly=mscorlib";
            XAttribute xmlnsSys = new XAttribute(XNamespace.Xmlns + "sys", sys);
            XElement root = new XElement(
                xaml + "ResourceDictionary",
                defaultXmlns,
                xmlnsSys);
            root.Add(
                from s in stringResources
                select new XElement(
                    sys + "String",
                    new XAttribute(
                        x + "Key", s.Key),
                        s.Value != null ? s.Value : s.Key));

            return root.ToString();
        }

        /// <summary>
        /// Get a dictionary of string resource key and value that can be serialized to a string resource file.
        /// </summary>
        /// <returns>A dictionary between string resource keys and string resource default language values.</returns>
        private Dictionary<string, string> GetNeutralStringResources()
        {
            Dictionary<string, string> neutralStrings = new Dictionary<string, string>();

            App appObj = Application.Current as App;
            ResourceDictionary neutralLanguageResources = appObj.NeutralLanguage;

            // Read out everything in the application's string resources.
            IEnumerable<string> appResources = neutralLanguageResources.Keys.OfType<string>();
            foreach (string item in appResources)
            {
                // Non-string resources are exported with their key as the text.
                neutralStrings[item] = neutralLanguageResources[item] as string ?? item;
            }

            // Schema strings are added only when a device schema is known, so the template covers
            // configuration titles, help, enum choices and group names.
            if (SharedInfo.SharedBindings.SchemaKnown)
            {
                // Add the configuration group titles.
                SchemaParser parser = new SchemaParser(SchemaParser.ConnectedDeviceSchema, "Configuration");
                var configurationItems = parser.SchemaDoc.Root.Element(SchemaParser.ItemsName).Elements(SchemaParser.ItemName);

                // Add all the item titles.
                IEnumerable<string> titles = configurationItems.Where(e => e.Element(SchemaParser.SchemaXNamespace + "title") != null).Select(e => e.Element(SchemaParser.SchemaXNamespace + "title").Value);

                // Add the item help texts.
                IEnumerable<string> itemHelps = configurationItems.Where(e => e.Element(SchemaParser.SchemaXNamespace + "help") != null).Select(e => e.Element(SchemaParser.SchemaXNamespace + "help").Value);

                // Add all the ENUM choices.
                var enumItems = configurationItems.Where(e => e.Attribute("type") != null && "ENUM".Equals(e.Attribute("type").Value, StringComparison.OrdinalIgnoreCase));
                // Every ENUM item is expected to have a typeargs element; one without it throws
                // here.
                var enumTypeArgs = enumItems.SelectMany(e => e.Element(SchemaParser.SchemaXNamespace + "typeargs").Elements(SchemaParser.SchemaXNamespace + "choice").Select(c => c.Value));

                // Add the group titles.
                IEnumerable<string> groupNames = parser.SchemaDoc.Root.Element(SchemaParser.GroupsName).Descendants(SchemaParser.GroupName)
                    .Where(d => d.Attribute("name") != null).Select(d => d.Attribute("name").Value).Distinct();

                List<string> configurationStrings = groupNames.ToList();
                configurationStrings.AddRange(titles);
                configurationStrings.AddRange(itemHelps);
                configurationStrings.AddRange(enumTypeArgs);

                // Schema strings use their own text as both key and value; text matching an
                // existing resource key is skipped so the resource value is kept.
                foreach (string item in configurationStrings)
                {
                    if (!neutralStrings.ContainsKey(item))
                    {
                        neutralStrings.Add(item, item);
                    }
                }
            }

            // Order by string resource name so that diffs and merges of the source do not seem so arbitrary.
            return neutralStrings.OrderBy(t => t.Key).ToDictionary(kv => kv.Key, kv => kv.Value);
        }

        /// <summary>
        /// Import translations as a new language.
        /// </summary>
        private void ImportTranslations()
        {
            var dialog = new OpenFileDialog();
            dialog.DefaultExt = ".conf";
            dialog.Filter = string.Format(CultureInfo.CurrentCulture, "Portable Object Translation File (*{0})|*{0}", ".pot");
            dialog.FileName = "*.pot";
            dialog.Title = SharedInfo.GetStringResource("loc_Window_Import_Translations_Title");
            dialog.RestoreDirectory = true;
            bool? dialogResult = dialog.ShowDialog();
            if (dialogResult != null && dialogResult == true)
            {
                SelectCultureDialog selectCultureDialog = new SelectCultureDialog();
                dialogResult = selectCultureDialog.ShowDialog();
                if (dialogResult != null && dialogResult == true)
                {
                    CultureInfo culture = selectCultureDialog.SelectedCulture;

                    string xamlResourceFileName = dialog.FileName;

                    FileInfo resourceFile = new FileInfo(xamlResourceFileName);
                    // Only a .pot file is turned into a language; another extension is ignored
                    // after the culture has been chosen.
                    if (".pot".Equals(Path.GetExtension(xamlResourceFileName), StringComparison.OrdinalIgnoreCase)) // making a resource dll from a translation file
                    {
                        try
                        {
                            // The language is added, then made current, then selected and saved,
                            // so the list already holds the new culture when it is matched by
                            // name.
                            this.app.AddLanguage(resourceFile, culture);
                            this.app.ChangeLanguage(resourceFile);
                            this.SetSelectedLanguage(culture.Name);
                        }
                        catch (FormatException ex)
                        {
                            GspiDebug.WriteException("Error opening language file", ex);
                            MessageBox.Show(
                                    SharedInfo.GetStringResource("loc_Error_CannotChangeLanguage"),
                                    SharedInfo.GetStringResource("loc_Error"),
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Hand);
                        }
                    }
                }
            }
        }
    }
}
