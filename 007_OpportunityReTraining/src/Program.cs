/*
 * Main runs one retraining pass in a fixed order. It parses the arguments, signs the application
 * in and reads a JSON settings secret from the key vault. It then opens the customer's blob
 * container and runs the training batch job through the batch client. When that job succeeds, it
 * calls RunUpdateResource with the retrained learner's location and with whether a reference
 * metric blob already exists. Any exception after parsing lands in the one catch, which prints it
 * and returns 1.
 */
namespace OpportunityReTraining
{
    using Microsoft.Azure.IdentityExtensions;
    using Microsoft.Azure.MachineLearning.Contracts;
    using Microsoft.Azure.UtilityExtensions;
    using Microsoft.CortanaAnalyticsUtilities;
    using Microsoft.WindowsAzure.Storage;
    using Microsoft.WindowsAzure.Storage.Auth;
    using Newtonsoft.Json.Linq;
    using Ookii.CommandLine;
    using System;

    /// <summary>
    /// Retrains the model on the customer's data with the settings kept in the vault, and patches the
    /// scoring web service when the new model scores better. Exits 0 when the job ran, 1 otherwise.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            var parser = new CommandLineParser(typeof(Arguments));
            Arguments arguments;
            try
            {
                arguments = (Arguments)parser.Parse(args);
            }
            catch (CommandLineArgumentException e)
            {
                Console.WriteLine(e.Message);
                parser.WriteUsageToConsole();
                return 1;
            }

            try
            {
                var authenticator = new ApplicationAuthenticator(arguments.AppClientId, arguments.AppKey);
                // Result blocks on the vault call, so a failure there surfaces as an
                // AggregateException. A key missing from the JSON reads as null and fails later,
                // where the value is used, for example in new Uri(null).
                var settings = JObject.Parse(KeyVaultUtils.GetSecret(authenticator, arguments.KeyVaultUrl, arguments.SecretName).Result.Value);
                string storageKey = (string)settings["StorageAccountKey"], containerName = (string)settings["ContainerName"];
                string learnerFile = (string)settings["ILearnerFile"], metricFile = (string)settings["MetricFile"], referenceMetricFile = (string)settings["ReferenceMetricFile"];

                // The true argument makes the account use HTTPS endpoints.
                var container = new CloudStorageAccount(new StorageCredentials(arguments.CustomerStorageName, storageKey), true)
                    .CreateCloudBlobClient().GetContainerReference(containerName);
                var client = new AzureMLBatchClient(new Uri((string)settings["TrainingEndpoint"]), (string)settings["TrainingApiKey"]);
                var blobs = client.GetTemporaryBlobsForBatchJob(container, (string)settings["InputFile"], learnerFile, metricFile);
                if (!client.ExecuteBatchJob(blobs.InputBlobLocationWithSasToken, blobs.OutputBlobLocationPairWithSasToken))
                {
                    Console.WriteLine("The training job failed.");
                    return 1;
                }

                // The retrained learner's location: scheme and host, container and blob, SAS query.
                var learner = BlobReference.CreateFromSasBlobUri(client.GetPredictionsOutputBlobLocations()["output2"]);
                // When the container has no reference metric blob, this is taken as the tenant's
                // first retraining and passed on as isNewTenant.
                bool isNewTenant = !container.GetBlockBlobReference(referenceMetricFile).Exists();
                client.RunUpdateResource(new Uri((string)settings["UpdateResourceUrl"]), (string)settings["UpdateResourceApiKey"],
                    arguments.CustomerStorageName, storageKey, containerName, metricFile, referenceMetricFile, learnerFile, learnerFile,
                    (string)settings["ModelName"], learner.RelativeLocation, learner.BaseLocation, learner.SasBlobToken, isNewTenant);
                // Only a ModelRetrainedStatus of 1 is reported as patched; both outcomes return 0,
                // because the job itself ran.
                Console.WriteLine(client.ModelRetrainedStatus == 1 ? "The model was retrained and patched." : "The model was left as it was.");
                return 0;
            }
            catch (Exception e)
            {
                // GetBaseException unwraps the AggregateException that Result raises, so the
                // message shown is the innermost cause.
                Console.WriteLine("The retraining job failed: " + e.GetBaseException().Message);
                return 1;
            }
        }
    }
}
