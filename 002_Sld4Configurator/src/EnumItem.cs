/*
 * A setting whose value is one of a fixed list of choices. Value holds the chosen choice's Text.
 * SelectedItem and SelectedItemValue are two further views of that same Value, and every setter
 * raises change notices for all of them so that bindings to any of the three stay in step.
 * HelpDisplayText combines the translated help text with the translated text of the default
 * choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sld4Configurator
{
    class EnumItem : ItemBase
    {
        public EnumItem(string name)
            : base(name)
        {
            this.EnumItems = new List<EnumSubItem>();
        }

        public override System.Type Type { get; set; }

        public List<EnumSubItem> EnumItems { get; private set; }

        public EnumSubItem SelectedItem
        {
            get
            {
                // The first choice whose Text equals Value is returned. If none matches, the first
                // choice is used. With an empty EnumItems list, indexing [0] throws.
                return this.EnumItems.FirstOrDefault(i => i.Text == this.Value) ?? this.EnumItems[0];
            }
            set
            {
                // Assigning Value goes through the override below, which already raises
                // SelectedItem and SelectedItemValue. A null value throws here.
                this.Value = value.Text;
                this.NotifyPropertyChanged("Value");

                this.NotifyPropertyChanged("SelectedItem");
                this.NotifyPropertyChanged("SelectedItemValue");
            }
        }

        public string SelectedItemValue
        {
            get
            {
                return this.Value;
            }
            set
            {
                // The first choice whose Value equals the given value is stored by its Text. If
                // nothing matches, Value stays as it is and no notice is raised.
                foreach (EnumSubItem item in this.EnumItems)
                {
                    if (item.Value == value)
                    {
                        this.Value = item.Text;
                        this.NotifyPropertyChanged("Value");

                        this.NotifyPropertyChanged("SelectedItem");
                        this.NotifyPropertyChanged("SelectedItemValue");
                        break;
                    }
                }
            }
        }

        public override string Value
        {
            get
            {
                return base.Value;
            }
            set
            {
                base.Value = value;
                // Anything that sets Value directly, such as loading, also refreshes bindings to
                // the two derived properties.
                this.NotifyPropertyChanged("SelectedItem");
                this.NotifyPropertyChanged("SelectedItemValue");
            }
        }

        public override string HelpDisplayText
        {
            get
            {
                // DefaultValue is matched against the choices' Value, not their Text. If more than
                // one choice matches, SingleOrDefault throws.
                EnumSubItem defaultEnumItem = this.EnumItems.SingleOrDefault(e => e.Value == this.DefaultValue);

                string defaultValue = this.DefaultValue;
                if (defaultEnumItem != null)
                {
                    defaultValue = SharedInfo.GetStringResource(string.Format("{0}", defaultEnumItem.Text), true);
                }

                string helpText = SharedInfo.GetStringResource(this.HelpText);
                // A help text with no resource entry is shown as it stands.
                helpText = string.IsNullOrEmpty(helpText) ?  this.HelpText : helpText;

                string defaultValueString = string.IsNullOrEmpty(defaultValue) ? string.Empty : SharedInfo.GetStringResource("loc_Label_DefaultValue", true) + " " + defaultValue;

                // For example, the help text "Mode", a default choice and units "ms" give "Mode",
                // a newline, then the default label, a space, the choice's text and "ms". With no
                // default, the units are left out too.
                return string.Format("{0} " + Environment.NewLine + "{1}{2}", helpText, defaultValueString, string.IsNullOrEmpty(defaultValueString) ? string.Empty : this.Units);
            }
        }

        internal class EnumSubItem
        {
            public string Text { get; set; }
            public string Value { get; set; }
        }
    }
}
