namespace GspiLibrary
{
    /// <summary>
    /// Represents an item that is not recognized by the SDK and represents it as a byte[].
    /// </summary>
    public class UnknownItem : ManagedItem<byte[]>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UnknownItem"/> class.
        /// </summary>
        public UnknownItem()
        {
        }
    }
}
