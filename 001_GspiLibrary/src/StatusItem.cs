namespace GspiLibrary
{
    using System.Collections.ObjectModel;

    /// <summary>
    /// Represents a status item in a Status0 message
    /// </summary>
    public class StatusItem
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StatusItem"/> class.
        /// </summary>
        public StatusItem()
        {
            // The collection is created at construction and has no public setter, so it is never
            // null; callers add bytes to it instead of replacing it.
            this.AdditionalData = new Collection<byte>();
        }

        /// <summary>
        /// Gets or sets the extension.
        /// </summary>
        /// <value>The extension.</value>
        public byte Extension { get; set; }

        /// <summary>
        /// Gets or sets the code.
        /// </summary>
        /// <value>The code.</value>
        public byte Code { get; set; }

        /// <summary>
        /// Gets or sets the additional data.
        /// </summary>
        /// <value>The additional data.</value>
        public Collection<byte> AdditionalData { get; private set; }
    }
}
