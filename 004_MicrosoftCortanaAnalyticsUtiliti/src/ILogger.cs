namespace Microsoft.CortanaAnalyticsUtilities
{
    /// <summary>
    /// Interface declaring the basic loggging operations.
    /// </summary>
    internal interface ILogger
    {
        /// <summary>
        /// Each method writes the message at the matching LogLevel; the interface is internal to
        /// this assembly.
        /// </summary>
        void _debug(string message);
        void _info(string message);
        void _warning(string message);
        void _error(string message);
        void _critical(string message);
        void _verbose(string message);
    }
}
