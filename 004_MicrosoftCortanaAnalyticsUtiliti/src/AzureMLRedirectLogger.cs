using log4net;
using Microsoft.Azure.MachineLearning;
using System;

namespace Microsoft.CortanaAnalyticsUtilities
{
    /// <summary>
    /// Receives the messages of the AML runtime client and hands them on to the log the batch client uses.
    /// </summary>
    public class AzureMLRedirectLogger : Logger
    {
        private static readonly ILog Log = LogManager.GetLogger(AppDomain.CurrentDomain.FriendlyName);

        public override void Info(string message)
        {
            Log.Info(message);
        }

        public override void Error(string message)
        {
            Log.Error(message);
        }
    }
}
