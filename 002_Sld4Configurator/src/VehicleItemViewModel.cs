/*
 * Wraps one SLD4VehicleItem for editing, showing its numeric fields as text so the user can type
 * freely. Each text setter parses the input and writes the number through to the item only on
 * success. On failure it clears the text and leaves the item's previous number as it was. Every
 * setter raises Valid along with its own name so bound views re-check state. The IDataErrorInfo
 * indexer turns each text field into a range message, and Validate combines the item's own Valid
 * with a check that no text field was cleared.
 */
using GspiLibrary;
using Sld4Configurator.Classes.Converters;
using System;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Globalization;
using System.Collections.ObjectModel;

namespace Sld4Configurator
{
    public class VehicleItemViewModel : IDataErrorInfo, INotifyPropertyChanged
    {
        /// <summary>
        /// Text fields start as the item's numbers formatted in the current culture, which matches
        /// the culture the parameterless TryParse calls in the setters use.
        /// </summary>
        public VehicleItemViewModel(SLD4VehicleItem item)
        {
            Vehicle = item;
            dataPeakDeviation = item.DataPeakDeviation.ToString(CultureInfo.CurrentCulture);
            travelTime = item.TravelTime.ToString(CultureInfo.CurrentCulture);
            classification = item.Classification.ToString(CultureInfo.CurrentCulture);
            length = item.Length.ToString(CultureInfo.CurrentCulture);
            speedMps = item.SpeedMps.ToString(CultureInfo.CurrentCulture);
            secondaryOccupiedTime = item.SecondaryOccupiedTime.ToString(CultureInfo.CurrentCulture);
            primaryOccupiedTime = item.PrimaryOccupiedTime.ToString(CultureInfo.CurrentCulture);
            precedingGap = item.PrecedingGap.ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// The wrapped item; the pass-through properties read and write it directly, while the text
        /// properties update it only when their input parses.
        /// </summary>
        public SLD4VehicleItem Vehicle { get; private set; }

        public bool Valid
        {
            get { return Validate(); }
        }

        public Byte CardAddress
        {
            get { return Vehicle.CardAddress; }
            set
            {
                Vehicle.CardAddress = value;
                NotifyPropertyChanged("CardAddress");
                NotifyPropertyChanged("Valid");
            }
        }
        public LoopId LoopId
        {
            get { return Vehicle.LoopId; }
            set
            {
                Vehicle.LoopId = value;
                NotifyPropertyChanged("LoopId");
                NotifyPropertyChanged("Valid");
            }
        }
        public UInt32 Timestamp
        {
            get { return Vehicle.Timestamp; }
            set
            {
                Vehicle.Timestamp = value;
                NotifyPropertyChanged("Timestamp");
                NotifyPropertyChanged("Valid");
            }
        }
        public DateTime? Time
        {
            get
            {
                // A default DateTime on the item is shown as no time, so an empty date box binds
                // to null.
                if (Vehicle.Time != default(DateTime))
                    return Vehicle.Time;
                return null;
            }
            set
            {
                // Null is stored as DateTime.MinValue, which equals default(DateTime), so the
                // getter above turns it back into null.
                Vehicle.Time = value ?? DateTime.MinValue;
                NotifyPropertyChanged("Time");
                NotifyPropertyChanged("Valid");
            }
        }
        public Direction Direction
        {
            get { return Vehicle.Direction; }
            set
            {
                Vehicle.Direction = value;
                NotifyPropertyChanged("Direction");
                NotifyPropertyChanged("Valid");
            }
        }
        private string precedingGap;
        public string PrecedingGap
        {
            get { return precedingGap; }
            // The raw text is kept untrimmed while the trimmed text is parsed. For example, " 42 "
            // stays in the box and the item gets 42. For "12a" the text becomes empty, the item
            // keeps its old gap, Valid turns false, and the indexer reports "PrecedingGap:30000".
            // The other text setters below follow the same pattern with their own numeric types.
            set
            {
                precedingGap = value;
                UInt32 result;
                if (!string.IsNullOrEmpty(value.Trim()) && UInt32.TryParse(value.Trim(), out result))
                {
                    Vehicle.PrecedingGap = result;
                }
                else
                    precedingGap = string.Empty;
                NotifyPropertyChanged("PrecedingGap");
                NotifyPropertyChanged("Valid");
            }
        }
        private string primaryOccupiedTime;
        public string PrimaryOccupiedTime
        {
            get { return primaryOccupiedTime; }
            set
            {
                primaryOccupiedTime = value;
                UInt32 result;
                if (!string.IsNullOrEmpty(value.Trim()) && UInt32.TryParse(value.Trim(), out result))
                {
                    Vehicle.PrimaryOccupiedTime = result;
                }
                else
                    primaryOccupiedTime = string.Empty;
                NotifyPropertyChanged("PrimaryOccupiedTime");
                NotifyPropertyChanged("Valid");
            }
        }
        private string secondaryOccupiedTime;
        public string SecondaryOccupiedTime
        {
            get { return secondaryOccupiedTime; }
            set
            {
                secondaryOccupiedTime = value;
                UInt32 result;
                if (!string.IsNullOrEmpty(value.Trim()) && UInt32.TryParse(value.Trim(), out result))
                {
                    Vehicle.SecondaryOccupiedTime = result;
                }
                else
                    secondaryOccupiedTime = string.Empty;
                NotifyPropertyChanged("SecondaryOccupiedTime");
                NotifyPropertyChanged("Valid");
            }
        }
        private string speedMps;
        public string SpeedMps
        {
            get { return speedMps; }
            set
            {
                speedMps = value;
                Decimal result;
                // Decimal parsing accepts fractions such as "13.5" in the current culture's
                // format.
                if (!string.IsNullOrEmpty(value.Trim()) && Decimal.TryParse(value.Trim(), out result))
                {
                    Vehicle.SpeedMps = result;
                }
                else
                    speedMps = string.Empty;
                NotifyPropertyChanged("SpeedMps");
                // SpeedKph and SpeedMph only read the item's values, so they are raised here so
                // bound views pick up a new speed.
                NotifyPropertyChanged("SpeedKph");
                NotifyPropertyChanged("SpeedMph");
                NotifyPropertyChanged("Valid");
            }
        }
        private string length;
        public string Length
        {
            get { return length; }
            set
            {
                length = value;
                Decimal result;
                if (!string.IsNullOrEmpty(value.Trim()) && Decimal.TryParse(value.Trim(), out result))
                {
                    Vehicle.Length = result;
                }
                else
                    length = string.Empty;
                NotifyPropertyChanged("Length");
                NotifyPropertyChanged("Valid");
            }
        }
        /// <summary>
        /// Width and Height, like the data buffer timer and sample period below, are stored only on
        /// this view model and are not written to Vehicle.
        /// </summary>
        public UInt16 Width { get; set; }
        public UInt16 Height { get; set; }
        private string classification;
        public string Classification
        {
            get { return classification; }
            set
            {
                classification = value;
                byte result;
                // Parsing as byte rejects anything outside 0 to 255, such as "300" or "-1", and
                // clears the text.
                if (!string.IsNullOrEmpty(value.Trim()) && byte.TryParse(value.Trim(), out result))
                {
                    Vehicle.Classification = result;
                }
                else
                    classification = string.Empty;
                NotifyPropertyChanged("Classification");
                NotifyPropertyChanged("ClassificationDescription");
                NotifyPropertyChanged("Valid");
            }
        }
        /// <summary>
        /// Converts the current classification text, including an empty one after bad input, so it
        /// is raised again each time Classification is set.
        /// </summary>
        public string ClassificationDescription
        {
            get { return new ClassificationToDescription().Convert(classification); }
        }
        private string travelTime;
        public string TravelTime
        {
            get { return travelTime; }
            set
            {
                travelTime = value;
                ushort result;
                // Parsing as ushort rejects text above 65535 before the 10000 limit in the indexer
                // is reached.
                if (!string.IsNullOrEmpty(value.Trim()) && ushort.TryParse(value.Trim(), out result))
                {
                    Vehicle.TravelTime = result;
                }
                else
                    travelTime = string.Empty;

                NotifyPropertyChanged("TravelTime");
                NotifyPropertyChanged("Valid");
            }
        }
        private string dataPeakDeviation;
        public string DataPeakDeviation
        {
            get { return dataPeakDeviation; }
            set
            {
                dataPeakDeviation = value;
                UInt32 result;
                if (!string.IsNullOrEmpty(value.Trim()) && UInt32.TryParse(value.Trim(), out result))
                {
                    Vehicle.DataPeakDeviation = result;
                }
                else
                    dataPeakDeviation = string.Empty;

                NotifyPropertyChanged("DataPeakDeviation");
                NotifyPropertyChanged("Valid");
            }
        }
        public UInt32 DataBufferStartTimer { get; set; }
        public byte DataBufferSamplePeriod { get; set; }
        public Collection<int> DataBuffer
        {
            get { return Vehicle.DataBuffer; }
        }

        /// <summary>
        /// Read-only speeds are taken from the item as bytes; they change only when SpeedMps is
        /// set.
        /// </summary>
        public byte SpeedKph
        {
            get { return Vehicle.SpeedKph; }
        }
        public byte SpeedMph
        {
            get { return Vehicle.SpeedMph; }
        }

        public UInt32 OverflowCount
        {
            get { return Vehicle.OverflowCount; }
            set { Vehicle.OverflowCount = value; }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
        /// <summary>
        /// Reports no object-level error; all messages come from the per-column indexer.
        /// </summary>
        public string Error
        {
            get { return null; }
        }
        /// <summary>
        /// Returns null when the named column is fine, otherwise a key naming the column and its
        /// limit. Unknown column names always yield null. An empty text field, which the setters
        /// produce after bad input, counts as an error in every case.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                string result = null;
                switch (columnName)
                {
                    case "PrecedingGap":
                        // Upper limit 30000; empty or out-of-range gives "PrecedingGap:30000".
                        if (string.IsNullOrEmpty(PrecedingGap) || Vehicle.PrecedingGap < 0 || Vehicle.PrecedingGap > 30000)
                            result = string.Format(CultureInfo.InvariantCulture, "PrecedingGap:{0:D}", 30000);
                        break;
                    case "PrimaryOccupiedTime":
                        // For Loop1 to Lane2 a zero primary occupied time is also rejected. That
                        // key carries no limit.
                        if (string.IsNullOrEmpty(PrimaryOccupiedTime) || Vehicle.PrimaryOccupiedTime < 0 || Vehicle.PrimaryOccupiedTime > 65535)
                            result = string.Format(CultureInfo.InvariantCulture, "PrimaryOccupiedTime:{0:D}", 65535);
                        else if ((new LoopId[] { LoopId.Loop1, LoopId.Loop2, LoopId.Loop3, LoopId.Loop4, LoopId.Lane1, LoopId.Lane2 }.Contains(LoopId) && Vehicle.PrimaryOccupiedTime <= 0))
                            result = string.Format(CultureInfo.InvariantCulture, "PrimaryOccupiedTimeLoop");
                        break;
                    case "SecondaryOccupiedTime":
                        // Only Lane1 and Lane2 require a non-zero secondary occupied time.
                        if (string.IsNullOrEmpty(SecondaryOccupiedTime) || Vehicle.SecondaryOccupiedTime < 0 || Vehicle.SecondaryOccupiedTime > 65535)
                            result = string.Format(CultureInfo.InvariantCulture, "SecondaryOccupiedTime:{0:D}", 65535);
                        else if ((LoopId == LoopId.Lane1 || LoopId == LoopId.Lane2) && Vehicle.SecondaryOccupiedTime <= 0)
                            result = string.Format(CultureInfo.InvariantCulture, "SecondaryOccupiedTimeLane");
                        break;
                    case "SpeedMps":
                        // Limit 69.444 m/s, written with four decimals in invariant culture, so
                        // the message is "SpeedMMPS:69.4440". For example, "70" parses and reaches
                        // the item but is flagged here.
                        if (string.IsNullOrEmpty(SpeedMps) || Vehicle.SpeedMps < 0 || Vehicle.SpeedMps > 69.444M)
                            result = string.Format(CultureInfo.InvariantCulture, "SpeedMMPS:{0}", 69.444M.ToString("F4", CultureInfo.InvariantCulture));
                        break;
                    case "Length":
                        // Limit 50, formatted "Length:50.0".
                        if (string.IsNullOrEmpty(Length) || Vehicle.Length < 0 || Vehicle.Length > 50)
                            result = string.Format(CultureInfo.InvariantCulture, "Length:{0}", 50M.ToString("F1", CultureInfo.InvariantCulture));
                        break;
                    case "Classification":
                        // The byte setter has already clamped the value to 0 to 255, so only empty
                        // text reaches this message, "Classification:255".
                        if (string.IsNullOrEmpty(Classification) || Vehicle.Classification < 0 || Vehicle.Classification > byte.MaxValue)
                            result = string.Format(CultureInfo.InvariantCulture, "Classification:{0:D}", byte.MaxValue);
                        break;
                    case "TravelTime":
                        // Limit 10000 even though the field is a ushort, so "12000" is stored on
                        // the item but flagged as "TravelTime:10000".
                        if (string.IsNullOrEmpty(TravelTime) || Vehicle.TravelTime < 0 || Vehicle.TravelTime > 10000)
                            result = string.Format(CultureInfo.InvariantCulture, "TravelTime:{0:D}", 10000);
                        break;
                    case "DataPeakDeviation":
                        // The uint parse sets the bounds, so in practice only empty text reaches
                        // this message.
                        if (string.IsNullOrEmpty(DataPeakDeviation) || Vehicle.DataPeakDeviation < 0 || Vehicle.DataPeakDeviation > uint.MaxValue)
                            result = string.Format(CultureInfo.InvariantCulture, "DataPeakDeviation:{0:D}", uint.MaxValue);
                        break;
                }
                return result;
            }
        }
        /// <summary>
        /// The new view model rebuilds its text fields from the item returned by Vehicle.Clone. A
        /// field cleared here after bad input therefore shows the item's last stored number in the
        /// copy, not empty text.
        /// </summary>
        public object Clone()
        {
            var itemClone = (SLD4VehicleItem)Vehicle.Clone();
            return new VehicleItemViewModel(itemClone);
        }
        /// <summary>
        /// The item's own validity is checked first and returns false at once. Only then must all
        /// eight text fields be non-empty. The indexer's range limits are not applied here.
        /// </summary>
        public bool Validate()
        {
            bool result = Vehicle.Valid;
            if (!result)
                return result;
            return !string.IsNullOrEmpty(PrecedingGap)
                && !string.IsNullOrEmpty(SpeedMps)
                && !string.IsNullOrEmpty(Length)
                && !string.IsNullOrEmpty(Classification)
                && !string.IsNullOrEmpty(TravelTime)
                && !string.IsNullOrEmpty(DataPeakDeviation)
                && !string.IsNullOrEmpty(PrimaryOccupiedTime)
                && !string.IsNullOrEmpty(SecondaryOccupiedTime);
        }
    }
}
