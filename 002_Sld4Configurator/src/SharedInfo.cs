using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Globalization;
using GspiLibrary;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using System.Windows.Input;
using System.Xml.Serialization;
using System.Xml.Schema;
using Sld4Configurator.Classes.Converters;

namespace Sld4Configurator
{ 
    /// <summary>
    /// Provides an attached property <see cref="Expression"/> which can be used
    /// on <see cref="TextBox"/> objects to specify an input validation Regular
    /// Expression.
    /// <para>
    /// For each <see cref="TextBox"/>, if the attached property is set, the
    /// value is used as an input validation Regular Expression. Any input
    /// that does not match the resultant text will be rejected.
    /// </para>
    /// </summary>
    public static class RegularExpressionInput
    {
        /// <summary>
        /// Gets the input validation Regular Expression.
        /// </summary>
        public static string GetExpression(DependencyObject d)
        {
            // Returns null when the property was never set on this object.
            return (string)d.GetValue(ExpressionProperty);
        }

        /// <summary>
        /// Sets the input validation Regular Expression.
        /// </summary>
        public static void SetExpression(DependencyObject d, string value)
        {
            d.SetValue(ExpressionProperty, value);
        }

        /// <summary>
        /// The validate callback rejects a new value before it is stored, so an invalid setting
        /// leaves the previous expression in place.
        /// </summary>
        public static readonly DependencyProperty ExpressionProperty =
            DependencyProperty.RegisterAttached(
                "Expression",
                typeof(string),
                typeof(RegularExpressionInput),
                new FrameworkPropertyMetadata(null,
                    new PropertyChangedCallback(OnInputMaskChanged)),
                new ValidateValueCallback(IsMaskValid));

        /// <summary>
        /// A non-null value subscribes the TextBox and null unsubscribes it. Setting a new non-null
        /// value over an existing one subscribes the same handler again.
        /// </summary>
        private static void OnInputMaskChanged(DependencyObject obj,
            DependencyPropertyChangedEventArgs args)
        {
            var textBox = obj as TextBox;
            // On elements other than TextBox the attached value is stored but has no effect.
            if (textBox is null) return;

            if (!(args.NewValue is null))
                textBox.PreviewTextInput += OnPreviewTextInput;
            else
                textBox.PreviewTextInput -= OnPreviewTextInput;
        }

        /// <summary>
        /// Null or empty passes. Otherwise every character must be one that MaskedTextProvider
        /// accepts as a mask character, or the value is rejected.
        /// </summary>
        private static bool IsMaskValid(object value)
        {
            var strValue = (string)value;
            return string.IsNullOrEmpty(strValue)
                || strValue.All(MaskedTextProvider.IsValidMaskChar);
        }

        /// <summary>
        /// Validates the text the box would hold after this keystroke, not the keystroke alone. Any
        /// input that fails is marked handled, which stops it from reaching the TextBox.
        /// </summary>
        private static void OnPreviewTextInput(object sender,
            TextCompositionEventArgs e)
        {
            if (sender is TextBox tb)
            {
                // Get the validation Regular Expression attached to the
                // TextBox.
                var ruleExpression = GetExpression(tb);
                // A new Regex is built on every keystroke from the current attached value.
                var ruleRegex = new Regex(ruleExpression);

                // Get the selection start character and length.
                var startChar = tb.SelectionStart;
                var numChars = tb.SelectionLength;
                // A selection is replaced by the typed text. For example, with "1234", start 1,
                // length 2 and input "9", the candidate is "194".
                var endChar = startChar + numChars;

                // Figure out the value of the result text if the Text property
                // changed.
                var resultText = tb.Text;

                if (endChar >= startChar)
                    resultText = resultText.Remove(startChar, endChar - startChar)
                        .Insert(startChar, e.Text);
                else
                    resultText = resultText.Insert(startChar, e.Text);

                // Do the validation; if it succeeds, allow the user's input.
                if (ruleRegex.IsMatch(resultText))
                {
                    // Handled stays false so the TextBox applies the input normally.
                    e.Handled = false;
                    return;
                }
            }
            // Also reached when the sender is not a TextBox, so such input is always blocked.
            e.Handled = true;
        }

    }

    /// <summary>
    /// Parses settings as Int32. TryParse returns false on overflow, so values outside the int
    /// range are rejected rather than wrapped.
    /// </summary>
    class SignedNumericItem : NumericItem<int>
    {
        public SignedNumericItem(string name) : base(name)
        {
        }

