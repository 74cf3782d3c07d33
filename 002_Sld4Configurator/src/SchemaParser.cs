/*
 * Loads one device schema XML file, builds a tree of typed configuration items from one of its
 * display groups, and moves item values between that tree, flat configuration XML files and the
 * GSPI Item lists exchanged with a device. Static helpers scan a directory for .mid schemas, keep
 * one schema per firmware and part number pair, and list them newest firmware first. An instance
 * is built from one schema and a display mode. Its Items tree is then filled by BindToXDocument,
 * BindToEmptyDocument or ConvertToSchema. GetSchemaItems turns the tree into outgoing Item lists,
 * GetMessagesForItems cuts those lists into reply-sized batches, and UpdateValues decodes device
 * replies back into the tree. The binding and reply-processing walks recurse through the tree and
 * call Save on each group once its children are done.
 */
namespace Sld4Configurator
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Windows;
    using System.Xml;
    using System.Xml.Linq;
    using GspiLibrary;
    using TypeExtensions;
    using MessageBox = System.Windows.MessageBox;

    /// <summary>
    /// Parses the schema and the configuration file.
    /// </summary>
    public class SchemaParser
    {
        /// <summary>
        /// All schema elements sit in this namespace, and the element names below are built from
        /// it. A lookup in the schema document with a bare name such as "group" would therefore
        /// match nothing.
        /// </summary>
        public static readonly XNamespace SchemaXNamespace = "SLD4";

        /// <summary>
        /// Group elements nest to form the display hierarchy under the groups element. Each one's
        /// name attribute becomes an ItemGroup name, and the constructor matches the top-level ones
        /// against the display mode.
        /// </summary>
        public static readonly XName GroupName = SchemaXNamespace + "group";
        public static readonly XName GroupsName = SchemaXNamespace + "groups";

        /// <summary>
        /// Item elements appear in two places. Under a display group, only their name attribute is
        /// used. Under the root items element, they hold the full definition: type, size, access,
        /// typeargs, default, help, title, units and id.
        /// </summary>
        public static readonly XName ItemName = SchemaXNamespace + "item";
        public static readonly XName ItemsName = SchemaXNamespace + "items";

        /// <summary>
        /// Maximum payload size in a GSPI reply.
        /// </summary>
        public const int MaxReplyPayload = 252;

        /// <summary>
        /// The expected namespace of the schema.
        /// </summary>
        public const string SchemaNamespace = "SLD4";

        /// <summary>
        /// Kept for the life of the parser. SchemaElement reads the item definitions from it each
        /// time ParseItems looks up an item, and SchemaDoc exposes it.
        /// </summary>
        private XDocument schemaDoc;
        /// <summary>
        /// The groups element directly under the root. The constructor picks the display group from
        /// its direct group children.
        /// </summary>
        private XElement groupingDocument;

        /// <summary>
        /// The display mode is checked before Info is used, and the file's existence is checked
        /// before loading, so a missing mode or file fails with an argument or file exception
        /// before any parsing starts.
        /// </summary>
        public SchemaParser(SchemaInfo info, string displayMode)
        {
            if (string.IsNullOrEmpty(displayMode))
            {
                throw new ArgumentException("Display Mode not specified");
            }

            this.Info = info;

            if (!File.Exists(this.Info.FilePath))
            {
                throw new FileNotFoundException("Schema or Grouping file does not exist.");
            }

            // Items must exist before ParseItems runs, because parsing adds the display group's
            // children straight into this root group.
            this.Items = new ItemGroup("root");
            this.schemaDoc = XDocument.Load(this.Info.FilePath);
            this.groupingDocument = this.schemaDoc.Root.Element(GroupsName);

            // Only the direct group children of groups are searched, and the first one whose name
            // matches while ignoring case wins. For example, a mode of "status" selects a group
            // named "Status".
            var displayGroup = this.groupingDocument.Elements(GroupName).FirstOrDefault(
                g => displayMode.Equals(g.Attribute("name").Value, StringComparison.OrdinalIgnoreCase));
            if (displayGroup == null)
            {
                throw new ArgumentException("Specified mode does not have a display group");
            }

            // Only items referenced from the chosen display group enter Items. Definitions that no
            // display group refers to are never parsed or typed.
            this.ParseItems(displayGroup, this.Items);
        }

        /// <summary>
        /// Gets the current connected device schema.
        /// </summary>
        public static SchemaInfo ConnectedDeviceSchema
        {
            get
            {
                // With no connected device details there is nothing to match, so null is returned
                // without scanning the schema directory.
                if (SharedInfo.ConnectedDeviceDetails == null)
                {
                    return null;
                }

                // Each call scans, validates and loads every schema in the shared directory.
                // SingleOrDefault never sees two matches here, because GetSchemas keeps one schema
                // per firmware and part number pair. The device side is compared by its full
                // firmware version with ordinal, case-sensitive string equality.
                return GetSchemas().SingleOrDefault(s => s.HardwarePartNumber == SharedInfo.ConnectedDeviceDetails.HardwarePartNumber
                    && s.FirmwareVersion == SharedInfo.ConnectedDeviceDetails.FirmwareFullVersion);
            }
        }

        /// <summary>
        /// Gets a reference to the top/root Schema Element.
        /// </summary>
        internal XElement SchemaElement
        {
            get
            {
                // Null only while no document is held. The constructor loads the document before
                // ParseItems reads this property.
                if (this.schemaDoc == null)
                {
                    return null;
                }

                // The root's items element holds the full item definitions that display-group
                // entries refer to by name.
                return this.schemaDoc.Root.Element(ItemsName);
            }
        }

        /// <summary>
        /// Root of the parsed tree, named "root". It is set once in the constructor and then filled
        /// in place by parsing and by the binding and update methods.
        /// </summary>
        internal ItemGroup Items { get; private set; }

        /// <summary>
        /// Gets or sets the information about the schema.
        /// </summary>
        internal SchemaInfo Info { get; set; }

        /// <summary>
        /// Gets the schema document.
        /// </summary>
        internal XDocument SchemaDoc
        {
            get
            {
                return this.schemaDoc;
            }
        }

        /// <summary>
        /// Parses the file at the specified path to <see cref="SchemaInfo"/>.
        /// </summary>
        /// <param name="schemaPath">The schema file path.</param>
        /// <returns>A schema info instance representing the schema.</returns>
        public static SchemaInfo GetSchema(string schemaPath)
        {
            // The empty-path and missing-file cases throw. Null is reserved for files that fail
            // validation or XML loading.
            if (string.IsNullOrEmpty(schemaPath))
            {
                throw new ArgumentException("Schema path is invalid");
            }

            if (!File.Exists(schemaPath))
            {
                throw new FileNotFoundException("Schema was not found at path " + schemaPath);
            }

            // FileInfo supplies the absolute path, which is what gets validated, loaded and stored
            // in FilePath.
            var schema = new FileInfo(schemaPath);

            // The file is loaded only after SchemaValidation.ValidateSchema accepts it. A rejected
            // file falls through to the null return.
            if (SchemaValidation.ValidateSchema(schema.FullName))
            {
                // LoadSchema shows a message box and returns null for malformed XML, so such a
                // file also yields null here.
                var schemaDoc = LoadSchema(schema.FullName);

                if (schemaDoc != null)
                {
                    // The firmware, partNumber and description root attributes are read without
                    // null checks, so each must be present for a validated schema to load.
                    var firmwareVersion = schemaDoc.Root.Attribute("firmware").Value;
                    var hardwarePartNumber = schemaDoc.Root.Attribute("partNumber").Value;
                    var description = schemaDoc.Root.Attribute("description").Value;

                    return new SchemaInfo
                    {
                        FilePath = schema.FullName,
                        FirmwareVersion = firmwareVersion,
                        HardwarePartNumber = hardwarePartNumber,
                        Description = description
                    };
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the schemas in the default schema directory.
        /// </summary>
        /// <returns>A collection of schema infos.</returns>
        public static IEnumerable<SchemaInfo> GetSchemas()
        {
            // Uses the shared schema directory and gives the same de-duplication and newest-first
            // order as the directory overload.
            return GetSchemas(SharedInfo.SchemaDirectoryPath);
        }

        /// <summary>
        /// Gets the schemas in the specified folder.
        /// </summary>
        /// <param name="directory">The directory to search for schemas.</param>
        /// <returns>A list of schema info.</returns>
        public static IEnumerable<SchemaInfo> GetSchemas(string directory)
        {
            // A missing directory is not an error; it yields an empty array.
            var schemaDirectory = new DirectoryInfo(directory);

            if (schemaDirectory.Exists)
            {
                // Only files matching *.mid in the top level of the directory are read. Subfolders
                // are not searched.
                var schemas = schemaDirectory.GetFiles("*.mid");
                var schemaInfos = new List<SchemaInfo>();

                foreach (var schema in schemas)
                {
                    // Every candidate file is validated and fully loaded here, so the cost of a
                    // scan grows with each schema in the folder.
                    var schemaInfo = GetSchema(schema.FullName);

                    if (schemaInfo != null)
                    {
                        // A schema whose firmware version and part number both equal those of one
                        // already kept is dropped. If two files declare firmware 1.2 for the same
                        // part number, only the first that GetFiles returned survives.
                        if (schemaInfos.FirstOrDefault(
                            s => (s.FirmwareVersion == schemaInfo.FirmwareVersion) && (s.HardwarePartNumber == schemaInfo.HardwarePartNumber)) == null)
                        {
                            schemaInfos.Add(schemaInfo);
                        }
                    }
                    else
                    {
                        // Invalid files are logged by full path and skipped, so one bad file does
                        // not end the scan.
                        GspiDebug.WriteDebugGeneral(
                            string.Format(
                                CultureInfo.InvariantCulture,
                                "The schema {0} is not valid",
                                schema.FullName));
                    }
                }

                // Sorting ascending by firmware and then reversing gives newest first. Firmware
                // 1.9, 2.0 and 1.10 come out as 2.0, 1.10, 1.9. Part numbers play no part in the
                // order, and List.Sort is unstable, so equal firmware versions keep no set order.
                schemaInfos.Sort(CompareSchemaInfoByFirmwareVersion);
                schemaInfos.Reverse();

                return new Collection<SchemaInfo>(schemaInfos);
            }

            return new SchemaInfo[0];
        }

        /// <summary>
        /// Groups the items into messages.
        /// </summary>
        /// <param name="items">The items to group.</param>
        /// <returns>The messages grouping the items.</returns>
        public static List<List<Item>> GetMessagesForItems(List<Item> items)
        {
            // Items keep their input order, and each batch is a run of consecutive items.
            List<List<Item>> messageList = new List<List<Item>>();

            List<Item> itemList = new List<Item>();

            // Running byte count of the batch being filled, including each item's four header
            // bytes.
            var curSize = 0;

            foreach (Item item in items)
            {
                // Each item costs one ID byte, one ExtID byte, two length bytes and its Size, and
                // the batch total must stay strictly below MaxReplyPayload. With items of Size 60,
                // each costs 64. Totals of 64, 128 and 192 fit, but the fourth item reaches 256,
                // so it starts a new batch at 64. Each batch therefore holds three such items.
                curSize += 1 /*ID*/ + 1 /*ExtID*/ + 2 /*Len*/ + item.Size;    
                if (curSize < MaxReplyPayload)
                {
                    itemList.Add(item);
                }
                else
                {
                    // The full batch is closed, and the item that did not fit opens the next one.
                    // The count restarts at that item's cost alone.
                    messageList.Add(itemList);
                    itemList = new List<Item>();
                    curSize = 1 /*ID*/ + 1 /*ExtID*/ + 2 /*Len*/ + item.Size;
                    itemList.Add(item);
                }
            }

            // Adds the last, partly filled batch. An empty input list produces no batches.
            if (itemList.Count != 0)
            {
                messageList.Add(itemList);
            }

            return messageList;
        }

        /// <summary>
        /// Saves the configuration as an XML file at the specified path.
        /// </summary>
        /// <param name="fileName">The file to write into.</param>
        public void Save(string fileName)
        {
            // The output is flat. A config element carries Info's firmware and part number plus
            // the current culture name, then holds one element per flattened entry, named after
            // the item, with its value as text.
            XDocument doc = new XDocument();
            doc.Declaration = new XDeclaration("1.0", "utf-8", null);
            doc.Add(
                new XElement(
                    "config",
                    new XAttribute("firmware", this.Info.FirmwareVersion),
                    new XAttribute("partNumber", this.Info.HardwarePartNumber),
                    new XAttribute("culture", CultureInfo.CurrentCulture.Name)));

            // A null value is written as an empty element. Reading the file back through
            // BindToItem without loadDefaults then gives an empty value rather than the default.
            var flatItemList = from i in this.Items.FlattenChildren() select new XElement(i.Name, i.Value ?? string.Empty);
            doc.Root.Add(flatItemList);
            // XDocument.Save overwrites any file already at fileName.
            doc.Save(fileName);
        }

        /// <summary>
        /// Carries values from oldItems into this tree by Name alone. IDs, types and group
        /// placement are not compared, so an item that moved to another group keeps its value, and
        /// an item that was renamed counts as new.
        /// </summary>
        internal void ConvertToSchema(ItemGroup oldItems, bool forceDefaults)
        {
            // The old tree is flattened once. Each item of this tree then scans that list
            // linearly.
            var oldValues = oldItems.FlattenChildren();

            foreach (ItemBase item in this.Items.FlattenChildren())
            {
                // Groups hold no value of their own, so only leaf items are matched and assigned.
                if (!(item is ItemGroup))
                {
                    // With duplicate names in the old tree, the first match in flattened order
                    // supplies the value.
                    var oldItem = oldValues.FirstOrDefault(i => i.Name == item.Name);
                    if (oldItem == null)
                    {
                        item.Value = item.DefaultValue;
                    }
                    else
                    {
                        item.Value = oldItem.Value;
                    }

                    // The defaults flag overrides any value carried over, and an item new in the
                    // schema takes its default; enum items are set through SelectedItemValue so
                    // their selection follows.
                    if (forceDefaults || oldItem == null)
                    {
                        EnumItem enumItem = item as EnumItem;
                        if (enumItem == null)
                        {
                            item.Value = item.DefaultValue;
                        }
                        else
                        {
                            enumItem.SelectedItemValue = item.DefaultValue;
                        }
                    }
                }
            }

            // Save is called on the root only, after every leaf has been assigned.
            this.Items.Save();
        }

        /// <summary>
        /// The generated document has firmware and part number attributes but no item elements.
        /// BindToItem therefore finds no element for any item, and every item takes its default
        /// whatever loadDefaults says.
        /// </summary>
        public void BindToEmptyDocument(bool loadDefaults)
        {
            var dataDoc = new XDocument();
            dataDoc.Declaration = new XDeclaration("1.0", "utf-8", null);
            dataDoc.Add(
                new XElement(
                    "config",
                    new XAttribute("firmware", this.Info.FirmwareVersion),
                    new XAttribute("partNumber", this.Info.HardwarePartNumber)));

            this.BindToXDocument(dataDoc, loadDefaults);
        }

        public void BindToXDocument(XDocument dataDoc, bool loadDefaults)
        {
            // Item values are looked up as direct children of this root by bare name, so the
            // document must be flat, as Save writes it. The root's firmware and part number
            // attributes are not checked against Info.
            var configXml = dataDoc.Root;

            this.BindToItem(configXml, this.Items, loadDefaults);
        }

        // Process the values received from the device and return a boolean value indicating
        // whether or not the response received was of expected length.
        public bool UpdateValues(IEnumerable<Item> receivedItems, List<Item> sentItems)
        {
            // Make a copy of the sendItems so that we dont break the ref.
            var workingSendList = new List<Item>(sentItems);

            // Each received item feeds the first sent item with the same ExtId and ItemId.
            // Received items with no match are dropped. If several received items share one pair
            // of IDs, their bytes are all appended, in order, to the same sent item.
            foreach (Item itemWithValues in receivedItems)
            {
                foreach (Item itemWithoutValues in workingSendList)
                {
                    if (itemWithValues.ExtId == itemWithoutValues.ExtId &&
                        itemWithValues.ItemId == itemWithoutValues.ItemId)
                    {
                        // For a list built by GetSchemaItems(false), Value starts empty, so
                        // afterwards it holds exactly the reply bytes. The length checks in
                        // ProcessGetItemsValues depend on that.
                        var valueBytes = new Collection<byte>(itemWithValues.Value);
                        itemWithoutValues.Value.AddRange(valueBytes);
                        break;
                    }
                }
            }

            // The decoded values flow into the schema tree. False means a reply had the wrong
            // length for its type and processing stopped there.
            return this.ProcessGetItemsValues(workingSendList, this.Items);
        }

        /// <summary>
        /// Get items from the schema based on whether included or not.
        /// </summary>
        /// <param name="toSend">if set to <c>true</c> [to send].</param>
        public List<Item> GetSchemaItems(bool toSend)
        {
            // For a write, includeReadWrite is false, so items with access "r" and "rw" are both
            // left out. For a read, every item with a non-empty access type is listed.
            return this.GetSchemaItems(this.Items, toSend, !toSend);
        }

        /// <summary>
        /// Validates the schema data.
        /// </summary>
        /// <returns>True if all objects returned true from Validation on the items</returns>
        public bool ValidateSchemaData()
        {
            // Starts the walk at the root. The first invalid item ends it, and that item is the
            // only one logged.
            return this.ValidateSchemaData(this.Items);
        }

        /// <summary>
        /// Compares the schema information.
        /// </summary>
        /// <param name="l">One schema infomation to compare.</param>
        /// <param name="r">The other schema information to compare.</param>
        /// <returns>A value indicating the relative order of the two schemas.</returns>
        private static int CompareSchemaInfoByFirmwareVersion(SchemaInfo l, SchemaInfo r)
        {
            // Only runs of digits are matched, so "1.2.3" gives the tokens 1, 2 and 3, compared
            // as numbers.
            string pattern = @"[0-9]+"; // Regex for extracting the numbers of the dotted version part.
            var lBuilds = System.Text.RegularExpressions.Regex.Matches(l.FirmwareVersion, pattern);
            var rBuilds = System.Text.RegularExpressions.Regex.Matches(r.FirmwareVersion, pattern);
            // Starts at -1 because the loop increments before each step, so index 0 is the first
            // token compared.
            int i = -1;

            // compare firmware versions in chain like 1.2.3.4 vs 1.2.3.4.8  
            while (true)
            {
                i++;

                // When tokens run out, equal counts with all tokens equal are a tie. Otherwise the
                // version with fewer tokens is older, so 1.2.3 sorts before 1.2.3.4.
                if (i >= lBuilds.Count && i >= rBuilds.Count)
                {
                    return 0;
                }
                else if (i >= lBuilds.Count)
                {
                    return -1;
                }
                else if (i >= rBuilds.Count)
                {
                    return 1;
                }

                int lBuild, rBuild;
                // A token too long for an int fails int parsing and falls to the character
                // comparison below.
                bool isLint = int.TryParse(lBuilds[i].Value, out lBuild);
                bool isRint = int.TryParse(rBuilds[i].Value, out rBuild);

                // When both tokens fit an int, they are compared numerically. 1.10 beats 1.9
                // because 10 is greater than 9. On a tie, the loop moves to the next token.
                if (isLint && isRint)
                {
                    if (lBuild > rBuild)
                    {
                        return 1;
                    }
                    else if (lBuild < rBuild)
                    {
                        return -1;
                    }

                    continue;
                }
                else if (isLint && !isRint)
                {
                    // Tokens are runs of digits, and leading zeros still parse, so a token that
                    // fails to parse is larger than int.MaxValue. The token that parsed therefore
                    // ranks lower.
                    return -1;
                }
                else if (!isLint && isRint)
                {
                    return 1;
                }
                else if (!isLint && !isRint)
                {
                    // When both tokens overflowed, only their first digits are compared, so
                    // 30000000000 ranks above 29999999999. If the first digits are equal, neither
                    // return is taken and the loop goes on to the next token.
                    if (lBuilds[i].Value.ToCharArray()[0] > rBuilds[i].Value.ToCharArray()[0])
                    {
                        return 1;
                    }
                    else if (lBuilds[i].Value.ToCharArray()[0] < rBuilds[i].Value.ToCharArray()[0])
                    {
                        return -1;
                    }
                }
            }
        }

        private static XDocument LoadSchema(string schemaPath)
        {
            XDocument schemaDoc;
            try
            {
                // Only XmlException is caught. I/O and access errors still propagate to the
                // caller.
                schemaDoc = XDocument.Load(schemaPath);
            }
            catch (XmlException)
            {
                schemaDoc = null;
                var msg = string.Format(
                            CultureInfo.CurrentCulture,
                            SharedInfo.GetStringResource("loc_Error_SchemaBadFormat"),
                            schemaPath);
                // MessageBox.Show blocks until the dialog is dismissed. The caller only sees the
                // null result.
                MessageBox.Show(msg, SharedInfo.GetStringResource("loc_Error"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }

            return schemaDoc;
        }

        private void BindToItem(XElement element, ItemGroup group, bool loadDefaults)
        {
            // The same element is passed down the recursion, so items in nested groups are still
            // looked up directly under the config root. The data document carries no group
            // structure.
            foreach (ItemBase item in group.Children)
            {
                if (item is ItemGroup)
                {
                    this.BindToItem(element, item as ItemGroup, loadDefaults);
                }
                else
                {
                    // A missing element gives the default (an enum's through SelectedItemValue
                    // below); an element that is present but empty gives an empty value, not the
                    // default.
                    item.Value = element.Element(item.Name) == null ? item.DefaultValue : element.Element(item.Name).Value;

                    // With loadDefaults true, the value just read is replaced, so document values
                    // only survive when loadDefaults is false.
                    if (loadDefaults || element.Element(item.Name) == null)
                    {
                        EnumItem enumitem = item as EnumItem;
                        if (enumitem == null)
                        {
                            item.Value = item.DefaultValue;
                        }
                        else
                        {
                            enumitem.SelectedItemValue = item.DefaultValue;
                        }
                    }
                }
            }

            // Each group is saved after all its children, so nested groups are saved before their
            // parents and the root last.
            group.Save();
        }

        /// <summary>
        /// Validates the schema data.
        /// </summary>
        /// <param name="itemGroup">The item group. If null root items group will be considered</param>
        /// <returns>True if all objects returned true from Validation on the items</returns>
        private bool ValidateSchemaData(ItemBase itemGroup)
        {
            bool isValid = true;
            // A null argument stands for the root. The public overload passes the root directly.
            if (itemGroup == null)
            {
                itemGroup = this.Items;
            }

            // Walks depth first in child order and stops at the first failing item, whether it
            // lies in this group or in a nested one. Items after it are neither validated nor
            // logged.
            foreach (ItemBase item in (itemGroup as ItemGroup).Children)
            {
                if (item is ItemGroup)
                {
                    isValid = this.ValidateSchemaData(item);
                    if (!isValid)
                    {
                        break;
                    }
                }
                else
                {
                    // Each item applies its own rules. Only a failure is logged here, with the
                    // item's name, extension ID and Id.
                    isValid = item.Validate();
                    if (!isValid)
                    {
                        GspiDebug.WriteDebugGeneral(
                            string.Format(
                                CultureInfo.InvariantCulture,
                                "Item not valid for write: {0}, Ext ID: {1}, Item ID: {2}",
                                item.Name,
                                item.GSPIExtID,
                                item.Id));
                        break;
                    }
                }
            }

            return isValid;
        }

        private List<Item> GetSchemaItems(ItemBase targetGroup, bool toSend, bool includeReadWrite)
        {
            // Builds one Item per qualifying leaf in tree order, flattening nested groups into the
            // same list.
            List<Item> items = new List<Item>();
            // Shared across iterations. With toSend, every typed branch reassigns it before use;
            // without toSend, it is never read.
            byte[] valueAsBytes = null;

            foreach (ItemBase child in (targetGroup as ItemGroup).Children)
            {
                if (child is ItemGroup)
                {
                    // The nested group's items are spliced in at the group's position, so the list
                    // order matches the tree's depth-first order.
                    items.AddRange(this.GetSchemaItems(child, toSend, includeReadWrite));
                    continue;
                }

                // Writes leave out items the device only reports.
                if (toSend && "r".Equals(child.AccessType, StringComparison.Ordinal))
                {
                    continue;
                }

                // includeReadWrite is false only for writes, since the public overload passes
                // !toSend. So "rw" items are read but never written.
                if (!includeReadWrite && "rw".Equals(child.AccessType, StringComparison.Ordinal))
                {
                    continue;
                }

                // Items with no access type are never exchanged, matching ParseItems, which drops
                // definitions whose access attribute is empty.
                if ("".Equals(child.AccessType, StringComparison.Ordinal))
                {
                    continue;
                }

                Item item = new Item();
                // Set on every Item built here, single-byte and string items included.
                item.IsBigEndian = true;

                if (child is UnsignedNumericItem)
                {
                    UnsignedNumericItem numItem = child as UnsignedNumericItem;
                    item.ItemType = numItem.Type;

                    if (toSend)
                    {
                        // The text is parsed in invariant culture as a 32-bit unsigned number and
                        // then narrowed to the declared width. "258" as a ushort becomes two bytes
                        // holding 258. Text that is not an unsigned number makes uint.Parse throw,
                        // which ends the whole build.
                        uint tmp = uint.Parse(child.Value, CultureInfo.InvariantCulture);

                        if (numItem.Type == typeof(byte))
                        {
                            // The cast keeps only the low byte, so the value must already be
                            // within the byte range.
                            valueAsBytes = new byte[] { ((byte)tmp) };
                        }
                        else if (numItem.Type == typeof(ushort))
                        {
                            valueAsBytes = BigEndianBitConverter.GetBytes((ushort)tmp);
                        }
                        else if (numItem.Type == typeof(uint))
                        {
                            valueAsBytes = BigEndianBitConverter.GetBytes(tmp);
                        }
                        else
                        {
                            // UINT that was not byte, ushort, or uint, so cannot convert tmp to byte[] without knowing its typed.
                            // We'll use 32-bit; one way or another, log the fact that we had an unexpected type.
                            valueAsBytes = BigEndianBitConverter.GetBytes(tmp);
                            GspiDebug.WriteDebugInvalidSchemaValueType(child.ToString());
                        }
                    }
                }
                else if (child is SignedNumericItem)
                {
                    SignedNumericItem numItem = child as SignedNumericItem;
                    item.ItemType = numItem.Type;

                    if (toSend)
                    {
                        // Parsed as a 32-bit signed number in invariant culture. For sbyte, the
                        // cast to byte keeps the two's complement low byte, so -1 is sent as 0xFF.
                        int tmp = int.Parse(child.Value, CultureInfo.InvariantCulture);

                        if (numItem.Type == typeof(sbyte))
                        {
                            valueAsBytes = new byte[] { ((byte)tmp) };
                        }
                        else if (numItem.Type == typeof(short))
                        {
                            valueAsBytes = BigEndianBitConverter.GetBytes((short)tmp);
                        }
                        else if (numItem.Type == typeof(int))
                        {
                            valueAsBytes = BigEndianBitConverter.GetBytes(tmp);
                        }
                        else
                        {
                            // SINT that was not sbyte, short, or int, so cannot convert tmp to byte[] without knowing its typed.
                            // We'll use 32-bit; one way or another, log the fact that we had an unexpected type.
                            valueAsBytes = BigEndianBitConverter.GetBytes(tmp);
                            GspiDebug.WriteDebugInvalidSchemaValueType(child.ToString());
                        }
                    }
                }
                else if (child is DecimalItem)
                {
                    DecimalItem decItem = child as DecimalItem;
                    item.ItemType = decItem.Type;

                    if (toSend)
                    {
                        decimal value;
                        // decimal.TryParse uses the current culture, unlike the integer branches,
                        // which use invariant culture. With a comma decimal separator, "2,5"
                        // parses as 2.5.
                        if (!decimal.TryParse(child.Value, out value))
                        {
                            // Left null, the item is sent without a value and the rest of the
                            // write goes on.
                            valueAsBytes = null;
                            GspiDebug.WriteDebugInvalidSchemaValueType(child.ToString());
                        }
                        else
                        {
                            // The reply path decodes this form with
                            // BigEndianBitConverter.ToDecimal, reading from index 0.
                            valueAsBytes = BigEndianBitConverter.GetBytes(value);
                        }
                    }
                }
                else if (child is EnumItem)
                {
                    EnumItem enumItem = child as EnumItem;
                    item.ItemType = enumItem.Type;

                    if (toSend)
                    {
                        // The selected entry's Value string is what gets sent, not the item's
                        // Value. For an sbyte enum it goes through byte.Parse, so a choice value
                        // outside 0 to 255 makes the parse throw.
                        if (enumItem.Type == typeof(sbyte))
                        {
                            valueAsBytes = new byte[] { byte.Parse(enumItem.SelectedItem.Value, CultureInfo.InvariantCulture) };
                        }
                        else if (enumItem.Type == typeof(short))
                        {
                            valueAsBytes = BigEndianBitConverter.GetBytes(short.Parse(enumItem.SelectedItem.Value, CultureInfo.InvariantCulture));
                        }
                        else if (enumItem.Type == typeof(int))
                        {
                            valueAsBytes = BigEndianBitConverter.GetBytes(int.Parse(enumItem.SelectedItem.Value, CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            // sbyte, short and int are only legal types for EnumItems. If Type is anything but these, cannot setup value to send correctly,
                            // but still need to log that we had an unexpected type.
                            valueAsBytes = BigEndianBitConverter.GetBytes(int.Parse(enumItem.SelectedItem.Value, CultureInfo.InvariantCulture));
                            GspiDebug.WriteDebugInvalidSchemaValueType(child.ToString());
                        }
                    }

                    // Set for ENUM and BOOL items on reads as well as writes.
                    // ProcessGetItemsValues uses it to decode the reply as a choice selection
                    // rather than a plain number.
                    item.IsBoolOrEnum = true;
                }
                else if (child is StringItem)
                {
                    item.ItemType = typeof(string);
                    if (toSend)
                    {
                        ASCIIEncoding ascEncoding = new ASCIIEncoding();
                        // Encoded as ASCII with no padding or truncation, so the byte count
                        // follows the text length rather than Size. Characters outside ASCII
                        // become '?'.
                        valueAsBytes = ascEncoding.GetBytes(child.Value);
                    }
                }
                else
                {
                    // ParseItems builds only the kinds handled above plus ReadOnlyItem, so any
                    // remaining child is taken as read-only and contributes only its type.
                    ReadOnlyItem readItem = child as ReadOnlyItem;
                    item.ItemType = readItem.Type;

                    // A read-only item never carries an outgoing value.
                    valueAsBytes = null;
                }

                // The IDs and Size come straight from the schema item. Size is what
                // GetMessagesForItems counts, not the length of the encoded bytes.
                item.ExtId = child.GSPIExtID;
                item.ItemId = child.GSPIItemID;
                item.Size = child.Size;

                // Read Only Use cases:
                //  Read Only in schema - converted to "r"
                //  Read Only because cmd is BRD and user cannot modify 
                if ((toSend && !(child is ReadOnlyItem)) || !toSend)
                {
                    if (toSend)
                    {
                        // valueAsBytes is set for every sendable type; a failed decimal parse
                        // leaves it null, and the item then goes without a value.
                        if (valueAsBytes != null) foreach (var b in valueAsBytes) item.Value.Add(b);
                    }

                    // Reads list every item that passed the access checks, ReadOnlyItem included,
                    // with an empty Value. Writes skip ReadOnlyItem.
                    items.Add(item);
                }
            }

            return items;
        }

        private void ParseItems(XElement groupXml, ItemGroup targetGroup)
        {
            // Children are handled in document order, so item order in the tree follows the
            // display group's layout.
            foreach (XElement child in groupXml.Elements())
            {
                if (child.Name == GroupName)
                {
                    // A subgroup is filled completely before it is added to its parent.
                    ItemGroup subGroup = new ItemGroup(child.Attribute("name").Value);
                    this.ParseItems(child, subGroup);

                    targetGroup.Add(subGroup);
                }
                else if (child.Name == ItemName)
                {
                    // Only the display-group entry's name attribute is used. The first definition
                    // under the root items element with the same name supplies everything else,
                    // the Id included.
                    var schemaElement = this.SchemaElement.Elements(ItemName).FirstOrDefault(e => e.Attribute("name").Value == child.Attribute("name").Value);

                    // A definition that is missing or lacks an access type is logged by the
                    // display entry's id and left out of the tree, so it is never bound, read or
                    // written.
                    if (schemaElement == null || schemaElement.Attribute("access") == null ||
                        string.IsNullOrEmpty(schemaElement.Attribute("access").Value))
                    {
                        GspiDebug.WriteDebugGeneral("No readable schema item match found for id " + child.Attribute("id").Value);
                        continue;
                    }

                    try
                    {
                        string name = schemaElement.Attribute("name").Value;
                        string type = schemaElement.Attribute("type").Value;
                        // Size is parsed in invariant culture. It picks the C# type for UINT,
                        // SINT, ENUM and BOOL; for example, SINT with size 2 maps to short.
                        int size = int.Parse(schemaElement.Attribute("size").Value, CultureInfo.InvariantCulture);
                        Type itemCType;

                        switch (type)
                        {
                            case "UINT":
                                {
                                    switch (size)
                                    {
                                        case 1:
                                            itemCType = typeof(byte);
                                            break;
                                        case 2:
                                            itemCType = typeof(ushort);
                                            break;
                                        case 4:
                                            itemCType = typeof(uint);
                                            break;
                                        default:
                                            // An unsupported width is logged and the type falls
                                            // back to string. The item keeps its numeric kind, so
                                            // the write path logs it and sends 32 bits, and a
                                            // reply is decoded as ASCII text.
                                            GspiDebug.WriteDebugGeneral(
                                                string.Format(
                                                    CultureInfo.InvariantCulture,
                                                    "ParseItems: {0} does not have valid base type",
                                                    name));
                                            itemCType = typeof(string);
                                            break;
                                    }
                                    break;
                                }

                            case "SINT":
                            case "ENUM":
                            case "BOOL":
                                {
                                    switch (size)
                                    {
                                        case 1:
                                            itemCType = typeof(sbyte);
                                            break;
                                        case 2:
                                            itemCType = typeof(short);
                                            break;
                                        case 4:
                                            itemCType = typeof(int);
                                            break;
                                        default:
                                            GspiDebug.WriteDebugGeneral(
                                                string.Format(
                                                    CultureInfo.InvariantCulture,
                                                    "ParseItems: {0} does not have valid base type",
                                                    name));
                                            itemCType = typeof(string);
                                            break;
                                    }
                                    break;
                                }

                            case "FLOAT":
                                {
                                    // FLOAT maps to decimal whatever its declared size.
                                    itemCType = typeof(decimal);
                                    break;
                                }

                            default:
                                // Any other type name is treated as text.
                                itemCType = typeof(string);
                                break;
                        }

                        var access = schemaElement.Attribute("access").Value;
                        ItemBase item;
                        // Access "r" gives a ReadOnlyItem for every type except ENUM and BOOL.
                        // Those stay enum items so a reply can still be shown as a choice.
                        if (access == "r" && !new[] { "ENUM", "BOOL" }.Contains(type))
                        {
                            item = new ReadOnlyItem(name) { Type = itemCType };
                        }
                        else
                        {
                            // Types other than the five built-in ones need a typeargs element. The
                            // XmlException thrown here is handled by the catch below, like a parse
                            // error.
                            if (!new[] { "UINT", "SINT", "FLOAT", "ENUM", "BOOL" }.Contains(type) &&
                                schemaElement.Element(SchemaXNamespace + "typeargs") == null)
                            {
                                throw new XmlException("Read-Write item does not specify required type arguments");
                            }

                            switch (type)
                            {
                                case "UINT":
                                    {
                                        // Min and max come from the typeargs element and are
                                        // parsed in invariant culture.
                                        item = new UnsignedNumericItem(name)
                                        {
                                            MinValue = uint.Parse(
                                                schemaElement.Element(SchemaXNamespace + "typeargs").Element(SchemaXNamespace + "min").Value,
                                                CultureInfo.InvariantCulture),
                                            MaxValue = uint.Parse(
                                                schemaElement.Element(SchemaXNamespace + "typeargs").Element(SchemaXNamespace + "max").Value,
                                                CultureInfo.InvariantCulture),
                                            Type = itemCType
                                        };
                                    }

                                    break;
                                case "SINT":
                                    {
                                        item = new SignedNumericItem(name)
                                        {
                                            MinValue = int.Parse(
                                                schemaElement.Element(SchemaXNamespace + "typeargs").Element(SchemaXNamespace + "min").Value,
                                                CultureInfo.InvariantCulture),
                                            MaxValue = int.Parse(
                                                schemaElement.Element(SchemaXNamespace + "typeargs").Element(SchemaXNamespace + "max").Value,
                                                CultureInfo.InvariantCulture),
                                            Type = itemCType
                                        };
                                    }

                                    break;
                                case "FLOAT":
                                    {
                                        item = new DecimalItem(name)
                                        {
                                            MinValue = decimal.Parse(
                                                schemaElement.Element(SchemaXNamespace + "typeargs").Element(SchemaXNamespace + "min").Value,
                                                CultureInfo.InvariantCulture),
                                            MaxValue = decimal.Parse(
                                                schemaElement.Element(SchemaXNamespace + "typeargs").Element(SchemaXNamespace + "max").Value,
                                                CultureInfo.InvariantCulture),
                                            Type = itemCType
                                        };
                                    }

                                    break;
                                case "ENUM":
                                case "BOOL":
                                    {
                                        EnumItem enumItem = new EnumItem(name) { Type = itemCType };
                                        // Only "rwe" gives an editable EnumItem. Any other access,
                                        // "r" and "rw" included, replaces it with a
                                        // ReadOnlyEnumItem.
                                        if (access != "rwe")
                                        {
                                            enumItem = new ReadOnlyEnumItem(name) { Type = itemCType };
                                        }

                                        // Choices keep document order. Each choice's text is its
                                        // label, and its value attribute is the string that
                                        // SelectedItemValue and the write path use.
                                        if (schemaElement.Element(SchemaXNamespace + "typeargs") != null)
                                        {
                                            foreach (XElement choice in
                                                schemaElement.Element(SchemaXNamespace + "typeargs").Elements(SchemaXNamespace + "choice"))
                                            {
                                                enumItem.EnumItems.Add(new EnumItem.EnumSubItem
                                                {
                                                    Text = choice.Value,
                                                    Value = choice.Attribute("value").Value
                                                });
                                            }
                                        }

                                        item = enumItem;
                                    }

                                    break;
                                default:
                                    item = new StringItem(name);
                                    break;
                            }
                        }

                        // Enabled is only ever set to true here. Other access types leave the
                        // item's own initial setting.
                        if (access == "rwe")
                        {
                            item.Enabled = true;
                        }

                        item.AccessType = access;

                        item.Size = size;

                        // The default is stored even when ValidateValue rejects it; the failure is
                        // only logged.
                        XElement def = schemaElement.Element(SchemaXNamespace + "default");

                        if (def != null)
                        {
                            item.DefaultValue = def.Value;
                            if (!item.ValidateValue(def.Value))
                            {
                                GspiDebug.WriteDebugGeneral(
                                        string.Format(
                                            CultureInfo.InvariantCulture,
                                            "Invalid default value for {0} of {1}",
                                            item.Name,
                                            def.Value));
                            }
                        }

                        // The help and units elements are optional. The title element is read
                        // directly.
                        XElement helpText = schemaElement.Element(SchemaXNamespace + "help");

                        if (helpText != null)
                        {
                            item.HelpText = helpText.Value;
                        }

                        item.Title = schemaElement.Element(SchemaXNamespace + "title").Value;

                        XElement unitsElement = schemaElement.Element(SchemaXNamespace + "units");

                        if (unitsElement != null)
                        {
                            item.Units = unitsElement.Value;
                        }

                        // The Id comes from the definition's id attribute, not from the
                        // display-group entry.
                        string idForName = schemaElement.Attribute("id").Value;
                        item.Id = idForName;

                        // The item is added only after all its fields are set, so a definition
                        // that throws never enters the tree.
                        targetGroup.Add(item);
                    }
                    catch (XmlException e)
                    {
                        // A definition that fails to parse disconnects SharedInfo.Gspi before the
                        // failure is logged and the incompatible-schema message is shown.
                        SharedInfo.Gspi.Disconnect();

                        GspiDebug.WriteException("ParseItems", e.Message);
                        GspiDebug.WriteDebugGeneral(
                            string.Format(
                                CultureInfo.InvariantCulture,
                                "Name: {1}, ID = {0}",
                                schemaElement.Attribute("id").Value,
                                schemaElement.Attribute("name").Value));
                        MessageBox.Show(
                            SharedInfo.GetStringResource("loc_IncompatibleConfigFirmwareSchemas"), 
                            SharedInfo.GetStringResource("loc_Configuration"), 
                            MessageBoxButton.OK, 
                            MessageBoxImage.Error);
                        // Returning ends only this group's loop. Items already added stay in
                        // place, and a calling ParseItems carries on with its next sibling
                        // element.
                        return;
                    }
                }
            }
        }

        // Process the item responses and update the display as appropriate.
        private bool ProcessGetItemsValues(List<Item> itemsWithValues, ItemBase schemaGroup)
        {
            // A null group stands for the root.
            if (schemaGroup == null)
            {
                schemaGroup = this.Items;
            }

            foreach (ItemBase item in (schemaGroup as ItemGroup).Children)
            {
                if (item is ItemGroup)
                {
                    // A failure deep in the tree returns false at once. No later items are
                    // updated, and no group on the path to the failure is saved.
                    if (!this.ProcessGetItemsValues(itemsWithValues, item))
                    {
                        return false;
                    }

                    continue;
                }

                // Only the first reply with matching extension and item IDs is used. A schema item
                // with no reply keeps its current value.
                foreach (Item itemWithValues in itemsWithValues)
                {
                    // Look for Ext and Item IDs.
                    if (itemWithValues.ExtId == item.GSPIExtID && itemWithValues.ItemId == item.GSPIItemID)
                    {
                        // Found a match, if value is not null, update the display as appropriate.
                        if (itemWithValues.Value != null)
                        {
                            var itemValue = new byte[itemWithValues.Value.Count];
                            // The bytes are copied to an array so the converters can read from
                            // index 0 and the length can be checked.
                            itemWithValues.Value.CopyTo(itemValue, 0);

                            // Enum and bool replies are decoded by width and applied through
                            // SelectedItemValue, so the selected choice follows the received
                            // number.
                            if (itemWithValues.IsBoolOrEnum)
                            {
                                EnumItem enumItem = item as EnumItem;
                                // These widths mirror ParseItems, where ENUM and BOOL sizes 1, 2
                                // and 4 give sbyte, short and int.
                                if (itemWithValues.ItemType == typeof(sbyte))
                                {
                                    // Assume sbyte types are received as one byte.
                                    if (itemValue.Length != 1)
                                    {
                                        MessageBox.Show(
                                            SharedInfo.GetStringResource("loc_IncompatibleConfigFirmwareSchemas"), 
                                            SharedInfo.GetStringResource("loc_Configuration"), 
                                            MessageBoxButton.OK, 
                                            MessageBoxImage.Error);
                                        GspiDebug.WriteDebugGeneral(
                                            string.Format(
                                                CultureInfo.InvariantCulture,
                                                "Ext ID = {0}, Item ID = {1}, Expected size = {2}, Received size = {3}",
                                                itemWithValues.ExtId,
                                                itemWithValues.ItemId,
                                                1,
                                                itemValue.Length));
                                        return false;
                                    }

                                    // The byte is widened without a sign, so 0xFF gives "255".
                                    // This matches the write path, which sends sbyte enum values
                                    // through byte.Parse.
                                    int val = itemValue[0];
                                    enumItem.SelectedItemValue = string.Format(CultureInfo.CurrentCulture, "{0}", val);
                                    break;
                                }
                                else if (itemWithValues.ItemType == typeof(short))
                                {
                                    // Assume short types are received as two bytes.
                                    if (itemValue.Length != 2)
                                    {
                                        MessageBox.Show(
                                            SharedInfo.GetStringResource("loc_IncompatibleConfigFirmwareSchemas"), 
                                            SharedInfo.GetStringResource("loc_Configuration"), 
                                            MessageBoxButton.OK, 
                                            MessageBoxImage.Error);
                                        GspiDebug.WriteDebugGeneral(
                                            string.Format(
                                                CultureInfo.InvariantCulture,
                                                "Ext ID = {0}, Item ID = {1}, Expected size = {2}, Received size = {3}",
                                                itemWithValues.ExtId,
                                                itemWithValues.ItemId,
                                                2,
                                                itemValue.Length));
                                        return false;
                                    }

                                    // The decoded number is passed as text to SelectedItemValue,
                                    // which selects the matching choice.
                                    short val = BigEndianBitConverter.ToInt16(itemValue, 0);

                                    enumItem.SelectedItemValue = string.Format(CultureInfo.CurrentCulture, "{0}", val);
                                    break;
                                }
                                else if (itemWithValues.ItemType == typeof(int))
                                {
                                    // Assume int types are received as four bytes.
                                    if (itemValue.Length != 4)
                                    {
                                        MessageBox.Show(
                                            SharedInfo.GetStringResource("loc_IncompatibleConfigFirmwareSchemas"), 
                                            SharedInfo.GetStringResource("loc_Configuration"), 
                                            MessageBoxButton.OK, 
                                            MessageBoxImage.Error);
                                        GspiDebug.WriteDebugGeneral(
                                            string.Format(
                                                CultureInfo.InvariantCulture,
                                                "Ext ID = {0}, Item ID = {1}, Expected size = {2}, Received size = {3}",
                                                itemWithValues.ExtId,
                                                itemWithValues.ItemId,
                                                4,
                                                itemValue.Length));
                                        return false;
                                    }

                                    int val = BigEndianBitConverter.ToInt32(itemValue, 0);

                                    enumItem.SelectedItemValue = string.Format(CultureInfo.CurrentCulture, "{0}", val);
                                    break;
                                }
                                else
                                {
                                    // Unhandled type.
                                    item.Value = "invalid response";
                                    GspiDebug.WriteDebugInvalidReceivedValueType(itemWithValues);
                                }
                                // Ends the search for this schema item after the unhandled enum
                                // type has been marked.
                                break;
                            }
                            else if (itemWithValues.ItemType == typeof(byte))
                            {
                                // Assume byte types are received as one byte.
                                if (itemValue.Length != 1)
                                {
                                    // Each fixed-width type must arrive with exactly its width in
                                    // bytes. Any other length shows the incompatible-schema
                                    // message, logs the expected and received sizes, and stops all
                                    // processing with false.
                                    MessageBox.Show(
                                        SharedInfo.GetStringResource("loc_IncompatibleConfigFirmwareSchemas"), 
                                        SharedInfo.GetStringResource("loc_Configuration"), 
                                        MessageBoxButton.OK, 
                                        MessageBoxImage.Error);
                                    GspiDebug.WriteDebugGeneral(
                                        string.Format(
                                            CultureInfo.InvariantCulture,
                                            "Ext ID = {0}, Item ID = {1}, Expected size = {2}, Received size = {3}",
                                            itemWithValues.ExtId,
                                            itemWithValues.ItemId,
                                            1,
                                            itemValue.Length));
                                    return false;
                                }

                                byte val = itemValue[0];
                                // Formatted with "D" in the current culture, so byte 7 gives "7".
                                item.Value = string.Format(CultureInfo.CurrentCulture, "{0:D}", val);
                            }
                            else if (itemWithValues.ItemType == typeof(ushort))
                            {
                                // Assume ushort types are received as two bytes.
                                if (itemValue.Length != 2)
                                {
                                    MessageBox.Show(
                                        SharedInfo.GetStringResource("loc_IncompatibleConfigFirmwareSchemas"), 
                                        SharedInfo.GetStringResource("loc_Configuration"), 
                                        MessageBoxButton.OK, 
                                        MessageBoxImage.Error);
                                    GspiDebug.WriteDebugGeneral(
                                        string.Format(
                                            CultureInfo.InvariantCulture,
                                            "Ext ID = {0}, Item ID = {1}, Expected size = {2}, Received size = {3}",
                                            itemWithValues.ExtId,
                                            itemWithValues.ItemId,
                                            2,
                                            itemValue.Length));
                                    return false;
                                }

                                ushort val = BigEndianBitConverter.ToUInt16(itemValue, 0);
                                item.Value = string.Format(CultureInfo.CurrentCulture, "{0}", val);
                            }
                            else if (itemWithValues.ItemType == typeof(uint))
                            {
                                // Assume int types are received as four bytes.
                                if (itemValue.Length != 4)
                                {
                                    MessageBox.Show(
                                        SharedInfo.GetStringResource("loc_IncompatibleConfigFirmwareSchemas"), 
                                        SharedInfo.GetStringResource("loc_Configuration"), 
                                        MessageBoxButton.OK, 
                                        MessageBoxImage.Error);
                                    GspiDebug.WriteDebugGeneral(
                                        string.Format(
                                            CultureInfo.InvariantCulture,
                                            "Ext ID = {0}, Item ID = {1}, Expected size = {2}, Received size = {3}",
                                            itemWithValues.ExtId,
                                            itemWithValues.ItemId,
                                            4,
                                            itemValue.Length));
                                    return false;
                                }

                                uint val = BigEndianBitConverter.ToUInt32(itemValue, 0);
                                item.Value = string.Format(CultureInfo.CurrentCulture, "{0}", val);
                            }
                            else if (itemWithValues.ItemType == typeof(sbyte))
                            {
                                // Assume sbyte types are received as one byte.
                                if (itemValue.Length != 1)
                                {
                                    MessageBox.Show(
                                        SharedInfo.GetStringResource("loc_IncompatibleConfigFirmwareSchemas"), 
                                        SharedInfo.GetStringResource("loc_Configuration"), 
                                        MessageBoxButton.OK, 
                                        MessageBoxImage.Error);
                                    GspiDebug.WriteDebugGeneral(
                                        string.Format(
                                            CultureInfo.InvariantCulture,
                                            "Ext ID = {0}, Item ID = {1}, Expected size = {2}, Received size = {3}",
                                            itemWithValues.ExtId,
                                            itemWithValues.ItemId,
                                            1,
                                            itemValue.Length));
                                    return false;
                                }

                                // A non-enum sbyte reads the byte with its sign, so 0xFF gives
                                // "-1", unlike the enum branch above.
                                sbyte val = (sbyte)(itemValue[0]);
                                item.Value = string.Format(CultureInfo.CurrentCulture, "{0:D}", val);
                            }
                            else if (itemWithValues.ItemType == typeof(short))
                            {
                                // Assume short types are received as two bytes.
                                if (itemValue.Length != 2)
                                {
                                    MessageBox.Show(
                                        SharedInfo.GetStringResource("loc_IncompatibleConfigFirmwareSchemas"), 
                                        SharedInfo.GetStringResource("loc_Configuration"), 
                                        MessageBoxButton.OK, 
                                        MessageBoxImage.Error);
                                    GspiDebug.WriteDebugGeneral(
                                        string.Format(
                                            CultureInfo.InvariantCulture,
                                            "Ext ID = {0}, Item ID = {1}, Expected size = {2}, Received size = {3}",
                                            itemWithValues.ExtId,
                                            itemWithValues.ItemId,
                                            2,
                                            itemValue.Length));
                                    return false;
                                }

                                short val = BigEndianBitConverter.ToInt16(itemValue, 0);

                                item.Value = string.Format(CultureInfo.CurrentCulture, "{0}", val);
                            }
                            else if (itemWithValues.ItemType == typeof(int))
                            {
                                // Assume int types are received as four bytes.
                                if (itemValue.Length != 4)
                                {
                                    MessageBox.Show(
                                        SharedInfo.GetStringResource("loc_IncompatibleConfigFirmwareSchemas"), 
                                        SharedInfo.GetStringResource("loc_Configuration"), 
                                        MessageBoxButton.OK, 
                                        MessageBoxImage.Error);
                                    GspiDebug.WriteDebugGeneral(
                                        string.Format(
                                            CultureInfo.InvariantCulture,
                                            "Ext ID = {0}, Item ID = {1}, Expected size = {2}, Received size = {3}",
                                            itemWithValues.ExtId,
                                            itemWithValues.ItemId,
                                            4,
                                            itemValue.Length));
                                    return false;
                                }

                                int val = BigEndianBitConverter.ToInt32(itemValue, 0);
                                item.Value = string.Format(CultureInfo.CurrentCulture, "{0}", val);

                            }
                            else if (itemWithValues.ItemType == typeof(decimal))
                            {
                                // Decoded from index 0. Unlike the integer types, decimals have no
                                // fixed-length check here.
                                decimal val = BigEndianBitConverter.ToDecimal(itemValue, 0);
                                // ToString uses the current culture, so the separator tested below
                                // is the one it produced.
                                string strVal = val.ToString();

                                // Trailing zeros are trimmed only if the current separator is
                                // present; e.g. "2.500" becomes "2.5" and "3.0" becomes "3".
                                item.Value = string.Format(
                                    CultureInfo.CurrentCulture,
                                    "{0}",
                                    strVal.Contains(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator)
                                        ? strVal.TrimEnd('0').TrimEnd(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator.ToCharArray())
                                        : strVal);
                            }
                            else if (itemWithValues.ItemType == typeof(string))
                            {
                                ASCIIEncoding encoding = new ASCIIEncoding();
                                // Decoded as ASCII, so bytes above 127 become '?', and zero bytes
                                // in the reply remain in the string.
                                string itemStr = encoding.GetString(itemValue);
                                item.Value = itemStr;
                            }
                            else
                            {
                                // Unhandled type.
                                item.Value = "invalid response";
                                GspiDebug.WriteDebugInvalidReceivedValueType(itemWithValues);
                            }
                        }
                        else
                        {
                            // Item had null value.
                            GspiDebug.WriteDebugGeneral("Schema item value null:" + item.ToString());
                            // A matched reply with a null Value shows a localized not-received
                            // text in place of the value.
                            item.Value = SharedInfo.GetStringResource("loc_Error_ValueNotReceived");
                        }
                        // Stops at the first matching reply for this schema item.
                        break;
                    }
                }
            }

            // Save the items after processing all the values.
            schemaGroup.Save();
            // True means every matched reply had the length its type requires.
            return true;
        }

        /// <summary>
        /// Group names that, when passed as the display mode, select a display group through the
        /// constructor's case-insensitive match on its name attribute.
        /// </summary>
        internal struct DisplayGroups
        {
            public const string Configuration = "Configuration";
            public const string Status = "Status";
        }
    }
}
