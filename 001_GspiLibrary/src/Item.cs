namespace GspiLibrary
{
    using System;
    using System.Collections.ObjectModel;
    using System.Globalization;

    /// <summary>
    /// Represents a data item of an extension
    /// </summary>
    public class Item
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Item"/> class.
        /// </summary>
        public Item()
        {
            // Value is never null, and its byte count is the payload length.
            this.Value = new Collection<byte>();
        }

        /// <summary>
        /// Gets or sets the extension ID.
        /// </summary>
        public byte ExtId { get; set; }

        /// <summary>
        /// Gets or sets the item ID.
        /// </summary>
        public ushort ItemId { get; set; }

        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Gets or sets the type of the item.
        /// </summary>
        public Type ItemType { get; set; }

        /// <summary>
        /// Gets or sets the size.
        /// </summary>
        public int Size { get; set; }

        /// <summary>
        /// Gets the value bytes.
        /// </summary>
        public Collection<byte> Value { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether the item is a bool or an enum.
        /// </summary>
        public bool IsBoolOrEnum { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the value is big-endian.
        /// </summary>
        public bool IsBigEndian { get; set; }

        /// <summary>
        /// Gets the length of the payload.
        /// </summary>
        public byte PayloadLength
        {
            get
            {
                // The count is cut to one byte, so a value of more than 255 bytes gives a wrong
                // length.
                return (byte)this.Value.Count;
            }
        }

        /// <summary>
        /// Returns a string that identifies the item.
        /// </summary>
        /// <returns>The extension and item IDs.</returns>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "ExtID {0:D}-ItemID {1:D}", this.ExtId, this.ItemId);
        }
    }
}