        protected override bool TryGetValue(string input, out int value)
        {
            return int.TryParse(input, out value);
        }

        protected override bool TryGetValue(string input, NumberStyles styles, IFormatProvider formatProvider, out int value)
        {
            return int.TryParse(input, styles, formatProvider, out value);
        }
    }

    /// <summary>
    /// A setting chosen from a fixed list. Value stores the sub-item's Text, and SelectedItem maps
    /// that Text back to its entry.
    /// </summary>
    class EnumItem : ItemBase
    {
        public EnumItem(string name)
            : base(name)
        {
            // Must be filled before SelectedItem is read, because the getter indexes the first
            // entry.
            this.EnumItems = new List<EnumSubItem>();
        }

        public override System.Type Type { get; set; }

        public List<EnumSubItem> EnumItems { get; private set; }

        public EnumSubItem SelectedItem
        {
            get
            {
                // Falls back to the first entry when no Text matches Value. An empty list throws
                // here.
                return this.EnumItems.FirstOrDefault(i => i.Text == this.Value) ?? this.EnumItems[0];
            }
            set
            {
                // Notifications are raised for Value and both derived properties so that bindings
                // to any of them refresh.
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
            // Matches on sub-item Value but stores its Text. A value that matches nothing is
            // ignored and raises no notifications.
            set
            {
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

        /// <summary>
        /// Overridden so that changes through Value also refresh SelectedItem and SelectedItemValue
        /// bindings.
        /// </summary>
        public override string Value
        {
            get
            {
                return base.Value;
            }
            set
            {
                base.Value = value;
                this.NotifyPropertyChanged("SelectedItem");
                this.NotifyPropertyChanged("SelectedItemValue");
            }
        }

        public override string HelpDisplayText
        {
            get
            {
                // SingleOrDefault throws if two sub-items share the default's Value.
                EnumItem.EnumSubItem defaultEnumItem = this.EnumItems.SingleOrDefault(e => e.Value == this.DefaultValue);

                string defaultValue = this.DefaultValue;
                if (defaultEnumItem != null)
                {
                    // Shows the default by its localized Text rather than its raw value when a
                    // sub-item matches.
                    defaultValue = SharedInfo.GetStringResource(string.Format("{0}", defaultEnumItem.Text), true);
                }

                string helpText = SharedInfo.GetStringResource(this.HelpText);
                // Falls back to the raw HelpText when it has no resource entry.
                helpText = string.IsNullOrEmpty(helpText) ?  this.HelpText : helpText;

                string defaultValueString = string.IsNullOrEmpty(defaultValue) ? string.Empty : SharedInfo.GetStringResource("loc_Label_DefaultValue", true) + " " + defaultValue;

                // Units are appended only when a default line is shown.
                return string.Format("{0} " + Environment.NewLine + "{1}{2}", helpText, defaultValueString, string.IsNullOrEmpty(defaultValueString) ? string.Empty : this.Units);
            }
        }

        internal class EnumSubItem
        {
            public string Text { get; set; }
            public string Value { get; set; }
        }
    }

    /// <summary>
    /// Subclass of LogItem that implements INotifyPropertyChanged. Used for adding
    /// log items to the main UI.
    /// </summary>
    public class LogItemViewModel : LogItem
    {
        string message;

        public LogItemViewModel() : base()
        {
        }

        /// <summary>
        /// Copies each field of a LogItem into a view model. AdditionalData is copied byte by byte
        /// into this instance's own collection.
        /// </summary>
        public LogItemViewModel(LogItem item) : this()
        {
            foreach (byte b in item.AdditionalData)
            {
                this.AdditionalData.Add(b);
            }

            this.CardAddress = item.CardAddress;
            this.EstimatedTime = item.EstimatedTime;
            this.EventDetails = item.EventDetails;
            this.GspiExtension = item.GspiExtension;
            this.GspiStatusCode = item.GspiStatusCode;
            this.IsReliable = item.IsReliable;
            this.LogType = item.LogType;
            this.Timestamp = item.Timestamp;
        }

        /// <summary>
        /// Built on first read and then cached. Later changes to the status fields do not update
        /// it.
        /// </summary>
        public string Message
        {
            get
            {
                if (this.message == null)
                {
                    string s = StatusCodeToResourceStringConverter.ConvertToResourceString(this.GspiExtension,
                                                                                this.GspiStatusCode,
                                                                                this.AdditionalData,
                                                                                this.EventActive);
                    this.message = s;
                }
                return this.message;
            }
        }
    }
}
