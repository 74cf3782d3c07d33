/*
 * Checks PotResourceReader: GeneratePotResources writes each key as msgctxt and its text as msgid
 * with an empty msgstr, escaping quotes and line breaks. Read turns a template or a translated
 * file back into a key-to-text dictionary.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Sld4Configurator.Tests
{
    public class PotResourceReaderTests
    {
        [Fact]
        public void TemplateReadsBackKeysAndTextsWithQuotesAndLineBreaks()
        {
            var resources = new Dictionary<string, string>
            {
                { "loc_Quote", "Say \"hello\"" },
                { "Line one\r\nLine \"two\"", "Line one\r\nLine \"two\"" },
                { "loc_Path", "C:\\Logs\t(tab)" },
            };

            string pot = PotResourceReader.GeneratePotResources(resources);

            // Lines are joined by a bare line feed and embedded quotes gain a backslash.
            Assert.Contains("msgctxt \"loc_Quote\"\nmsgid \"Say \\\"hello\\\"\"\nmsgstr \"\"", pot);
            Assert.Equal(resources, PotResourceReader.Read(new StringReader(pot)));
        }

        [Fact]
        public void TranslationIsTakenFromMsgstrAcrossContinuationLines()
        {
            string po = "# translator comment\nmsgid \"\"\nmsgstr \"\"\n\"Language: de\\n\"\n\n"
                + "msgctxt \"loc_Error\"\nmsgid \"Error\"\nmsgstr \"\"\n\"Feh\"\n\"ler\"\n\n"
                + "msgctxt \"loc_Warning\"\nmsgid \"Warning\"\nmsgstr \"\"\n";

            // The header entry with an empty msgid adds nothing, msgstr continuation lines are
            // joined, and an empty msgstr falls back to the msgid text.
            var entries = PotResourceReader.Read(new StringReader(po));

            Assert.Equal(2, entries.Count);
            Assert.Equal("Fehler", entries["loc_Error"]);
            Assert.Equal("Warning", entries["loc_Warning"]);
        }
    }
}
