/*
 * Models a configurable device item whose value is stored once as an object in the base class. The
 * generic subclasses read that same stored value back as a typed Value, either by direct cast or,
 * for numeric items, by parsing its text.
 */
namespace GspiLibrary
{
    using System;

    public class ManagedItem
    {
        public byte ExtId { get; set; }

        public ushort ItemId { get; set; }

        public string Id
        {
            // ExtId 0x01 and ItemId 0x0203 format as "0x010203", the layout ItemXmlParser splits
            // when reading ids.
            get { return string.Format("0x{0:X2}{1:X4}", ExtId, ItemId); }
        }

        public string Title { get; set; }

        public virtual Type Type { get; set; }

        public int Size { get; set; }

        public virtual object Value { get; set; }
    }

    public abstract class ManagedItem<TValue> : ManagedItem
    {
        public new virtual TValue Value
        {
            get
            {
                // A plain cast with no conversion, so a stored value of another type throws
                // InvalidCastException.
                return (TValue)base.Value;
            }
            set { base.Value = value; }
        }
    }

    public class StringItem : ManagedItem<String>
    {
    }

    public abstract class NumericItem<T> : ManagedItem
    {
        protected abstract bool TryGetValue(string input, out T value);

        public virtual new T Value
        {
            get
            {
                var mv = base.Value;
                if (mv is T)
                {
                    return (T)mv;
                }

                T outValue;
                // A stored value of another type, such as int 5, is parsed from its text "5"; null
                // or unparsable text makes TryGetValue fail and the getter throw.
                if (this.TryGetValue(mv?.ToString(), out outValue))
                {
                    return outValue;
                }

                throw new GspiDataFormatException(string.Format("Numeric value {0} cannot be converted to type {1}", mv, typeof(T).Name));
            }

            set { base.Value = value; }
        }
    }

    public class DecimalItem : NumericItem<decimal>
    {
        protected override bool TryGetValue(string input, out decimal value)
        {
            // Parses with the current culture, so the decimal separator depends on machine
            // settings.
            return decimal.TryParse(input, out value);
        }
    }
}
