/*
 * Exercises the AzureMLBatchClient reached through the V1 extern alias, covering constructor
 * checks, a batch job run on temporary blobs and RunUpdateResource. Each test builds an MLScene
 * over a StandInRoot inside a using block, so the root is disposed when the test ends. The update
 * tests pass the client's RunUpdateResource to scene.Update with a new metric text and a reference
 * metric text. They then check the printed output, ModelRetrainedStatus, the current and backup
 * metric blobs and the recorded patch.
 */
extern alias V1;

namespace Tests
{
    using V1::Microsoft.CortanaAnalyticsUtilities;
    using System;
    using System.Globalization;
    using System.Linq;
    using Xunit;

    /// <summary>The older AzureMLBatchClient of part 003: its jobs as the program joins them.</summary>
    public class AzureMLBatchClientV1Tests
    {
        [Fact]
        public void ExecuteBatchJobRunsATrainingJobOnItsTemporaryBlobs()
        {
            using (var root = new StandInRoot())
            {
                var scene = new MLScene(root);
                // The cast selects the constructor overload taking a Uri, and a null endpoint is
                // rejected naming endpointToUse.
                Assert.Equal("endpointToUse", Assert.Throws<ArgumentNullException>(() => new AzureMLBatchClient((Uri)null, "key")).ParamName);
                // An empty key is refused in the same way as a null one, with an
                // ArgumentNullException naming apiKey.
                Assert.Equal("apiKey", Assert.Throws<ArgumentNullException>(() => new AzureMLBatchClient(new Uri(scene.Endpoint), "")).ParamName);
                var client = new AzureMLBatchClient(scene.Workspace, "svc", "api-key");
                // The returned set holds the input blob, the output pair with SAS locations, the
                // metric blob and the ilearner blob named after these three file names.
                var blobs = client.GetTemporaryBlobsForBatchJob(scene.Container, "train.csv", "model.ilearner", "metric.csv");
                blobs.InputBlockBlob.UploadText("id,won\n1,1");

                // ExecuteBatchJob returns true, and GetPredictionsOutputBlobLocations afterwards
                // gives back the output pair it was handed.
                Assert.True(client.ExecuteBatchJob(blobs.InputBlobLocationWithSasToken, blobs.OutputBlobLocationPairWithSasToken));

                Assert.Equal(blobs.OutputBlobLocationPairWithSasToken, client.GetPredictionsOutputBlobLocations());
                // After the job, both the metric blob and the ilearner blob hold the uploaded
                // input text.
                Assert.Equal("id,won\n1,1", blobs.MetricBlockBlob.DownloadText());
                Assert.Equal("id,won\n1,1", blobs.ILearnerBlockBlob.DownloadText());
            }
        }

        [Fact]
        public void RunUpdateResourcePatchesTheServiceOnAHigherAucWhateverTheCulture()
        {
            using (var root = new StandInRoot(served: true))
            {
                var scene = new MLScene(root);
                var client = new AzureMLBatchClient(scene.Workspace, "svc", "api-key");
                var culture = CultureInfo.CurrentCulture;
                // Under de-DE the dot is the group separator, so a culture-sensitive parse would
                // read 0.9 as 9 and 0.85 as 85 and see no gain. The finally block restores the
                // culture even if Update throws.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                string printed;
                try { printed = scene.Update(client.RunUpdateResource, "0.9", "0.85"); } finally { CultureInfo.CurrentCulture = culture; }

                // A status of 1 means the higher AUC led to a patch.
                Assert.Equal(1, client.ModelRetrainedStatus);
                Assert.Contains(OutputStrings.BetterAucScore, printed);
                // The new metric 0.9 becomes current and the previous 0.85 is kept as the backup.
                Assert.Equal(MLScene.Metric("0.9"), scene.Blob("current.csv"));
                Assert.Equal(MLScene.Metric("0.85"), scene.Backup("current.csv"));
                // Single requires exactly one resource in the patch body.
                var resource = scene.Patch["Resources"].Single();
                Assert.Equal("Model [trained model]", (string)resource["Name"]);
                Assert.Equal("https://" + scene.Account + ".blob.core.windows.net/", (string)resource["Location"]["BaseLocation"]);
                Assert.Equal("data/model.ilearner", (string)resource["Location"]["RelativeLocation"]);
            }
        }

        [Fact]
        public void RunUpdateResourceKeepsTheReferenceMetricWhenThePatchIsRefused()
        {
            using (var root = new StandInRoot(served: true))
            {
                var scene = new MLScene(root, withService: false);
                var client = new AzureMLBatchClient(scene.Workspace, "svc", "api-key");

                // The patch fails with NotFound even though 0.91 is above 0.85.
                Assert.Contains("Failed with status code: NotFound", scene.Update(client.RunUpdateResource, "0.91", "0.85"));

                // A refused patch leaves the status at 0 and keeps 0.85 as the current reference
                // metric.
                Assert.Equal(0, client.ModelRetrainedStatus);
                Assert.Equal(MLScene.Metric("0.85"), scene.Blob("current.csv"));
            }
        }
    }
}
