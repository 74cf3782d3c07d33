using System;
using System.Globalization;

namespace Sld4Configurator
{
    /// <summary>
    /// A setting holding a number of type <typeparamref name="T"/>; a value is valid when it
    /// parses and lies within MinValue to MaxValue.
    /// </summary>
    /// <seealso cref="ItemBase" />
    internal abstract class NumericItem<T> : ItemBase where T : struct, IComparable<T>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NumericItem{T}"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        protected NumericItem(string name)
            : base(name)
        {
        }

        public T MinValue { get; set; }

        public T MaxValue { get; set; }

        protected abstract bool TryGetValue(string input, out T value);

        protected abstract bool TryGetValue(string input, NumberStyles styles, IFormatProvider formatProvider, out T value);

        /// <summary>
        /// Returns null for a number within MinValue to MaxValue, otherwise the error text.
        /// </summary>
        protected override string Validate(string input)
        {
            T value;
            if (!TryGetValue(input, out value))
            {
                return "invalid value";
            }

            if (value.CompareTo(MinValue) < 0 || value.CompareTo(MaxValue) > 0)
            {
                return string.Format(CultureInfo.CurrentCulture, "value outside {0} to {1}", MinValue, MaxValue);
            }

            return null;
        }
    }
}
