using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using TypeExtensions;
using Action = System.Action;

// ReSharper disable once CheckNamespace
namespace GspiLibrary
{
    public class GenericModule
    {
        /// <summary>
        /// Largest item payload, in bytes, that one message is allowed to carry.
        /// </summary>
        public const int MaxItemsPayload = 252;


        /// <summary>
        /// Initializes a new instance of the <see cref="GenericModule"/> class.
        /// </summary>
        /// <param name="connection">The connection used to interrogate devices.</param>
        public GenericModule(IGSPI connection)
        {
            GSPIConnection = connection;
        }

        /// <summary>
        /// Gets or sets the Synchronization object used when interrogating devices to provide synchronization context
        /// when raising the <see cref="IGSPI.CommandInvoked"/> event.
        /// </summary>
        /// <value>The sync object.</value>
        public DispatcherObject SyncObject
        {
            get
            {
                // The connection owns the object, so setting it here affects every user of that
                // connection.
                return GSPIConnection.SyncObject;
            }
            set
            {
                GSPIConnection.SyncObject = value;
            }
        }
        /// <summary>
        /// Gets the address description (from the GSPI Connection).
        /// </summary>
        /// <value>The address description.</value>
        public string AddressDescription
        {
            get
            {
                return GSPIConnection.AddressDescription;
            }
        }

        public IGSPI GSPIConnection { get; private set; }

        /// <summary>
        /// Gets the peripheral type data.
        /// </summary>
        /// <param name="cardAddress">The card address.</param>
        /// <returns>PeripheralTypeDataItem.</returns>
        /// <exception cref="GspiLibrary.GspiMessageStatusException">
        /// ParseError
        /// or
        /// </exception>
        public PeripheralTypeDataItem GetPeripheralData(byte cardAddress)
        {
            //address is zero for broadcast messages
            var request = new GenericExtensionMessage(cardAddress);
            request.CreateMessageRequestPeripheralTypeData();
            var response = GSPIConnection.InterrogateDevice(request);

            PeripheralTypeDataItem data = null;
            if (response.ResponseStatus == GspiMessageStatus.Success)
            {
                data = GenericExtensionMessage.ParsePeripheralDataMessage(response.GspiMessage);
                if (data == null)
                {
                    throw new GspiMessageStatusException(GspiMessageStatus.ParseError);
                }

                //get the part number information
                var items = new[]
                {
                    new Item { ExtId = GenericExtensionMessage.ExtensionTypeId, ItemId = GenericExtensionMessage.GenericManagedItems.HardwarePartNumber },
                    new Item { ExtId = GenericExtensionMessage.ExtensionTypeId, ItemId = 8 }
                };

                var parts = GetItems(cardAddress, items);
                // A shorter reply leaves the part numbers unset instead of failing the whole call.
                if (parts != null && parts.Length == 2)
                {
                    data.HardwarePartNumber = Encoding.ASCII.GetString(parts[0].Value.ToBytes());
                    data.FirmwarePartNumber = Encoding.ASCII.GetString(parts[1].Value.ToBytes());
                }
            }
            else
            {
                throw new GspiMessageStatusException(response.ResponseStatus);
            }

            return data;
        }

        /// <summary>
        /// Gets the items on the device.
        /// </summary>
        /// <param name="cardAddress">The card address.</param>
        /// <param name="items">The items.</param>
        /// <returns>An array of items describing the specifics of the device.</returns>
        /// <exception cref="GspiLibrary.GspiMessageStatusException">
        /// ParseError
        /// or
        /// </exception>
        public Item[] GetItems(byte cardAddress, IEnumerable<Item> items)
        {
            var request = new GenericExtensionMessage(cardAddress);
            
            request.CreateMessageGetItems(items);
            var response = GSPIConnection.InterrogateDevice(request);

            IEnumerable<Item> retrievedItems = null;
            if (response.ResponseStatus == GspiMessageStatus.Success)
            {
                retrievedItems = GenericExtensionMessage.ParseItemsMessage(response.GspiMessage);
                if (retrievedItems == null)
                {
                    throw new GspiMessageStatusException(GspiMessageStatus.ParseError);
                }

                //we need to go through and enrich the item with schema information since the response message
                //does not contain schema information 
                foreach (var item in retrievedItems)
                {
                    var original = item;
                    // Replies carry only ids and values, so type, size and title are copied from
                    // the request; duplicate requested ids make SingleOrDefault throw.
                    var schemaItem = items.SingleOrDefault(i => i.ExtId == original.ExtId && i.ItemId == original.ItemId);
                    if (schemaItem != null)
                    {
                        item.ItemType = schemaItem.ItemType;
                        item.Size = schemaItem.Size;
                        item.Title = schemaItem.Title;
                    }
                }
            }
            else
            {
                throw new GspiMessageStatusException(response.ResponseStatus);
            }

            return retrievedItems.ToArray();
        }

