using GspiLibrary;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Linq;

namespace Sld4Configurator
{
    /// <summary>
    /// Holds state information for device reading to separate GSPI interaction from GUI.
    /// </summary>
    public class ReadConfiguration
    {
        /// <summary>
        /// When set, events are raised on this object's dispatcher thread; when null, they run on
        /// whatever thread raises them.
        /// </summary>
        private DispatcherObject syncObject;

        /// <summary>
        /// Generic update function with percent progress.
        /// </summary>
        /// <param name="sender">Sender of the message</param>
        /// <param name="e">Arguments with progress percentage (in e.ProgressPercentage), and optional user defined state information</param>
        public delegate void ReadUpdate(object sender, ProgressChangedEventArgs e);

        /// <summary>
        /// Generic error function with error info.
        /// </summary>
        /// <param name="e">Arguments with extended error information (in e.GetException())</param>
        public delegate void OnErrorDelegate(ErrorEventArgs e);

        /// <summary>
        /// Generic event function.
        /// </summary>
        /// <param name="e">Empty arguments</param>
        public delegate void OnEventDelegate(EventArgs e);

        /// <summary>
        /// A delegate for trigerring an event to handle a set of progress updates
        /// </summary>
        /// <param name="e">Progress value delegated</param>
        public delegate void OnProgressDelegate(ProgressChangedEventArgs e);
        /// <summary>
        /// syncObject may be null, which leaves event handlers running on the reading thread.
        /// </summary>
        public ReadConfiguration(DispatcherObject syncObject)
        {
            this.syncObject = syncObject;
        }

        /// <summary>
        /// Called when a read error occurs.
        /// </summary>
        public event ErrorEventHandler ReadError;

        /// <summary>
        /// Called to show progress after completing a message.
        /// </summary>
        public event ReadUpdate ProgressUpdate;

        /// <summary>
        /// Called when read complete.
        /// </summary>
        public event ReadUpdate ReadComplete;

        /// <summary>
        /// Sets the Min/Max values of the ProgressBar
        /// </summary>
        public event EventHandler<MinMaxEventArgs> SetMinMax;
        #region ReadData for Sld4

