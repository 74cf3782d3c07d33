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
        /// Reads the entries; the key is the msgctxt, or the msgid when there is none. The header
        /// entry, whose msgid is empty, is left out.
        /// </summary>
        internal static Dictionary<string, string> Read(TextReader reader)
        {
            Dictionary<string, string> entries = new Dictionary<string, string>();
            Dictionary<string, StringBuilder> entry = new Dictionary<string, StringBuilder>();
            StringBuilder current = null;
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
                    if (current == null)
                    {
                        throw new FormatException("String without a keyword: " + line);
                    }

                    current.Append(Unquote(line));
                    continue;
                }

                int space = line.IndexOf(' ');
                string keyword = space < 0 ? line : line.Substring(0, space);
                if (keyword != "msgctxt" && keyword != "msgid" && keyword != "msgstr")
                {
                    throw new FormatException("Unknown keyword: " + line);
                }

                // msgctxt, or a keyword the entry already has, starts the next entry.
                if (keyword == "msgctxt" || entry.ContainsKey(keyword))
                {
                    AddEntry(entries, entry);
                    entry.Clear();
                }

                current = new StringBuilder(Unquote(space < 0 ? string.Empty : line.Substring(space + 1).Trim()));
                entry[keyword] = current;
            }

            AddEntry(entries, entry);
            return entries;
        }

        private static void AddEntry(Dictionary<string, string> entries, Dictionary<string, StringBuilder> entry)
        {
            if (entry.Count == 0)
            {
                return;
            }

            if (!entry.ContainsKey("msgid") || !entry.ContainsKey("msgstr"))
            {
                throw new FormatException("Entry without msgid or msgstr");
            }

            string key = (entry.ContainsKey("msgctxt") ? entry["msgctxt"] : entry["msgid"]).ToString();
            string text = entry["msgstr"].Length > 0 ? entry["msgstr"].ToString() : entry["msgid"].ToString();
            if (key.Length > 0)
            {
                entries[key] = text;
            }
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
                if (c == '"')
                {
                    throw new FormatException("Unescaped quote in: " + quoted);
                }

                if (c == '\\')
                {
                    if (++i == quoted.Length - 1)
                    {
                        throw new FormatException("Escape at the end of: " + quoted);
                    }

                    switch (quoted[i])
                    {
                        case '\\': c = '\\'; break;
                        case '"': c = '"'; break;
                        case 'n': c = '\n'; break;
                        case 'r': c = '\r'; break;
                        case 't': c = '\t'; break;
                        default: throw new FormatException("Unknown escape in: " + quoted);
                    }
                }

                text.Append(c);
            }

            return text.ToString();
        }
    }
}
