namespace Microsoft.CortanaAnalyticsUtilities
{
    /// <summary>
    /// Specifies the type of the logger
    /// </summary>
    public enum LogType
    { 
        /// <summary>
        /// Explicit values keep each logger kind stable if members are reordered.
        /// </summary>
        ConsoleWriter = 0,
        File = 1,
        Memory = 2,
        MemoryBufferedBlob = 3
    }
}
