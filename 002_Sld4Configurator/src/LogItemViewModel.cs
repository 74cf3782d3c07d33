/*
 * Wraps a log item for display. The copy constructor takes over the source's fields, and Message
 * turns extension, status code, additional data and the event state into a resource text.
 */
using GspiLibrary;

namespace Sld4Configurator
{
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

        public LogItemViewModel(LogItem item) : this()
        {
            // The bytes are added to this instance's own collection, so later changes to the
            // source's collection do not show here.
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

        public string Message
        {
            get
            {
                // The text is built on first read and then cached. Changes made to the fields
                // after that do not alter it.
                if (this.message == null)
                {
                    this.message = StatusCodeToResourceStringConverter.ConvertToResourceString(this.GspiExtension,
                                                                                this.GspiStatusCode,
                                                                                this.AdditionalData,
                                                                                this.EventActive);
                }
                return this.message;
            }
        }
    }
}
