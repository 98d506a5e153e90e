extern alias V1;

namespace Tests
{
    using V1::Microsoft.CortanaAnalyticsUtilities;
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
                var client = new AzureMLBatchClient(scene.Workspace, "svc", "api-key");
                var blobs = client.GetTemporaryBlobsForBatchJob(scene.Container, "train.csv", "model.ilearner", "metric.csv");
                blobs.InputBlockBlob.UploadText("id,won\n1,1");

                Assert.True(client.ExecuteBatchJob(blobs.InputBlobLocationWithSasToken, blobs.OutputBlobLocationPairWithSasToken));

                Assert.Equal(blobs.OutputBlobLocationPairWithSasToken, client.GetPredictionsOutputBlobLocations());
                Assert.Equal("id,won\n1,1", blobs.MetricBlockBlob.DownloadText());
                Assert.Equal("id,won\n1,1", blobs.ILearnerBlockBlob.DownloadText());
            }
        }

        [Fact]
        public void RunUpdateResourcePatchesTheServiceOnAHigherAuc()
        {
            using (var root = new StandInRoot(served: true))
            {
                var scene = new MLScene(root);
                var client = new AzureMLBatchClient(scene.Workspace, "svc", "api-key");

                var printed = scene.Update(client.RunUpdateResource, "0.91", "0.85");

                Assert.Equal(1, client.ModelRetrainedStatus);
                Assert.Contains(OutputStrings.BetterAucScore, printed);
                Assert.Equal("Model [trained model]", (string)scene.Patch["Resources"][0]["Name"]);
            }
        }
    }
}
