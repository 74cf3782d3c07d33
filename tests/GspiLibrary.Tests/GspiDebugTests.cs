using System;
using System.IO;
using System.Linq;
using GspiLibrary;
using Xunit;

namespace GspiLibrary.Tests
{
    public class GspiDebugTests
    {
        [Fact]
        public void WritesLineToDailyFileUnderLogDirectory()
        {
            // The folder was set before any test ran (TestSupport), so whichever test wrote first
            // opened this run's file there; the file may still be open for writing.
            var marker = Guid.NewGuid().ToString("N");

            GspiDebug.WriteDebugGeneral(marker);

            var logs = Directory.GetFiles(GspiDebug.LogDirectory).Where(path =>
            {
                using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    return reader.ReadToEnd().Contains(marker);
                }
            });
            // Named by the date of the run's first write: today, or yesterday just after midnight.
            var names = new[] { DateTime.Now, DateTime.Now.AddDays(-1) }.Select(day => "SLD4Log_" + day.ToString("yyyy-MM-dd") + ".txt");
            Assert.Contains(Path.GetFileName(Assert.Single(logs)), names);
        }
    }
}
