namespace GspiLibrary
{
    /// <summary>
    /// Represents a managed item with a enum-based value
    /// </summary>
    public class EnumItem : ManagedItem<int>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EnumItem"/> class.
        /// </summary>
        public EnumItem()
        {
        }
    }
}
