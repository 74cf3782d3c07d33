using System.Windows;

namespace Sld4Configurator
{
    /// <summary>
    /// Puts a schema's own texts into a resource dictionary.
    /// </summary>
    internal static class DictionaryUtility
    {
        /// <summary>
        /// Adds the group names, item titles, help texts and choice texts under the group, each
        /// with itself as the key, so GetStringResource finds them and a translation merged later
        /// overrides them. Keys already in the dictionary keep their text.
        /// </summary>
        public static void PopulateDictionary(ItemGroup group, ResourceDictionary dictionary)
        {
            foreach (ItemBase item in group.Children)
            {
                ItemGroup childGroup = item as ItemGroup;
                if (childGroup != null)
                {
                    Add(dictionary, childGroup.Name);
                    PopulateDictionary(childGroup, dictionary);
                    continue;
                }

                Add(dictionary, item.Title);
                Add(dictionary, item.HelpText);
                EnumItem enumItem = item as EnumItem;
                if (enumItem != null)
                {
                    foreach (EnumItem.EnumSubItem choice in enumItem.EnumItems)
                    {
                        Add(dictionary, choice.Text);
                    }
                }
            }
        }

        private static void Add(ResourceDictionary dictionary, string text)
        {
            if (!string.IsNullOrEmpty(text) && !dictionary.Contains(text))
            {
                dictionary.Add(text, text);
            }
        }
    }
}
