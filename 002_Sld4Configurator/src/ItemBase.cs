/*
 * Holds one configurable item's string value for data binding. Setting Value cleans and validates
 * it, then raises change notifications. The first value set becomes the baseline for Dirty, and
 * Save moves that baseline. Subclasses reject input by overriding Validate(string).
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Sld4Configurator
{
	abstract class ItemBase : IDataErrorInfo, INotifyPropertyChanged
	{
		private bool originalValueAssigned = false;
		private string accessType;
		/// <summary>
		/// Error text returned by the indexer; null means no error.
		/// </summary>
		private string errorString = null;
		private string value;

		public event PropertyChangedEventHandler PropertyChanged;

		public ItemBase(string name)
		{
			Name = name;
		}

		public struct AccessModes
		{
			public const string None            = "";
			public const string ReadOnly        = "r";
			public const string ReadWrite       = "rw";
			public const string ReadWriteEnabled  = "rwe";
		}

		public string Name
		{
			get;
			private set;
		}

		public byte GSPIExtID
		{
			// Parses characters 2-3 of Id as hex, e.g. "AB12CDEF" gives 0x12 = 18; a null Id gives
			// 0.
			get { return Convert.ToByte(Id?.Substring(2, 2)??"00", 16); }
		}

		public ushort GSPIItemID
		{
			// Parses the last four characters of Id as hex, e.g. "AB12CDEF" gives 0xCDEF = 52719;
			// Id needs at least four characters.
			get { return ushort.Parse(Id?.Substring(Id.Length - 4) ?? "0000", NumberStyles.HexNumber);  }
		}

		public string Id
		{ get; set; }

		public virtual Type Type
		{
			get; set;
		}

		public int Size
		{
			get; set;
		}

		public bool Enabled
		{
			get; set;
		}

		public virtual string Value
		{
			set
			{
				// Null becomes empty and trailing NULs are dropped before validation, so "ab\0\0"
				// is stored as "ab".
				value = (value ?? string.Empty).TrimEnd('\0');
				errorString = Validate(value);
				this.value = value;

				// The first value set is the baseline, so a freshly loaded item is not Dirty.
				if (!originalValueAssigned)
				{
					OriginalValue = value;
					originalValueAssigned = true;
				}

				NotifyPropertyChanged("Value");
				NotifyPropertyChanged("Valid");
				NotifyPropertyChanged("Dirty");
			}

			get
			{
				// Reading an empty value overwrites the error text, even if Validate accepted it.
				if (string.IsNullOrEmpty(value)) {
					errorString = "invalid value";
				}
				return value;
			}
		}

		public bool Valid
		{
			get { return Validate(); }
		}

		public virtual bool Dirty
		{
			// Culture-sensitive comparison with the baseline; with no baseline, any non-null value
			// counts as changed.
			get { return OriginalValue != null ? !OriginalValue.Equals(Value, StringComparison.CurrentCulture) : (Value != null); }
		}

		public virtual string DefaultValue
		{
			get; set;
		}

		public string HelpText
		{
			get; set;
		}

		public virtual string HelpDisplayText
		{
			get
			{
				string displayText = SharedInfo.GetStringResource(HelpText);
				displayText = string.IsNullOrEmpty(displayText) ? HelpText : displayText;
				string defaultText = string.IsNullOrEmpty(DefaultValue) ? string.Empty : SharedInfo.GetStringResource("loc_Label_DefaultValue", true) + " " + DefaultValue;
				// Gives help text, a space and a newline, then the default label with DefaultValue
				// and Units joined without a space, e.g. "Speed \n<label> 10ms"; with no
				// DefaultValue only "Speed " and the newline remain.
				return string.Format("{0} {3}{1}{2}",
					displayText,
					string.IsNullOrEmpty(defaultText) ? string.Empty : defaultText,
					string.IsNullOrEmpty(defaultText) ? string.Empty : Units,
					Environment.NewLine);
			}
		}

		public string Title
		{
			get; set;
		}

		public string Units
		{
			get; set;
		}

		public virtual string ValidationRule
		{
			get
			{
				return string.Empty;
			}
		}

		public string AccessType
		{
			get
			{
				return accessType;
			}

			set
			{
				accessType = value;
				NotifyPropertyChanged("AccessType");
			}
		}

		public bool WriteEnabled
		{
			get
			{
				return AccessType == AccessModes.ReadWriteEnabled;
			}
		}

		public string Error
		{
			get { return null; }
		}

		protected string OriginalValue
		{
			get;
			set;
		}

		/// <summary>
		/// Every column name gets the same stored error.
		/// </summary>
		public string this[string controlName]
		{
			get
			{
				return errorString;
			}
		}

		/// <summary>
		/// validates the item's value
		/// </summary>
		/// <returns>true: valid; false: invalid</returns>
		public bool Validate()
		{
			// Goes through the Value getter, so it can also set the error text.
			return Validate(Value) == null;
		}

		/// <summary>
		/// save changes
		/// </summary>
		public virtual void Save()
		{
			// The current value becomes the new baseline, so Dirty turns false.
			OriginalValue = Value;
			originalValueAssigned = true;
			NotifyPropertyChanged("Dirty");
		}

		public bool ValidateValue(string value)
		{
			return Validate(value) == null;
		}

		public override string ToString()
		{
			return base.ToString();
		}

		protected virtual string Validate(string input)
		{
			return null;
		}

		protected void NotifyPropertyChanged(string name)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(name));
			}
		}
	}
}
