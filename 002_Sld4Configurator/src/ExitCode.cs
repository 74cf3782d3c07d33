namespace Sld4Configurator
{
    /// <summary>
    /// Enum ExitCode
    /// </summary>
    public enum ExitCode
    {
        /// <summary>
        /// The success
        /// </summary>
        Success = 0,
        /// <summary>
        /// The failure
        /// </summary>
        Failure = 1
    }
}