        /// <summary>
        /// Gets the items on the device.
        /// </summary>
        /// <param name="cardAddress">The card address.</param>
        /// <param name="item">The items.</param>
        /// <returns>The retrieved item, null if not supported by device.</returns>
        public Item GetItem(byte cardAddress, Item item)
        {
            // An empty reply means the device does not support the item, giving null.
            return GetItems(cardAddress, new [] {item}).FirstOrDefault();
        }

        /// <summary>
        /// Sets the specified items on the device and returns an enumerable a collection of Items that that were not accepted by the device.
        /// </summary>
        /// <param name="cardAddress">The card address.</param>
        /// <param name="items">The items.</param>
        /// <returns>A collection of <see cref="Item"/> elements which were not accepted by the device.</returns>
        /// <exception cref="GspiLibrary.GspiMessageStatusException">
        /// ParseError or</exception>
        public IEnumerable<Item> SetItems(byte cardAddress, IEnumerable<Item> items)
        {
            var itemCollection = new GenericExtensionMessage.SetItemsMessageItemsCollection();
            itemCollection.ClearList();
            itemCollection.AddItem(items);
            var request = new GenericExtensionMessage(cardAddress);
            request.CreateMessageSetItems(itemCollection);
            var response = GSPIConnection.InterrogateDevice(request);

            var rejectedItems = new List<Item>();
            if (response.ResponseStatus == GspiMessageStatus.Success)
            {
                var retrievedItems = GenericExtensionMessage.ParseItemsMessage(response.GspiMessage);
                if (retrievedItems != null)
                {
                    foreach (var item in items)
                    {
                        bool found = false;
                        foreach (var retrievedItem in retrievedItems)
                        {
                            // Items missing from the reply by extension and item id count as
                            // rejected; what the reply's values hold is not checked.
                            if (retrievedItem.ExtId == item.ExtId && retrievedItem.ItemId == item.ItemId)
                            {
                                found = true;
                                break;
                            }
                        }

                        if (!found)
                        {
                            rejectedItems.Add(item);
                        }
                    }
                }
                else
                {
                    throw new GspiMessageStatusException(GspiMessageStatus.ParseError);
                }
            }
            else
            {
                throw new GspiMessageStatusException(response.ResponseStatus);
            }

            return rejectedItems;
        }

        /// <summary>
        /// Gets the status codes of the device.
        /// </summary>
        /// <param name="cardAddress">The card address.</param>
        /// <returns>An array of <see cref="StatusItem"/> instances for the current state of the device.</returns>
        /// <exception cref="GspiMessageStatusException">
        /// Parse error
        /// or
        /// </exception>
        public IEnumerable<StatusItem> GetStatusCodes(byte cardAddress)
        {
            //0 for address for startup status packet
            var request = new GenericExtensionMessage(cardAddress);
            request.CreateMessageStatusRequest();

            var response = GSPIConnection.InterrogateDevice(request);

            IEnumerable<StatusItem> status = null;
            if (response.ResponseStatus == GspiMessageStatus.Success)
            {
                status = GenericExtensionMessage.ParseStatusReplyMessage(response.GspiMessage);
                if (status == null)
                {
                    throw new GspiMessageStatusException(GspiMessageStatus.ParseError);
                }
            }
            else
            {
                throw new GspiMessageStatusException(response.ResponseStatus);
            }

            return status;
        }

