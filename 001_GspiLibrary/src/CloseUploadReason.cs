namespace GspiLibrary
{
    /// <summary>
    /// An enumeration for the reasons behind closing an upload process
    /// </summary>
    public enum CloseUploadReason
    {
        /// <summary>
        /// The upload process is complete
        /// </summary>
        UploadComplete = 1,

        /// <summary>
        /// The upload process was aborted
        /// </summary>
        UploadAborted = 2
    }
}
