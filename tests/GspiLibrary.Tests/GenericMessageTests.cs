/*
 * Checks how GenericExtensionMessage turns generic-extension GSPI replies into typed data:
 * peripheral data, chained status entries, item lists, upload blocks and log records. It also
 * checks how raw items become managed item objects and how items are grouped into batches. Every
 * reply is built through the Generic helper, which fixes the extension to the generic type id, so
 * only the message type and payload vary. The parsers are expected to return null on cut-short
 * payloads. ConvertToManagedItems is expected to throw GspiDataFormatException when a value's
 * length cannot fit its declared type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GspiLibrary;
using Xunit;

namespace GspiLibrary.Tests
{
    public class GenericMessageTests
    {
        /// <summary>
        /// Wraps a payload in a message from card address 1 under the generic extension id; the
        /// message type byte picks which reply is imitated, e.g. 0x12 peripheral data, 0x1B status
        /// and 0x29 items.
        /// </summary>
        private static GspiMessage Generic(byte messageType, params byte[] payload)
        {
            return TestSupport.Message(GenericExtensionMessage.ExtensionTypeId, messageType, payload);
        }

        [Fact]
        public void PeripheralDataGivesFixedFieldsReleaseAndExtensionCodes()
        {
            // Payload traced: byte 0 is the protocol compatibility number (2), the next five ASCII
            // bytes are the firmware number, then four single bytes for major, minor, feature and
            // build, then four bytes read big-endian as the hardware id 0x00010203, and every byte
            // after those 14 is an extension type code.
            var data = GenericExtensionMessage.ParsePeripheralDataMessage(Generic(0x12,
                0x02, (byte)'F', (byte)'W', (byte)'1', (byte)'2', (byte)'3',
                0xA1, 0xB2, 0xC3, 0xD4, 0x00, 0x01, 0x02, 0x03, 0x60, 0x65));

            Assert.Equal(2, data.ProtocolCompatibilityNumber);
            Assert.Equal("FW123", data.FirmwareNumber);
            Assert.Equal(new byte[] { 0xA1, 0xB2, 0xC3, 0xD4 }, new[] { data.MajorReleaseNumber, data.MinorReleaseNumber, data.FeatureNumber, data.BuildNumber });
            Assert.Equal(0x00010203u, data.HardwareId);
            Assert.Equal(new byte[] { 0x60, 0x65 }, data.ExtensionTypeCodes);
        }

        [Fact]
        public void PeripheralDataShorterThanFixedFieldsGivesNull()
        {
            // Thirteen bytes is one short of the 14 fixed bytes (1 + 5 + 4 + 4), so the parser
            // returns null rather than a partial record.
            Assert.Null(GenericExtensionMessage.ParsePeripheralDataMessage(Generic(0x12, new byte[13])));
        }

        [Fact]
        public void StatusReplyFollowsContinuationBytes()
        {
            // 0x85: code 5, data follows; 0x81 carries on, 0x02 ends the chain.
            var status = GenericExtensionMessage.ParseStatusReplyMessage(Generic(0x1B, 0x60, 0x85, 0x81, 0x02, 0x65, 0x07)).ToList();

            Assert.Equal(2, status.Count);
            // The continuation bit is masked off the code (0x85 gives 5) but kept on data bytes,
            // so AdditionalData holds 0x81 unchanged; the second entry's code 0x07 has the bit
            // clear, so no data is read for it.
            Assert.Equal(new byte[] { 0x60, 5 }, new[] { status[0].Extension, status[0].Code });
            Assert.Equal(new byte[] { 0x81, 0x02 }, status[0].AdditionalData);
            Assert.Equal(new byte[] { 0x65, 7 }, new[] { status[1].Extension, status[1].Code });
            Assert.Empty(status[1].AdditionalData);
        }

        /// <summary>
        /// Each payload stops mid-entry: a lone extension byte lacks its code, and code 0x85
        /// promises data that never comes; both give null instead of a partial list.
        /// </summary>
        [Theory]
        [InlineData(new byte[] { 0x60 })]
        [InlineData(new byte[] { 0x60, 0x85 })]
        public void StatusReplyWithIncompleteEntryGivesNull(byte[] payload)
        {
            Assert.Null(GenericExtensionMessage.ParseStatusReplyMessage(Generic(0x1B, payload)));
        }

        [Fact]
        public void EmptyStatusReplyGivesOneZeroEntry()
        {
            // An empty payload is not treated as truncated: it yields exactly one entry with
            // extension 0 and code 0, unlike the incomplete payloads above, which give null.
            var status = Assert.Single(GenericExtensionMessage.ParseStatusReplyMessage(Generic(0x1B)));
            Assert.Equal(0, status.Extension);
            Assert.Equal(0, status.Code);
        }

        [Fact]
        public void ItemsMessageGivesHeadersAndValues()
        {
            // Each item is an extension byte, a two-byte big-endian item id, one length byte, then
            // that many value bytes: 0x60, id 0x0102, length 2, AA BB; then 0x65, id 3, length 0
            // with no value bytes.
            var items = GenericExtensionMessage.ParseItemsMessage(Generic(0x29, 0x60, 0x01, 0x02, 0x02, 0xAA, 0xBB, 0x65, 0x00, 0x03, 0x00));

            Assert.Equal(2, items.Count);
            Assert.Equal(0x60, items[0].ExtId);
            Assert.Equal(0x0102, items[0].ItemId);
            Assert.Equal(new byte[] { 0xAA, 0xBB }, items[0].Value);
            // Items parsed from the wire are marked big-endian, which later conversion relies on
            // when reading multi-byte values.
            Assert.True(items[0].IsBigEndian);
            Assert.Equal(0x65, items[1].ExtId);
            Assert.Equal(3, items[1].ItemId);
            Assert.Empty(items[1].Value);
        }

        [Theory]
        [InlineData(new byte[] { 0x60, 0x00, 0x01 })]
        [InlineData(new byte[] { 0x60, 0x00, 0x01, 0x03, 0xAA, 0xBB })]
        public void ItemsMessageWithCutHeaderOrValueGivesNull(byte[] payload)
        {
            // The first payload ends right after the item id, so the length byte is missing; the
            // second declares 3 value bytes but carries only 2.
            Assert.Null(GenericExtensionMessage.ParseItemsMessage(Generic(0x29, payload)));
        }

        /// <summary>
        /// Rows give the declared type, enum flag, raw bytes, expected managed class and its value.
        /// Integers read big-endian (01 02 gives 258), signed types sign-extend (FF FE gives -2),
        /// decimal 17 C0 00 00 gives 1.5, a string drops its trailing zero bytes, a double item
        /// becomes a StringItem reading "invalid response", a null type becomes UnknownItem keeping
        /// the raw bytes, and enums take their integer from 1, 2 or 4 bytes.
        /// </summary>
        [Theory]
        [InlineData(typeof(byte), false, new byte[] { 0x7F }, typeof(UnsignedNumericItem), 127u)]
        [InlineData(typeof(ushort), false, new byte[] { 0x01, 0x02 }, typeof(UnsignedNumericItem), 258u)]
        [InlineData(typeof(uint), false, new byte[] { 0xFF, 0x00, 0x00, 0x01 }, typeof(UnsignedNumericItem), 0xFF000001u)]
        [InlineData(typeof(sbyte), false, new byte[] { 0xFE }, typeof(SignedNumericItem), -2)]
        [InlineData(typeof(short), false, new byte[] { 0xFF, 0xFE }, typeof(SignedNumericItem), -2)]
        [InlineData(typeof(int), false, new byte[] { 0xFF, 0xFF, 0xFF, 0xFE }, typeof(SignedNumericItem), -2)]
        [InlineData(typeof(decimal), false, new byte[] { 0x17, 0xC0, 0x00, 0x00 }, typeof(DecimalItem), 1.5)]
        [InlineData(typeof(string), false, new byte[] { 0x41, 0x42, 0x00, 0x00 }, typeof(StringItem), "AB")]
        [InlineData(typeof(double), false, new byte[] { 0x01 }, typeof(StringItem), "invalid response")]
        [InlineData(null, false, new byte[] { 0x01, 0x02 }, typeof(UnknownItem), new byte[] { 0x01, 0x02 })]
        [InlineData(typeof(sbyte), true, new byte[] { 0x05 }, typeof(EnumItem), 5)]
        [InlineData(typeof(short), true, new byte[] { 0x01, 0x02 }, typeof(EnumItem), 258)]
        [InlineData(typeof(int), true, new byte[] { 0x00, 0x01, 0x00, 0x02 }, typeof(EnumItem), 65538)]
        public void ConvertToManagedItemsMapsEachType(Type itemType, bool isEnum, byte[] value, Type managedType, object expected)
        {
            var managed = Assert.Single(GenericExtensionMessage.ConvertToManagedItems(new[] { CreateItem(itemType, isEnum, value) }));

            Assert.IsType(managedType, managed);
            Assert.Equal(0x60, managed.ExtId);
            Assert.Equal(7, managed.ItemId);
            // Id joins the extension as two hex digits with the item id as four: 0x60 and 7 give
            // "0x600007".
            Assert.Equal("0x600007", managed.Id);
            Assert.Equal(itemType, managed.Type);
            Assert.Equal("Title", managed.Title);
            // The value is read through the concrete class so the typed property is compared; the
            // base Value covers the string and unknown cases.
            var typedValue = managed is EnumItem ? ((EnumItem)managed).Value
                : managed is UnsignedNumericItem ? ((UnsignedNumericItem)managed).Value
                : managed is SignedNumericItem ? ((SignedNumericItem)managed).Value
                : managed is DecimalItem ? ((DecimalItem)managed).Value
                : managed.Value;
            // Attribute arguments cannot be decimal, so the expected 1.5 arrives as a double and
            // is converted before comparing.
            Assert.Equal(expected is double ? Convert.ToDecimal(expected) : expected, typedValue);
        }

        /// <summary>
        /// Lengths that no allowed size matches: byte and uint refuse 2, ushort 1, sbyte 0, short
        /// 4, int 2 and decimal 8; as enums, sbyte refuses 2, short 1 and int 3, and a byte marked
        /// as an enum is refused even at length 1.
        /// </summary>
        [Theory]
        [InlineData(typeof(byte), false, 2)]
        [InlineData(typeof(ushort), false, 1)]
        [InlineData(typeof(uint), false, 2)]
        [InlineData(typeof(sbyte), false, 0)]
        [InlineData(typeof(short), false, 4)]
        [InlineData(typeof(int), false, 2)]
        [InlineData(typeof(decimal), false, 8)]
        [InlineData(typeof(sbyte), true, 2)]
        [InlineData(typeof(short), true, 1)]
        [InlineData(typeof(int), true, 3)]
        [InlineData(typeof(byte), true, 1)]
        public void ConvertToManagedItemsRejectsLengthThatDoesNotFitType(Type itemType, bool isEnum, int length)
        {
            var items = new[] { CreateItem(itemType, isEnum, new byte[length]) };

            Assert.Throws<GspiDataFormatException>(() => GenericExtensionMessage.ConvertToManagedItems(items));
        }

        /// <summary>
        /// Builds a wire item with extension 0x60, id 7 and title "Title", with Size taken from the
        /// value length, and appends the bytes to the Value list the new Item already holds.
        /// </summary>
        private static Item CreateItem(Type itemType, bool isEnum, byte[] value)
        {
            var item = new Item { ExtId = 0x60, ItemId = 7, ItemType = itemType, IsBoolOrEnum = isEnum, Size = value.Length, Title = "Title" };
            foreach (var b in value)
            {
                item.Value.Add(b);
            }

            return item;
        }

        /// <summary>
        /// A 16-byte log record: timestamp in machine (little-endian) order, details, extension,
        /// code, then nine data bytes.
        /// </summary>
        private static byte[] LogRecord(uint timestamp, byte details, byte extension, byte code)
        {
            var record = new byte[] { (byte)timestamp, (byte)(timestamp >> 8), (byte)(timestamp >> 16), (byte)(timestamp >> 24), details, extension, code };
            // The nine trailing bytes are 1 + code through 9 + code, so a record with code 0
            // carries 1 to 9, as the upload log test expects.
            return record.Concat(Enumerable.Range(1, 9).Select(i => (byte)(i + code))).ToArray();
        }

        [Fact]
        public void UploadReplyBlockDataFollowsTheTwoByteBlockNumber()
        {
            // The block number is the first two payload bytes, big-endian (01 02 gives 0x0102);
            // the remaining bytes are the block's data.
            var block = GenericExtensionMessage.ParseUploadReplyBlock(Generic(0x22, 0x01, 0x02, 0xAA, 0xBB));

            Assert.Equal(0x0102, block.BlockNumber);
            Assert.Equal(new byte[] { 0xAA, 0xBB }, block.UploadData);
        }

        [Fact]
        public void UploadedLogDropsRecordsWithExtensionAndCodeZero()
        {
            // Three 16-byte records, then 15 zero bytes: the second record has extension and code
            // both zero and is dropped; the third has extension zero but code 3 and is kept; the
            // 15 trailing bytes yield no entry.
            var data = LogRecord(0x00010203, 0x80, 0x60, 0x00)
                .Concat(LogRecord(5, 0x80, 0x00, 0x00))
                .Concat(LogRecord(6, 0x00, 0x00, 0x03))
                .Concat(new byte[15]).ToArray();

            // After the data come card address 4, the log type copied onto every entry, and then
            // lifetime and uptime, which are equal here.
            var log = GenericExtensionMessage.ParseUploadedDataForLog(data, 4, Log.Loop, 0x00020000, 0x00020000);

            Assert.Equal(2, log.Count);
            // The timestamp is read little-endian, matching how LogRecord writes it, so 0x00010203
            // survives the round trip.
            Assert.Equal(0x00010203u, log[0].Timestamp);
            Assert.Equal(new byte[] { 4, 0x80, 0x60, 0x00 }, new[] { log[0].CardAddress, log[0].EventDetails, log[0].GspiExtension, log[0].GspiStatusCode });
            Assert.Equal(Log.Loop, log[0].LogType);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 }, log[0].AdditionalData);
            Assert.Equal(new byte[] { 0x00, 0x03 }, new[] { log[1].GspiExtension, log[1].GspiStatusCode });
            Assert.Equal(6u, log[1].Timestamp);
        }

        /// <summary>
        /// Lifetime 1000 and uptime 300 put the current run's start at 700, so a timestamp of 700
        /// is reliable and 699 is not. Either way the estimated time is now minus (lifetime -
        /// timestamp) seconds, e.g. 300 s ago for timestamp 700.
        /// </summary>
        [Theory]
        [InlineData(1000u, 300u, 700u, true)]
        [InlineData(1000u, 300u, 699u, false)]
        public void UploadedLogReliabilityAndTimeComeFromLifetimeAndUptime(uint lifetime, uint uptime, uint timestamp, bool reliable)
        {
            // The clock is read before and after the call, so the expected range covers whatever
            // reading the parser took.
            var before = DateTime.Now;
            var item = Assert.Single(GenericExtensionMessage.ParseUploadedDataForLog(LogRecord(timestamp, 0, 0x60, 1), 1, Log.System, lifetime, uptime));
            var after = DateTime.Now;

            Assert.Equal(reliable, item.IsReliable);
            var age = TimeSpan.FromSeconds(lifetime - timestamp);
            Assert.InRange(item.EstimatedTime, before - age, after - age);
        }

        /// <summary>
        /// The rows fit a cost of size plus 4 per item, kept below 252: 100 + 143 + 8 = 251 shares
        /// one batch, while 100 + 144 + 8 = 252 does not. Batches fill in order, so 144 and 99
        /// (251) join, but 144 and 100 do not.
        /// </summary>
        [Theory]
        [InlineData(new[] { 100, 143 }, new[] { 2 })]
        [InlineData(new[] { 100, 144 }, new[] { 1, 1 })]
        [InlineData(new[] { 100, 144, 100 }, new[] { 1, 1, 1 })]
        [InlineData(new[] { 100, 144, 99 }, new[] { 1, 2 })]
        public void ItemBatchesStayUnder252Bytes(int[] sizes, int[] batchSizes)
        {
            var items = sizes.Select(size => new Item { Size = size }).ToList();

            var batches = GenericExtensionMessage.GetItemBatches(items);

            Assert.Equal(batchSizes, batches.Select(batch => batch.Count));
            // Flattening the batches gives back the same items in the same order, so batching
            // drops, repeats and reorders nothing.
            Assert.Equal(items, batches.SelectMany(batch => batch));
        }
    }
}
