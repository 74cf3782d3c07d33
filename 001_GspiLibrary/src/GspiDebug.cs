namespace GspiLibrary
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Text;

    /// <summary>
    /// Writes time-stamped diagnostics to one log file per day, opened lazily on first write.
    /// </summary>
    public static class GspiDebug
    {
        private static StreamWriter debugFile;

        private static string logDirectory;

        /// <summary>
        /// Defaults to a Logs folder under the common application data folder when unset or empty.
        /// </summary>
        public static string LogDirectory
        {
            get
            {
                if (string.IsNullOrEmpty(logDirectory))
                {
                    var folderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                    logDirectory = Path.Combine(folderPath, "Siemens SLD4 Configurator\\Logs");
                }

                return logDirectory;
            }

            set
            {
                logDirectory = value;
            }
        }

        /// <summary>
        /// Debug Message Sent.
        /// </summary>
        /// <param name="message">Message Sent</param>
        public static void WriteDebugMessageSent(GspiMessage message)
        {
        }

        /// <summary>
        /// Debug Message Received.
        /// </summary>
        /// <param name="message">Received Message</param>
        public static void WriteDebugMessageReceived(GspiMessage message)
        {
        }

        /// <summary>
        /// Debug Unhandled Received.
        /// </summary>
        /// <param name="text">Received DATA in Text Format</param>
        public static void WriteDebugUnhandledReceive(string text)
        {
            string debugMessage = "Unhandled Receive: {0}";
            WriteLine(string.Format(CultureInfo.InvariantCulture, debugMessage, text));
        }

        /// <summary>
        /// Writes the specified general debug message.
        /// </summary>
        /// <param name="text">The text.</param>
        public static void WriteDebugGeneral(string text)
        {
            WriteLine(text);
        }

        /// <summary>
        /// Write debug message for Exceptions
        /// </summary>
        /// <param name="functionName">Name of the Function throwing exception</param>
        /// <param name="exceptionMessage">Exception Message</param>
        public static void WriteException(string functionName, string exceptionMessage)
        {
            WriteLine("Function: " + functionName + ", Exception Message: " + exceptionMessage);
        }

        public static void WriteException(string message, Exception exception)
        {
            WriteLine("Error: " + message + " - " + exception.Message);
            WriteLine("Stack Trace: " + exception.StackTrace);
        }

        /// <summary>
        /// To handle Invalid Value Type in received data
        /// </summary>
        /// <param name="receivedItem">Item that has Invalid Value Type</param>
        public static void WriteDebugInvalidReceivedValueType(Item receivedItem)
        {
            var payloadText = new StringBuilder();
            // Payload is logged as uppercase hex, two digits per byte.
            foreach (byte bByte in receivedItem.Value)
            {
                payloadText.AppendFormat("{0:X2}", bByte);
            }

            WriteLine("Invalid Received Value Type: " + receivedItem.ToString() + ", " + receivedItem.ItemType.ToString() + ", payload: " + payloadText);
        }

        /// <summary>
        /// To handle Invalid Value Type in Schema
        /// </summary>
        /// <param name="schemaItem">Invalid Value Type Item</param>
        public static void WriteDebugInvalidSchemaValueType(string schemaItem)
        {
            WriteLine("Invalid Schema Value Type:" + schemaItem);
        }

        /// <summary>
        /// Write Error Message received when interrogating the device
        /// </summary>
        /// <param name="functionName">Name of the function that interrogated the device</param>
        /// <param name="status"> Error message received when interrogating the device</param>
        public static void WriteDebugGspiInterrogationResponseStatus(string functionName, GspiMessageStatus status)
        {
            WriteLine("Interrogating device failed in " + functionName + " due to: " + status.ToString());
        }

        /// <summary>
        /// Writes a time-stamped line to the log file.
        /// </summary>
        /// <param name="text">Text to write</param>
        private static void WriteLine(string text)
        {
            try
            {
                // Opens the file on first use; later calls reuse the same writer.
                SetFileAccess();

                // Date and time are joined without a separator, using the current culture's short
                // formats.
                debugFile.WriteLine(DateTime.Now.ToShortDateString() + DateTime.Now.ToShortTimeString() + " " + text);

                // Flushed every line so entries survive an abrupt exit.
                debugFile.Flush();
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException exception)
            {
                try
                {
                    var sEventSource = "SLD4 Configurator";
                    // Creating an event source needs administrative rights; any failure here is
                    // swallowed.
                    if (!EventLog.SourceExists(sEventSource))
                    {
                        EventLog.CreateEventSource(sEventSource, "Application");
                    }

                    EventLog.WriteEntry(sEventSource, "Error Writing SLD4 Configurator Log Entry: " + exception.Message + "\r\n" + exception.StackTrace, EventLogEntryType.Error);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The file name takes the date of the first write, so a long-running process keeps writing
        /// to that day's file after midnight.
        /// </summary>
        private static void SetFileAccess()
        {
            if (debugFile == null)
            {
                var logDirectory = LogDirectory;

                if (!Directory.Exists(logDirectory))
                {
                    // A new log folder keeps the access rules it inherits from its parent folder.
                    Directory.CreateDirectory(logDirectory);
                }

                var filePath = Path.Combine(logDirectory, "SLD4Log_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt");

                if (!File.Exists(filePath))
                {
                    debugFile = File.CreateText(filePath);
                }
                else
                {
                    debugFile = File.AppendText(filePath);
                }
            }
        }
    }
}
