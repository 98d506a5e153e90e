/*
 * Runs Azure Machine Learning batch jobs whose input and outputs are block blobs addressed by SAS
 * URIs, and pushes a retrained model to a web service with an HTTP PATCH. A caller builds the
 * client from a runtime client, an endpoint URI or workspace and service ids, then uses a
 * GetTemporaryBlobsForBatchJob overload to name blobs and sign their URIs. It passes those URIs to
 * ExecuteBatchJob, which registers, starts and waits for the job and, on success, stores the
 * result locations for GetPredictionsOutputBlobLocations to copy out. RunUpdateResource then backs
 * up blobs, optionally compares the AUC in two metric CSV blobs, and calls InvokeService, which
 * sets ModelRetrainedStatus on a successful PATCH.
 */
using log4net;
using Microsoft.Azure.MachineLearning;
using Microsoft.Azure.MachineLearning.Contracts;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.CortanaAnalyticsUtilities
{
    /// <summary>
    /// AzureMLBatchClient class to run AML batch jobs
    /// It also provides methods to support retry
    /// </summary>
    public class AzureMLBatchClient
    {
        private const string USSOUTHCENTRAL_AML_URL_HEADER = "ussouthcentral.services.azureml.net";
        /// <summary>
        /// This field and the workspace id are set only by the workspace constructor; the other
        /// constructors leave them null.
        /// </summary>
        private readonly string m_mlServiceEndpointId;
        private readonly string m_workspaceId;
        private readonly string m_mlServiceAPIKey;
        private readonly string m_endPointURI;
        /// <summary>
        /// The one object every batch job goes through; each constructor either sets it or throws.
        /// </summary>
        private readonly RuntimeClient m_runtimeClient;
        private readonly AzureMLRedirectLogger m_redirectLogger;
        /// <summary>
        /// When not null, these parameters replace whatever globalParams a caller passes to
        /// ExecuteBatchJob, so per-call parameters are ignored for a client built with them.
        /// </summary>
        private Dictionary<string, string> mGlobalModelingParameters;
        /// <summary>
        /// Stays null until a job finishes with at least one result, so
        /// GetPredictionsOutputBlobLocations has nothing to copy before that.
        /// </summary>
        private IDictionary<string, Uri> m_outputBlobLocations;
        /// <summary>
        /// The logger is named after the running application domain, so all instances in one
        /// process share it.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(AppDomain.CurrentDomain.FriendlyName);
        /// <summary>
        /// Return 1 when retrained , -1 if not retained
        /// </summary>
        public int ModelRetrainedStatus { get; set; }

        /// <summary>
        /// Initializes a new instance of the AzureMLBatchClient class.
        /// </summary>
        /// <param name="client">Existing AML runtime client</param>
        public AzureMLBatchClient(RuntimeClient client)
        {
            // Only the runtime client is kept; endpoint, key and logger fields stay null with this
            // constructor.
            if (client != null)
            {
                m_runtimeClient = client;
            }
            else
            {
                throw new ArgumentNullException("client");
            }
        }

        /// <summary>
        /// Initializes a new instance of the AzureMLBatchClient class.
        /// </summary>
        /// <param name="endpointToUse">AML endpoint to use.</param>
        /// <param name="apiKey">API key for AML endpoint.</param>
        public AzureMLBatchClient(Uri endpointToUse, string apiKey)
        {
            // Null arguments are logged and then thrown again, so no client is built without a
            // runtime client.
            try
            {
                if (endpointToUse == null)
                {
                    throw new ArgumentNullException("endpointToUse");
                }

                // Unlike the workspace constructor, an empty key is rejected here too, and it is
                // reported as ArgumentNullException.
                if (string.IsNullOrEmpty(apiKey))
                {
                    throw new ArgumentNullException("apiKey");
                }

                // The endpoint is used exactly as given, with no region or path added.
                m_endPointURI = endpointToUse.ToString();
                m_redirectLogger = new AzureMLRedirectLogger();
                m_mlServiceAPIKey = apiKey;
                m_runtimeClient = new RuntimeClient(m_endPointURI, m_mlServiceAPIKey, null, m_redirectLogger);
            }
            catch (ArgumentNullException e)
            {
                Log.Error(e.Message);
                throw;
            }
        }

        /// <summary>
        /// Initializes a new instance of the AzureMLBatchClient class.
        /// </summary>
        /// <param name="workspaceToUse">AML workspace to use</param>
        /// <param name="mlServiceEndPointId">AML service endpoint to use</param>
        /// <param name="mlServiceAPIKey">API key for AML endpoint.</param>
        /// <param name="inputGlobalModelingParameters">globalParam dictionary</param>
        /// <param name="regionLocationToUse">regionLocationToUse</param>
        /// <param name="logger">ILogger</param>
        public AzureMLBatchClient(string workspaceToUse,
            string mlServiceEndPointId,
            string mlServiceAPIKey,
            Dictionary<string, string> inputGlobalModelingParameters = null,
            string regionLocationToUse = USSOUTHCENTRAL_AML_URL_HEADER,
            Logger logger = null)
        {
            // Like the URI constructor, this one throws on null arguments. An empty string
            // passes the checks.
            if (workspaceToUse == null)
            {
                throw new ArgumentNullException("workspaceToUse");
            }
            if (mlServiceAPIKey == null)
            {
                throw new ArgumentNullException("mlServiceAPIKey");
            }
            if (mlServiceEndPointId == null)
            {
                throw new ArgumentNullException("mlServiceEndPointId");
            }

            this.m_workspaceId = workspaceToUse;
            this.m_mlServiceAPIKey = mlServiceAPIKey;
            this.m_mlServiceEndpointId = mlServiceEndPointId;
            this.m_endPointURI = @"https://" + regionLocationToUse
                    + @"/workspaces/" + this.m_workspaceId
                    + @"/services/" + this.m_mlServiceEndpointId;
            this.m_redirectLogger = new AzureMLRedirectLogger();
            this.m_runtimeClient = new RuntimeClient(this.m_endPointURI,
                this.m_mlServiceAPIKey,
                null,
                this.m_redirectLogger);
            // Kept by reference, so later changes the caller makes to this dictionary reach every
            // later job.
            mGlobalModelingParameters = inputGlobalModelingParameters;
        }

        /// <summary>
        /// Gets the output blob locations which contain prediction results from AML batch job.
        /// </summary>
        /// <returns>Output blob locations which contain prediction results from AML batch job.</returns>
        public Dictionary<string, Uri> GetPredictionsOutputBlobLocations()
        {
            // The copy keeps callers from changing the stored map. It requires a finished job
            // first: the Dictionary copy constructor throws ArgumentNullException when the field
            // is still null.
            return new Dictionary<string, Uri>(this.m_outputBlobLocations);
        }

        /// <summary>
        /// Executes the AML batch job with the link to the input CSV file, and outpuLocations
        /// Dictionary with key, value pair as name, output link location with SAS token
        /// </summary>
        /// <param name="fullPathForInputWithSas">The link to the input CSV file with SAS token</param>
        /// <param name="outputLocations">The link to the output blob container location</param>
        /// <returns>True when batch job has successfully ran.</returns>
        public bool ExecuteBatchJob(Uri fullPathForInputWithSas, Dictionary<string, Uri> outputLocations, Dictionary<string, string> globalParams = null)
        {
            // Only ArgumentNullException is turned into a false result here; every other exception
            // from the job run reaches the caller.
            try
            {
                if (fullPathForInputWithSas == null)
                {
                    throw new ArgumentNullException("fullPathForInputWithSas");
                }

                // An empty dictionary is refused like a null one, which keeps the private overload
                // from running with no outputs.
                if (outputLocations == null || outputLocations.Count == 0)
                {
                    throw new ArgumentNullException("outputLocations");
                }

                BlobReference inputBlob = BlobReference.CreateFromSasBlobUri(fullPathForInputWithSas);
                Dictionary<string, BlobReference> outputBlob = new Dictionary<string, BlobReference>();

                // Each output keeps its caller-given name as key, so the names passed in are the
                // ones the job uses for its outputs.
                foreach (string key in outputLocations.Keys)
                {
                    outputBlob[key] = BlobReference.CreateFromSasBlobUri(outputLocations[key]);
                }
                
                // The private overload rethrows ArgumentException after logging; an
                // ArgumentNullException raised there is a subtype, so it lands in the catch below
                // and becomes false as well.
                return this.ExecuteBatchJob(inputBlob, outputBlob, globalParams);
            }
            catch (ArgumentNullException e)
            {
                Log.Error(e.Message);
                return false;
            }
        }
        
        /// <summary>
        /// Does the actual run: builds the request, logs it, registers and starts the job, then
        /// blocks until it ends. It returns true for Finished, false otherwise, and logs then
        /// rethrows any exception.
        /// </summary>
        private bool ExecuteBatchJob(BlobReference inputBlob, Dictionary<string, BlobReference> outputLocations = null, Dictionary<string, string> globalParams = null)
        {
            var request = new BatchJobRequest()
            {
                Input = inputBlob,
                Outputs = outputLocations,
                GlobalParameters = globalParams
            };

            // Log the parameters used to execute the job on AML
            Log.Debug("Asking AML to run a batch job with the following parameters:");
            // Logs the three parts of the input reference joined together, including its token, at
            // Debug level.
            Log.Debug("    Input Blob:" + inputBlob.BaseLocation + inputBlob.RelativeLocation + inputBlob.SasBlobToken);
            // The public overload always passes a non-empty dictionary; a null one here would
            // throw before the job is sent.
            foreach (string keyname in outputLocations.Keys)
            {
                Log.Debug("    Output named: " + keyname + " blob: " + outputLocations[keyname].BaseLocation + outputLocations[keyname].RelativeLocation + outputLocations[keyname].SasBlobToken);
            }

            if (mGlobalModelingParameters != null)
            {
                // Set after the logging and after the request was built, so the client-level
                // parameters win over the per-call ones.
                request.GlobalParameters = mGlobalModelingParameters;
            }

            try
            {
                BatchJob job = this.m_runtimeClient.RegisterBatchJob(request);
                // Registration alone does not run the job; Start must follow before waiting.
                job.Start();

                // Blocks the calling thread until the job leaves its running states.
                var status = job.WaitForCompletion();
                if (status.JobState == JobState.Finished)
                {
                    // Completion goes to the console rather than the log, with the job id and the
                    // number of results.
                    Console.WriteLine(OutputStrings.MLJobComplete, job.Id, status.Results.Count);
                    foreach (var output in status.Results)
                    {
                        Log.Debug(string.Format(CultureInfo.CurrentCulture, OutputStrings.ShowDetails, output.Key, output.Value.AbsoluteUri));
                        // Set inside the loop, so a finished job with no results leaves the
                        // previous value, possibly null, in place.
                        m_outputBlobLocations = status.Results;
                    }
                }
                else if (status.JobState == JobState.Failed)
                {
                    // A failed job is logged with its details and reported as false instead of an
                    // exception.
                    Log.Error(string.Format(CultureInfo.CurrentCulture, OutputStrings.ModelFailLogger, job.Id, status.Details));
                    return false;
                }

                // Only a Finished job returns true; a cancelled one recorded no results.
                return status.JobState == JobState.Finished;
            }
            catch (ArgumentException e)
            {
                // Catch order matters: ArgumentException is matched before the general handler,
                // and all three handlers rethrow after logging, so only non-finished job states
                // yield false.
                Log.Error(string.Format(CultureInfo.CurrentCulture, OutputStrings.ArugmentInvalid, e.ParamName, e.Message));
                throw;
            }
            catch (Microsoft.Azure.MachineLearning.Exceptions.RuntimeException e)
            {
                // Log errors from AML API usage.
                Log.Error(string.Format(CultureInfo.CurrentCulture, OutputStrings.RunTimeError, e.ErrorCode, e.Message));
                Log.Error(OutputStrings.ShowError);
                // Every detail entry the service returned is logged on its own line after the
                // summary.
                foreach (var detail in e.Details)
                {
                    Log.Error(string.Format(CultureInfo.CurrentCulture, OutputStrings.ShowDetails, detail.Code, detail.Message));
                }

                throw;
            }
            catch (Exception e)
            {
                Log.Error(string.Format(CultureInfo.CurrentCulture, OutputStrings.ModelUnexpectedError, e.GetType().Name, e.Message));

                throw;
            }
        }

        /// <summary>
        /// Static and rethrows all failures unchanged, unlike the other two overloads, which log a
        /// null container and return null. Names both blobs by joining prefix, GUID and suffix with
        /// no separator: "input", a generated GUID and ".csv" give input&lt;guid&gt;.csv, and
        /// output&lt;guid&gt;.csv for the output. Passing useThisGuid lets a caller rebuild the
        /// same names later.
        /// </summary>
        public static AzureBatchEvaluationTemporaryBlobs GetTemporaryBlobsForBatchJob(CloudBlobContainer tempCloudBlobContainer, string fileSuffix = ".csv", string inputPreferredName = "input", string outputPreferredName = "output", string useThisGuid = null)
        {
            try
            {
                if (tempCloudBlobContainer == null)
                {
                    throw new ArgumentNullException("tempCloudBlobContainer");
                }

                // Create temporary block blob for AML Batch Job input and output
                string guid = useThisGuid != null ? useThisGuid : Guid.NewGuid().ToString().ToLower(CultureInfo.CurrentCulture);
                // AML only support block blobs for input and outputs specified as SAS
                SharedAccessBlobPolicy blobAccessPolicyForInput = new SharedAccessBlobPolicy();
                // The input token only allows reading, which is all the job needs from its input.
                blobAccessPolicyForInput.Permissions = SharedAccessBlobPermissions.Read;
                // Starting five minutes in the past keeps the token valid on a storage server
                // whose clock runs slightly behind this machine; both tokens last 24 hours.
                blobAccessPolicyForInput.SharedAccessStartTime = new DateTimeOffset(DateTime.UtcNow.AddMinutes(-5));
                blobAccessPolicyForInput.SharedAccessExpiryTime = new DateTimeOffset(DateTime.UtcNow.AddHours(24));

                SharedAccessBlobPolicy blobAccessPolicyForOutput = new SharedAccessBlobPolicy();
                // The output token allows creating and writing but not reading, so it cannot be
                // used to read the results back.
                blobAccessPolicyForOutput.Permissions = SharedAccessBlobPermissions.Add |
                    SharedAccessBlobPermissions.Create | SharedAccessBlobPermissions.Write;
                blobAccessPolicyForOutput.SharedAccessStartTime = new DateTimeOffset(DateTime.UtcNow.AddMinutes(-5));
                blobAccessPolicyForOutput.SharedAccessExpiryTime = new DateTimeOffset(DateTime.UtcNow.AddHours(24));

                CloudBlockBlob inputCloudBlockBlob = tempCloudBlobContainer.GetBlockBlobReference(inputPreferredName + guid + fileSuffix);
                // The token string is appended straight to the blob URI below, so the result is a
                // complete SAS URI.
                string sharedAccessSignatureOfInputBlob = inputCloudBlockBlob.GetSharedAccessSignature(blobAccessPolicyForInput);
                CloudBlockBlob outputCloudBlockBlob = tempCloudBlobContainer.GetBlockBlobReference(outputPreferredName + guid + fileSuffix);
                string sharedAccessSignatureOfOutputBlob = outputCloudBlockBlob.GetSharedAccessSignature(blobAccessPolicyForOutput);

                Dictionary<string, Uri> outputBlobAndLocation = new Dictionary<string, Uri>();
                // A single output keyed "output1", in the non-empty map shape that ExecuteBatchJob
                // requires.
                outputBlobAndLocation["output1"] = new Uri(outputCloudBlockBlob.Uri.ToString() + sharedAccessSignatureOfOutputBlob);

                Uri inputBlobLocationWithSasToken = new Uri(inputCloudBlockBlob.Uri.ToString() + sharedAccessSignatureOfInputBlob);

                AzureBatchEvaluationTemporaryBlobs returnValue = new AzureBatchEvaluationTemporaryBlobs();
                returnValue.InputBlockBlob = inputCloudBlockBlob;
                returnValue.OutputBlockBlob = outputCloudBlockBlob;
                returnValue.InputBlobLocationWithSasToken = inputBlobLocationWithSasToken;
                returnValue.OutputBlobLocationPairWithSasToken = outputBlobAndLocation;
                // The GUID is returned so the caller can find or delete both blobs afterwards.
                returnValue.GUID = guid;
                return returnValue;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Training variant: the caller supplies exact blob names, no GUID is added, and there are
        /// two outputs. A null container is logged and null is returned instead of throwing.
        /// </summary>
        public AzureBatchTrainingTemporaryBlobs GetTemporaryBlobsForBatchJob(CloudBlobContainer tempCloudBlobContainer, string inputFileName , string iLearnerFile, string PerfMetricFile)
        {
            try
            {
                if (tempCloudBlobContainer == null)
                {
                    throw new ArgumentNullException("tempCloudBlobContainer");
                }

                // AML only support block blobs for input and outputs specified as SAS
                SharedAccessBlobPolicy blobAccessPolicyForInput = new SharedAccessBlobPolicy();
                blobAccessPolicyForInput.Permissions = SharedAccessBlobPermissions.Read;
                blobAccessPolicyForInput.SharedAccessStartTime = new DateTimeOffset(DateTime.UtcNow.AddMinutes(-5));
                blobAccessPolicyForInput.SharedAccessExpiryTime = new DateTimeOffset(DateTime.UtcNow.AddHours(24));

                SharedAccessBlobPolicy blobAccessPolicyForOutput = new SharedAccessBlobPolicy();
                // Unlike the evaluation output token, both training output tokens also allow
                // reading.
                blobAccessPolicyForOutput.Permissions = SharedAccessBlobPermissions.Add |
                    SharedAccessBlobPermissions.Create | SharedAccessBlobPermissions.Read | SharedAccessBlobPermissions.Write;
                blobAccessPolicyForOutput.SharedAccessStartTime = new DateTimeOffset(DateTime.UtcNow.AddMinutes(-5));
                blobAccessPolicyForOutput.SharedAccessExpiryTime = new DateTimeOffset(DateTime.UtcNow.AddHours(24));

                SharedAccessBlobPolicy blobAccessPolicyForMetricOutput = new SharedAccessBlobPolicy();
                blobAccessPolicyForMetricOutput.Permissions = SharedAccessBlobPermissions.Add |
                    SharedAccessBlobPermissions.Create | SharedAccessBlobPermissions.Read | SharedAccessBlobPermissions.Write;
                blobAccessPolicyForMetricOutput.SharedAccessStartTime = new DateTimeOffset(DateTime.UtcNow.AddMinutes(-5));
                blobAccessPolicyForMetricOutput.SharedAccessExpiryTime = new DateTimeOffset(DateTime.UtcNow.AddHours(24));

                CloudBlockBlob inputCloudBlockBlob = tempCloudBlobContainer.GetBlockBlobReference(inputFileName);
                string sharedAccessSignatureOfInputBlob = inputCloudBlockBlob.GetSharedAccessSignature(blobAccessPolicyForInput);
                CloudBlockBlob ilearnerCloudBlockBlob = tempCloudBlobContainer.GetBlockBlobReference(iLearnerFile);
                string sharedAccessSignatureOfOutputBlob = ilearnerCloudBlockBlob.GetSharedAccessSignature(blobAccessPolicyForOutput);
                CloudBlockBlob metricCloudBlockBlob = tempCloudBlobContainer.GetBlockBlobReference(PerfMetricFile);
                string sharedAccessSignatureOfMetricBlob = metricCloudBlockBlob.GetSharedAccessSignature(blobAccessPolicyForMetricOutput);

                Dictionary<string, Uri> outputBlobAndLocation = new Dictionary<string, Uri>();
                // output1 is the metric blob and output2 the iLearner blob; the caller's job
                // outputs are matched to these keys.
                outputBlobAndLocation["output1"] = new Uri(metricCloudBlockBlob.Uri.ToString() + sharedAccessSignatureOfMetricBlob);
                outputBlobAndLocation["output2"] = new Uri(ilearnerCloudBlockBlob.Uri.ToString() + sharedAccessSignatureOfOutputBlob);

                Uri inputBlobLocationWithSasToken = new Uri(inputCloudBlockBlob.Uri.ToString() + sharedAccessSignatureOfInputBlob);

                AzureBatchTrainingTemporaryBlobs returnValue = new AzureBatchTrainingTemporaryBlobs();
                returnValue.InputBlockBlob = inputCloudBlockBlob;
                returnValue.ILearnerBlockBlob = ilearnerCloudBlockBlob;
                returnValue.MetricBlockBlob = metricCloudBlockBlob;
                returnValue.InputBlobLocationWithSasToken = inputBlobLocationWithSasToken;
                returnValue.OutputBlobLocationPairWithSasToken = outputBlobAndLocation;
                return returnValue;
            }
            catch (ArgumentNullException e)
            {
                Log.Error(e.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns only a blob reference, without any SAS token. Names it prefix-guid-suffix:
        /// "input" and ".csv" give input-&lt;guid&gt;-.csv, since the hyphen is added before the
        /// suffix too. A null container is logged and null is returned.
        /// </summary>
        public CloudBlockBlob GetTemporaryBlobsForBatchJob(CloudBlobContainer tempCloudBlobContainer, string fileSuffix, string inputPreferredName)
        {
            try
            {
                if (tempCloudBlobContainer == null)
                {
                    throw new ArgumentNullException("tempCloudBlobContainer");
                }

                // Create temporary block blob for AML Batch Job input and output
                string guid = Guid.NewGuid().ToString().ToLower(CultureInfo.CurrentCulture);
                // AML only support block blobs for input and outputs specified as SAS
                SharedAccessBlobPolicy blobAccessPolicyForInput = new SharedAccessBlobPolicy();
                blobAccessPolicyForInput.Permissions = SharedAccessBlobPermissions.Read;
                blobAccessPolicyForInput.SharedAccessStartTime = new DateTimeOffset(DateTime.UtcNow.AddMinutes(-5));
                blobAccessPolicyForInput.SharedAccessExpiryTime = new DateTimeOffset(DateTime.UtcNow.AddHours(24));

                CloudBlockBlob inputCloudBlockBlob = tempCloudBlobContainer.GetBlockBlobReference(inputPreferredName + "-" + guid + "-" + fileSuffix);
                return inputCloudBlockBlob;
            }
            catch (ArgumentNullException e)
            {
                Log.Error(e.Message);
                return null;
            }
        }

        /// <summary>
        /// Entry point for updating the deployed model. With isNewTenant the shorter overload
        /// patches without comparing scores; otherwise the longer overload compares AUC first and
        /// patches only on improvement.
        /// </summary>
        public void RunUpdateResource(Uri updateResourceBaseUrl, 
            string updateResourceAPIKey, 
            string strAccount, string key, 
            string containerName, string newFile, 
            string existingMetric, string strILearnerRetrain, 
            string newILearnerFile, string ModelName, 
            string strRelativePath, 
            string strStorageAcc, string strSasToken, bool isNewTenant=false)
        {
            try
            {
                // If model already exist in DB, please compare their AUC values for patch operation.
                if (isNewTenant)
                {
                    // This path does not use newFile or strILearnerRetrain.
                    CompareAUC_Patching(updateResourceBaseUrl, updateResourceAPIKey, strAccount, key, containerName, existingMetric, newILearnerFile, ModelName, strRelativePath, strStorageAcc, strSasToken);
                }
                else
                {
                    CompareAUC_Patching(updateResourceBaseUrl, updateResourceAPIKey, strAccount, key, containerName, newFile, existingMetric, strILearnerRetrain, newILearnerFile, ModelName, strRelativePath, strStorageAcc, strSasToken);
                }
            }
            catch (Exception)
            {
                // Rethrows unchanged, so storage, parsing and HTTP failures all reach the caller.
                throw;
            }
        }
        /// <summary>
        /// Compares the new and existing AUC, backs up the current metric and the new iLearner
        /// text, and patches the service only when the new AUC is strictly higher. All blob calls
        /// are synchronous and throw if a named blob is missing.
        /// </summary>
        private void CompareAUC_Patching(Uri url, string apiKey, string strAccount, string key, string ContainerName, string newFile, string existingMetric, string striLearnerReTrain, string newiLearnerFile, string ModelName,string strRelativePath, string strStorageAcc, string strSasToken)
        {
            StorageCredentials storageCredentials = new StorageCredentials(strAccount, key);
            // The second argument makes the account use HTTPS endpoints.
            CloudStorageAccount cloudStorageAccount = new CloudStorageAccount(storageCredentials, true);
            CloudBlobClient blobClient = cloudStorageAccount.CreateCloudBlobClient();
            var blobContainer = blobClient.GetContainerReference(ContainerName);

            // Get value from new AML run
            var newMetricBlob = blobContainer.GetBlockBlobReference(newFile);
            // The new metric file from the latest run; it supplies newAuc below.
            var newMetricOutput = newMetricBlob.DownloadText();

            var learnerBlob = blobContainer.GetBlockBlobReference(newiLearnerFile);
            var iLearnerText = learnerBlob.DownloadText();

            var statusBlob = blobContainer.GetBlockBlobReference(existingMetric);

            // The existing metric text is both the comparison baseline and the backup source.
            var statusText = statusBlob.DownloadText();
            // The backup name is prefixed with DateTime.UtcNow.ToString(), which follows the
            // current culture's format. The same file uploaded twice within one second maps to the
            // same name and is overwritten. This blob receives the existing metric text.
            var backUpMetricBlob = blobContainer.GetBlockBlobReference(DateTime.UtcNow.ToString() + "_" + existingMetric);

            // The backup is written before the comparison, so every call leaves a backup whatever
            // the outcome.
            backUpMetricBlob.UploadText(statusText);

            var backUpBlob = blobContainer.GetBlockBlobReference(DateTime.UtcNow.ToString() + "_" + newiLearnerFile);

            // The iLearner backup also uses the timestamp prefix, so repeated runs keep separate
            // copies unless they fall within the same second.
            backUpBlob.UploadText(iLearnerText);

            // Reads the fifth comma-separated field of the second line: for
            // "h1,h2,h3,h4,auc\n0.9,0.8,0.7,0.6,0.85" this gives 0.85. Invariant culture makes
            // "0.85" parse the same everywhere; a text with fewer than two lines or five fields
            // throws IndexOutOfRangeException.
            double newAuc = Convert.ToDouble(newMetricOutput.Split('\n')[1].Split(',')[4], CultureInfo.InvariantCulture);
            double existingAuc = Convert.ToDouble(statusText.Split('\n')[1].Split(',')[4], CultureInfo.InvariantCulture);

            // Upload AML results as "csv" file, then pick "auc" value for comparing
            if (newAuc > existingAuc)
            {
                // patching operations regarding retrained model.
                Console.WriteLine(OutputStrings.BetterAucScore);

                // Result blocks until the PATCH finishes. Any exception thrown inside
                // InvokeService reaches the caller wrapped in an AggregateException. The new metric
                // text is written over the existing metric blob only once the service is patched,
                // so later runs compare against the deployed model's score.
                if (InvokeService(url, apiKey, strAccount, key,
                ContainerName, striLearnerReTrain, ModelName, strRelativePath, strStorageAcc, strSasToken).Result)
                {
                    // On a failed PATCH the existing metric stays, so the next run still compares
                    // against the deployed model.
                    statusBlob.UploadText(newMetricOutput);
                }
            }
            // retrained model rejected because of their equivalent accuracy.
            else if (existingAuc == newAuc)
            {
                // Equal scores are rejected like lower ones; only the console message differs.
                Console.WriteLine(OutputStrings.EquivalentAucScore);
            }
            else
            {
                Console.WriteLine(OutputStrings.BelowParAucScore);
            }
        }

        /// <summary>
        /// Sends one PATCH naming ModelName with a blob location built from strStorageAcc,
        /// strRelativePath and strSasToken. It returns whether the status code was a success, and
        /// the storage account, key, container and striLearnerReTrain arguments play no part in the
        /// request.
        /// </summary>
        private async Task<bool> InvokeService(Uri url, string apiKey,
            string strAccount, string key, string containerName, string striLearnerReTrain, string ModelName, 
            string strRelativePath, string strStorageAcc, string strSasToken)
        {
            ResourceLocations resourceLocations = new ResourceLocations
            {
                Resources = new ResourceLocation[]
                {
                    new ResourceLocation
                    {
                        // The name must match a resource of the target service for the PATCH to
                        // take effect.
                        Name = ModelName,
                        Location = new AzureBlobDataReference
                        {
                            BaseLocation = strStorageAcc,
                            RelativeLocation = strRelativePath,
                            SasBlobToken = strSasToken
                        }
                    }
                }
            };

            // A new HttpClient per call, disposed when the PATCH completes.
            using (HttpClient client = new HttpClient())
            {
                // The API key is sent as a Bearer token.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                using (var request = new HttpRequestMessage(new HttpMethod("PATCH"), url))
                {
                    // The whole ResourceLocations object is serialized with Json.NET as the UTF-8
                    // JSON body.
                    request.Content = new StringContent(JsonConvert.SerializeObject(resourceLocations), Encoding.UTF8, "application/json");

                    HttpResponseMessage response = await client.SendAsync(request);

                    if (response.IsSuccessStatusCode)
                    {
                        string result = await response.Content.ReadAsStringAsync();
                        Console.WriteLine("Result: {0}", result);
                        Console.WriteLine("Successfully Patched");
                        // This class sets this property only here, and only on success; a failed
                        // PATCH leaves its previous value.
                        this.ModelRetrainedStatus = 1;
                    }
                    else
                    {
                        // A failed status code is only written to the console. No exception is
                        // raised; the caller learns of it from the returned false.
                        Console.WriteLine(string.Format(CultureInfo.CurrentCulture, "Failed with status code: {0}", response.StatusCode));
                        var responseContent = await response.Content.ReadAsStringAsync();
                        Console.WriteLine(responseContent);
                    }

                    // Both branches read the body before returning, so the console shows the
                    // service reply either way.
                    return response.IsSuccessStatusCode;
                }
            }
        }

        /// <summary>
        /// New-tenant path: backs up the iLearner text and patches at once, with no metric blobs
        /// read or compared.
        /// </summary>
        private void CompareAUC_Patching(Uri url, string apiKey, string strAccount, string key, string ContainerName, string striLearnerReTrain, string newiLearnerFile, string ModelName, string strRelativePath, string strStorageAcc, string strSasToken)
        {
            StorageCredentials storageCredentials = new StorageCredentials(strAccount, key);
            CloudStorageAccount cloudStorageAccount = new CloudStorageAccount(storageCredentials, true);
            CloudBlobClient blobClient = cloudStorageAccount.CreateCloudBlobClient();
            var blobContainer = blobClient.GetContainerReference(ContainerName);

            var learnerBlob = blobContainer.GetBlockBlobReference(newiLearnerFile);
            var iLearnerText = learnerBlob.DownloadText();
            
            // Same timestamp-prefixed backup naming as in the comparing overload.
            var backUpBlob = blobContainer.GetBlockBlobReference(DateTime.UtcNow.ToString() + "_" + newiLearnerFile);

            backUpBlob.UploadText(iLearnerText);

            Log.Debug(OutputStrings.ModelPatchingStarted);
            // Wait blocks until the PATCH ends and wraps any exception in an AggregateException;
            // the returned bool is not examined, so a non-success status shows only on the
            // console.
            InvokeService(url, apiKey, strAccount, key,
            ContainerName, striLearnerReTrain, ModelName, strRelativePath, strStorageAcc, strSasToken).Wait();
            // Logged after Wait returns, whether the PATCH succeeded or not.
            Log.Debug(OutputStrings.ModelPatchingEnd);
        }
    }
}
