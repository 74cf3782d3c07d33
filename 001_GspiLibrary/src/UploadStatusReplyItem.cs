namespace GspiLibrary
{
    /// <summary>
    /// Represents the reply to an upload status request
    /// </summary>
    public class UploadStatusReplyItem
    {
        /// <summary>
        /// Gets or sets status.
        /// </summary>
        public UploadStatus Status { get; set; }

        /// <summary>
        /// Gets or sets the number of blocks.
        /// </summary>
        public ushort NumberOfBlocks { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="UploadStatusReplyItem"/> class.
        /// </summary>
        public UploadStatusReplyItem()
        {
        }
    }
}
