using System;

namespace GspiLibrary
{
    [Serializable]
    public class GspiDataFormatException : GspiException
    {
        public GspiDataFormatException() { }

        public GspiDataFormatException(string message) : base(message) { }

        /// <summary>
        /// Joins the message and the item's ToString text with a spaced dash, so "Bad value" and an
        /// item give "Bad value - " plus that item's text.
        /// </summary>
        public GspiDataFormatException(string message, Item invalidItem) : base(message + " - " + invalidItem.ToString()) { }

        /// <summary>
        /// Keeps the caught exception as the inner cause.
        /// </summary>
        public GspiDataFormatException(string message, Exception innerException) : base(message, innerException) { }
    }
}