        /// <summary>
        /// Open the informational area for upload by an external device / diagnostics.
        /// </summary>
        /// <param name="cardAddress">The card address.</param>
        /// <param name="area">The area to open.</param>
        /// <returns>UploadStatusReplyItem if upload reply was valid; otherwise, null.</returns>
        /// <exception cref="GspiLibrary.GspiMessageStatusException">
        /// Parse error
        /// or
        /// </exception>
        public UploadStatusReplyItem StartUpload(byte cardAddress, AreaCode area)
        {
            var request = new GenericExtensionMessage(cardAddress);
            request.CreateMessageStartUpload(area);
            var response = GSPIConnection.InterrogateDevice(request);

            UploadStatusReplyItem startUploadStatusReply = null;
            if (response.ResponseStatus == GspiMessageStatus.Success)
            {
                startUploadStatusReply = GenericExtensionMessage.ParseUploadStatusReply(response.GspiMessage);
                if (startUploadStatusReply == null)
                {
                    throw new GspiMessageStatusException(GspiMessageStatus.ParseError);
                }
            }
            else
            {
                throw new GspiMessageStatusException(response.ResponseStatus);
            }
            return startUploadStatusReply;
        }

        /// <summary>
        /// Gets upload data block information from an area opened by the internal StartUpload() message, and returns an enumerable of bytes.
        /// </summary>
        /// <param name="cardAddress">The card address.</param>
        /// <param name="blockNumber">The block number.</param>
        /// <returns>UploadReplyBlockItem if block successfully received.</returns>
        /// <exception cref="GspiLibrary.GspiMessageStatusException">
        /// Parse error
        /// or
        /// </exception>
        public UploadReplyBlockItem GetUploadData(byte cardAddress, ushort blockNumber)
        {
            var request = new GenericExtensionMessage(cardAddress);
            request.CreateMessageGetData(blockNumber);
            var response = GSPIConnection.InterrogateDevice(request);

            UploadReplyBlockItem uploadReplyBlock = null;
            if (response.ResponseStatus == GspiMessageStatus.Success)
            {
                uploadReplyBlock = GenericExtensionMessage.ParseUploadReplyBlock(response.GspiMessage);
                if (uploadReplyBlock == null)
                {
                    throw new GspiMessageStatusException(GspiMessageStatus.ParseError);
                }
            }
            else
            {
                throw new GspiMessageStatusException(response.ResponseStatus);
            }
            return uploadReplyBlock;
        }

        /// <summary>
        /// Closes an opened upload session with the device.
        /// </summary>
        /// <param name="cardAddress">The card address.</param>
        /// <param name="reason">Reason for closure.</param>
        /// <returns>UploadStatusReplyItem if the reply is upload closed.</returns>
        /// <exception cref="GspiLibrary.GspiMessageStatusException">
        /// Parse error
        /// or
        /// </exception>
        public UploadStatusReplyItem CloseUpload(byte cardAddress, CloseUploadReason reason)
        {
            var request = new GenericExtensionMessage(cardAddress);
            request.CreateMessageCloseUpload(reason);
            var response = GSPIConnection.InterrogateDevice(request);

            UploadStatusReplyItem uploadReply = null;
            if (response.ResponseStatus == GspiMessageStatus.Success)
            {
                uploadReply = GenericExtensionMessage.ParseUploadStatusReply(response.GspiMessage);
                if (uploadReply == null)
                {
                    throw new GspiMessageStatusException(GspiMessageStatus.ParseError);
                }
            }
            else
            {
                throw new GspiMessageStatusException(response.ResponseStatus);
            }
            return uploadReply;
        }
        /// <summary>
        /// Restores the factory defaults (hard reset) of a device.
        /// </summary>
        /// <param name="cardAddress">The card address.</param>
        public bool RestoreFactoryDefaults(byte cardAddress)
        {
            var request = new GenericExtensionMessage(cardAddress);
            request.CreateMessageRestoreFactoryDefaults();
            var response = GSPIConnection.InterrogateDevice(request);

            return HandleAcknowledgementResponse(response);
        }

