/*
 * Extends the vehicle record with peak-deviation and data-buffer fields and appends one more
 * tagged field to the serialized form. The size override makes the base ToByteArray allocate six
 * extra bytes, which this ToByteArray then fills after the base layout.
 */
namespace GspiLibrary
{
    using System;
    using System.Collections.ObjectModel;
    using System.Globalization;

    public class SLD4VehicleItem : VehicleItem
    {
        public const uint MaxDataPeakDeviation = uint.MaxValue;

        public SLD4VehicleItem()
        {
            DataBuffer = new Collection<int>();
        }

        public uint DataPeakDeviation { get; set; }

        public uint DataBufferStartTimer { get; set; }

        public byte DataBufferSamplePeriod { get; set; }

        public uint DataThreshold { get; set; }

        public Collection<int> DataBuffer { get; set; }

        protected override byte VehicleItemSizeToSend
        {
            get
            {
                const byte DataPeakDeviationSize = 4 + 2;
                // The base 46 bytes plus 6 gives 52, and the base then writes 52 - 6 = 46 as the
                // payload length in byte 5.
                return (byte)(base.VehicleItemSizeToSend + DataPeakDeviationSize);
            }
        }

        public override byte[] ToByteArray()
        {
            var outputData = base.ToByteArray();

            // Bytes 46-51 are free because the base layout ends at index 45: tag, length 4, then
            // the value in big-endian order.
            outputData[46] = (byte)SLD4VehicleItemId.DataPeakDev;
            outputData[47] = 4;

            Array.Copy(BigEndianBitConverter.GetBytes(this.DataPeakDeviation), 0, outputData, 48, 4);

            return outputData;
        }

        public override object Clone()
        {
            var clonedItem = new SLD4VehicleItem();
            PopulateClonedItem(clonedItem);
            clonedItem.DataPeakDeviation = this.DataPeakDeviation;
            clonedItem.DataBufferStartTimer = this.DataBufferStartTimer;
            clonedItem.DataBufferSamplePeriod = this.DataBufferSamplePeriod;
            clonedItem.DataThreshold = this.DataThreshold;
            // Copies the reference, so the clone and this item share one DataBuffer collection.
            clonedItem.DataBuffer = this.DataBuffer;
            return clonedItem;
        }

        public override string this[string columnName]
        {
            get
            {
                var result = base[columnName];

                // Adds a DataPeakDeviation check on top of whatever the base indexer returns for
                // other columns.
                if (columnName == "DataPeakDeviation")
                {
                    if (this.DataPeakDeviation < 0 || this.DataPeakDeviation > MaxDataPeakDeviation)
                    {
                        result = string.Format(CultureInfo.InvariantCulture, "DataPeakDeviation:{0:D}", MaxDataPeakDeviation);
                    }
                }

                return result;
            }
        }

        public override bool Validate()
        {
            return base.Validate() || this.DataPeakDeviation > MaxDataPeakDeviation;
        }
    }
}
