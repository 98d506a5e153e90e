using Microsoft.WindowsAzure.Storage.Blob;
using System;
using System.Collections.Generic;

namespace Microsoft.CortanaAnalyticsUtilities
{
    /// <summary>
    /// The input, learner and metric blobs of a training batch job, with their SAS addresses.
    /// </summary>
    public class AzureBatchTrainingTemporaryBlobs
    {
        public CloudBlockBlob InputBlockBlob { get; set; }
        public CloudBlockBlob ILearnerBlockBlob { get; set; }
        public CloudBlockBlob MetricBlockBlob { get; set; }
        public Uri InputBlobLocationWithSasToken { get; set; }
        public Dictionary<string, Uri> OutputBlobLocationPairWithSasToken { get; set; }
    }
}
