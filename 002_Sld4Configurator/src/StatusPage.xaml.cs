/*
 * Status page that reads a device's configuration and status codes and shows them. Refresh_Click
 * asks the card for its part number and firmware version, then picks the matching schema and calls
 * ShowSchemaStatus. A parser is rebuilt only when that schema changes. A ReadConfiguration object
 * then fills the parser on a background thread and reports progress through events. When it
 * completes, the tabs are bound and a second background thread reads status codes. Those codes are
 * passed back to the UI thread through Dispatcher.Invoke, where they are listed in groups.
 * SharedBindings.IsCommunicating stays true from the click until one of these paths ends.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using GspiLibrary;

namespace Sld4Configurator
{
    /// <summary>
    /// Interaction logic for StatusPage.xaml
    /// </summary>
    public sealed partial class StatusPage : Page, INotifyPropertyChanged
    {
        /// <summary>
        /// Lets the status-code thread hand its list to ReadStatusCodesComplete on the UI thread.
        /// </summary>
        delegate void ReadStatusComplete(ObservableCollection<StatusItem> statusItems);
        
        private SchemaParser parser;
        private ReadConfiguration readConfiguration;
        /// <summary>
        /// Tab index saved before a reload. SetTabsSource uses it once and then clears it.
        /// </summary>
        private int? selectedIndex;
        private SchemaInfo currentSchema;

        public SchemaInfo CurrentSchema
        {
            get
            {
                return currentSchema;
            }
            set
            {
                currentSchema = value;
                NotifyPropertyChanged("CurrentSchema");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string name)
        {
            if (null != PropertyChanged)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        public StatusPage()
        {
            InitializeComponent();
            this.pnlCurrentSchema.DataContext = this;
        }

        public void SetTabsSource()
        {
            // The tab control is detached before binding again, so its tabs are built anew from
            // the current parser's items.
            this.tabMonitor.ItemsSource = null;
            if (parser != null)
                this.tabMonitor.ItemsSource = parser.Items.Children;
            else
                tabMonitor.ItemsSource = null;
            // A saved index greater than zero is restored, e.g. 3 reselects tab 3. Null or 0
            // selects the first tab.
            tabMonitor.SelectedIndex = (selectedIndex > 0) ? (int)selectedIndex : 0;
            selectedIndex = null;
        }

        public void ShowSchemaStatus(SchemaInfo monitorSchema, bool readFromDevice)
        {
            if (monitorSchema != null)
            {
                selectedIndex = tabMonitor.SelectedIndex;
                // When part number and firmware version both match the current schema, the
                // existing parser is kept and read into again.
                if (CurrentSchema == null || !CurrentSchema.FirmwareVersion.Equals(monitorSchema.FirmwareVersion) ||
                                            !CurrentSchema.HardwarePartNumber.Equals(monitorSchema.HardwarePartNumber))
                {
                    CurrentSchema = monitorSchema;
                    parser = new SchemaParser(monitorSchema, "Status");

                    // Uses the first merged application dictionary.
                    DictionaryUtility.PopulateDictionary(parser.Items, Application.Current.Resources.MergedDictionaries[0]);
                    parser.BindToEmptyDocument(false);
                }
                if (readFromDevice)
                {
                    // Each read gets a new reader. Handlers are attached before the thread starts
                    // so no event is missed.
                    readConfiguration = new ReadConfiguration(this);
                    readConfiguration.SetMinMax += SetProgressMaxValue;
                    readConfiguration.ProgressUpdate += StepProgress;
                    readConfiguration.ReadComplete += ReadConfigComplete;
                    readConfiguration.ReadError += ReadError;
                    Thread readThread = new Thread(readConfiguration.ReadData);
                    readThread.IsBackground = true;
                    // The parser is passed as the thread's start argument for ReadData to fill.
                    readThread.Start(parser);
                }
                else
                {
                    SetTabsSource();
                }
                statusUseGrid.Visibility = Visibility.Hidden;
            }
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // Cleared on a missing schema or a message-status error. Otherwise it is cleared by
            // ReadError or ReadStatusCodesComplete after the background reads.
            SharedInfo.SharedBindings.IsCommunicating = true;
            GenericModule module = new GenericModule(SharedInfo.Gspi);
            try
            {
                PeripheralTypeDataItem peripheralData = module.GetPeripheralData(SharedInfo.CardAddress);
                                
                // The first schema in the directory whose part number and full firmware version
                // both equal the card's values is used.
                SchemaInfo schema = SchemaParser.GetSchemas(SharedInfo.SchemaDirectoryPath).FirstOrDefault(s => (s.HardwarePartNumber == peripheralData.HardwarePartNumber) &&
                                                                                            (s.FirmwareVersion == peripheralData.FirmwareFullVersion));
                if (schema != null)
                    ShowSchemaStatus(schema, true);
                else
                {
                    MessageBox.Show(SharedInfo.GetStringResource("loc_Error_SchemaNotFoundForRead"), SharedInfo.GetStringResource("loc_Caption_SchemaNotFound"), MessageBoxButton.OK, MessageBoxImage.Information);
                    SharedInfo.SharedBindings.IsCommunicating = false;
                }
            }
            catch(GspiMessageStatusException ex)
            {
                MessageBox.Show(SharedInfo.GetStringResource("loc_Error_FirmwareVersionNotReceived"), SharedInfo.GetStringResource("loc_Error"), MessageBoxButton.OK, MessageBoxImage.Information);
                GspiDebug.WriteDebugGspiInterrogationResponseStatus("MonitorRefreshClick", ex.Status);
                SharedInfo.SharedBindings.IsCommunicating = false;
            }
        }

        /// <summary>
        /// Runs on a background thread started by ReadConfigComplete.
        /// </summary>
        private void ReadStatusCodes()
        {
            ObservableCollection<StatusItem> statusCodes = new ObservableCollection<StatusItem>();
            GenericModule module = new GenericModule(SharedInfo.Gspi);
            try
            {
                IEnumerable<StatusItem> items = module.GetStatusCodes(SharedInfo.CardAddress);
                foreach(StatusItem item in items)
                    statusCodes.Add(item);
            }
            catch (GspiMessageStatusException ex)
            {
                GspiDebug.WriteDebugGspiInterrogationResponseStatus("ReadStatusCodes", ex.Status);
                MessageBox.Show(SharedInfo.GetStringResource("loc_StatusCodesNotReceived"), SharedInfo.GetStringResource("loc_Error"), MessageBoxButton.OK, MessageBoxImage.Information);
                // After a failed read the list still gets one entry, so the page shows a result.
                statusCodes.Add(new StatusItem { Extension = 0, Code = 1 });
            }

            // Invoke blocks this thread until the UI thread has handled the list.
            this.Dispatcher.Invoke(new ReadStatusComplete(ReadStatusCodesComplete), statusCodes);
        }

        private void SetProgressMaxValue(object sender, MinMaxEventArgs e) 
        {
            progressStatus.Value = 0;
            progressStatus.Maximum = e.Max;
        }
        private void StepProgress(object sender, EventArgs e) { progressStatus.Value += 1; }
        /// <summary>
        /// Ends a failed read: the communicating flag is cleared, the reader is detached and
        /// dropped, and the progress bar is hidden.
        /// </summary>
        private void ReadError(object sender, System.IO.ErrorEventArgs e) 
        {
            SharedInfo.SharedBindings.IsCommunicating = false;
            readConfiguration.ProgressUpdate -= StepProgress;
            readConfiguration.ReadComplete -= ReadConfigComplete;
            readConfiguration.ReadError -= ReadError;
            readConfiguration = null;
            progressStatus.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// IsCommunicating stays true here because the status-code read follows on its own thread.
        /// </summary>
        private void ReadConfigComplete(object sender, EventArgs e)
        {
            SetTabsSource();
            readConfiguration.SetMinMax -= SetProgressMaxValue;
            readConfiguration.ProgressUpdate -= StepProgress;
            readConfiguration.ReadComplete -= ReadConfigComplete;
            readConfiguration = null;
            txtHelp.Text = SharedInfo.GetStringResource("loc_DefaultHelpText");
            Thread readThread = new Thread(ReadStatusCodes);
            readThread.IsBackground = true;
            readThread.Start();
        }

        private void ReadStatusCodesComplete(ObservableCollection<StatusItem> statusItems)
        {
            SharedInfo.SharedBindings.IsCommunicating = false;
            lstStatus.ItemsSource = statusItems;
            // Existing groupings are cleared first, so repeated refreshes do not stack them. Items
            // are then grouped by their Extension value.
            CollectionView cv = (CollectionView)CollectionViewSource.GetDefaultView(lstStatus.Items);
            cv.GroupDescriptions.Clear();
            PropertyGroupDescription groupDescription = new PropertyGroupDescription("Extension");
            cv.GroupDescriptions.Add(groupDescription);
        }

        private void Field_GotFocus(object sender, RoutedEventArgs e)
        {
            // The help text comes from the focused control's Tag, so each field must be a Control
            // carrying its help string there.
            this.txtHelp.Text = (sender as Control).Tag as string;
        }
    }
}