        /// <summary>
        /// Erases the bulk data.
        /// </summary>
        /// <param name="cardAddress">The card address.</param>
        /// <param name="area">The area to erase.</param>
        public bool EraseBulkData(byte cardAddress, AreaCode area)
        {
            var request = new GenericExtensionMessage(cardAddress);
            request.CreateMessageEraseBulkData(area);
            var response = GSPIConnection.InterrogateDevice(request);

            return HandleAcknowledgementResponse(response);
        }
        /// <summary>
        /// Resets a device.
        /// </summary>
        /// <param name="cardAddress">The card address.</param>
        /// <returns><c>true</c> if the message is properly acknowledged; otherwise, <c>false.</c></returns>
        public bool ResetDevice(byte cardAddress)
        {
            var request = new GenericExtensionMessage(cardAddress);
            request.CreateMessageResetDevice();
            var response = GSPIConnection.InterrogateDevice(request);

            return HandleAcknowledgementResponse(response);
        }

    
        /// <summary>
        /// Attempts to reboot the device to program mode to initiate a firmware update.
        /// </summary>
        /// <returns><c>True</c> if the request for reboot was acknowledged, <c>false</c> otherwise.</returns>
        public bool RebootToProgramMode()
        {
            try
            {
                //send the reboot command to the device (USB command set).
                var bytes = Encoding.ASCII.GetBytes("reboot b" + '\n');
                GSPIConnection.WriteData(bytes);
                var data = GSPIConnection.ReadData();
                //reset acknowledged with 1
                return (Encoding.ASCII.GetString(data ?? new byte[0]).Trim('\r', '\n').StartsWith("1", StringComparison.Ordinal));
            }
            catch (TimeoutException ex)
            {
                GspiDebug.WriteException("Timeout while rebooting to programming mode", ex);
                return false;
            }
        }
       
        /// <summary>
        /// Reads the bulk data from the device in the specified area (firmware, config, system log, pdat, etc.).
        /// </summary>
        /// <param name="cardAddress">The card address.</param>
        /// <param name="area">AreaCode of upload/download.</param>
        /// <returns>A byte array containing the bulk data.</returns>
        /// <exception cref="System.IO.IOException">
        /// Unable to start upload with device.
        /// or
        /// Error reading data from device.
        /// </exception>
        public byte[] ReadData(byte cardAddress, AreaCode area)
        {
            return ReadData(cardAddress, area, null);
        }

        /// <summary>
        /// Reads the bulk data from the device in the specified area (firmware, config, system log, pdat, etc.).
        /// </summary>
        /// <param name="cardAddress">The card address.</param>
        /// <param name="area">AreaCode of upload/download.</param>
        /// <param name="progressUpdated">An <see cref="System.Action{T}"/> that will be invoked when progress percentage changes.  <see cref="System.Double"/> object of events.</param>
        /// <returns>A byte array containing the bulk data.</returns>
        public byte[] ReadData(byte cardAddress, AreaCode area, Action<double> progressUpdated)
        {
            var closeReason = CloseUploadReason.UploadComplete;
            var upload = StartUpload(cardAddress, area);
            if (upload.Status != UploadStatus.UploadOpened)
            {
                throw new IOException("Unable to start upload with device");
            }

            try
            {
                var blocks = upload.NumberOfBlocks;
                // each block holds 128 bytes of data
                var data = new byte[UploadReplyBlockItem.UploadBlockSize*blocks];
                for (ushort i = 0; i < blocks; i++)
                {
                    var uploaded = GetUploadData(cardAddress, i);
                    // A missing block or one with the wrong number stops the read, so no data is
                    // ever out of order.
                    if (uploaded != null && uploaded.BlockNumber == i)
                    {
                        // move all the data into the final data collection
                        var block = uploaded.UploadData;
                        block.CopyTo(data, i * UploadReplyBlockItem.UploadBlockSize);
                    }
                    else
                    {
                        throw new IOException("Error reading data from device");
                    }
                    if (progressUpdated != null)
                        progressUpdated(((i + 1) / (double)blocks) * 100.0);
                }

                return data;
            }
            catch (Exception)
            {
                // Any failure marks the close as aborted so the device knows the data is
                // incomplete.
                closeReason = CloseUploadReason.UploadAborted;
                throw;
            }
            finally
            {
                // always close opened areas
                CloseUpload(cardAddress, closeReason);
            }
        }

        /// <summary>
        /// Handles the acknowledgement response.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <returns><c>true</c> if the message was acknowledged, <c>false</c> otherwise.</returns>
        /// <exception cref="GspiLibrary.GspiMessageStatusException"></exception>
        protected static bool HandleAcknowledgementResponse(GspiResponse response)
        {
            bool? result = null;
            if (response.ResponseStatus == GspiMessageStatus.Success)
            {
                result = GenericExtensionMessage.ParseAcknowledgementMessage(response.GspiMessage);
                if (!result.HasValue)
                {
                    // A reply that cannot be parsed returns false and marks the response as a
                    // parse error instead of throwing.
                    result = false;
                    response.ResponseStatus = GspiMessageStatus.ParseError;
                }
            }
            else
            {
                throw new GspiMessageStatusException(response.ResponseStatus);
            }

            return result.Value;
        }
    }
}
