using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;

namespace Sld4Configurator
{
    /// <summary>
    /// Reads and writes gettext translation files (.pot, .po). Each entry holds a resource key as
    /// its msgctxt, the neutral text as its msgid and the translated text as its msgstr.
    /// </summary>
    public static class PotResourceReader
    {
        /// <summary>
        /// Reads a translation file into a dictionary of key and translated text. An entry not yet
        /// translated gives its neutral text.
        /// </summary>
        /// <exception cref="FormatException">The file is not a well-formed translation file.</exception>
        public static ResourceDictionary Load(string path)
        {
            ResourceDictionary dictionary = new ResourceDictionary();
            using (StreamReader reader = File.OpenText(path))
            {
                foreach (KeyValuePair<string, string> entry in Read(reader))
                {
                    dictionary[entry.Key] = entry.Value;
                }
            }

            return dictionary;
        }

        /// <summary>
        /// Writes the template of key and neutral text, with the translations left empty.
        /// </summary>
        public static string GeneratePotResources(Dictionary<string, string> resources)
        {
            StringBuilder pot = new StringBuilder();
            pot.Append("msgid \"\"\nmsgstr \"\"\n\"Content-Type: text/plain; charset=UTF-8\\n\"\n");
            foreach (KeyValuePair<string, string> resource in resources)
            {
                pot.Append("\nmsgctxt ").Append(Quote(resource.Key));
                pot.Append("\nmsgid ").Append(Quote(resource.Value));
                pot.Append("\nmsgstr \"\"\n");
            }

            return pot.ToString();
        }

        /// <summary>
        /// Reads the entries that have a msgctxt, which is their key; the header entry has none
        /// and is left out.
        /// </summary>
        internal static Dictionary<string, string> Read(TextReader reader)
        {
            Dictionary<string, string> entries = new Dictionary<string, string>();
            Dictionary<string, StringBuilder> entry = new Dictionary<string, StringBuilder>();
            StringBuilder current = new StringBuilder();
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                if (line.StartsWith("\"", StringComparison.Ordinal))
                {
                    // A string on its own line continues the one before it.
                    current.Append(Unquote(line));
                    continue;
                }

                // A keyword, a space and a string; a line without the space fails in Unquote.
                int space = line.IndexOf(' ') + 1;
                string keyword = line.Substring(0, space).Trim();
                if (keyword == "msgctxt")
                {
                    AddEntry(entries, entry);
                    entry.Clear();
                }

                current = new StringBuilder(Unquote(line.Substring(space).Trim()));
                entry[keyword] = current;
            }

            AddEntry(entries, entry);
            return entries;
        }

        private static void AddEntry(Dictionary<string, string> entries, Dictionary<string, StringBuilder> entry)
        {
            if (!entry.ContainsKey("msgctxt"))
            {
                return;
            }

            if (!entry.ContainsKey("msgid") || !entry.ContainsKey("msgstr"))
            {
                throw new FormatException("Entry without msgid or msgstr");
            }

            string text = entry["msgstr"].Length > 0 ? entry["msgstr"].ToString() : entry["msgid"].ToString();
            entries[entry["msgctxt"].ToString()] = text;
        }

        private static string Quote(string text)
        {
            return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t") + "\"";
        }

        private static string Unquote(string quoted)
        {
            if (quoted.Length < 2 || quoted[0] != '"' || quoted[quoted.Length - 1] != '"')
            {
                throw new FormatException("Not a quoted string: " + quoted);
            }

            StringBuilder text = new StringBuilder();
            for (int i = 1; i < quoted.Length - 1; i++)
            {
                char c = quoted[i];
                if (c == '\\')
                {
                    // The writer escapes backslash, quote, CR, LF and tab; any other character
                    // after a backslash stands for itself.
                    i++;
                    switch (quoted[i])
                    {
                        case 'n':
                            c = '\n';
                            break;
                        case 'r':
                            c = '\r';
                            break;
                        case 't':
                            c = '\t';
                            break;
                        default:
                            c = quoted[i];
                            break;
                    }
                }

                text.Append(c);
            }

            return text.ToString();
        }
    }
}
