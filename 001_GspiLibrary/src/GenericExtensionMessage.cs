/*
 * Builds outgoing requests for the generic GSPI extension (id 0x60) and decodes the replies that
 * come back. An instance is made with a device address and stamped with the extension id; one
 * Create method then sets the message type and adds the payload bytes, with multi-byte ids and
 * block numbers written big-endian. Most static Parse methods take a received GspiMessage, check
 * its extension and message type, and return a decoded item, or null when the message is of
 * another kind or its payload is cut short. ParseItemsMessage yields raw Items that
 * ConvertToManagedItems turns into typed ManagedItem values, and GetItemBatches splits a request
 * list into groups that each fit one message payload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Globalization;
using TypeExtensions;

namespace GspiLibrary
{
    /// <summary>
    /// Class contains the definition of a generic GSPI message
    /// </summary>
    /// 
    #region GSPI Message Class
    public class GenericExtensionMessage : GspiMessage
    {
        /// <summary>
        /// Message type codes carried in the MessageType byte of a message whose Extension is
        /// ExtensionTypeId; each Create method writes one of these, and each Parse method compares
        /// against one of them.
        /// </summary>
        public static class GenericMessageTypes
        {
            public const byte SetAddress = 0x10;
            public const byte RequestPeripheralTypeData = 0x11;
            public const byte PeripheralTypeData = 0x12;
            public const byte Acknowledge = 0x13;
            public const byte NotAcknowledge = 0x14;
            public const byte Reset = 0x15;
            public const byte DownloadData = 0x16;
            public const byte DownloadReply = 0x17;
            public const byte CloseDownload = 0x18;
            public const byte StartDownload = 0x19;
            public const byte StatusRequest = 0x1A;
            public const byte StatusReply = 0x1B;
            public const byte SynchronizationFlagRequest = 0x1C;
            public const byte SynchronizationFlagReply = 0x1D;
            public const byte StartUpload = 0x1E;
            public const byte GetData = 0x1F;
            public const byte CloseUpload = 0x20;
            public const byte UploadStatusReply = 0x21;
            public const byte UploadReplyBlock = 0x22;
            public const byte Set7SegmentDisplay = 0x23;
            public const byte EnterLowPowerMode = 0x24;
            public const byte RequestAssetInformation = 0x25;
            public const byte AssetInformation = 0x26;
            public const byte GetItems = 0x27;
            public const byte SetItems = 0x28;
            public const byte Items = 0x29;
            public const byte EraseBulkData = 0x2A;
            public const byte RevertToFactorySettings = 0x2B;
        }

        /// <summary>
        /// Item ids of the generic extension, as carried in the item id of Items, GetItems and
        /// SetItems payloads.
        /// </summary>
        public static class GenericManagedItems
        {
            public const byte HardwarePartNumber = 0x01;
            public const byte PartNumberIssue = 0x02;
            public const byte DateOfManufacture = 0x03;
            public const byte SerialNumber = 0x04;
            public const byte MacAddress = 0x05;
            public const byte Description = 0x06;
            public const byte GspiLossOfCommunicationTimeout = 0x07;
        }

        /// <summary>
        /// Every Parse method in this class compares message.Extension with this value, and the
        /// constructor writes it into Extension, so it ties outgoing requests and accepted replies
        /// to the same extension.
        /// </summary>
        public const byte ExtensionTypeId = 0x60;


        #endregion

        #region GSPI Message Methods
        /// <summary>
        /// Only Address and Extension are set here; MessageType and Payload stay as they are until
        /// one of the Create methods is called.
        /// </summary>
        public GenericExtensionMessage(byte address)
        {
            Address = address;
            Extension = ExtensionTypeId;
        }

        #endregion

        /// <summary>
        /// Payload layout: 1 byte protocol compatibility number, 5 ASCII bytes of firmware number,
        /// a 4-byte big-endian release word, a 4-byte big-endian hardware id, then one byte per
        /// supported extension type code.
        /// </summary>
        public static PeripheralTypeDataItem ParsePeripheralDataMessage(GspiMessage message)
        {
            const int offset = 0;
            var payloadIndex = offset;

            var parsedMessage = new PeripheralTypeDataItem();
            if (message.Extension == ExtensionTypeId
                && message.MessageType == GenericMessageTypes.PeripheralTypeData)
            {
                // The fixed part is 1 + 5 + 8 = 14 bytes; a shorter or missing payload gives null,
                // while a payload of exactly 14 bytes gives an item with no extension type codes.
                if (message.Payload == null || message.Payload.Count < 1 + 5 + (2 * sizeof(UInt32)))
                {
                    parsedMessage = null;
                }
                else
                {
                    // The array copy is needed because BigEndianBitConverter and ASCIIEncoding
                    // read from byte arrays; single bytes are still read through the Payload
                    // indexer.
                    var payload = message.Payload.ToBytes();

                    parsedMessage.ProtocolCompatibilityNumber = message.Payload[payloadIndex++];
                    System.Text.ASCIIEncoding ascii = new System.Text.ASCIIEncoding();
                    // ASCIIEncoding turns any byte above 0x7F into '?', so the firmware number is
                    // always 5 characters long.
                    parsedMessage.FirmwareNumber = ascii.GetString(payload, payloadIndex, 5);
                    payloadIndex += 5;

                    // The release word packs four bytes, highest first: 0x01020304 gives major 1,
                    // minor 2, feature 3 and build 4.
                    var firmwareRelease = (BigEndianBitConverter.ToUInt32(payload, payloadIndex));
                    payloadIndex += sizeof(UInt32);
                    parsedMessage.MajorReleaseNumber = (byte)((firmwareRelease & 0xFF000000) >> 24);
                    parsedMessage.MinorReleaseNumber = (byte)((firmwareRelease & 0xFF0000) >> 16);
                    parsedMessage.FeatureNumber = (byte)((firmwareRelease & 0xFF00) >> 8);
                    parsedMessage.BuildNumber = (byte)((firmwareRelease & 0xFF));

                    parsedMessage.HardwareId = BigEndianBitConverter.ToUInt32(payload, payloadIndex);
                    payloadIndex += sizeof(UInt32);

                    // Copies up to message.Length - 17 bytes starting at index 14, and stops early
                    // at the end of the payload, so a larger length value cannot read past the
                    // array.
                    for (var i = payloadIndex; i < payloadIndex + (message.Length - 17) && i < payload.Length; i++)
                    {
                        parsedMessage.ExtensionTypeCodes.Add(payload[i]);
                    }
                }
            }
            else
            {
                // This branch covers any other extension or message type, for example a
                // NotAcknowledge sent in place of the expected reply.
                GspiDebug.WriteDebugGeneral("PeripheralTypeData message was not received after request");
                parsedMessage = null;
            }
            return parsedMessage;
        }

        /// <summary>
        /// Each status entry is an extension byte followed by a code byte; bit 7 of the code byte
        /// says that additional data bytes follow. An entry is kept whole or the call returns null,
        /// so a caller never sees a partly parsed list.
        /// </summary>
        public static IEnumerable<StatusItem> ParseStatusReplyMessage(GspiMessage message)
        {
            var statusList = new List<StatusItem>();
            var index = 0;
            if (message.Extension == ExtensionTypeId
                && message.MessageType == GenericMessageTypes.StatusReply)
            {
                // An empty StatusReply is reported as a single entry with extension 0 and code 0,
                // so the result is never an empty list for a valid reply.
                if (message.Payload.Count == 0)
                {
                    statusList.Add(new StatusItem { Extension = 0, Code = 0 });
                }
                else
                {
                    while (index < message.Payload.Count)
                    {
                        // An odd trailing byte, an extension with no code byte after it, makes the
                        // whole reply invalid.
                        if (index + 1 >= message.Payload.Count)
                        {
                            GspiDebug.WriteDebugGeneral("StatusReply message has an incomplete status entry");
                            return null;
                        }
                        var extension = message.Payload[index++];
                        var tempCode = message.Payload[index++];
                        // Bit 7 is a continuation flag, not part of the code, so codes range from
                        // 0 to 127.
                        var code = (byte)(tempCode & 0x7F);
                        var additionalData = new Collection<byte>();
                        if ((tempCode & 0x80) == 0x80)
                        {
                            // Each additional byte is stored with its own bit 7 intact and that
                            // bit decides whether another follows. Example: 0x60, 0x85, 0x81, 0x02
                            // gives extension 0x60, code 5 and additional data 0x81, 0x02; the
                            // loop stops at 0x02 because its bit 7 is clear.
                            while ((tempCode & 0x80) == 0x80)
                            {
                                if (index >= message.Payload.Count)
                                {
                                    GspiDebug.WriteDebugGeneral("StatusReply message has incomplete additional data");
                                    return null;
                                }
                                tempCode = message.Payload[index++];
                                additionalData.Add(tempCode);
                            }
                        }
                        var statusItem = new StatusItem();
                        statusItem.Extension = extension;
                        statusItem.Code = code;
                        statusItem.AdditionalData.AddRange(additionalData);
                        statusList.Add(statusItem);
                        additionalData.Clear();
                    }
                }
            }
            else
            {
                GspiDebug.WriteDebugGeneral("StatusReply message was not received after request");
                return null;
            }
            // The list is wrapped in a Collection so the caller gets the IEnumerable result
            // without the List type behind it.
            return new Collection<StatusItem>(statusList);
        }

        /// <summary>
        /// Payload layout: byte 0 is the upload status and bytes 1 and 2 are the big-endian number
        /// of blocks the device will send.
        /// </summary>
        public static UploadStatusReplyItem ParseUploadStatusReply(GspiMessage message)
        {
            var result = new UploadStatusReplyItem();
            if (message.Extension == ExtensionTypeId
                && message.MessageType == GenericMessageTypes.UploadStatusReply)
            {
                // Three bytes are the minimum because ToUInt16 at index 1 needs indices 1 and 2
                // both present.
                if (message.Payload == null || message.Payload.Count < 1 + sizeof(UInt16))
                {
                    GspiDebug.WriteDebugGeneral("UploadStatusReply message is too short");
                    return null;
                }
                // A cast to an enum accepts any byte value, so a status the enum does not name
                // passes through unchanged.
                result.Status = (UploadStatus)message.Payload[0];
                result.NumberOfBlocks = BigEndianBitConverter.ToUInt16(message.Payload.ToBytes(), 1);
                return result;
            }
            GspiDebug.WriteDebugGeneral("UploadStatusReply message was not received after request");
            return null;
        }

        /// <summary>
        /// Payload layout: a 2-byte big-endian block number followed by the block data; the data
        /// has no length field and runs to the end of the payload.
        /// </summary>
        public static UploadReplyBlockItem ParseUploadReplyBlock(GspiMessage message)
        {
            var uploadMessage = new UploadReplyBlockItem();
            if (message.Extension == ExtensionTypeId
                        && message.MessageType == GenericMessageTypes.UploadReplyBlock)
            {
                var uploadMessagePayload = message.Payload.ToBytes();
                if (uploadMessagePayload.Length < sizeof(UInt16))
                {
                    GspiDebug.WriteDebugGeneral("UploadReplyBlock message is too short");
                    return null;
                }
                // The block number takes two bytes; the data follows it.
                uploadMessage.BlockNumber = BigEndianBitConverter.ToUInt16(uploadMessagePayload, 0);
                // A payload of exactly 2 bytes gives a block with its number set and no data.
                for (var i = sizeof(UInt16); i < uploadMessagePayload.Length; i++)
                {
                    uploadMessage.UploadData.Add(uploadMessagePayload[i]);
                }
            }
            else
            {
                GspiDebug.WriteDebugGeneral("UploadReplyBlock message was not received after request");
                uploadMessage = null;
            }
            return uploadMessage;
        }
        /// <summary>
        /// Parses the uploaded data for log.
        /// </summary>
        /// <param name="uploadedData">The uploaded data.</param>
        /// <param name="cardAddress">The card address.</param>
        /// <param name="log">The log.</param>
        /// <returns></returns>
        public static Collection<LogItem> ParseUploadedDataForLog(byte[] uploadedData, byte cardAddress, Log log, uint lifetime, uint uptime)
        {int payloadIndex;
            // Log records are fixed at 16 bytes: a 4-byte timestamp, event details, GSPI extension
            // and status code bytes, and 9 bytes of additional data. lifetime and uptime are in
            // seconds, in the same units as the record timestamps.
            var events = new List<LogItem>();   
            payloadIndex = 0;
            const int logRecordSize = sizeof(UInt32) + 3 + 9;
            // Only whole records are read; any tail shorter than 16 bytes is ignored, and an array
            // shorter than one record gives an empty collection.
            while (payloadIndex + logRecordSize <= uploadedData.Length)
            {                
                var eventLogged = new LogItem();
                eventLogged.CardAddress = cardAddress;
                eventLogged.LogType = log;
                // Unlike the other multi-byte fields in this class, the timestamp is read with
                // BitConverter in the platform's byte order rather than through
                // BigEndianBitConverter.
                eventLogged.Timestamp = BitConverter.ToUInt32(uploadedData, payloadIndex);
                payloadIndex += sizeof(UInt32);
                eventLogged.EventDetails = uploadedData[payloadIndex++];
                eventLogged.GspiExtension = uploadedData[payloadIndex++];
                eventLogged.GspiStatusCode = uploadedData[payloadIndex++];

                // Copies exactly 9 bytes and leaves payloadIndex at the start of the next record.
                for (var i = payloadIndex ; payloadIndex < i+9; payloadIndex++)
                {
                    eventLogged.AdditionalData.Add(uploadedData[payloadIndex]);
                }                

                // A record whose extension and status code are both zero is read but not kept in
                // the result.
                if ((eventLogged.GspiExtension != 0) || (eventLogged.GspiStatusCode != 0))
                {
                    //This block will calculate the time of the event from now. Values are sent to logs in sec resolution
                    uint diff = lifetime - eventLogged.Timestamp;
                    // Example: lifetime 1000 and timestamp 940 give diff 60; the entry is marked
                    // reliable if uptime is at least 60, and EstimatedTime is now minus 60
                    // seconds. A timestamp above lifetime makes the unsigned subtraction wrap to a
                    // very large value, which fails the reliability test.
                    eventLogged.IsReliable = (diff <= uptime);
                    int sec = (int)diff;
                    eventLogged.EstimatedTime = DateTime.Now - new TimeSpan(0, 0, sec);

                    events.Add(eventLogged);
                }

            }
            if (events == null)
            {
                GspiDebug.WriteDebugGeneral("ParseUploadedDataForLog: Failed");
                return null;
            }
            else
                return new Collection<LogItem>(events);
        }

        /// <summary>
        /// Receives Items Message. Result is set if Message extension is correct and message type matches with Expected message Type
        /// </summary>
        /// <param name="itemsMessage"></param>
        public static Collection<Item> ParseItemsMessage(GspiMessage itemsMessage)
        {
            var itemList = new List<Item>();

            if (itemsMessage.Extension == ExtensionTypeId
                        && itemsMessage.MessageType == GenericMessageTypes.Items)
            {
                var index = 0;
                // The byte array is used for the two-byte item id reads and the value copy; the
                // extension id and length bytes are read through the Payload indexer at the same
                // positions.
                var payload = itemsMessage.Payload.ToBytes();
                while (index < payload.Length)
                {
                    // Each item header is 1 byte of extension id, 2 bytes of item id and 1 byte of
                    // length.
                    if (index + 1 + sizeof(UInt16) + 1 > payload.Length)
                    {
                        GspiDebug.WriteDebugGeneral("ParseItemsMessage:Items message has an incomplete item header");
                        return null;
                    }
                    var currentItem = new Item();
                    currentItem.ExtId = itemsMessage.Payload[index++];
                    // The item id is big-endian: bytes 0x00, 0x05 give item 5.
                    var extendedItemId = BigEndianBitConverter.ToUInt16(payload, index);
                    currentItem.ItemId = extendedItemId;
                    index += sizeof(UInt16);
                    var length = itemsMessage.Payload[index++];
                    // Example: 0x60, 0x00, 0x05, 0x02, 0xAA, 0xBB decodes to extension 0x60, item
                    // 5 and value 0xAA, 0xBB; had the length byte been 3, this check would fail
                    // and the whole message would give null.
                    if (index + length > payload.Length)
                    {
                        GspiDebug.WriteDebugGeneral("ParseItemsMessage:Items message has an incomplete item value");
                        return null;
                    }
                    // Copies length bytes and leaves index at the next item header; a length of 0
                    // gives an item with an empty value.
                    for (var i = index; index < i + length; index++)
                    {
                        currentItem.Value.Add(payload[index]);

                    }
                    // Marks the value bytes as big-endian, the order ConvertToManagedItems decodes
                    // them in.
                    currentItem.IsBigEndian = true;
                    itemList.Add(currentItem);

                }
            }
            else
            {
                GspiDebug.WriteDebugGeneral("ParseItemsMessage:Items message was not received after request");
                return null;
            }
            return new Collection<Item>(itemList);
        }

        /// <summary>
        /// Picks a ManagedItem subclass and decodes the value bytes from each item's ItemType, then
        /// copies ExtId, ItemId, Type, Size and Title across. A size mismatch found by
        /// ValidateLength throws GspiDataFormatException, which ends the whole conversion with no
        /// partial result.
        /// </summary>
        public static IEnumerable<ManagedItem> ConvertToManagedItems(IEnumerable<Item> items)
        {
            var managedItems = new List<ManagedItem>();
            foreach (var receivedItem in items)
            {
                ManagedItem managedItem;
                object tempManagedData = null;
                // A null Value becomes a StringItem with a null value, so every input item still
                // produces exactly one output item.
                if (receivedItem.Value != null)
                {
                    var byteValue = new byte[receivedItem.Value.Count];
                    receivedItem.Value.CopyTo(byteValue, 0);
                    // With no ItemType the raw bytes are kept as they came, in an UnknownItem.
                    if (receivedItem.ItemType != null)
                    {
                        // The enum case is tested before the plain numeric types, so an sbyte,
                        // Int16 or Int32 item flagged as bool or enum becomes an EnumItem whose
                        // value is widened to int, rather than a numeric item.
                        if (receivedItem.IsBoolOrEnum)
                        {
                            managedItem = new EnumItem();
                            if (receivedItem.ItemType == typeof(sbyte))
                            {
                                // Each width is checked exactly: a one-byte type needs exactly 1
                                // value byte, and 0 or 2 bytes both throw.
                                ValidateLength(receivedItem, byteValue, 1);
                                tempManagedData =
                                    Convert.ToInt32((sbyte)byteValue[0]);
                            }
                            else if (receivedItem.ItemType == typeof(Int16))
                            {
                                ValidateLength(receivedItem, byteValue, 2);
                                tempManagedData =
                                    (int)BigEndianBitConverter.ToInt16(byteValue, 0);
                            }
                            else if (receivedItem.ItemType == typeof(Int32))
                            {
                                ValidateLength(receivedItem, byteValue, 4);
                                tempManagedData =
                                    BigEndianBitConverter.ToInt32(byteValue, 0);
                            }
                            else
                                throw new GspiDataFormatException("Invalid Enumeration item format", receivedItem);
                        }
                        else if (receivedItem.ItemType == typeof(byte))
                        {
                            // Bytes 0x01, 0x02 for a UInt16 item give 258 because the bytes are
                            // read big-endian.
                            ValidateLength(receivedItem, byteValue, 1);
                            managedItem = new UnsignedNumericItem();
                            tempManagedData = byteValue[0];
                        }
                        else if (receivedItem.ItemType == typeof(UInt16))
                        {
                            ValidateLength(receivedItem, byteValue, 2);
                            managedItem = new UnsignedNumericItem();
                            tempManagedData = BigEndianBitConverter.ToUInt16(byteValue, 0);
                        }
                        else if (receivedItem.ItemType == typeof(UInt32))
                        {
                            ValidateLength(receivedItem, byteValue, 4);
                            managedItem = new UnsignedNumericItem();
                            tempManagedData = BigEndianBitConverter.ToUInt32(byteValue, 0);
                        }
                        else if (receivedItem.ItemType == typeof(sbyte))
                        {
                            ValidateLength(receivedItem, byteValue, 1);
                            managedItem = new SignedNumericItem();
                            tempManagedData =
                                (sbyte)byteValue[0];
                        }
                        else if (receivedItem.ItemType == typeof(Int16))
                        {
                            ValidateLength(receivedItem, byteValue, 2);
                            managedItem = new SignedNumericItem();
                            tempManagedData =
                                BigEndianBitConverter.ToInt16(byteValue, 0);
                        }
                        else if (receivedItem.ItemType == typeof(Int32))
                        {
                            ValidateLength(receivedItem, byteValue, 4);
                            managedItem = new SignedNumericItem();
                            tempManagedData =
                                BigEndianBitConverter.ToInt32(byteValue, 0);
                        }
                        else if (receivedItem.ItemType == typeof(decimal))
                        {
                            // A decimal item is checked against the 4 bytes that ToDecimal reads
                            // from its start index.
                            ValidateLength(receivedItem, byteValue, 4);
                            // Example: bytes 0x08, 0x00, 0x01, 0x00 decode in ToDecimal as
                            // exponent 8 and mantissa 256, so the value is 256 / 2^8 = 1; the sign
                            // is bit 31 and only the low 5 bits of the exponent byte are used.
                            managedItem = new DecimalItem();
                            tempManagedData =
                                BigEndianBitConverter.ToDecimal(byteValue, 0);
                        }
                        else if (receivedItem.ItemType == typeof(string))
                        {
                            // Strings have no length check; the bytes are decoded as ASCII and
                            // only trailing NUL characters are removed, so padding at the end
                            // disappears but NULs in the middle stay.
                            managedItem = new StringItem();                            
                            System.Text.ASCIIEncoding ascii = new System.Text.ASCIIEncoding();
                            var tmpAsciiString = ascii.GetString(byteValue);
                            char[] charsToTrim ={'\0'};
                            tempManagedData = tmpAsciiString.TrimEnd(charsToTrim);
                            
                        }
                        else
                        {
                            // A type this method has no case for is logged and reported as the
                            // text "invalid response" rather than throwing.
                            managedItem = new StringItem();
                            tempManagedData = "invalid response";
                            GspiDebug.WriteDebugInvalidReceivedValueType(receivedItem);
                        }
                    }
                    else
                    {
                        managedItem = new UnknownItem();
                        tempManagedData = byteValue;
                    }
                }
                else
                {
                    managedItem = new StringItem();
                    GspiDebug.WriteDebugGeneral("Schema item value null:" + receivedItem.ToString());
                    tempManagedData = null;
                }

                // Value is assigned only after the branch, so every path above must leave
                // managedItem set.
                managedItem.Value = tempManagedData;
                managedItem.ExtId = receivedItem.ExtId;
                managedItem.ItemId = receivedItem.ItemId;
                managedItem.Type = receivedItem.ItemType;
                managedItem.Size = receivedItem.Size;
                managedItem.Title = receivedItem.Title;
                managedItems.Add(managedItem);
            }
            return managedItems;
        }

        /// <summary>
        /// Logs the extension id, item id and both sizes before throwing, so the debug output shows
        /// which item had the wrong length.
        /// </summary>
        private static void ValidateLength(Item receivedItem, byte[] byteValue, int expectedSize)
        {
            if (byteValue.Length != expectedSize)
            {
                GspiDebug.WriteDebugGeneral(
                            string.Format(CultureInfo.InvariantCulture,
                                            "Ext ID = {0}, Item ID = {1}, Expected size = {2}, Received size = {3}",
                                            receivedItem.ExtId,
                                            receivedItem.ItemId,
                                            expectedSize,
                                            byteValue.Length));
                throw new GspiDataFormatException("Error validating item", receivedItem);
            }
        }
        /// <summary>
        /// Receives Expected Response Message. Result is get or set if Message extension is correct
        /// and message type matches with Expected message Type
        /// </summary>
        /// <param name="message">
        /// Received message</param>
        /// <returns>True if it is Ack
        /// False if it is NAck
        /// Null if it is a different type of message
        /// </returns>
        public static bool? ParseAcknowledgementMessage(GspiMessage message)
        {

            if (message.Extension == ExtensionTypeId && message.MessageType == GenericMessageTypes.Acknowledge)
            {               
                return true; 
            }
            if (message.Extension == ExtensionTypeId && message.MessageType == GenericMessageTypes.NotAcknowledge)
            {  
                return false;
            }
            return null; 

        }


        #region Create Messages
        /// <summary>
        /// Each Create method sets MessageType and, where needed, adds payload bytes with
        /// Payload.Add; Address and Extension come from the constructor.
        /// </summary>
        public void CreateMessageRequestPeripheralTypeData()
        {
            MessageType = GenericMessageTypes.RequestPeripheralTypeData;
        }

        public void CreateMessageStatusRequest()
        {
            MessageType = GenericMessageTypes.StatusRequest;

        }

        /// <summary>
        /// Bit 7 is set on the area code here, while CreateMessageEraseBulkData sends the code
        /// without it.
        /// </summary>
        public void CreateMessageStartUpload(AreaCode area)
        {
            MessageType = GenericMessageTypes.StartUpload;
            Payload.Add((byte)(area.Code | 0x80));
        }

        /// <summary>
        /// Block 0x0102 is sent as 0x01 then 0x02; this is the block number read back by
        /// ParseUploadReplyBlock.
        /// </summary>
        public void CreateMessageGetData(UInt16 blockNumber)
        {
            MessageType = GenericMessageTypes.GetData;

            Payload.Add(BigEndianBitConverter.GetBytes(blockNumber)[0]);
            Payload.Add(BigEndianBitConverter.GetBytes(blockNumber)[1]);


        }

        public void CreateMessageCloseUpload(CloseUploadReason reason)
        {
            MessageType = GenericMessageTypes.CloseUpload;
            Payload.Add((byte)reason);

        }

        /// <summary>
        /// Each requested item takes 3 bytes: extension id, then item id high byte and low byte.
        /// GetItemBatches can split a long list into calls that each fit one payload.
        /// </summary>
        public void CreateMessageGetItems(IEnumerable<Item> items)
        {
            MessageType = GenericMessageTypes.GetItems;
            foreach (Item currentItem in items)
            {
                Payload.Add(currentItem.ExtId);
                Payload.Add(BigEndianBitConverter.GetBytes(currentItem.ItemId)[0]);
                Payload.Add(BigEndianBitConverter.GetBytes(currentItem.ItemId)[1]);

            }
        }
        /// <summary>
        /// Same 3-byte request entry as the list version, for a single item.
        /// </summary>
        public void CreateMessageGetItems(Item item)
        {
            MessageType = GenericMessageTypes.GetItems;

            Payload.Add(item.ExtId);
            Payload.Add(BigEndianBitConverter.GetBytes(item.ItemId)[0]);
            Payload.Add(BigEndianBitConverter.GetBytes(item.ItemId)[1]);

        }
        
        /// <summary>
        /// Each entry is the extension id, the big-endian item id, PayloadLength, then that many
        /// bytes from Value, so Value must hold at least PayloadLength bytes.
        /// </summary>
        public void CreateMessageSetItems(SetItemsMessageItemsCollection items)
        {
            MessageType = GenericMessageTypes.SetItems;
            foreach (Item currentItem in items)
            {
                Payload.Add(currentItem.ExtId);
                Payload.Add(BigEndianBitConverter.GetBytes(currentItem.ItemId)[0]);
                Payload.Add(BigEndianBitConverter.GetBytes(currentItem.ItemId)[1]);
                Payload.Add(currentItem.PayloadLength);
                for (int i = 0; i < currentItem.PayloadLength; i++)
                {
                    Payload.Add(currentItem.Value[i]);
                }
            }
        }
        
        public void CreateMessageResetDevice()
        {
            MessageType = GenericMessageTypes.Reset;
        }
        
        public void CreateMessageRestoreFactoryDefaults()
        {
            MessageType = GenericMessageTypes.RevertToFactorySettings;
        }
        /// <summary>
        /// The area code is sent as is, with no flag bit added.
        /// </summary>
        public void CreateMessageEraseBulkData(AreaCode area)
        {
            MessageType = GenericMessageTypes.EraseBulkData;
            Payload.Add(area.Code);
        }

        /// <summary>
        /// Each item counts 4 header bytes plus its Size, and items are kept in input order.
        /// Example with a limit of 252: three items of Size 100 give running totals 104, 208 and
        /// 312, so the third starts a new batch whose total restarts at 104.
        /// </summary>
        public static List<List<Item>> GetItemBatches(IEnumerable<Item> requestItems)
        {
            var tempList = new List<List<Item>>();
            var tempSubList = new List<Item>();
            var totalBytesCopied = 0;
            foreach (var item in requestItems)
            {
                totalBytesCopied += 4; // Lenght of Ext ID(1) + Item ID(2) + Payload Lenght(1)
                totalBytesCopied += item.Size;
                // An item that is by itself 252 bytes or more still gets a batch of its own.
                if (totalBytesCopied < GenericModule.MaxItemsPayload || tempSubList.Count == 0) // 252 Max
                {
                    tempSubList.Add(item);
                }
                else
                {
                    // The item that went over the limit opens the next batch, and the counter
                    // restarts from that item's own 4 + Size.
                    tempList.Add(tempSubList);
                    tempSubList = new List<Item>();
                    totalBytesCopied = 4;
                    totalBytesCopied += item.Size;
                    tempSubList.Add(item);
                }
            }
            // Adds the last, unfinished batch; an empty input gives an empty list.
            if (tempSubList.Count != 0)
                tempList.Add(tempSubList);

            return tempList;
        }


        #endregion

        #region Child classes necessary for Set Items
        /// <summary>
        /// The collection acts as its own enumerator and shares a single position. Only one
        /// enumeration can run at a time; each new foreach starts again from the first item.
        /// </summary>
        public sealed class SetItemsMessageItemsCollection : IEnumerable<Item>, IEnumerator<Item>
        {
            #region Variables

            /// <summary>
            /// Holds the items in insertion order; SetItems writes them into the payload in this
            /// order.
            /// </summary>
            private List<Item> itemsList;
            /// <summary>
            /// -1 means before the first item; MoveNext moves it to 0 on the first call.
            /// </summary>
            private int position = -1;

            #endregion

            #region Constructor
            public SetItemsMessageItemsCollection()
            {
                itemsList = new List<Item>();
            }


            #endregion

            #region Properties
            /// <summary>
            /// Gets the total size of the collection.
            /// </summary>
            /// <value>
            /// The total size.
            /// </value>
            public int TotalSize
            {
                // Counts 4 header bytes plus Value.Count per item, which is what
                // CreateMessageSetItems writes when PayloadLength equals Value.Count.
                get
                {
                    var size = 0;
                    foreach (var item in itemsList)
                    {
                        size += 4; //extended itemID(16), extID(8), payload lenght(8)
                        size += item.Value.Count;
                    }
                    return size;
                }
            }

            /// <summary>
            /// Gets the count.
            /// </summary>
            /// <value>
            /// The count.
            /// </value>
            public int Count
            {
                get
                {
                    return itemsList.Count;
                }
            }

            #endregion
            #region Interface Implementation

            Item IEnumerator<Item>.Current
            {
                // Reading Current before the first MoveNext uses position -1, and ElementAt then
                // throws ArgumentOutOfRangeException.
                get { return itemsList.ElementAt(position); }
            }
            object System.Collections.IEnumerator.Current
            {
                get { return itemsList.ElementAt(position); }
            }

            public bool MoveNext()
            {
                // Stops at the last index without moving past it, so further calls keep returning
                // false until Reset.
                if (position < itemsList.Count - 1)
                {
                    ++position;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Adds the specfied item to list. 
            /// </summary>
            /// <param name="item">The Item to be added to the list.</param>
            public void AddItem(Item item)
            {
                itemsList.Add(item);
            }
            /// <summary>
            /// Adds the specified items to list.
            /// </summary>
            /// <param name="items">The item to be added to the list.</param>
            public void AddItem(IEnumerable<Item> items)
            {
                itemsList.AddRange(items);
            }
            /// <summary>
            /// Clears the list.
            /// </summary>
            public void ClearList()
            {
                itemsList.Clear();
                // Reset is needed so a later enumeration does not start from a position left over
                // from the cleared list.
                Reset();
            }
            /// <summary>
            /// Releases unmanaged resources and performs other cleanup operations before the
            /// <see cref="T:System.Object"/> is reclaimed by garbage collection.
            /// </summary>

            public void Dispose()
            {
                // Dispose leaves position as it is; the next GetEnumerator call resets it instead.
                GC.SuppressFinalize(this);
            }
            /// <summary>
            /// Sets the enumerator to its initial position, which is before the first item in the collection.
            /// </summary>

            public void Reset()
            {
                position = -1;
            }
            /// <summary>
            /// Returns an enumerator that iterates through the collection.
            /// </summary>
            /// <returns>
            /// A <see cref="T:System.Collections.Generic.IEnumerator`1"/> that can be used to iterate through the collection.
            /// </returns>
            public IEnumerator<Item> GetEnumerator()
            {
                // Returns this instance after resetting it, so a second enumeration started while
                // one is running moves the first one back to the start as well.
                Reset();
                return this;
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return this.GetEnumerator();
            }
            #endregion
        }
        #endregion
    }
}
