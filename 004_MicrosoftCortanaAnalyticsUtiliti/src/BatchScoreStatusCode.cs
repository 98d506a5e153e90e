/*
 * Enumerates batch scoring job states; values count up from zero in declared order.
 */
namespace Microsoft.CortanaAnalyticsUtilities
{
    public enum BatchScoreStatusCode
    {
        NotStarted,
        Running,
        Failed,
        Cancelled,
        Finished,
    }
}
