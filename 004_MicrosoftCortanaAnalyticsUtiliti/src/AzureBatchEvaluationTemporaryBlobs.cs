using Microsoft.WindowsAzure.Storage.Blob;
using System;
using System.Collections.Generic;

namespace Microsoft.CortanaAnalyticsUtilities
{
    /// <summary>
    /// The input and output blobs of an evaluation batch job, with their SAS addresses.
    /// </summary>
    public class AzureBatchEvaluationTemporaryBlobs
    {
        public CloudBlockBlob InputBlockBlob { get; set; }
        public CloudBlockBlob OutputBlockBlob { get; set; }
        public Uri InputBlobLocationWithSasToken { get; set; }
        public Dictionary<string, Uri> OutputBlobLocationPairWithSasToken { get; set; }
        public string GUID { get; set; }
    }
}
