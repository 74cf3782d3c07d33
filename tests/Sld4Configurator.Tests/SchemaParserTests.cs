using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml.Linq;
using GspiLibrary;
using Xunit;

namespace Sld4Configurator.Tests
{
    public class SchemaParserTests
    {
        // SchemaParser's constructor names MessageBox, which Mono cannot compile, so the parser is made without it
        // and given the items its ParseItems builds from the card stand-in's schema (General group, and LinkCards).
        private static SchemaParser StandInParser()
        {
            // GetUninitializedObject runs no constructor or field initializer, so only the Items
            // and Info set below are in place.
            var parser = (SchemaParser)FormatterServices.GetUninitializedObject(typeof(SchemaParser));
            var general = new ItemGroup("General");
            general.Add(Enum("SwitchConfig", "0x660001", typeof(sbyte), 1, "0", "Disabled", "Enabled"));
            general.Add(new UnsignedNumericItem("HoldTime") { Id = "0x660003", Type = typeof(ushort), Size = 2, AccessType = "rwe", MinValue = 0, MaxValue = 3600, DefaultValue = "300" });
            general.Add(new DecimalItem("Threshold") { Id = "0x660004", Type = typeof(decimal), Size = 4, AccessType = "rwe", MinValue = 0.1m, MaxValue = 10, DefaultValue = "0.5" });
            general.Add(new SignedNumericItem("Offset") { Id = "0x660005", Type = typeof(sbyte), Size = 1, AccessType = "rwe", MinValue = -100, MaxValue = 100, DefaultValue = "-5" });
            // Mode's default "1" is a choice value, which the Enum helper gives to "Pulse".
            general.Add(Enum("Mode", "0x660006", typeof(short), 2, "1", "Presence", "Pulse"));
            general.Add(new ReadOnlyItem("LinkCards") { Id = "0x660200", Type = typeof(byte), Size = 1, AccessType = "r", DefaultValue = "1" });
            var root = new ItemGroup("root");
            root.Add(general);
            typeof(SchemaParser).GetProperty("Items", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(parser, root);
            parser.Info = new SchemaInfo { FirmwareVersion = "FW001-1.0.0.1", HardwarePartNumber = "HW-0001" };
            return parser;
        }

        /// <summary>
        /// Choices take the values 0, 1, 2, and so on in the order given, so "Disabled" and
        /// "Presence" are 0 and "Enabled" and "Pulse" are 1.
        /// </summary>
        private static EnumItem Enum(string name, string id, System.Type type, int size, string defaultValue, params string[] choices)
        {
            var item = new EnumItem(name) { Id = id, Type = type, Size = size, AccessType = "rwe", DefaultValue = defaultValue };
            item.EnumItems.AddRange(choices.Select((text, value) => new EnumItem.EnumSubItem { Text = text, Value = value.ToString() }));
            return item;
        }

        /// <summary>
        /// Searches the whole tree below the root; Single fails the test if the name is missing or
        /// appears twice.
        /// </summary>
        private static ItemBase Named(SchemaParser parser, string name)
        {
            return parser.Items.FlattenChildren().Single(i => i.Name == name);
        }

        [Fact]
        public void ItemsMissingFromAFileOrTheOldSchemaTakeTheirDefaultsEnumsByChoice()
        {
            var opened = StandInParser();
            // The file holds only HoldTime, so Mode must fall back to its default choice, Pulse,
            // without counting as changed.
            opened.BindToXDocument(XDocument.Parse("<config><HoldTime>600</HoldTime></config>"), false);

            var oldItems = StandInParser();
            oldItems.BindToXDocument(XDocument.Parse("<config><HoldTime>600</HoldTime><Mode>Presence</Mode></config>"), false);
            var converted = StandInParser();
            // Converting from an empty old group gives each item its default, while converting
            // from oldItems carries over HoldTime 600 and Mode Presence.
            converted.ConvertToSchema(new ItemGroup("old"), false);
            var carried = StandInParser();
            carried.ConvertToSchema(oldItems.Items, false);

            foreach (var parser in new[] { opened, converted })
            {
                Assert.Equal("Pulse", ((EnumItem)Named(parser, "Mode")).SelectedItem.Text);
                Assert.False(Named(parser, "Mode").Dirty);
            }

            Assert.Equal("600", Named(opened, "HoldTime").Value);
            Assert.Equal("300", Named(converted, "HoldTime").Value);
            Assert.Equal("600", Named(carried, "HoldTime").Value);
            Assert.Equal("Presence", ((EnumItem)Named(carried, "Mode")).SelectedItem.Text);
        }

        [Fact]
        public void WriteEncodesEachValueBigEndianInItsSizeAndReadAsksForEveryItem()
        {
            var parser = StandInParser();
            parser.BindToEmptyDocument(true);
            ((EnumItem)Named(parser, "SwitchConfig")).SelectedItemValue = "1";

            List<Item> written = parser.GetSchemaItems(true);
            List<Item> read = parser.GetSchemaItems(false);

            // Values are big-endian in each item's size: SwitchConfig 1 is 01, HoldTime's default
            // 300 is 012C, Threshold 0.5 is 18800000, Offset -5 is the single byte FB, and Mode's
            // choice value 1 is 0001. The read-only LinkCards is left out, so five items are
            // written while six are read.
            Assert.Equal(new[] { "66:0001=01", "66:0003=012C", "66:0004=18800000", "66:0005=FB", "66:0006=0001" },
                written.Select(i => string.Format("{0:X2}:{1:X4}={2}", i.ExtId, i.ItemId, string.Concat(i.Value.Select(b => b.ToString("X2"))))));
            // Read requests list all six items, LinkCards included, with sizes and empty values;
            // Mode keeps its short storage type and enum flag.
            Assert.Equal(new[] { 1, 2, 4, 1, 2, 1 }, read.Select(i => i.Size));
            Assert.All(read, i => Assert.Empty(i.Value));
            Assert.Equal(typeof(short), read.Single(i => i.ItemId == 6).ItemType);
            Assert.True(read.Single(i => i.ItemId == 6).IsBoolOrEnum);
        }

        [Fact]
        public void SavedConfigurationOpensWithTheSameValues()
        {
            var saved = StandInParser();
            saved.BindToEmptyDocument(true);
            Named(saved, "HoldTime").Value = "600";
            ((EnumItem)Named(saved, "Mode")).SelectedItemValue = "0";
            string path = Path.GetTempFileName();
            try
            {
                saved.Save(path);
                var opened = StandInParser();
                var document = XDocument.Load(path);
                // Reopening the saved file must restore every value; Mode, set to choice 0, reads
                // back as its text, Presence.
                opened.BindToXDocument(document, false);

                Assert.Equal("FW001-1.0.0.1", document.Root.Attribute("firmware").Value);
                Assert.Equal("HW-0001", document.Root.Attribute("partNumber").Value);
                Assert.Equal(saved.Items.FlattenChildren().Select(i => i.Value), opened.Items.FlattenChildren().Select(i => i.Value));
                Assert.Equal("Presence", Named(opened, "Mode").Value);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void AnUnparsableFloatIsSentWithoutAValueInsteadOfEndingTheWrite()
        {
            var parser = StandInParser();
            parser.BindToEmptyDocument(true);
            Named(parser, "Threshold").Value = "abc";
            // The bad value is logged in the temp folder.
            GspiDebug.LogDirectory = Path.GetTempPath();

            // "abc" cannot be parsed as a decimal, yet Threshold still appears in the write list,
            // with no value bytes, rather than the call throwing.
            Assert.Empty(parser.GetSchemaItems(true).Single(i => i.ItemId == 4).Value);
        }

        [Fact]
        public void FirmwareVersionsCompareByEachDottedNumber()
        {
            var compare = typeof(SchemaParser).GetMethod("CompareSchemaInfoByFirmwareVersion", BindingFlags.Static | BindingFlags.NonPublic);

            // Numbers after the prefix are compared numerically, so 1.10 ranks above 1.9 and the
            // result is 1, whereas a text comparison would put them the other way round.
            Assert.Equal(1, compare.Invoke(null, new object[] { new SchemaInfo { FirmwareVersion = "FW001-1.10" }, new SchemaInfo { FirmwareVersion = "FW001-1.9" } }));
        }

        [Fact]
        public void SchemasWithTheSamePartNumberAndFirmwareAreOneKey()
        {
            var schemas = new HashSet<SchemaInfo> { new SchemaInfo { HardwarePartNumber = "HW-0001", FirmwareVersion = "1.0", FilePath = "a.mid" } };

            // Equality uses part number and firmware only, so an entry with a different FilePath
            // still counts as present.
            Assert.Contains(new SchemaInfo { HardwarePartNumber = "HW-0001", FirmwareVersion = "1.0", FilePath = "b.mid" }, schemas);
        }

        // Each item costs its size plus 4 header bytes, and a message stays under the 252-byte reply payload.
        [Theory]
        [InlineData(0, 0)]
        [InlineData(31, 1)]
        [InlineData(63, 3)]
        public void ItemsAreBatchedIntoMessagesUnderTheReplyPayload(int count, int messages)
        {
            // Each 4-byte item costs 8, so 31 fit in 248 bytes and a 32nd would reach 256; 63
            // items split 31, 31, 1, and no items give no messages at all.
            var items = Enumerable.Range(0, count).Select(i => new Item { Size = 4 }).ToList();

            var batches = SchemaParser.GetMessagesForItems(items);

            Assert.Equal(messages, batches.Count);
            Assert.Equal(items, batches.SelectMany(b => b));
        }
    }
}
