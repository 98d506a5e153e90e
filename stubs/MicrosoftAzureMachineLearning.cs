// Stand-in for the Machine Learning batch execution client library (Microsoft.Azure.MachineLearning,
// .Contracts, .Exceptions) and the web service behind it: the members the project's code calls. A web service
// exists where its folder {root}/{endpoint host}/{endpoint path} exists; its batch jobs are recorded at
// {endpoint}/jobs/{id}.json. The stand-in experiment passes its input through: a job reads its input blob
// through its SAS address and writes that text to each named output through theirs.
namespace Microsoft.Azure.MachineLearning
{
    using Microsoft.Azure.MachineLearning.Contracts;
    using Microsoft.Azure.MachineLearning.Exceptions;
    using Microsoft.WindowsAzure.Storage;
    using Microsoft.WindowsAzure.Storage.Blob;
    using StandIn;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>Where the client writes its messages.</summary>
    public abstract class Logger
    {
        public abstract void Info(string message);
        public abstract void Error(string message);
    }

    public class RuntimeClient
    {
        readonly string service;
        readonly Logger logger;

        /// <param name="options">not read by the stand-in (the project passes none)</param>
        public RuntimeClient(string endpoint, string apiKey, object options = null, Logger logger = null)
        {
            var uri = new Uri(endpoint);
            service = uri.Host + uri.AbsolutePath;
            this.logger = logger;
        }

        public BatchJob RegisterBatchJob(BatchJobRequest request)
        {
            if (!Directory.Exists(Store.PathOf(service)))
            {
                var message = "There is no web service at " + service + ".";
                logger?.Error(message);
                throw new RuntimeException("NotFound", message, new RuntimeExceptionDetails { Code = "WebServiceNotFound", Message = message });
            }
            var job = new BatchJob(service + "/jobs/" + Guid.NewGuid().ToString("N") + ".json", logger);
            Store.Write(job.Address, new BatchJob.Record
            {
                State = JobState.NotStarted,
                Input = Address(request.Input),
                Outputs = request.Outputs.ToDictionary(o => o.Key, o => Address(o.Value)),
                GlobalParameters = request.GlobalParameters
            });
            logger?.Info("Registered batch job " + job.Id + " on " + service + ".");
            return job;
        }

        static string Address(BlobReference blob) => blob.BaseLocation + blob.RelativeLocation + blob.SasBlobToken;
    }

    public class BatchJob
    {
        internal class Record
        {
            public JobState State { get; set; }
            public string Input { get; set; }
            public Dictionary<string, string> Outputs { get; set; }
            public IDictionary<string, string> GlobalParameters { get; set; }
            public string Details { get; set; }
        }

        readonly Logger logger;

        internal BatchJob(string address, Logger logger)
        {
            Address = address;
            this.logger = logger;
        }

        internal string Address { get; }

        public string Id => Path.GetFileNameWithoutExtension(Address);

        /// <summary>Runs the job to its end.</summary>
        public void Start()
        {
            // In this stub Start runs the whole job, reading the input and writing every output
            // before it returns; in the library Start only submits the job to the service.
            var record = Store.Read<Record>(Address);
            var failure = "The input blob could not be read";
            try
            {
                var text = new CloudBlockBlob(new Uri(record.Input)).DownloadText();
                foreach (var output in record.Outputs)
                {
                    failure = "The output " + output.Key + " could not be written";
                    new CloudBlockBlob(new Uri(output.Value)).UploadText(text);
                }
                record.State = JobState.Finished;
            }
            catch (StorageException e)
            {
                record.State = JobState.Failed;
                record.Details = failure + ": " + e.Message;
            }
            Store.Write(Address, record);
            if (record.State == JobState.Failed)
            {
                logger?.Error("Batch job " + Id + " failed. " + record.Details);
            }
            else
            {
                logger?.Info("Batch job " + Id + " finished.");
            }
        }

        /// <summary>
        /// Returns at once with the recorded state; the library's WaitForCompletion blocks, polling
        /// the job's status until it finishes or fails.
        /// </summary>
        public BatchJobStatus WaitForCompletion()
        {
            var record = Store.Read<Record>(Address);
            return new BatchJobStatus
            {
                JobState = record.State,
                Details = record.Details,
                Results = record.State == JobState.Finished ? record.Outputs.ToDictionary(o => o.Key, o => new Uri(o.Value)) : new Dictionary<string, Uri>()
            };
        }
    }
}

namespace Microsoft.Azure.MachineLearning.Contracts
{
    using System;
    using System.Collections.Generic;

    public enum JobState
    {
        NotStarted,
        Failed,
        Finished
    }

    public class BlobReference
    {
        public string BaseLocation { get; set; }
        public string RelativeLocation { get; set; }
        public string SasBlobToken { get; set; }

        /// <summary>"https://host/" + "container/blob" + "?sas" of a blob address with its signature.</summary>
        public static BlobReference CreateFromSasBlobUri(Uri sasBlobUri)
        {
            if (string.IsNullOrEmpty(sasBlobUri.Query))
            {
                throw new ArgumentException("The blob address carries no shared access signature.", "sasBlobUri");
            }
            return new BlobReference
            {
                BaseLocation = sasBlobUri.GetLeftPart(UriPartial.Authority) + "/",
                RelativeLocation = sasBlobUri.AbsolutePath.TrimStart('/'),
                SasBlobToken = sasBlobUri.Query
            };
        }
    }

    public class BatchJobRequest
    {
        public BlobReference Input { get; set; }
        public IDictionary<string, BlobReference> Outputs { get; set; }
        public IDictionary<string, string> GlobalParameters { get; set; }
    }

    public class BatchJobStatus
    {
        public JobState JobState { get; set; }
        public IDictionary<string, Uri> Results { get; set; }
        public string Details { get; set; }
    }

    public class AzureBlobDataReference
    {
        public string BaseLocation { get; set; }
        public string RelativeLocation { get; set; }
        public string SasBlobToken { get; set; }
    }

    public class ResourceLocation
    {
        public string Name { get; set; }
        public AzureBlobDataReference Location { get; set; }
    }

    public class ResourceLocations
    {
        public ResourceLocation[] Resources { get; set; }
    }
}

namespace Microsoft.Azure.MachineLearning.Exceptions
{
    using System;
    using System.Collections.Generic;

    public class RuntimeExceptionDetails
    {
        public string Code { get; set; }
        public string Message { get; set; }
    }

    public class RuntimeException : Exception
    {
        public RuntimeException(string errorCode, string message, params RuntimeExceptionDetails[] details) : base(message)
        {
            ErrorCode = errorCode;
            Details = details;
        }

        public string ErrorCode { get; }
        public IList<RuntimeExceptionDetails> Details { get; }
    }
}
