/*
 * Models one detected vehicle record: range limits as constants, per-property error texts for data
 * binding through IDataErrorInfo, an overall Validate check, serialization into a tagged
 * big-endian byte layout, and member-by-member cloning. Derived classes extend it through the
 * virtual size, ToByteArray, PopulateClonedItem, indexer and Validate members, so the base size
 * and layout must stay in step with overrides that write past the base bytes.
 */
namespace GspiLibrary
{
    using System;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Globalization;
    using System.Linq;

    public class VehicleItem : ICloneable, IDataErrorInfo
    {
        /// <summary>
        /// 69.444 m/s is about 250 km/h; faster or negative values zero the derived km/h and mph.
        /// </summary>
        public const decimal MaxSpeedMps = 69.444m;
        public const decimal MaxLength = 50;
        public const uint MaxTimestamp = uint.MaxValue;
        public const uint MaxPrecedingGap = 30000;
        public const uint MaxPrimaryOccupiedTime = 65535;
        public const uint MaxSecondaryOccupiedTime = 65535;
        public const byte MaxClassification = byte.MaxValue;
        public const ushort MaxTravelTime = 10000;
        /// <summary>
        /// Length of the fixed header written by ToByteArray: loop id at byte 0, four timestamp
        /// bytes, and the payload length at byte 5.
        /// </summary>
        public const byte MandatoryItemSize = 6;
        /// <summary>
        /// Copied by reference in PopulateClonedItem, so clones share the same collection.
        /// </summary>
        private Collection<int> dataBuffer;
        private decimal _speedMps;

        /// <summary>
        /// Defaults are card 1, the first loop, a zero timestamp and an undetermined direction;
        /// speeds and sizes stay zero.
        /// </summary>
        public VehicleItem()
        {
            this.CardAddress = 1;
            this.LoopId = GspiLibrary.LoopId.Loop1;
            this.Timestamp = 0;
            this.Direction = GspiLibrary.Direction.Undetermined;
            this.dataBuffer = new Collection<int>();
        }

        public bool Valid
        {
            // Recomputed through the virtual Validate on every read, so subclass rules apply too.
            get { return Validate(); }
        }

        public byte CardAddress { get; set; }

        public LoopId LoopId { get; set; }

        public UInt32 Timestamp { get; set; }

        public DateTime Time { get; set; }

        public Direction Direction { get; set; }

        public UInt32 PrecedingGap { get; set; }

        public UInt32 PrimaryOccupiedTime { get; set; }

        public UInt32 SecondaryOccupiedTime { get; set; }

        public decimal SpeedMps 
        { 
            get { return this._speedMps; }
            set 
            {
                // The raw value is stored even when out of range, so Validate and the indexer can
                // still report it.
                this._speedMps = value;
                if (value > MaxSpeedMps || value < 0)
                {
                    SpeedKph = 0;
                    SpeedMph = 0;
                    return;
                }

                // decimal.Round without a mode rounds halves to even; 20 m/s gives 72 km/h and
                // 44.8 rounds to 45 mph, and at the 69.444 limit the results are 250 and 156,
                // which still fit in a byte.
                SpeedKph = (byte)decimal.Round(value * 3.6m);
                SpeedMph = (byte)decimal.Round(value * 2.24m);
            }
        }

        /// <summary>
        /// Derived from SpeedMps by its setter but also settable on its own, so a direct write is
        /// kept until SpeedMps is set again.
        /// </summary>
        public byte SpeedKph { get; set; }

        public byte SpeedMph { get; set; }

        public Decimal Length { get; set; }

        public Decimal Width { get; set; }

        public Decimal Height { get; set; }

        public byte Classification { get; set; }

        public UInt16 TravelTime { get; set; }

        public uint OverflowCount { get; set; }

        /// <summary>
        /// Null means no object-level error; only the per-property checks in the indexer are
        /// reported.
        /// </summary>
        public string Error
        {
            get { return null; }
        }

