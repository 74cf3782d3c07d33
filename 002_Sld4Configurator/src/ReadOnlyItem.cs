namespace Sld4Configurator
{
    /// <summary>
    /// A setting the card reports but does not let the user change.
    /// </summary>
    /// <seealso cref="ItemBase" />
    internal class ReadOnlyItem : ItemBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ReadOnlyItem"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        public ReadOnlyItem(string name)
            : base(name)
        {
        }
    }
}
