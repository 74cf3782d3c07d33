/*
 * Reads the system log from one card or from every linked card, shows the entries in a sorted
 * list, and can erase the log on the selected card or save the list to a text file. The retrieve
 * buttons clear the list and start a background thread; that thread opens an upload session per
 * card, fetches fixed-size blocks, reads the card's lifetime and uptime counters, and parses the
 * bytes into log items. Results and progress go back to the UI thread through
 * Dispatcher.BeginInvoke with the two delegate types. Two progress fields are shared across the
 * cards of one run, so a single bar covers the whole transfer.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using GspiLibrary;
using TypeExtensions;

namespace Sld4Configurator
{
    /// <summary>
    /// Interaction logic for SystemLogPage.xaml
    /// </summary>
    public sealed partial class SystemLogPage : Page
    {
        /// <summary>
        /// Bytes per upload block; sizes the receive buffer and gives each block's offset in it, so
        /// 3 blocks need 384 bytes and block 2 starts at byte 256.
        /// </summary>
        private const int UploadByteCount = 128;

        /// <summary>
        /// Delegate types that let the worker thread queue AddLogItems and SetProgress onto the
        /// page's dispatcher.
        /// </summary>
        private delegate void AddRetreivedLogItems(Collection<LogItem> items);

        private delegate void SetProgressBar(int max, int value);

        /// <summary>
        /// Total blocks announced by every upload session opened so far in the current run;
        /// UploadData adds each card's count before its transfer starts.
        /// </summary>
        private int maxProgressCumulative;
        /// <summary>
        /// Guess of the blocks still to come from cards not yet read, added to the bar maximum so
        /// it does not jump back to full after each card.
        /// </summary>
        private int additionalMaxProgressEstimate;

        private ColumnSorting columnSorting = new ColumnSorting();
        
        public SystemLogPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Clears the list and resets the bar on the UI thread, then reads on a background thread
        /// so the window stays responsive; a background thread does not keep the process alive on
        /// exit.
        /// </summary>
        private void BtnRetreiveLog_Click(object sender, RoutedEventArgs e)
        {
            lstLog.Items.Clear();
            this.SetProgress(1, 0);

            var readLogThread = new Thread(ReadLog) { IsBackground = true };
            readLogThread.Start();
        }

        private void BtnRetreiveAllLogs_Click(object sender, RoutedEventArgs e)
        {
            lstLog.Items.Clear();
            this.SetProgress(1, 0);

            var readAllLogsThread = new Thread(ReadAllLogs) { IsBackground = true };
            readAllLogsThread.Start();
        }

        private void ReadLog()
        {
            // The shared flag stays set for the whole read so bound controls can reflect that the
            // device is busy.
            SharedInfo.SharedBindings.IsCommunicating = true;

            this.maxProgressCumulative = 0;
            // Reset so that no estimate left by an earlier all-cards run inflates the bar maximum
            // for a single card.
            this.additionalMaxProgressEstimate = 0;
            
            this.ReadSpecificLog(Log.System, SharedInfo.CardAddress);

            SharedInfo.SharedBindings.IsCommunicating = false;
        }

        private void ReadAllLogs()
        {
            SharedInfo.SharedBindings.IsCommunicating = true;

            // Starts at 1, so if fetching the link card count throws, no card is read and only the
            // error box is shown.
            var count = 1;
            this.maxProgressCumulative = 0;

            var linkCardItem = new Item
            {
                ExtId = SharedInfo.ConnectedDeviceDetails.LinkCardsExtensionId,
                ItemId = SharedInfo.ConnectedDeviceDetails.LinkCardsItemId
            };

            var module = new GenericModule(SharedInfo.Gspi);
            try
            {
                // The first value of the link cards item is taken as the number of cards; zero or
                // less still reads card 1.
                var linkCards = module.GetItem(SharedInfo.CardMaster, linkCardItem);
                count = linkCards.Value[0] <= 0 ? 1 : linkCards.Value[0];

                for (byte specificSldAddress = 1; specificSldAddress <= count; specificSldAddress++)
                {
                    // Assumes about 7 blocks per remaining card: with 3 cards the estimate is 14
                    // while card 1 is read, 7 for card 2 and 0 for the last.
                    this.additionalMaxProgressEstimate = 7 * (count - specificSldAddress); // Kludge to allow estimate for how many blocks will be transferred.
                    // Cards are addressed from 1 up to the count, one upload session at a time,
                    // each adding its items to the same list.
                    this.ReadSpecificLog(Log.System, specificSldAddress);
                }
            }
            catch (GspiMessageStatusException gspiException)
            {
                GspiDebug.WriteDebugGspiInterrogationResponseStatus("ReadAllLogs", gspiException.Status);
                GspiDebug.WriteDebugGeneral("ReadAllLogs:No items received");
                MessageBox.Show(
                    SharedInfo.GetStringResource("loc_GetSlavesFailed"),
                    SharedInfo.GetStringResource("loc_Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

            SharedInfo.SharedBindings.IsCommunicating = false;
        }

        /// <summary>
        /// Only the system log is supported; any other log value is just written to debug output
        /// and nothing is read.
        /// </summary>
        private void ReadSpecificLog(Log log, byte cardAddress)
        {
            if (log == Log.System)
            {
                var loopAreaCode = LoopAreaCode.SystemLog;
                var module = new GenericModule(SharedInfo.Gspi);
                try
                {
                    // The loop area code is cast to the generic area code type the upload call
                    // takes.
                    var uploadOpenReply = module.StartUpload(cardAddress, (AreaCode)loopAreaCode); // Loop system log.

                    // A session left open on the card blocks a new one, so it is closed and a
                    // fresh session is requested; the second reply replaces the first.
                    if (uploadOpenReply.Status == UploadStatus.UploadSessionAlreadyOpen)
                    {
                        uploadOpenReply = module.CloseUpload(cardAddress, CloseUploadReason.UploadComplete);
                        uploadOpenReply = module.StartUpload(cardAddress, (AreaCode)loopAreaCode);
                    }

                    // The reply gives the block count for the area; any status other than opened
                    // shows an error naming the log and reads nothing.
                    if (uploadOpenReply.Status == UploadStatus.UploadOpened)
                    {
                        this.UploadData(log, cardAddress, uploadOpenReply.NumberOfBlocks);
                    }
                    else
                    {
                        MessageBox.Show(
                            string.Format(CultureInfo.CurrentCulture, SharedInfo.GetStringResource("loc_UploadOpenFailed"), log),
                            SharedInfo.GetStringResource("loc_Error"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }
                }
                catch (GspiMessageStatusException gspiException)
                {
                    GspiDebug.WriteDebugGspiInterrogationResponseStatus("ReadSpecficLog", gspiException.Status);
                    MessageBox.Show(
                        string.Format(CultureInfo.CurrentCulture, SharedInfo.GetStringResource("loc_UploadOpenFailed"), log),
                        SharedInfo.GetStringResource("loc_Error"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
            else
            {
                GspiDebug.WriteDebugGeneral(string.Format(CultureInfo.InvariantCulture, "Log retreival attempted with unsupported area: {0:G}", log));
            }
        }

        /// <summary>
        /// Runs on the worker thread: pulls every block into one buffer, then reads the card's
        /// lifetime and uptime counters and has the library turn the buffer plus those times into
        /// log items.
        /// </summary>
        private void UploadData(Log log, byte cardAddress, ushort numberOfBlocks)
        {
            var uploadDataSucceeded = true;

            var uploadedData = new byte[UploadByteCount * numberOfBlocks];

            // Adding this card's blocks first makes the progress values below count from the
            // blocks of earlier cards in the same run.
            this.maxProgressCumulative += numberOfBlocks;

            var module = new GenericModule(SharedInfo.Gspi);
            try
            {
                // Blocks are requested in order from 0; a reply carrying another block number is
                // reported and its data left out, and the loop goes on with the next block.
                for (ushort uploadDataBlockNumber = 0; uploadDataBlockNumber < numberOfBlocks; uploadDataBlockNumber++)
                {
                    var uploadData = module.GetUploadData(cardAddress, uploadDataBlockNumber);

                    if (uploadData.BlockNumber == uploadDataBlockNumber)
                    {
                        var tempUploadData = uploadData.UploadData;

                        // Assumes a block holds at most 128 bytes; more would overflow into the
                        // next slot or past the end of the buffer.
                        tempUploadData.CopyTo(uploadedData, uploadDataBlockNumber * UploadByteCount);
                        // Progress is queued to the UI thread. Example: card 1 of 3 with 5 blocks
                        // gives maximum 5 + 14 = 19 and values 1 to 5; a second card with 6 blocks
                        // gives maximum 11 + 7 = 18 and values 6 to 11.
                        this.Dispatcher.BeginInvoke(
                                    new SetProgressBar(this.SetProgress),
                                    this.maxProgressCumulative + this.additionalMaxProgressEstimate, 
                                    this.maxProgressCumulative - numberOfBlocks + (uploadDataBlockNumber + 1));
                    }
                    else
                    {
                        MessageBox.Show(
                            string.Format(CultureInfo.CurrentCulture, SharedInfo.GetStringResource("loc_WrongBlockReceived"), uploadData.BlockNumber, uploadDataBlockNumber),
                            SharedInfo.GetStringResource("loc_Error"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }
                }
            }
            catch (GspiMessageStatusException gspiException)
            {
                // A failed block request skips the time read and parsing for this card; blocks
                // already copied are dropped.
                uploadDataSucceeded = false;

                GspiDebug.WriteDebugGspiInterrogationResponseStatus("ReadSpecificLog:GetData", gspiException.Status);
                MessageBox.Show(
                    string.Format(CultureInfo.CurrentCulture, SharedInfo.GetStringResource("loc_UploadGetDataFailed"), log, CardAddressToCardName.Convert(cardAddress)),
                    SharedInfo.GetStringResource("loc_Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

            if (uploadDataSucceeded)
            {
                var lifetime = 0u;
                var uptime = 0u;

                // Lifetime and uptime are requested together, and the reply is read back in the
                // same order they are added here.
                var timeItems = new Collection<Item>();

                var lifetimeItem = new Item
                {
                    ExtId = SharedInfo.ConnectedDeviceDetails.LifetimeExtensionId,
                    ItemId = SharedInfo.ConnectedDeviceDetails.LifetimeItemId
                };
                timeItems.Add(lifetimeItem);

                var uptimeItem = new Item
                {
                    ExtId = SharedInfo.ConnectedDeviceDetails.UptimeExtensionId,
                    ItemId = SharedInfo.ConnectedDeviceDetails.UptimeItemId
                };
                timeItems.Add(uptimeItem);

                try
                {
                    var returnItems = module.GetItems(cardAddress, timeItems);
                    // Exactly two returned items are needed; any other count is turned into an
                    // invalid response status, which the catch below reports as a time read
                    // failure.
                    if (returnItems.Count() == 2)
                    {
                        var returnItemsArray = returnItems.ToArray();

                        lifetimeItem = returnItemsArray[0];
                        // Each time value is decoded as a big-endian 32-bit unsigned integer from
                        // the start of the item's bytes.
                        lifetime = BigEndianBitConverter.ToUInt32(lifetimeItem.Value.ToBytes(), 0);

                        uptimeItem = returnItemsArray[1];
                        uptime = BigEndianBitConverter.ToUInt32(uptimeItem.Value.ToBytes(), 0);

                        // The parser uses both counters, presumably to relate entry timestamps to
                        // an estimated time; a null result is only logged and adds nothing to the
                        // list.
                        Collection<LogItem> items = GenericExtensionMessage.ParseUploadedDataForLog(uploadedData, cardAddress, log, lifetime, uptime);
                        if (items != null)
                        {
                            this.Dispatcher.BeginInvoke(new AddRetreivedLogItems(this.AddLogItems), items);
                        }
                        else
                        {
                            GspiDebug.WriteDebugGeneral("ReadSpecificLog: ParseUploadedDataForLog call failed to parse uploaded data");
                        }
                    }
                    else
                    {
                        throw new GspiMessageStatusException(GspiMessageStatus.InvalidResponse);
                    }

                    // Aborts the upload session only on this path. A failed data transfer or time
                    // read leaves the session open, and the next StartUpload may then report
                    // UploadSessionAlreadyOpen.
                    module.CloseUpload(cardAddress, CloseUploadReason.UploadAborted);
                }
                catch (GspiMessageStatusException gspiException)
                {
                    GspiDebug.WriteDebugGspiInterrogationResponseStatus("ReadSpecificLog:GetTimeItems", gspiException.Status);
                    MessageBox.Show(
                        SharedInfo.GetStringResource("loc_UploadGetTimeFailed"),
                        SharedInfo.GetStringResource("loc_Error"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread via the dispatcher. Items are appended, so reading every card
        /// builds one combined list, and the estimated time sort is applied again after each batch
        /// so new rows take their place.
        /// </summary>
        private void AddLogItems(Collection<LogItem> items)
        {
            var itemsViewModel =
                from i in items
                select new LogItemViewModel(i);
            foreach (LogItemViewModel item in itemsViewModel)
            {
                this.lstLog.Items.Add(item);
            }

            lstLog.Items.SortDescriptions.Clear();
            lstLog.Items.SortDescriptions.Add(columnSorting.Sort(EstimatedTime, secondarySortActive: true, secondarySortDirection: ListSortDirection.Descending));
        }

        /// <summary>
        /// Called from the click handlers directly and from the worker through the dispatcher;
        /// Maximum is set before Value.
        /// </summary>
        private void SetProgress(int max, int value)
        {
            this.progressSystemLog.Maximum = max;
            this.progressSystemLog.Value = value;
        }

        /// <summary>
        /// Asks for confirmation naming the selected card, then erases its system log area
        /// synchronously on the UI thread; a false result and a protocol exception both show the
        /// failure message.
        /// </summary>
        private void ClearLog_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(
                    string.Format(CultureInfo.CurrentCulture, SharedInfo.GetStringResource("loc_ClearLogWarning"), CardAddressToCardName.Convert(SharedInfo.CardAddress)),
                    SharedInfo.GetStringResource("loc_ClearLog"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                var module = new GenericModule(SharedInfo.Gspi);

                try
                {
                    var eraseBulkDataSucceeded = module.EraseBulkData(SharedInfo.CardAddress, (AreaCode)LoopAreaCode.SystemLog);

                    if (eraseBulkDataSucceeded)
                    {
                        MessageBox.Show(
                            SharedInfo.GetStringResource("loc_ClearLogSuccessful"),
                            SharedInfo.GetStringResource("loc_ClearLog"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show(
                            SharedInfo.GetStringResource("loc_ClearLogFailed"),
                            SharedInfo.GetStringResource("loc_ClearLog"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }
                catch (GspiMessageStatusException gspiException)
                {
                    GspiDebug.WriteDebugGspiInterrogationResponseStatus("ClearLog:LoopLog", gspiException.Status);
                    MessageBox.Show(
                        SharedInfo.GetStringResource("loc_ClearLogFailed"),
                        SharedInfo.GetStringResource("loc_ClearLog"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
        }

        private void SaveLog_Click(object sender, RoutedEventArgs e)
        {
            // An empty list gives a warning and no file dialog.
            if (!lstLog.HasItems)
            {
                MessageBox.Show(SharedInfo.GetStringResource("loc_NoLogsPresent"),
                    SharedInfo.GetStringResource("loc_NoLogsPresent"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var dialog = new System.Windows.Forms.SaveFileDialog();
            // The default name carries the current local date and time, with hyphens in the time
            // part.
            dialog.FileName = String.Format("SLD4log {0}.txt", DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss"));
            dialog.DefaultExt = ".txt";
            dialog.Filter = "txt files (*.txt)|*.txt|All files (*.*)|*.*";
            // The schema check reads SLD4Schema.xsd from the current directory, which the dialog must not move.
            dialog.RestoreDirectory = true;
            
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var fileName = dialog.FileName;

                try
                {
                    // The second argument false makes the writer overwrite an existing file
                    // instead of appending.
                    using (var sw = new StreamWriter(fileName, false))
                    {
                        var header = new StringBuilder();
                        // The header and each row list card name, timestamp, estimated time and
                        // message, in that order, separated by a comma and a space.
                        header.Append(SharedInfo.GetStringResource("loc_CardName") + ", ");
                        header.Append(SharedInfo.GetStringResource("loc_Timestamp") + ", ");
                        header.Append(SharedInfo.GetStringResource("loc_EstimatedTime") + ", ");
                        header.Append(SharedInfo.GetStringResource("loc_Message"));

                        sw.WriteLine(header);

                        // Rows are written in the list's current sorted order, with the card
                        // address turned into its card name.
                        foreach (LogItemViewModel item in lstLog.Items)
                        {
                            sw.WriteLine(CardAddressToCardName.Convert(item.CardAddress) + ", " + item.Timestamp + ", " + item.EstimatedTime + ", " + item.Message);
                        }

                        // Written out before the success message, so a failing write is not
                        // reported as saved.
                        sw.Flush();
                        MessageBox.Show(
                            SharedInfo.GetStringResource("loc_FileSaved"),
                            SharedInfo.GetStringResource("loc_SaveSuccessful"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    MessageBox.Show(
                        SharedInfo.GetStringResource("loc_IncorrectSavePermissions"),
                        SharedInfo.GetStringResource("loc_SaveUnsuccessful"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                catch (IOException)
                {
                    MessageBox.Show(
                        SharedInfo.GetStringResource("loc_SaveUnsuccessful"),
                        SharedInfo.GetStringResource("loc_SaveUnsuccessful"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// Replaces any sort, including the default estimated time sort, with the one built from
        /// the clicked column header.
        /// </summary>
        private void ColumnSortClick(object sender, RoutedEventArgs e)
        {
            lstLog.Items.SortDescriptions.Clear();
            lstLog.Items.SortDescriptions.Add(columnSorting.Sort(sender));
        }
    }
}
