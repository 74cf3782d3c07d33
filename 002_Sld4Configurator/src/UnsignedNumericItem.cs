/*
 * Numeric item for 32-bit unsigned values; parses with uint.TryParse, so negative text fails.
 */
using System;

namespace Sld4Configurator {
    class UnsignedNumericItem : NumericItem<uint> {
        public UnsignedNumericItem(string name) : base(name) { }
        protected override bool TryGetValue(string input, out uint value) {
            return uint.TryParse(input, out value);
        }

        /// <summary>
        /// With NumberStyles.HexNumber, "FF" parses to 255.
        /// </summary>
        protected override bool TryGetValue(string input, System.Globalization.NumberStyles styles, IFormatProvider formatProvider,out uint value) {
            return uint.TryParse(input, styles, formatProvider, out value);
        }
    }
}