        /// <summary>
        /// Retrieves data from the card, a schemaparser must be provided.
        /// Called by clicking on the "READ" button on the UI.
        /// </summary>
        internal void ReadData(object schemaParser)
        {
            // The argument must be a SchemaParser; any other type throws InvalidCastException
            // here.
            var theParser = (SchemaParser)schemaParser;
            // This holds only the latest UpdateValues result. It stays false when there are no
            // messages, which leads to the error event at the end.
            var updated = false;
            var retry = false;

            var failedItems = new List<Item>();
            var connectionLost = false;
            var schemaItems = theParser.GetSchemaItems(false);
            var schemaMessages = SchemaParser.GetMessagesForItems(schemaItems);

            // The range is the message count, so zero messages gives a 0..0 range and the loop
            // body never runs.
            OnSetMinMax(new MinMaxEventArgs(0, schemaMessages.Count));

            // This counts consecutive status failures and is reset after every successful message.
            // The checks after the loop use it to pick the user warning.
            int attempt = 0;
            var localGspiRef = new GenericModule(SharedInfo.Gspi);
            // This starts at -1 so the first increment gives index 0, and the first message
            // reports 0%.
            int i = -1;
            // For each message retrieved from schema, read data
            foreach (var messageItems in schemaMessages)
            {
                i++;

                // The connection is checked before each message. A disconnect ends the loop and is
                // reported after it.
                if (!SharedInfo.SharedBindings.IsConnected)
                {
                    break;
                }

                try
                {
                    var items = localGspiRef.GetItems(SharedInfo.CardAddress, messageItems);
                    // A false result stops all further reads. Unless a later success sets it back,
                    // the read ends in the error event.
                    updated = theParser.UpdateValues(items, messageItems);

                    if (!updated)
                    {
                        break;
                    }

                    attempt = 0;
                    // Integer percentage of messages already passed. For example, with 8 messages
                    // and index 5 this is 500 / 8 = 62. It never reaches 100 inside the loop;
                    // completion sends 100 separately.
                    OnProgressUpdate(new ProgressChangedEventArgs(i * 100 / schemaMessages.Count, null));
                }

                catch (GspiMessageStatusException ex)
                {
                    GspiDebug.WriteDebugGspiInterrogationResponseStatus("readData", ex.Status);

                    // Statuses numerically below 8 count as a failure of this message. Any other
                    // status is treated as a lost connection.
                    if (ex.Status < GspiMessageStatus.MessageErrors)
                    {
                        // The failed message is not sent again. Its items are recorded and the
                        // loop moves on to the next message.
                        attempt++;

                        // The read will retry 4 times then fail if it does not succeed.
                        if (attempt > 4)
                        {
                            break;
                        }

                        foreach (var item in messageItems)
                        {
                            failedItems.Add(item);
                        }

                        // This marks that at least one message failed, for the warning below.
                        retry = true;
                        OnProgressUpdate(new ProgressChangedEventArgs(i * 100 / schemaMessages.Count, null));
                    }
                    else
                    {
                        connectionLost = true;
                        break;
                    }
                }
            }

            // Process post-read error messages
            if (!SharedInfo.SharedBindings.IsConnected || connectionLost)
            {
                // Connection was lost during read, alert the user
                MessageBox.Show(
                    SharedInfo.GetStringResource("loc_Error_ReadConnectionLost"),
                    SharedInfo.GetStringResource("loc_Caption_ConnectionLost"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else if (retry && attempt < 5)
            {
                // Some messages failed to be read
                string failedList = string.Empty;

                // The list only goes to the debug log and keeps a trailing ", ".
                foreach (var failedMessage in failedItems)
                {
                    failedList += failedMessage.ToString() + ", ";
                }

                GspiDebug.WriteDebugGeneral("Read Error: " + failedList);

                MessageBox.Show(
                    SharedInfo.GetStringResource("loc_ReadMessagesFailed"),
                    SharedInfo.GetStringResource("loc_Caption_MessagesFailed"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);
            }
            else if (attempt >= 5)
            {
                // Device never responded
                MessageBox.Show(
                    SharedInfo.GetStringResource("loc_Error_NoDataReceived"),
                    SharedInfo.GetStringResource("loc_Caption_MessagesFailed"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            // Indicate read success or failure
            if (updated)
            {
                // Completion depends only on the last update result, so it can follow a
                // failed-messages warning. The warnings above are shown first.
                OnReadComplete(new ProgressChangedEventArgs(100, null));
                return;
            }
            
            // This runs when no read was applied or the last one was rejected.
            OnError(
                new ErrorEventArgs(
                    new IOException("Unable to read configuration from device")));
        }
        #endregion

        #region Event Triggers
        /// <summary>
        /// This re-enters itself through the dispatcher so the handler runs on the owning thread.
        /// Invoke blocks until the handler returns.
        /// </summary>
        private void OnSetMinMax(MinMaxEventArgs e)
        {
            if (SetMinMax != null)
            {
                if (syncObject != null && !syncObject.CheckAccess())
                {
                    syncObject.Dispatcher.Invoke(new SetMinMaxEvent(OnSetMinMax), e);
                }
                else
                {
                    SetMinMax(this, e);
                }
            }
        }

        private void OnProgressUpdate(ProgressChangedEventArgs e)
        {
            if (ProgressUpdate != null)
            {
                if (syncObject != null && !syncObject.CheckAccess())
                {
                    syncObject.Dispatcher.Invoke(new OnProgressDelegate(OnProgressUpdate), e);
                }
                else
                {
                    ProgressUpdate(this, e);
                }
            }
        }

        private void OnReadComplete(ProgressChangedEventArgs e)
        {
            if (ReadComplete != null)
            {
                if (syncObject != null && !syncObject.CheckAccess())
                {
                    syncObject.Dispatcher.Invoke(new OnProgressDelegate(OnReadComplete), e);
                }
                else
                {
                    ReadComplete(this, e);
                }
            }
        }

        private void OnError(ErrorEventArgs e)
        {
            if (ReadError != null)
            {
                if (syncObject != null && !syncObject.CheckAccess())
                {
                    syncObject.Dispatcher.Invoke(new OnErrorDelegate(OnError), e);
                }
                else
                {
                    ReadError(this, e);
                }
            }
        }
        #endregion

        #region Schema Download
        /// <summary>
        /// Loads a schema from the SLD4
        /// </summary>
        /// <param name="cardAddress">Address of the card</param>
        public void DownloadSchema(object cardAddress)
        {
            // GspiModule for local GetItems
            var localGspiRef = new GenericModule(SharedInfo.Gspi);

            try
            {
                // Get the item schema from the SLD4, this returns a string containing the schema
                var item = localGspiRef.ReadData(
                    Convert.ToByte(cardAddress, CultureInfo.InvariantCulture),
                    GspiLibrary.LoopAreaCode.ItemSchemaArea,
                    progress => OnProgressUpdate(new ProgressChangedEventArgs((int)progress, null)));

                if (item.Length == 0)
                {
                    throw new InvalidDataException("Unable to read from device, please ensure your device is SLD4");
                }

                // Based on the string returned from the SLD4, parse it into the schema format
                var xmlString = System.Text.Encoding.ASCII.GetString(item);
                // Trailing NUL padding is removed before parsing. Bytes outside ASCII decode as
                // '?'.
                var xmlDoc = XDocument.Parse(xmlString.Trim('\0'));

                // The file name joins both attributes. For example, partNumber "A/B" with firmware
                // "1.2" becomes "A-B_1.2.mid".
                var partNumber = xmlDoc.Root.Attribute("partNumber").Value;
                var firmware = xmlDoc.Root.Attribute("firmware").Value;
                var schemaName = partNumber + "_" + firmware + ".mid";
                // Slashes are replaced so the name stays one file inside the schema directory
                // instead of forming subpaths.
                var schemaPath = Path.Combine(SharedInfo.SchemaDirectoryPath, schemaName.Replace('\\', '-').Replace('/', '-'));

                if (!Directory.Exists(SharedInfo.SchemaDirectoryPath))
                {
                    Directory.CreateDirectory(SharedInfo.SchemaDirectoryPath);
                }

                // Save the schema
                xmlDoc.Save(schemaPath);

                // Try to parse the schema to see if the device actually gave us something useful
                var temp = SchemaParser.GetSchema(schemaPath);
                // The file has already been saved at this point, so a null result leaves it on
                // disk.
                if (temp == null)
                {
                    throw new XmlException("Schema is invalid");
                }

                OnReadComplete(new ProgressChangedEventArgs(100, null));
            }
            catch (NullReferenceException nullref)
            {
                // NullReferenceException is produced if the GSPI module disconnects mid read
                GspiDebug.WriteException("DownloadSchema", nullref.ToString());
                // The original exception is kept as the inner exception. Listeners receive an
                // IOException-derived type.
                EndOfStreamException temp = new EndOfStreamException("Device was disconnected before read was complete", nullref);
                OnError(new ErrorEventArgs(temp));
            }
            catch (GspiMessageStatusException gspiStatus)
            {
                GspiDebug.WriteException("GSPI Error Downloading Schema", gspiStatus);
                OnError(new ErrorEventArgs(gspiStatus));
            }
            catch (IOException exception)
            {
                GspiDebug.WriteException("IO Error Downloading Schema", exception);
                OnError(new ErrorEventArgs(exception));
            }
            catch (InvalidDataException exception)
            {
                GspiDebug.WriteException("Invalid Schema Downloaded", exception);
                OnError(new ErrorEventArgs(exception));
            }
            catch (XmlException exception)
            {
                GspiDebug.WriteException("Invalid Schema Downloaded", exception);
                OnError(new ErrorEventArgs(exception));
            }
        }
        #endregion

    }
}
