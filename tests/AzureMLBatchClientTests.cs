namespace Tests
{
    using log4net.Appender;
    using log4net.Config;
    using Microsoft.Azure.MachineLearning;
    using Microsoft.Azure.MachineLearning.Exceptions;
    using Microsoft.CortanaAnalyticsUtilities;
    using Microsoft.WindowsAzure.Storage;
    using Microsoft.WindowsAzure.Storage.Auth;
    using Microsoft.WindowsAzure.Storage.Blob;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Xunit;

    /// <summary>A storage account and a web service seeded in a stand-in root, under names of their own.</summary>
    public class MLScene
    {
        /// <summary>
        /// The service lives at Host/workspaces/{Workspace}/services/svc, and the tests build
        /// clients from Workspace and "svc" alone yet find their jobs under this folder.
        /// </summary>
        public const string Host = "ussouthcentral.services.azureml.net";
        /// <summary>
        /// Base64 of the 64 bytes 1 to 64; it must be valid base64 because the storage stub decodes
        /// it as the HMAC key when it signs and checks shared access signatures.
        /// </summary>
        public static readonly string Key = Convert.ToBase64String(Enumerable.Range(1, 64).Select(i => (byte)i).ToArray());
        /// <summary>
        /// "acct" plus 16 hex digits gives 20 lowercase letters and digits, inside the 3 to 24 a
        /// storage account name allows; the random part keeps scenes apart.
        /// </summary>
        public readonly string Account = "acct" + Guid.NewGuid().ToString("N").Substring(0, 16);
        public readonly string Workspace = Guid.NewGuid().ToString("N");
        public readonly CloudBlobContainer Container;
        readonly StandInRoot root;

        public MLScene(StandInRoot root, bool withService = true)
        {
            this.root = root;
            // The storage stub finds an account by matching any subscription and resource group,
            // so the random subscription in the path does not matter; it reads only the "keys"
            // list, whose single value Key lets shared-key calls with Key pass.
            root.Seed("management.azure.com/subscriptions/" + Guid.NewGuid() + "/resourceGroups/rg/providers/Microsoft.Storage/storageAccounts/" + Account + ".json",
                JsonConvert.SerializeObject(new
                {
                    id = "/subscriptions/s/resourceGroups/rg/providers/Microsoft.Storage/storageAccounts/" + Account, name = Account,
                    type = "Microsoft.Storage/storageAccounts", location = "southcentralus", kind = "Storage", sku = new { name = "Standard_LRS" },
                    keys = new[] { new { keyName = "key1", value = Key, permissions = "Full" } }
                }));
            // A container named "data" reached with the account key, so uploads and downloads
            // through it pass the stub's key check rather than a signature check.
            Container = new CloudStorageAccount(new StorageCredentials(Account, Key), true).CreateCloudBlobClient().GetContainerReference("data");
            if (withService)
            {
                // Without this folder the tests expect the service to be unknown: the
                // refused-patch test builds its scene this way and looks for NotFound.
                Directory.CreateDirectory(Path.Combine(root.Folder, Service));
            }
        }

        public string Service => Host + "/workspaces/" + Workspace + "/services/svc";

        public string Endpoint => "https://" + Service;

        /// <summary>
        /// Empty rather than a failure when no job has run, so Assert.Empty can check that refused
        /// calls started nothing.
        /// </summary>
        public string[] Jobs => Directory.Exists(Path.Combine(root.Folder, Service, "jobs")) ? Directory.GetFiles(Path.Combine(root.Folder, Service, "jobs")) : new string[0];

        /// <summary>
        /// Single throws unless exactly one job file exists, so Job and JobId only serve tests that
        /// have run one job.
        /// </summary>
        public JObject Job => JObject.Parse(File.ReadAllText(Jobs.Single()));

        public string JobId => Path.GetFileNameWithoutExtension(Jobs.Single());

        public string Blob(string name) => Container.GetBlockBlobReference(name).DownloadText();

        /// <summary>
        /// One header and one row with the AUC last; Metric("0.91") ends in ",0.7,0.91", and the
        /// update tests compare these texts whole.
        /// </summary>
        public static string Metric(string auc) => "Algorithm,Accuracy,Precision,Recall,AUC\nBoosted tree,0.9,0.8,0.7," + auc;

        /// <summary>Seeds the metrics (where given) and the learner, then runs the update, returning what it printed.</summary>
        public string Update(Action<Uri, string, string, string, string, string, string, string, string, string, string, string, string, bool> update,
            string newAuc, string currentAuc, bool isNewTenant = false)
        {
            // Pairs with a null AUC are skipped, so the new-tenant test uploads no metric blobs at
            // all.
            foreach (var blob in new[] { new[] { "new.csv", newAuc }, new[] { "current.csv", currentAuc } }.Where(b => b[1] != null))
            {
                Container.GetBlockBlobReference(blob[0]).UploadText(Metric(blob[1]));
            }
            Container.GetBlockBlobReference("model.ilearner").UploadText("learner");
            // Three of these fixed arguments, the resource name, "data/model.ilearner" and the
            // account's blob address, are what the patch test later finds in the service's
            // resources record.
            return Printed(() => update(new Uri(Endpoint), "api-key", Account, Key, "data", "new.csv", "current.csv", "retrain", "model.ilearner",
                "Model [trained model]", "data/model.ilearner", "https://" + Account + ".blob.core.windows.net/", "?sp=r", isNewTenant));
        }

        /// <summary>
        /// Finds the one file anywhere under the account's blobs whose name ends in "_" plus the
        /// given name; Single fails on none or several.
        /// </summary>
        public string Backup(string name) => File.ReadAllText(Directory.GetFiles(Path.Combine(root.Folder, Account + ".blob.core.windows.net"), "*_" + name, SearchOption.AllDirectories).Single());

        /// <summary>
        /// The patch tests expect a successful update to write its Resources list to this record.
        /// </summary>
        public JObject Patch => JObject.Parse(root.Text(Service + "/resources.json"));

        public static string Printed(Action action)
        {
            var console = Console.Out;
            var printed = new StringWriter();
            Console.SetOut(printed);
            // Console.Out is put back in finally, so an exception from the action still leaves the
            // console as it was.
            try { action(); } finally { Console.SetOut(console); }
            return printed.ToString();
        }
    }

    public class AzureMLBatchClientTests
    {
        /// <summary>
        /// Global parameters given to the constructor win over those passed to ExecuteBatchJob: the
        /// job record shows threshold 0.7, not 0.1. The output is expected to hold the input's
        /// text, and the client to report the output locations it was given.
        /// </summary>
        [Fact]
        public void ExecuteBatchJobRunsTheJobWithTheConstructorsGlobalParameters()
        {
            using (var root = new StandInRoot())
            {
                var scene = new MLScene(root);
                var blobs = AzureMLBatchClient.GetTemporaryBlobsForBatchJob(scene.Container);
                blobs.InputBlockBlob.UploadText("id,score\n1,0.5");
                var client = new AzureMLBatchClient(scene.Workspace, "svc", "api-key", new Dictionary<string, string> { { "threshold", "0.7" } });
                var done = false;

                var printed = MLScene.Printed(() => done = client.ExecuteBatchJob(blobs.InputBlobLocationWithSasToken, blobs.OutputBlobLocationPairWithSasToken, new Dictionary<string, string> { { "threshold", "0.1" } }));

                Assert.True(done);
                Assert.Equal("id,score\n1,0.5", blobs.OutputBlockBlob.DownloadText());
                Assert.Equal(blobs.OutputBlobLocationPairWithSasToken, client.GetPredictionsOutputBlobLocations());
                Assert.Equal("Finished", (string)scene.Job["state"]);
                Assert.Equal("0.7", (string)scene.Job["globalParameters"]["threshold"]);
                Assert.Contains("Batch job " + scene.JobId + " finished with 1 outputs.", printed);
            }
        }

        [Fact]
        public void ConstructorsCheckTheirArgumentsAndEachStartsAJob()
        {
            using (var root = new StandInRoot())
            {
                var scene = new MLScene(root);
                // Each constructor is expected to name its missing argument; the apiKey case shows
                // an empty key counts as missing too.
                Assert.Equal("client", Assert.Throws<ArgumentNullException>(() => new AzureMLBatchClient((RuntimeClient)null)).ParamName);
                Assert.Equal("workspaceToUse", Assert.Throws<ArgumentNullException>(() => new AzureMLBatchClient(null, "svc", "key")).ParamName);
                Assert.Equal("mlServiceAPIKey", Assert.Throws<ArgumentNullException>(() => new AzureMLBatchClient(scene.Workspace, "svc", null)).ParamName);
                Assert.Equal("mlServiceEndPointId", Assert.Throws<ArgumentNullException>(() => new AzureMLBatchClient(scene.Workspace, null, "key")).ParamName);
                Assert.Equal("endpointToUse", Assert.Throws<ArgumentNullException>(() => new AzureMLBatchClient((Uri)null, "key")).ParamName);
                Assert.Equal("apiKey", Assert.Throws<ArgumentNullException>(() => new AzureMLBatchClient(new Uri(scene.Endpoint), "")).ParamName);

                // Both workspace-free constructors run against the scene's endpoint; two job files
                // afterwards show each started its own job.
                foreach (var client in new[] { new AzureMLBatchClient(new RuntimeClient(scene.Endpoint, "key")), new AzureMLBatchClient(new Uri(scene.Endpoint), "key") })
                {
                    var blobs = AzureMLBatchClient.GetTemporaryBlobsForBatchJob(scene.Container);
                    blobs.InputBlockBlob.UploadText("x");
                    Assert.True(client.ExecuteBatchJob(blobs.InputBlobLocationWithSasToken, blobs.OutputBlobLocationPairWithSasToken));
                    Assert.Equal("x", blobs.OutputBlockBlob.DownloadText());
                }
                Assert.Equal(2, scene.Jobs.Length);
            }
        }

        [Fact]
        public void ExecuteBatchJobRefusesMissingArgumentsAndReportsFailures()
        {
            using (var root = new StandInRoot())
            {
                var scene = new MLScene(root);
                // The MemoryAppender collects log4net events so the failure messages can be read;
                // ResetConfiguration at the end detaches it from log4net's global setup.
                var log = new MemoryAppender();
                BasicConfigurator.Configure(log);
                var client = new AzureMLBatchClient(scene.Workspace, "svc", "key");
                var blobs = AzureMLBatchClient.GetTemporaryBlobsForBatchJob(scene.Container);

                // A null input or an empty output map gives false before any job starts, as the
                // empty Jobs check confirms.
                Assert.False(client.ExecuteBatchJob(null, blobs.OutputBlobLocationPairWithSasToken));
                Assert.False(client.ExecuteBatchJob(blobs.InputBlobLocationWithSasToken, new Dictionary<string, Uri>()));
                Assert.Empty(scene.Jobs);

                // The input blob was never written, so the job fails.
                Assert.False(client.ExecuteBatchJob(blobs.InputBlobLocationWithSasToken, blobs.OutputBlobLocationPairWithSasToken));
                Assert.Equal("Failed", (string)scene.Job["state"]);
                var details = (string)scene.Job["details"];
                Assert.StartsWith("The input blob could not be read", details);
                // The client logs the failure, and the runtime client's own message reaches the same log.
                var logged = log.GetEvents().Select(e => e.RenderedMessage).ToList();
                Assert.Contains("Batch job " + scene.JobId + " failed: " + details, logged);
                Assert.Contains("Batch job " + scene.JobId + " failed. " + details, logged);

                var elsewhere = new AzureMLBatchClient("no-such-workspace", "svc", "key");
                // An unknown workspace is expected to surface as a RuntimeException with error
                // code NotFound, not as a false result.
                Assert.Equal("NotFound", Assert.Throws<RuntimeException>(() => elsewhere.ExecuteBatchJob(blobs.InputBlobLocationWithSasToken, blobs.OutputBlobLocationPairWithSasToken)).ErrorCode);
                log4net.LogManager.ResetConfiguration();
            }
        }

        [Fact]
        public void GetTemporaryBlobsForBatchJobNamesTheBlobsAndGrantsTheirAccess()
        {
            using (var root = new StandInRoot())
            {
                var scene = new MLScene(root, withService: false);
                // useThisGuid fixes the name, so the input blob becomes inputg1.csv in the "data"
                // container.
                var evaluation = AzureMLBatchClient.GetTemporaryBlobsForBatchJob(scene.Container, useThisGuid: "g1");
                Assert.Equal("https://" + scene.Account + ".blob.core.windows.net/data/inputg1.csv", evaluation.InputBlockBlob.Uri.ToString());
                evaluation.InputBlockBlob.UploadText("in");
                // These blobs are reached only through their signed addresses: the input may be
                // read but not written, the output written but not read, each refusal a 403.
                var input = new CloudBlockBlob(evaluation.InputBlobLocationWithSasToken);
                var output = new CloudBlockBlob(evaluation.OutputBlobLocationPairWithSasToken["output1"]);
                Assert.Equal("in", input.DownloadText());
                Assert.Equal(403, Assert.Throws<StorageException>(() => input.UploadText("x")).RequestInformation.HttpStatusCode);
                output.UploadText("out");
                Assert.Equal(403, Assert.Throws<StorageException>(() => output.DownloadText()).RequestInformation.HttpStatusCode);

                var client = new AzureMLBatchClient(scene.Workspace, "svc", "key");
                var training = client.GetTemporaryBlobsForBatchJob(scene.Container, "train.csv", "model.ilearner", "metric.csv");
                // "output1" is the metric, "output2" the learner; both can be written and read back.
                new CloudBlockBlob(training.OutputBlobLocationPairWithSasToken["output1"]).UploadText("metric");
                new CloudBlockBlob(training.OutputBlobLocationPairWithSasToken["output2"]).UploadText("learner");
                Assert.Equal("metric", new CloudBlockBlob(training.OutputBlobLocationPairWithSasToken["output1"]).DownloadText());
                Assert.Equal("learner", training.ILearnerBlockBlob.DownloadText());
                // The two-argument form is expected to build the name from the second argument, a
                // 36-character hyphenated GUID and the first argument.
                Assert.Matches("/data/input-[0-9a-f-]{36}-csv$", client.GetTemporaryBlobsForBatchJob(scene.Container, "csv", "input").Uri.ToString());

                // On a null container the static overload throws, while both instance overloads
                // are expected to return null.
                Assert.Throws<ArgumentNullException>(() => AzureMLBatchClient.GetTemporaryBlobsForBatchJob(null));
                Assert.Null(client.GetTemporaryBlobsForBatchJob(null, "a.csv", "b.ilearner", "c.csv"));
                Assert.Null(client.GetTemporaryBlobsForBatchJob(null, "csv", "input"));
            }
        }

        [Fact]
        public void RunUpdateResourcePatchesTheServiceOnAHigherAuc()
        {
            using (var root = new StandInRoot(served: true))
            {
                var scene = new MLScene(root);
                var client = new AzureMLBatchClient(scene.Workspace, "svc", "api-key");

                // 0.91 beats 0.85, so the status becomes 1, the new metrics replace current.csv,
                // and the old metrics and the learner are expected in backup copies.
                var printed = scene.Update(client.RunUpdateResource, "0.91", "0.85");

                Assert.Equal(1, client.ModelRetrainedStatus);
                Assert.Contains(OutputStrings.BetterAucScore, printed);
                Assert.Contains("Successfully Patched", printed);
                Assert.Equal(MLScene.Metric("0.91"), scene.Blob("current.csv"));
                Assert.Equal(MLScene.Metric("0.85"), scene.Backup("current.csv"));
                Assert.Equal("learner", scene.Backup("model.ilearner"));
                var resource = scene.Patch["Resources"].Single();
                Assert.Equal("Model [trained model]", (string)resource["Name"]);
                Assert.Equal("https://" + scene.Account + ".blob.core.windows.net/", (string)resource["Location"]["BaseLocation"]);
                Assert.Equal("data/model.ilearner", (string)resource["Location"]["RelativeLocation"]);
            }
        }

        /// <summary>
        /// An equal AUC (0.85 against 0.85) and a lower one (0.80) each print just the matching
        /// resource text and a newline, leave the status at 0 and current.csv unchanged, yet still
        /// back up the learner.
        /// </summary>
        [Theory]
        [InlineData("0.85", nameof(OutputStrings.EquivalentAucScore))]
        [InlineData("0.80", nameof(OutputStrings.BelowParAucScore))]
        public void RunUpdateResourceKeepsTheServiceOnAnEqualOrLowerAuc(string newAuc, string message)
        {
            using (var root = new StandInRoot())
            {
                var scene = new MLScene(root);
                var client = new AzureMLBatchClient(scene.Workspace, "svc", "api-key");

                var printed = scene.Update(client.RunUpdateResource, newAuc, "0.85");

                Assert.Equal(OutputStrings.ResourceManager.GetString(message) + Environment.NewLine, printed);
                Assert.Equal(0, client.ModelRetrainedStatus);
                Assert.Equal(MLScene.Metric("0.85"), scene.Blob("current.csv"));
                Assert.Equal("learner", scene.Backup("model.ilearner"));
            }
        }

        [Fact]
        public void RunUpdateResourcePatchesANewTenantsServiceWithoutComparing()
        {
            using (var root = new StandInRoot(served: true))
            {
                var scene = new MLScene(root);
                var client = new AzureMLBatchClient(scene.Workspace, "svc", "api-key");

                // With isNewTenant and no metric blobs nothing is compared: the service is still
                // patched and the status set to 1.
                scene.Update(client.RunUpdateResource, null, null, isNewTenant: true);

                Assert.Equal(1, client.ModelRetrainedStatus);
                Assert.Equal("learner", scene.Backup("model.ilearner"));
                Assert.Equal("Model [trained model]", (string)scene.Patch["Resources"][0]["Name"]);
            }
        }

        [Fact]
        public void RunUpdateResourceLeavesTheStatusWhenThePatchIsRefused()
        {
            using (var root = new StandInRoot(served: true))
            {
                // With no service folder the patch is answered NotFound; the status stays 0 and
                // current.csv is not replaced, though the new AUC is higher.
                var scene = new MLScene(root, withService: false);
                var client = new AzureMLBatchClient(scene.Workspace, "svc", "api-key");

                var printed = scene.Update(client.RunUpdateResource, "0.91", "0.85");

                Assert.Equal(0, client.ModelRetrainedStatus);
                Assert.Contains("Failed with status code: NotFound", printed);
                // The reference metric stays that of the deployed model.
                Assert.Equal(MLScene.Metric("0.85"), scene.Blob("current.csv"));
            }
        }

        [Fact]
        public void DictToDataTableMakesOneColumnPerKeyInOneRow()
        {
            // Two keys give two columns in the dictionary's order and a single row holding the
            // values.
            var table = Utils.DictToDataTable(new Dictionary<string, string> { { "Tenant", "contoso" }, { "Auc", "0.91" } });

            Assert.Equal(new[] { "Tenant", "Auc" }, table.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new object[] { "contoso", "0.91" }, table.Rows.Cast<System.Data.DataRow>().Single().ItemArray);
        }
    }
}
