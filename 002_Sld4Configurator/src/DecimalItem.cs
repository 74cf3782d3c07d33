using System;
using System.Globalization;

namespace Sld4Configurator
{
    /// <summary>
    /// A setting holding a decimal number.
    /// </summary>
    /// <seealso cref="NumericItem{T}" />
    internal class DecimalItem : NumericItem<decimal>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DecimalItem"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        public DecimalItem(string name)
            : base(name)
        {
        }

        protected override bool TryGetValue(string input, out decimal value)
        {
            return decimal.TryParse(input, out value);
        }

        protected override bool TryGetValue(string input, NumberStyles styles, IFormatProvider formatProvider, out decimal value)
        {
            return decimal.TryParse(input, styles, formatProvider, out value);
        }
    }
}
