/*
 * Checks that numeric schema items accept a value only when it parses and lies within MinValue and
 * MaxValue inclusive, for unsigned, signed and decimal kinds, and that the item's error indexer
 * agrees with Valid.
 */
using System.Globalization;
using Xunit;

namespace Sld4Configurator.Tests
{
    public class NumericItemTests
    {
        // Ranges as a schema gives them: UINT 1..100, SINT -50..50, FLOAT -1.5..2.5.
        [Theory]
        [InlineData("UINT", "1", true)]
        [InlineData("UINT", "100", true)]
        [InlineData("UINT", "0", false)]
        [InlineData("UINT", "101", false)]
        [InlineData("UINT", "-1", false)]
        [InlineData("SINT", "-50", true)]
        [InlineData("SINT", "-51", false)]
        [InlineData("SINT", "51", false)]
        [InlineData("SINT", "abc", false)]
        [InlineData("FLOAT", "-1.5", true)]
        [InlineData("FLOAT", "2.6", false)]
        [InlineData("FLOAT", "-1.6", false)]
        [InlineData("FLOAT", "1.2.3", false)]
        public void ValueIsValidOnlyWhenItParsesWithinTheSchemaRange(string type, string input, bool valid)
        {
            ItemBase item;
            switch (type)
            {
                case "UINT": item = new UnsignedNumericItem("u") { MinValue = 1, MaxValue = 100 }; break;
                case "SINT": item = new SignedNumericItem("s") { MinValue = -50, MaxValue = 50 }; break;
                default: item = new DecimalItem("d") { MinValue = -1.5m, MaxValue = 2.5m }; break;
            }

            // The decimal point is swapped for the current culture's separator, so "-1.5" parses
            // on any locale, while "1.2.3" stays unparsable.
            item.Value = input.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);

            Assert.Equal(valid, item.Valid);
            // Looking up "Value" through the indexer gives null only when there is no error, so it
            // must match Valid row by row.
            Assert.Equal(valid, item["Value"] == null);
        }
    }
}