        /// <summary>
        /// Returns null when the named property is within its range or the name is not handled
        /// here; otherwise a text of the form "Name:limit", or a rule key for loop and lane
        /// occupancy.
        /// </summary>
        public virtual string this[string columnName]
        {
            get
            {
                string result = null;

                if (columnName == "Timestamp")
                {
                    if (this.Timestamp < 0 || this.Timestamp > MaxTimestamp)
                    {
                        result = string.Format(CultureInfo.InvariantCulture, "Timestamp:{0:D}", MaxTimestamp);
                    }
                }
                else if (columnName == "PrecedingGap")
                {
                    if (this.PrecedingGap < 0 || this.PrecedingGap > MaxPrecedingGap)
                    {
                        result = string.Format(CultureInfo.InvariantCulture, "PrecedingGap:{0:D}", MaxPrecedingGap);
                    }
                }
                else if (columnName == "PrimaryOccupiedTime")
                {
                    if (this.PrimaryOccupiedTime < 0 || this.PrimaryOccupiedTime > MaxPrimaryOccupiedTime)
                    {
                        result = string.Format(CultureInfo.InvariantCulture, "PrimaryOccupiedTime:{0:D}", MaxPrimaryOccupiedTime);
                    }
                    else if (new[] { LoopId.Loop1, LoopId.Loop2, LoopId.Loop3, LoopId.Loop4, LoopId.Lane1, LoopId.Lane2 }.Contains(this.LoopId) && this.PrimaryOccupiedTime <= 0)
                    {
                        // Loop and lane records must have a non-zero primary occupancy, matching
                        // the rule in Validate.
                        result = "PrimaryOccupiedTimeLoop";
                    }
                }
                else if (columnName == "SecondaryOccupiedTime")
                {
                    if (this.SecondaryOccupiedTime < 0 || this.SecondaryOccupiedTime > MaxSecondaryOccupiedTime)
                    {
                        result = string.Format(CultureInfo.InvariantCulture, "SecondaryOccupiedTime:{0:D}", MaxSecondaryOccupiedTime);
                    }
                    else if ((this.LoopId == LoopId.Lane1 || this.LoopId == LoopId.Lane2) && this.SecondaryOccupiedTime <= 0)
                    {
                        // Lane records also need a non-zero secondary occupancy.
                        result = "SecondaryOccupiedTimeLane";
                    }
                }
                else if (columnName == "SpeedMps")
                {
                    if (this.SpeedMps < 0 || this.SpeedMps > MaxSpeedMps)
                    {
                        // The limit is printed with four decimals in the current culture, so the
                        // separator follows machine settings.
                        result = string.Format(CultureInfo.InvariantCulture, "SpeedMMPS:{0}", MaxSpeedMps.ToString("F4", CultureInfo.CurrentCulture));
                    }
                }
                else if (columnName == "Length")
                {
                    if (this.Length < 0 || this.Length > MaxLength)
                    {
                        result = string.Format(CultureInfo.InvariantCulture, "Length:{0}", MaxLength.ToString("F1", CultureInfo.CurrentCulture));
                    }
                }
                else if (columnName == "Classification")
                {
                    if (this.Classification < 0 || this.Classification > MaxClassification)
                    {
                        result = string.Format(CultureInfo.InvariantCulture, "Classification:{0:D}", MaxClassification);
                    }
                }
                else if (columnName == "TravelTime")
                {
                    if (this.TravelTime < 0 || this.TravelTime > MaxTravelTime)
                    {
                        result = string.Format(CultureInfo.InvariantCulture, "TravelTime:{0:D}", MaxTravelTime);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Total serialized length; subclasses add their own field sizes so the base array has room
        /// for them.
        /// </summary>
        protected virtual byte VehicleItemSizeToSend
        {
            get
            {
                // Six header bytes plus, for each field, a tag byte, a length byte and the value:
                // 6 + 3 + 5 × 6 + 3 + 4 = 46.
                const byte TotalFixedSize = MandatoryItemSize + 
                    (1 + 2) + // Direction
                    (4 + 2) + // PrecedingGap
                    (4 + 2) + // PrimaryOccupiedTime
                    (4 + 2) + // SecondaryOccupiedTime
                    (4 + 2) + // SpeedMps
                    (4 + 2) + // Length
                    (1 + 2) + // Classification
                    (2 + 2); // TravelTime

                return TotalFixedSize;
            }
        }

        /// <summary>
        /// Returns the limit boxed in its own constant type (uint, decimal, byte or ushort), so
        /// callers must unbox to the matching type; unknown names, including "Timestamp", give
        /// null.
        /// </summary>
        public static object GetMaxValue(string name)
        {
            switch (name)
            {
                case "PrecedingGap":
                    return MaxPrecedingGap;
                case "PrimaryOccupiedTime":
                    return MaxPrimaryOccupiedTime;
                case "SecondaryOccupiedTime":
                    return MaxSecondaryOccupiedTime;
                case "SpeedMPS":
                    return MaxSpeedMps;
                case "Length":
                    return MaxLength;
                case "Classification":
                    return MaxClassification;
                case "TravelTime":
                    return MaxTravelTime;
                case "DataPeakDeviation":
                    return MaxTimestamp;
            }

            return null;
        }

        /// <summary>
        /// Each field is written as a tag byte, a value-length byte, then the value in big-endian
        /// order at fixed offsets; the array is sized by the virtual VehicleItemSizeToSend, so
        /// subclass fields fit after index 45.
        /// </summary>
        public virtual byte[] ToByteArray()
        {
            var outputData = new byte[this.VehicleItemSizeToSend];
            outputData[0] = (byte)this.LoopId;
            Array.Copy(BigEndianBitConverter.GetBytes(this.Timestamp), 0, outputData, 1, 4);

            // The count of bytes after the header: 46 - 6 = 40 here, more when a subclass grows
            // the size.
            outputData[5] = (byte)(this.VehicleItemSizeToSend - MandatoryItemSize);

            outputData[6] = (byte)VehicleItemId.Direction;
            outputData[7] = 1;
            outputData[8] = (byte)this.Direction;

            outputData[9] = (byte)VehicleItemId.PrecedingGap;
            outputData[10] = 4;
            Array.Copy(BigEndianBitConverter.GetBytes(this.PrecedingGap), 0, outputData, 11, 4);

            outputData[15] = (byte)VehicleItemId.PrimaryOccupancy;
            outputData[16] = 4;
            Array.Copy(BigEndianBitConverter.GetBytes(this.PrimaryOccupiedTime), 0, outputData, 17, 4);

            outputData[21] = (byte)VehicleItemId.SecondaryOccupancy;
            outputData[22] = 4;
            Array.Copy(BigEndianBitConverter.GetBytes(this.SecondaryOccupiedTime), 0, outputData, 23, 4);

            outputData[27] = (byte)VehicleItemId.SpeedMps;
            outputData[28] = 4;
            // Only the first four bytes returned for the decimal speed are copied into the field.
            Array.Copy(BigEndianBitConverter.GetBytes(this.SpeedMps), 0, outputData, 29, 4);

            outputData[33] = (byte)VehicleItemId.Length;
            outputData[34] = 4;
            Array.Copy(BigEndianBitConverter.GetBytes(this.Length), 0, outputData, 35, 4);

            outputData[39] = (byte)VehicleItemId.Class;
            outputData[40] = 1;
            outputData[41] = this.Classification;

            outputData[42] = (byte)VehicleItemId.TravelTime;
            outputData[43] = 2;
            Array.Copy(BigEndianBitConverter.GetBytes(this.TravelTime), 0, outputData, 44, 2);

            return outputData;
        }

        public virtual object Clone()
        {
            // Builds the new object and lets the virtual PopulateClonedItem copy the fields, so
            // subclasses reuse the base copying.
            var clonedItem = new VehicleItem();
            PopulateClonedItem(clonedItem);
            return clonedItem;
        }

        /// <summary>
        /// Copies each base field from this item into newItem; SLD4VehicleItem calls this first and
        /// then copies its own fields.
        /// </summary>
        protected virtual void PopulateClonedItem(VehicleItem newItem)
        {
            newItem.CardAddress = this.CardAddress;
            newItem.LoopId = this.LoopId;
            newItem.Timestamp = this.Timestamp;
            newItem.Time = this.Time;
            newItem.Direction = this.Direction;
            newItem.PrecedingGap = this.PrecedingGap;
            newItem.PrimaryOccupiedTime = this.PrimaryOccupiedTime;
            newItem.SecondaryOccupiedTime = this.SecondaryOccupiedTime;
            newItem.SpeedMps = this.SpeedMps;
            // Setting SpeedMps above recomputes km/h and mph, and these two lines then overwrite
            // them with this item's stored values.
            newItem.SpeedKph = this.SpeedKph;
            newItem.SpeedMph = this.SpeedMph;
            newItem.Length = this.Length;
            newItem.Width = this.Width;
            newItem.Height = this.Height;
            newItem.Classification = this.Classification;
            newItem.TravelTime = this.TravelTime;
            newItem.dataBuffer = this.dataBuffer;
            newItem.OverflowCount = this.OverflowCount;  
        }

        /// <summary>
        /// Returns false on the first broken rule: any value beyond its limit, a negative speed or
        /// length, a loop or lane with zero primary occupancy, or a lane with zero secondary
        /// occupancy; otherwise true.
        /// </summary>
        public virtual bool Validate()
        {
            if (this.Timestamp > MaxTimestamp || this.PrecedingGap > MaxPrecedingGap
                || this.SpeedMps > MaxSpeedMps || this.SpeedMps < 0
                || this.Length > MaxLength || this.Length < 0
                || this.Classification > MaxClassification
                || this.TravelTime > MaxTravelTime
                || this.PrimaryOccupiedTime > MaxPrimaryOccupiedTime 
                || this.SecondaryOccupiedTime > MaxSecondaryOccupiedTime)
            {
                return false;    
            }

            if (new [] { LoopId.Loop1, LoopId.Loop2, LoopId.Loop3, LoopId.Loop4, LoopId.Lane1, LoopId.Lane2 }.Contains(this.LoopId) 
                && this.PrimaryOccupiedTime <= 0)
            {
                return false;
            }

            if (this.LoopId == LoopId.Lane1 || this.LoopId == LoopId.Lane2)
            {
                if (this.SecondaryOccupiedTime <= 0)
                {
                    return false;
                }
            }    

            return true;
        }
    }
}
