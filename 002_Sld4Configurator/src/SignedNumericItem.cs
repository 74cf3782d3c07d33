using System;
using System.Globalization;

namespace Sld4Configurator
{
    /// <summary>
    /// Parses settings as Int32. TryParse returns false on overflow, so values outside the int
    /// range are rejected rather than wrapped.
    /// </summary>
    class SignedNumericItem : NumericItem<int>
    {
        public SignedNumericItem(string name) : base(name)
        {
        }

        protected override bool TryGetValue(string input, out int value)
        {
            return int.TryParse(input, out value);
        }

        protected override bool TryGetValue(string input, NumberStyles styles, IFormatProvider formatProvider, out int value)
        {
            return int.TryParse(input, styles, formatProvider, out value);
        }
    }
}
