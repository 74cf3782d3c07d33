namespace Sld4Configurator
{
    /// <summary>
    /// A choice from a fixed list that the user cannot change.
    /// </summary>
    /// <seealso cref="EnumItem" />
    internal class ReadOnlyEnumItem : EnumItem
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ReadOnlyEnumItem"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        public ReadOnlyEnumItem(string name)
            : base(name)
        {
        }
    }
}
