/*
 * Holds one decoded log entry as settable values, with the extra-data collection created in the
 * constructor so it is never null.
 */
namespace GspiLibrary
{    
    using System;
    using System.Collections.ObjectModel;

    public class LogItem
    {
        public const int MaxAdditionalDataLength = 9;

        public LogItem()
        {
            AdditionalData = new Collection<byte>();  
        }

        public byte CardAddress { get; set; }

        public Log LogType { get; set; }

        public UInt32 Timestamp { get; set; }

        public DateTime EstimatedTime { get; set; }

        public bool IsReliable { get; set; }

        public byte EventDetails { get; set; }

        /// <summary>
        /// Keeps only the top bit of EventDetails, so the result is 0 or 1; 0x85 gives 1.
        /// </summary>
        public int EventActive
        {
            get { return EventDetails >> 7; }
        }       

        public byte GspiExtension { get; set; }

        public byte GspiStatusCode { get; set; }

        public Collection<byte> AdditionalData { get; private set; }
    }
}
