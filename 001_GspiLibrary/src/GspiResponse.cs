namespace GspiLibrary
{
    /// <summary>
    /// Class representing a GSPI response
    /// </summary>
    public class GspiResponse
    {
        /// <summary>
        /// Gets or sets the response status.
        /// </summary>
        /// <value>The response status.</value>
        public GspiMessageStatus ResponseStatus { get; set; }

        /// <summary>
        /// Gets or sets the GSPI message.
        /// </summary>
        /// <value>The GSPI message.</value>
        public GspiMessage GspiMessage { get; set; }
    }
}
