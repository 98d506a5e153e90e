using Microsoft.Azure.MachineLearning;
using Microsoft.Azure.MachineLearning.Contracts;
using Microsoft.Azure.MachineLearning.Exceptions;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Auth;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Microsoft.CortanaAnalyticsUtilities
{
    /// <summary>
    /// This class creates an easy mechanism to call an Azure ML Web Service for Batch (Can be BES or RRS) by allowing the user to create a connection
    /// with REST API Key, then launch a batch job, extract the output and finally read the errors.
    /// </summary>
    public class AzureMLBatchClient
    {
        #region CONSTANTS
        /// <summary>
        /// The service location is by default, however in the future you may need to provide an alternative
        /// location, hence provide the constructor with a way to provide an alternative endpoint.
        /// </summary> 
        /// 
        private const string USSOUTHCENTRAL_AML_URL_HEADER = "ussouthcentral.services.azureml.net";
        #endregion CONSTANTS

        #region FIELDS
        /// <summary>
        /// The Azure unique ID which points to where your web service is.
        /// The Azure unique workspace ID where the web service resides
        /// The API key used to authenticate against the web service.
        /// The endpoint URI of the web service.
        /// The runtime client used to access the web service.
        /// Where AzureML will write logs out to
        /// </summary> 
        /// 
        private readonly string m_mlServiceEndpointId;
        private readonly string m_workspaceId;
        private readonly string m_mlServiceAPIKey;
        private readonly string m_endPointURI;
        private readonly RuntimeClient m_runtimeClient;
        private readonly AzureMLRedirectLogger m_redirectLogger;
        private Dictionary<string, string> mGlobalModelingParameters;
        private IDictionary<string, Uri> m_outputBlobLocations;
        /// <summary>
        /// Set to 1 after a successful model patch. Nothing here sets it back to 0.
        /// </summary>
        public int ModelRetrainedStatus { get; set; }
        #endregion FIELDS

        #region Constructors
        /// <summary>
        /// Constructor, which uses an already created runtime client
        /// </summary>   
        /// <param name="client">The runtime client to use to access the Azure ML service</param>  
        public AzureMLBatchClient(RuntimeClient client)
        {
            // This constructor sets only the runtime client, so the endpoint, key and logger
            // fields stay unset.
            if (client != null)
            {
                this.m_runtimeClient = client;
            }
            else
            {
                throw new ArgumentNullException("client");
            }
        }

        /// <summary>
        /// Constructor, which uses the given endpoint URI and API key
        /// </summary>   
        /// <param name="endpointToUse">The endpoint URI of the web service</param>  
        /// <param name="apiKey">The API key for the endpoint to use, note that Published Experiments can have two API Keys - primary and secondary</param>  
        public AzureMLBatchClient(Uri endpointToUse, string apiKey)
        {
            try
            {
                if (endpointToUse == null)
                {
                    // Don't allow null values, throw an exception.
                    throw new ArgumentNullException("endpointToUse");
                }

                // Unlike the other checks, an empty key is rejected here, not just a null one.
                if (string.IsNullOrEmpty(apiKey))
                {
                    // Don't allow null values, throw an exception.
                    throw new ArgumentNullException("apiKey");
                }
                this.m_endPointURI = endpointToUse.ToString();
                this.m_redirectLogger = new AzureMLRedirectLogger();
                this.m_mlServiceAPIKey = apiKey;
                this.m_runtimeClient = new RuntimeClient(m_endPointURI, m_mlServiceAPIKey, logger: this.m_redirectLogger);

            }
            catch (ArgumentNullException ex)
            {
                // The exception is logged and rethrown, so no object is created without a runtime
                // client or endpoint.
                AzureMLBatchClient.Log.Error(ex.Message);
                throw;
            }
        }


        /// <summary>
        /// Constructor, which builds the endpoint URI from the workspace and endpoint id
        /// </summary>   
        /// <param name="workspaceToUse">The AzureML workspace in which the Published Experiment (Web Service) is located</param>
        /// <param name="mlServiceEndPointId">The Published Experiment's (Web Service) Azure ML End Point Id</param>  
        /// <param name="mlServiceAPIKey">The Web Service's API Key.</param>  
        /// <param name="inputGlobalModelingParameters">Here you can override the global parameters of the Published Experiment, leave it to use the one provided by the creation of the experiment.</param>  
        /// <param name="regionLocationToUse">The AzureML data center against where the workspace is. By default this will be set to US South Central</param>  
        public AzureMLBatchClient
            (string workspaceToUse, string mlServiceEndPointId, string mlServiceAPIKey, Dictionary<string, string> inputGlobalModelingParameters = null, string regionLocationToUse = USSOUTHCENTRAL_AML_URL_HEADER, Logger logger = null)
        {
            // The identifiers are only checked for null. Empty strings pass through into the URI.
            if (workspaceToUse == null)
            {
                // Don't allow null values, throw an exception.
                throw new ArgumentNullException("workspaceToUse");
            }
            if (mlServiceAPIKey == null)
            {
                // Don't allow null values, throw an exception.
                throw new ArgumentNullException("mlServiceAPIKey");
            }
            if (mlServiceEndPointId == null)
            {
                // Don't allow null values, throw an exception.
                throw new ArgumentNullException("mlServiceEndPointId");
            }

            this.m_workspaceId = workspaceToUse;
            this.m_mlServiceAPIKey = mlServiceAPIKey;
            this.m_mlServiceEndpointId = mlServiceEndPointId;

            this.m_endPointURI = String.Format("https://{0}/workspaces/{1}/services/{2}", regionLocationToUse, this.m_workspaceId, this.m_mlServiceEndpointId);
            this.m_redirectLogger = new AzureMLRedirectLogger();
            this.m_runtimeClient = new RuntimeClient(this.m_endPointURI, this.m_mlServiceAPIKey, logger: this.m_redirectLogger);

            this.mGlobalModelingParameters = inputGlobalModelingParameters;
        }
        #endregion Constructors

        #region METHODS
        /// <summary>
        /// Gets the output blob locations ex posted by the batch job that just ran. You will typically use this function
        /// after calling ExecuteBatchJob
        /// </summary>
        /// <returns>A dictionary of outputs provided by the finished batch job</returns>
        public Dictionary<string, Uri> GetPredictionsOutputBlobLocations()
        {
            // Returns a copy so callers can't change the stored map. This expects a finished job
            // to have set the field first: while it is still null, the Dictionary copy constructor
            // throws ArgumentNullException.
            return new Dictionary<string, Uri>(m_outputBlobLocations);
        }
        /// <summary>
        /// Launch the batch job againt the published experiment. (This is the mist basic version of the caller)
        /// </summary>
        /// <param name="fullPathForInputWithSas">Full path including SAS token for input blob in blob storage</param>
        /// <param name="outputLocations">Locations to use for the outcome of the batch job</param>
        /// <returns>Whether the process was successfull or not. The user should refer to the logs for individual errors</returns>
        public bool ExecuteBatchJob(Uri fullPathForInputWithSas, Dictionary<string, Uri> outputLocations, Dictionary<string, string> globalParams = null)
        {
            try
            {
                if (fullPathForInputWithSas == null)
                {
                    throw new ArgumentNullException("fullPathForInputWithSas");
                }
                // An empty map is rejected as well as null, because the job needs at least one
                // output target.
                if ((outputLocations == null) || (outputLocations.Count == 0))
                {
                    throw new ArgumentNullException("outputLocations");
                }

                BlobReference input = BlobReference.CreateFromSasBlobUri(fullPathForInputWithSas);

                Dictionary<string, BlobReference> outputs = new Dictionary<string, BlobReference>();
                // Each output link must already carry its SAS token, since the blob reference is
                // built from that link alone.
                foreach (var key in outputLocations.Keys)
                {
                    outputs[key] = BlobReference.CreateFromSasBlobUri(outputLocations[key]);
                }

                return this.ExecuteBatchJob(input, outputs, globalParams);
            }
            catch (ArgumentNullException ex)
            {
                // Argument errors on this path are logged and turned into false instead of being
                // thrown.
                AzureMLBatchClient.Log.Error(ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Private member functionthat launches the batch job againt the published experiment. If you were to use this client to precisely control the blobs used
        /// this version of the caller will be appropriate
        /// </summary>
        /// <param name="inputBlob">The blob used as input to the batch job</param>
        /// <param name="outputLocations">Locations to use for the outcome of the batch job</param>
        /// <returns>Whether the process was successfull or not. The user should refer to the logs for individual errors</returns>
        private bool ExecuteBatchJob(BlobReference inputBlob, Dictionary<string, BlobReference> outputLocations = null, Dictionary<string, string> globalParams = null)
        {
            var request = new BatchJobRequest()
            {
                Input = inputBlob,
                Outputs = outputLocations,
                GlobalParameters = globalParams,
            };
            AzureMLBatchClient.Log.Debug("Asking AML to run a batch job with the following parameters:");
            AzureMLBatchClient.Log.Debug("    Input Blob:" + inputBlob.BaseLocation + inputBlob.RelativeLocation);
            foreach (var outputName in outputLocations.Keys)
            {
                AzureMLBatchClient.Log.Debug("    Output named: " + outputName + " blob: " + outputLocations[outputName].BaseLocation + outputLocations[outputName].RelativeLocation);
            }
            // Parameters given to the constructor take precedence. When they are set, the
            // globalParams passed to this call are ignored entirely, not merged.
            if (this.mGlobalModelingParameters != null)
            {
                request.GlobalParameters = this.mGlobalModelingParameters;
            }
            try
            {
                var job = m_runtimeClient.RegisterBatchJob(request);
                job.Start();

                // Blocks the calling thread until the service reports a terminal job state.
                var status = job.WaitForCompletion();
                if (status.JobState == JobState.Finished)
                {
                    Console.WriteLine(OutputStrings.MLJobComplete, job.Id, status.Results.Count);
                    foreach (KeyValuePair<string, Uri> output in status.Results)
                    {
                        AzureMLBatchClient.Log.Debug(
                            String.Format(
                            CultureInfo.CurrentCulture,
                            OutputStrings.ShowDetails,
                            output.Key,
                            output.Value.AbsoluteUri));
                        // Assigned on every loop pass, but always to the same Results map. It is
                        // stored only when the job finished, so other outcomes leave any earlier
                        // value in place.
                        this.m_outputBlobLocations = status.Results;
                    }
                }
                else if (status.JobState == JobState.Failed)
                {
                    AzureMLBatchClient.Log.Error(
                        String.Format(
                        CultureInfo.CurrentCulture,
                        OutputStrings.ModelFailLogger,
                        job.Id,
                        status.Details));
                    return false;
                }
                // Only a Finished job, whose results were just recorded, counts as success; a
                // cancelled one recorded none.
                return status.JobState == JobState.Finished;
            }
            catch (ArgumentException ex)
            {
                AzureMLBatchClient.Log.Error(
                    String.Format(
                        CultureInfo.CurrentCulture,
                        OutputStrings.ArugmentInvalid,
                        ex.ParamName,
                        ex.Message));
                // Argument errors are logged and then rethrown, so callers of this path see the
                // exception rather than a false return.
                throw;
            }
            catch (RuntimeException exception)
            {
                AzureMLBatchClient.Log.Error(
                    String.Format(
                        CultureInfo.CurrentCulture,
                        OutputStrings.RunTimeError,
                        exception.ErrorCode,
                        exception.Message));
                AzureMLBatchClient.Log.Error(OutputStrings.ShowError);
                foreach (RuntimeExceptionDetails details in exception.Details)
                {
                    AzureMLBatchClient.Log.Error(
                        String.Format(
                        CultureInfo.CurrentCulture,
                        OutputStrings.ShowDetails,
                        details.Code,
                        details.Message));
                }

                throw;
            }
            catch (Exception exception)
            {
                AzureMLBatchClient.Log.Error(
                    String.Format(
                    CultureInfo.CurrentCulture,
                    OutputStrings.ModelUnexpectedError,
                    exception.GetType().Name,
                    exception.Message));
                throw;
            }
        }

        /// <summary>
        /// Asks for a GUID and creates blobs to accommodateit. Then returns all these blobs
        /// I/O to be used with a batch caller of the AzureML Client
        /// </summary>
        /// <param name="tempCloudBlobContainer"> The cloud blob container where to create your blobs</param>
        /// <param name="fileSuffix">The file suffix to use for both blobs. All experiments assume a .csv at the end</param>
        /// <param name="inputPreferredName">The input name to use, note that it will automatically concatenate a GUID</param>
        /// <param name="outputPreferredName">The output name to use, note that it will automatically concatenate a GUID</param>
        /// <param name="useThisGuid">Null by default, you can provide an already created GUID. If you don't it will create one for you</param>
        /// <returns>An AzureBatchEvaluationTemporaryBlobs that has all three blobs in it</returns>
        public static AzureBatchEvaluationTemporaryBlobs GetTemporaryBlobsForBatchJob(
            CloudBlobContainer tempCloudBlobContainer,
            string fileSuffix = ".csv",
            string inputPreferredName = "input",
            string outputPreferredName = "output",
            string useThisGuid = null)
        {
            try
            {
                if (tempCloudBlobContainer == null)
                {
                    throw (new ArgumentNullException("tempCloudBlobContainer"));
                }

                //create an unique GUID
                string guid = (useThisGuid != null) ? useThisGuid : Guid.NewGuid().ToString().ToLower(
                            CultureInfo.CurrentCulture);

                var policyReadAccess = new SharedAccessBlobPolicy();
                policyReadAccess.Permissions = SharedAccessBlobPermissions.Read;
                // Access links stay valid for 24 hours from creation, so a job must read and write
                // within that window.
                policyReadAccess.SharedAccessExpiryTime = new DateTimeOffset(DateTime.UtcNow.AddHours(24));
                // Starting the access window five minutes in the past tolerates clock differences
                // between this machine and the storage service. Otherwise a freshly issued token
                // could be rejected as not yet valid.
                policyReadAccess.SharedAccessStartTime = new DateTimeOffset(DateTime.UtcNow.AddMinutes(-5));

                var policyWriteAccess = new SharedAccessBlobPolicy();
                // The output link grants write, add and create but no read, so the same link can't
                // be used to download the results.
                policyWriteAccess.Permissions = SharedAccessBlobPermissions.Write | SharedAccessBlobPermissions.Add | SharedAccessBlobPermissions.Create;
                policyWriteAccess.SharedAccessExpiryTime = new DateTimeOffset(DateTime.UtcNow.AddHours(24));
                policyWriteAccess.SharedAccessStartTime = new DateTimeOffset(DateTime.UtcNow.AddMinutes(-5));

                //create a blob
                CloudBlockBlob inputBlockBlob = tempCloudBlobContainer.GetBlockBlobReference(inputPreferredName + guid + fileSuffix);

                //get the SAS for the blob
                string sasContainerTokenInput = inputBlockBlob.GetSharedAccessSignature(policyReadAccess);

                //another for the other output
                CloudBlockBlob outputBlockBlob = tempCloudBlobContainer.GetBlockBlobReference(outputPreferredName + guid + fileSuffix);

                //get the SAS for the blob
                string sasContainerTokenOutput = outputBlockBlob.GetSharedAccessSignature(policyWriteAccess);

                Dictionary<string, Uri> OutputLocationWithSasToken = new Dictionary<string, Uri>();

                // The key "output1" must match the output name of the published experiment.
                OutputLocationWithSasToken["output1"] =
                    //here's the actual location for the blob w SAS
                    new Uri(outputBlockBlob.Uri.ToString() + sasContainerTokenOutput);

                //here's the actual location for the blob w SAS
                Uri InputLocationWithSasToken = new Uri(inputBlockBlob.Uri.ToString() + sasContainerTokenInput);

                AzureBatchEvaluationTemporaryBlobs returnThis = new AzureBatchEvaluationTemporaryBlobs();

                returnThis.InputBlockBlob = inputBlockBlob;
                returnThis.OutputBlockBlob = outputBlockBlob;
                returnThis.InputBlobLocationWithSasToken = InputLocationWithSasToken;
                returnThis.OutputBlobLocationPairWithSasToken = OutputLocationWithSasToken;
                returnThis.GUID = guid;

                return returnThis;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public AzureBatchTrainingTemporaryBlobs GetTemporaryBlobsForBatchJob(
            CloudBlobContainer tempCloudBlobContainer,
            string inputFileName, string iLearnerFile, string PerfMetricFile)
        {
            try
            {
                if (tempCloudBlobContainer == null)
                {
                    throw (new ArgumentNullException("tempCloudBlobContainer"));
                }
                // Every blob name here is used verbatim. No GUID is added, so repeated runs with
                // the same names overwrite earlier outputs.
                var policyReadAccess = new SharedAccessBlobPolicy();
                policyReadAccess.Permissions = SharedAccessBlobPermissions.Read;
                policyReadAccess.SharedAccessExpiryTime = new DateTimeOffset(DateTime.UtcNow.AddHours(24));
                policyReadAccess.SharedAccessStartTime = new DateTimeOffset(DateTime.UtcNow.AddMinutes(-5));

                var policyWriteReadAccess = new SharedAccessBlobPolicy();
                // The training outputs also allow read, unlike the scoring output, so the results
                // can be fetched through the same links.
                policyWriteReadAccess.Permissions = SharedAccessBlobPermissions.Read | SharedAccessBlobPermissions.Write | SharedAccessBlobPermissions.Add | SharedAccessBlobPermissions.Create;
                policyWriteReadAccess.SharedAccessExpiryTime = new DateTimeOffset(DateTime.UtcNow.AddHours(24));
                policyWriteReadAccess.SharedAccessStartTime = new DateTimeOffset(DateTime.UtcNow.AddMinutes(-5));

                var policyMetricWriteReadAccess = new SharedAccessBlobPolicy();
                policyMetricWriteReadAccess.Permissions = SharedAccessBlobPermissions.Read | SharedAccessBlobPermissions.Write | SharedAccessBlobPermissions.Add | SharedAccessBlobPermissions.Create;
                policyMetricWriteReadAccess.SharedAccessExpiryTime = new DateTimeOffset(DateTime.UtcNow.AddHours(24));
                policyMetricWriteReadAccess.SharedAccessStartTime = new DateTimeOffset(DateTime.UtcNow.AddMinutes(-5));

                //create a blob
                CloudBlockBlob inputBlockBlob = tempCloudBlobContainer.GetBlockBlobReference(inputFileName);

                //get the SAS for the blob
                string sasContainerTokenInput = inputBlockBlob.GetSharedAccessSignature(policyReadAccess);

                //another for the other output
                CloudBlockBlob ILearnerBlockBlob = tempCloudBlobContainer.GetBlockBlobReference(iLearnerFile);

                //get the SAS for the blob
                string sasContainerTokenOutput = ILearnerBlockBlob.GetSharedAccessSignature(policyWriteReadAccess);

                //another for the other output
                CloudBlockBlob MetricBlockBlob = tempCloudBlobContainer.GetBlockBlobReference(PerfMetricFile);

                //get the SAS for the blob
                string sasContainerTokenMetric = MetricBlockBlob.GetSharedAccessSignature(policyMetricWriteReadAccess);

                Dictionary<string, Uri> outputLocationWithSasToken = new Dictionary<string, Uri>();

                // The metric file goes to "output1" and the trained model to "output2". These keys
                // must match the training experiment's output names.
                outputLocationWithSasToken["output1"] =
                    //here's the actual location for the blob w SAS
                    new Uri(MetricBlockBlob.Uri.ToString() + sasContainerTokenMetric);

                outputLocationWithSasToken["output2"] =
                    //here's the actual location for the blob w SAS
                    new Uri(ILearnerBlockBlob.Uri.ToString() + sasContainerTokenOutput);

                //here's the actual location for the blob w SAS
                Uri inputLocationWithSasToken = new Uri(inputBlockBlob.Uri.ToString() + sasContainerTokenInput);

                AzureBatchTrainingTemporaryBlobs returnThis = new AzureBatchTrainingTemporaryBlobs();

                returnThis.InputBlockBlob = inputBlockBlob;
                returnThis.ILearnerBlockBlob = ILearnerBlockBlob;
                returnThis.MetricBlockBlob = MetricBlockBlob;
                returnThis.InputBlobLocationWithSasToken = inputLocationWithSasToken;
                returnThis.OutputBlobLocationPairWithSasToken = outputLocationWithSasToken;

                return returnThis;
            }
            catch (ArgumentNullException ex)
            {
                AzureMLBatchClient.Log.Error(ex.Message);
                // A null container yields null instead of an exception, so callers must check the
                // result.
                return null;
            }
        }

        /// <summary>
        /// Creates a GUID and a blob reference named after it.
        /// </summary>
        /// <param name="tempCloudBlobContainer"> The cloud blob container where to create your blob</param>
        /// <param name="fileSuffix">The file suffix to use for the blob</param>
        /// <param name="inputPreferredName">The input name to use, note that it will automatically concatenate a GUID</param>
        /// <returns>The block blob reference, or null if no container was given</returns>
        public CloudBlockBlob GetTemporaryBlobsForBatchJob(
            CloudBlobContainer tempCloudBlobContainer,
            string fileSuffix,
            string inputPreferredName)
        {
            try
            {
                if (tempCloudBlobContainer == null)
                {
                    throw (new ArgumentNullException("tempCloudBlobContainer"));
                }

                //create an unique GUID
                string guid = Guid.NewGuid().ToString().ToLower(
                            CultureInfo.CurrentCulture);

                // Only a blob reference is returned; no token is issued from this policy.
                var policyReadAccess = new SharedAccessBlobPolicy();
                policyReadAccess.Permissions = SharedAccessBlobPermissions.Read;
                policyReadAccess.SharedAccessExpiryTime = new DateTimeOffset(DateTime.UtcNow.AddHours(24));
                policyReadAccess.SharedAccessStartTime = new DateTimeOffset(DateTime.UtcNow.AddMinutes(-5));

                //create a blob
                CloudBlockBlob inputBlockBlob = tempCloudBlobContainer.GetBlockBlobReference(inputPreferredName + "-" + guid + "-" + fileSuffix);

                return inputBlockBlob;
            }
            catch (ArgumentNullException ex)
            {
                AzureMLBatchClient.Log.Error(ex.Message);
                return null;
            }
        }

        public void RunUpdateResource(Uri updateResourceBaseUrl, string updateResourceAPIKey, string strAccount, string key, string containerName, string newFile, string existingMetric, string strILearnerRetrain, string newILearnerFile, string ModelName, string strRelativePath, string strStorageAcc, string strSasToken, bool isNewTenant = false)
        {
            try
            {
                // For a new tenant there is no existing metric to compare against, so the
                // retrained model is patched in without any score check.
                if (isNewTenant)
                {
                    CompareAUC_Patching(updateResourceBaseUrl, updateResourceAPIKey, strAccount, key, containerName, existingMetric, newILearnerFile, ModelName, strRelativePath, strStorageAcc, strSasToken);
                }
                else
                {
                    CompareAUC_Patching(updateResourceBaseUrl, updateResourceAPIKey, strAccount, key, containerName, newFile, existingMetric, strILearnerRetrain, newILearnerFile, ModelName, strRelativePath, strStorageAcc, strSasToken);
                }
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        private void CompareAUC_Patching(Uri url, string apiKey, string strAccount, string key, string ContainerName, string newFile, string existingMetric, string striLearnerReTrain, string newiLearnerFile, string ModelName, string strRelativePath, string strStorageAcc, string strSasToken)
        {

            var cred = new StorageCredentials(strAccount, key);

            var account = new CloudStorageAccount(cred, true);

            var cloudBlobClient = account.CreateCloudBlobClient();

            CloudBlobContainer blobContainer = cloudBlobClient.GetContainerReference(ContainerName);

            CloudBlockBlob newMetricBlob = blobContainer.GetBlockBlobReference(newFile);

            string modelRetrainingAucScoreFileContent = newMetricBlob.DownloadText();

            CloudBlockBlob retrainedBlockBlob = blobContainer.GetBlockBlobReference(newiLearnerFile);

            string retrainedilearner = retrainedBlockBlob.DownloadText();

            CloudBlockBlob existingMetricBlob = blobContainer.GetBlockBlobReference(existingMetric);

            string existingMetricContent = existingMetricBlob.DownloadText();

            // Keeps a timestamped copy before any comparison. The name comes from
            // DateTime.UtcNow.ToString() in the current culture, so its format, and any characters
            // such as '/' or ':', depend on machine settings.
            CloudBlockBlob metricBackupBlob = blobContainer.GetBlockBlobReference(DateTime.UtcNow.ToString() + "_" + existingMetric);
            // The backup named after the existing metric holds the existing scores.
            metricBackupBlob.UploadText(existingMetricContent);

            CloudBlockBlob learnerBackupBlob = blobContainer.GetBlockBlobReference(DateTime.UtcNow.ToString() + "_" + newiLearnerFile);
            learnerBackupBlob.UploadText(retrainedilearner);

            // The metric file is read as CSV with a header on line 0. Only the first data row
            // counts, and the score sits in its fifth column. For example, a row "a,b,c,d,0.87"
            // yields 0.87. A file with no data row, or with fewer than five columns, throws an
            // index exception here.
            string[] lines = modelRetrainingAucScoreFileContent.Split('\n');
            string dataRow = lines[1];
            string[] columns = dataRow.Split(',');
            string aucScoreOfNewUpdatedFile = columns[4];

            // Parsing uses the invariant culture, so a value written as "0.87" parses the same
            // whatever the machine's decimal separator.
            double aucScoreOfNewUpdatedModelFile = Convert.ToDouble(aucScoreOfNewUpdatedFile
                , CultureInfo.InvariantCulture);
            string[] existingLines = existingMetricContent.Split('\n');
            string existingDataRow = existingLines[1];
            string[] existingColumns = existingDataRow.Split(',');
            string aucScoreOfExistingFiles = existingColumns[4];

            double aucScoreOfExistingModelFiles = Convert.ToDouble(aucScoreOfExistingFiles
                , CultureInfo.InvariantCulture);
            // The model is swapped only on a strictly higher score. A tie or a lower score leaves
            // the current metric file and the deployed model untouched.
            if (aucScoreOfNewUpdatedModelFile > aucScoreOfExistingModelFiles)
            {
                Console.WriteLine(OutputStrings.BetterAucScore);

                // Blocks until the PATCH completes. ModelRetrainedStatus is set to 1 only if the
                // service answers with a success code; only then is the reference metric file
                // overwritten with the new scores, so the next retraining is compared against the
                // deployed model.
                if (InvokeService(url, apiKey, strAccount, key, ContainerName, striLearnerReTrain, ModelName, strRelativePath, strStorageAcc, strSasToken).Result)
                {
                    existingMetricBlob.UploadText(modelRetrainingAucScoreFileContent);
                }
            }
            else if (aucScoreOfExistingModelFiles == aucScoreOfNewUpdatedModelFile)
            {
                Console.WriteLine(OutputStrings.EquivalentAucScore);
            }
            else
            {
                Console.WriteLine(OutputStrings.BelowParAucScore);
            }
        }

        private async Task<bool> InvokeService(Uri url, string apiKey, string strAccount, string key, string containerName, string striLearnerReTrain, string ModelName, string strRelativePath, string strStorageAcc, string strSasToken)
        {
            // Only one resource is replaced per call. Name must match the trainable resource name
            // in the web service for the update to apply.
            ResourceLocations resourceLocations = new ResourceLocations
            {
                Resources = new[] { new ResourceLocation { Name = ModelName, Location = new AzureBlobDataReference { BaseLocation = strStorageAcc, RelativeLocation = strRelativePath, SasBlobToken = strSasToken } } }
            };

            using (HttpClient client = new HttpClient())
            {
                // The web service API key is sent as a bearer token, not in a custom header.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

                // PATCH is built by name because HttpMethod has no predefined PATCH member in .NET
                // Framework 4.5.
                using (var request = new HttpRequestMessage(new HttpMethod("PATCH"), url))
                {
                    request.Content = new StringContent(JsonConvert.SerializeObject(resourceLocations), Encoding.UTF8, "application/json");
                    HttpResponseMessage response = await client.SendAsync(request);

                    if (response.IsSuccessStatusCode)
                    {
                        string result = await response.Content.ReadAsStringAsync();
                        Console.WriteLine("Result: {0}", result);
                        Console.WriteLine("Successfully Patched");
                        ModelRetrainedStatus = 1;
                    }
                    else
                    {
                        Console.WriteLine("Failed with status code: {0}", response.StatusCode);
                        string responseContent = await response.Content.ReadAsStringAsync();
                        Console.WriteLine(responseContent);
                    }

                    return response.IsSuccessStatusCode;
                }
            }
        }

        private void CompareAUC_Patching(Uri url, string apiKey, string strAccount, string key,
    string ContainerName, string striLearnerReTrain, string newiLearnerFile, string ModelName, string strRelativePath, string strStorageAcc, string strSasToken)
        {
            var cred = new StorageCredentials(strAccount, key);
            var account = new CloudStorageAccount(cred, true);
            var cloudBlobClient = account.CreateCloudBlobClient();
            CloudBlobContainer blobContainer = cloudBlobClient.GetContainerReference(ContainerName);
            CloudBlockBlob retrainedBlockBlob = blobContainer.GetBlockBlobReference(newiLearnerFile);
            string retrainedilearner = retrainedBlockBlob.DownloadText();
            CloudBlockBlob learnerBackupBlob = blobContainer.GetBlockBlobReference(DateTime.UtcNow.ToString() + "_" + newiLearnerFile);
            learnerBackupBlob.UploadText(retrainedilearner);
            // This path always patches, whatever the model's score.
            Log.Debug(OutputStrings.ModelPatchingStarted);

            InvokeService(url, apiKey, strAccount, key, ContainerName, striLearnerReTrain, ModelName, strRelativePath, strStorageAcc, strSasToken).Wait();
            Log.Debug(OutputStrings.ModelPatchingEnd);
        }
        #endregion METHODS

        #region PRIVATE_FIELDS

        // Log object to use for logging trace statements
        private static log4net.ILog Log = log4net.LogManager.GetLogger(System.AppDomain.CurrentDomain.FriendlyName);

        #endregion PRIVATE_FIELDS
    }
}
