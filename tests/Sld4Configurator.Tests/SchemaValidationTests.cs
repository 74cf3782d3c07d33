using System;
using System.IO;
using Xunit;

namespace Sld4Configurator.Tests
{
    public class SchemaValidationTests
    {
        // Each case changes the card stand-in's schema in one place; null leaves it as the stand-in serves it.
        [Theory]
        [InlineData(null, null, true)]
        [InlineData("<title>Mode</title>", "", false)]
        [InlineData("xmlns=\"SLD4\"", "xmlns=\"SLD5\"", false)]
        [InlineData("</schema>", "", false)]
        public void StandInSchemaValidatesAndOneBreakingTheXsdDoesNot(string find, string replace, bool valid)
        {
            string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DeviceStandIn.mid"));
            string path = Path.GetTempFileName();
            string oldDirectory = Directory.GetCurrentDirectory();
            try
            {
                File.WriteAllText(path, find == null ? schema : schema.Replace(find, replace));
                // The xsd is found beside the executable, which App makes the current directory.
                Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

                Assert.Equal(valid, SchemaValidation.ValidateSchema(path));
            }
            finally
            {
                Directory.SetCurrentDirectory(oldDirectory);
                File.Delete(path);
            }
        }
    }
}
