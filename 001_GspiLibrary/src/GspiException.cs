/*
 * Defines the library's exceptions: a general one with the three standard constructors, and a
 * subclass that also carries a GspiMessageStatus for callers to inspect.
 */
using System;

namespace GspiLibrary
{
    [Serializable]
    public class GspiException : Exception
    {
        public GspiException()
            : base()
        {

        }

        public GspiException(string message)
            : base(message)
        {

        }

        public GspiException(string message, Exception innerException)
            : base(message, innerException)
        {

        }
    }

    [Serializable]
    public class GspiMessageStatusException : GspiException
    {
        public GspiMessageStatusException()
            : base()
        {

        }

        public GspiMessageStatusException(string message)
            : base(message)
        {

        }

        /// <summary>
        /// Only this constructor and the status-only one set Status; the others leave it at the
        /// enum's default value.
        /// </summary>
        public GspiMessageStatusException(string message, GspiMessageStatus status)
            : base(message)
        {
            Status = status;
        }

        /// <summary>
        /// The status's ToString text becomes the exception message.
        /// </summary>
        public GspiMessageStatusException(GspiMessageStatus status)
            : base(status.ToString())
        {
            this.Status = status;
        }

        public GspiMessageStatusException(string message, Exception innerException)
            : base(message, innerException)
        {

        }

        /// <summary>
        /// Public setter, so Status can also be assigned after construction.
        /// </summary>
        public GspiMessageStatus Status
        {
            get;
            set;
        }
    }

}
