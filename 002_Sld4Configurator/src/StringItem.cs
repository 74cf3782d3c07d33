namespace Sld4Configurator
{
    /// <summary>
    /// Class StringItem.
    /// </summary>
    /// <seealso cref="ItemBase" />
    internal class StringItem : ItemBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StringItem"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        public StringItem(string name)
            : base(name)
        {
        }
    }
}
