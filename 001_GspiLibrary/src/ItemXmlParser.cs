/*
 * Reads an item-definition XML file into Item objects. Each "item" element's hex id attribute is
 * split into an extension byte and an item number, and its type and size attributes are mapped to
 * a .NET type by FindType. The file is loaded at once, but the items are built lazily, anew each
 * time the result is enumerated.
 */
namespace GspiLibrary
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;

    public static class ItemXmlParser
    {
        public static IEnumerable<Item> GetItems(string filepath)
        {
            if (!File.Exists(filepath))
            {
                throw new FileNotFoundException("Could not find Generic.xml Items file");
            }

            // Malformed XML throws here, while bad attribute values only fail later, when the
            // query is enumerated.
            XElement itemsElement = XElement.Load(filepath);
            
            // A root named "items" that wraps a second "items" element is unwrapped one level, so
            // both layouts yield the same item list.
            if ("items".Equals(itemsElement.Name.ToString(), StringComparison.InvariantCultureIgnoreCase) 
                && itemsElement.Element("items") != null)
            {
                itemsElement = itemsElement.Element("items");
            }

            return from item in itemsElement.Elements("item")
                select new Item {
                        // For id "0x010203", characters 2-3 give ExtId 0x01 and the rest gives
                        // ItemId 0x0203; a missing attribute or non-hex text throws during
                        // enumeration.
                        ExtId = byte.Parse(item.Attribute("id").Value.Substring(2, 2), NumberStyles.HexNumber),
                        ItemId = ushort.Parse(item.Attribute("id").Value.Substring(4), NumberStyles.HexNumber),
                        Size = byte.Parse(item.Attribute("size").Value),
                        ItemType = FindType(item.Attribute("type").Value, byte.Parse(item.Attribute("size").Value)),
                        Title = item.Element("title").Value,
                        IsBoolOrEnum = item.Attribute("type").Value.Equals("ENUM", StringComparison.InvariantCultureIgnoreCase),
                    };
        }

        /// <summary>
        /// Returns null for an unknown type name, or for uint, int or enum with a size other than
        /// 1, 2 or 4; enum shares int's signed types.
        /// </summary>
        private static Type FindType(string stringType, byte size)
        {
            switch (stringType.ToLowerInvariant())
            {
                case "string":
                case "ascii":
                    return typeof(String);
                case "uint":
                    switch (size)
                    {
                        case 1:
                            return typeof(Byte);
                        case 2:
                            return typeof(UInt16);
                        case 4:
                            return typeof(UInt32);
                    }

                    break;
                case "int":
                case "enum":
                    switch (size)
                    {
                        case 1:
                            return typeof(SByte);
                        case 2:
                            return typeof(Int16);
                        case 4:
                            return typeof(Int32);
                    }

                    break;

                case "float":
                    return typeof(Decimal);
            }

            return null;
        }
    }
}
