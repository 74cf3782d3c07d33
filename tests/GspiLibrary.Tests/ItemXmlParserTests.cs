/*
 * Checks ItemXmlParser.GetItems against an Items.xml file in the test output folder, including ids
 * under a nested root that are split into extension and item parts, and checks that a missing file
 * raises FileNotFoundException.
 */
using System;
using System.IO;
using System.Linq;
using GspiLibrary;
using Xunit;

namespace GspiLibrary.Tests
{
    public class ItemXmlParserTests
    {
        [Fact]
        public void ItemsUnderNestedRootSplitIdIntoExtensionAndItem()
        {
            var items = ItemXmlParser.GetItems(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Items.xml")).ToList();

            // Each file id is split into a one-byte ExtId and a two-byte ItemId, and the items
            // come back in file order.
            Assert.Equal(new[] { "Gap", "Mode", "Speed", "Description", "Offset", "Odd" }, items.Select(i => i.Title));
            Assert.Equal(new byte[] { 0x0A, 0x60, 0x65, 0x60, 0x60, 0x60 }, items.Select(i => i.ExtId));
            Assert.Equal(new ushort[] { 0x0012, 0xFF01, 0x0100, 0x0006, 0x0007, 0x0008 }, items.Select(i => i.ItemId));
            Assert.Equal(new[] { 2, 1, 4, 20, 4, 3 }, items.Select(i => i.Size));
            // The last item's type is not mapped to any .NET type, so its ItemType is null rather
            // than causing an error.
            Assert.Equal(new[] { typeof(ushort), typeof(sbyte), typeof(decimal), typeof(string), typeof(int), null }, items.Select(i => i.ItemType).ToArray());
            // Only Mode is flagged as bool or enum, stored as sbyte in one byte.
            Assert.Equal(new[] { false, true, false, false, false, false }, items.Select(i => i.IsBoolOrEnum));
        }

        [Fact]
        public void MissingFileThrowsFileNotFound()
        {
            Assert.Throws<FileNotFoundException>(() => ItemXmlParser.GetItems(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NoSuchItems.xml")));
        }
    }
}
