namespace Microsoft.CortanaAnalyticsUtilities
{
    /// <summary>
    /// Enum denoting the level at which the log originated
    /// </summary>
    public enum LogLevel
    { 
        /// <summary>
        /// Values rise with severity, so numeric comparison can filter by level.
        /// </summary>
        Debug = 0,
        Verbose = 1,
        Inform = 2,
        Warning = 3,
        Error = 4,
        Critical = 5

    };
}
