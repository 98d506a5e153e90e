// Stand-in for the storage client library (Microsoft.WindowsAzure.Storage, .Auth, .Blob) and the blob
// service behind it: the members the project's code calls. A blob lives at
// {root}/{account}.blob.core.windows.net/{container}/{blob} as the text itself. An account exists where its
// management record is (.../providers/Microsoft.Storage/storageAccounts/{account}.json): a shared key must be
// one of its keys; a shared access signature must verify with one of them, be within its times and grant
// what is done (r to read; w or c to write). 403 otherwise; 404 for an unknown account or a missing blob.
namespace Microsoft.WindowsAzure.Storage.Auth
{
    public class StorageCredentials
    {
        public StorageCredentials(string accountName, string keyValue)
        {
            AccountName = accountName;
            Key = keyValue;
        }

        public string AccountName { get; }
        public string Key { get; }
    }
}

namespace Microsoft.WindowsAzure.Storage
{
    using Microsoft.WindowsAzure.Storage.Auth;
    using Microsoft.WindowsAzure.Storage.Blob;
    using System;

    public class CloudStorageAccount
    {
        readonly StorageCredentials credentials;

        /// <param name="useHttps">the stand-in serves its blobs at https addresses either way</param>
        public CloudStorageAccount(StorageCredentials storageCredentials, bool useHttps)
        {
            credentials = storageCredentials;
        }

        public CloudBlobClient CreateCloudBlobClient() => new CloudBlobClient(credentials);
    }

    public class RequestResult
    {
        public int HttpStatusCode { get; set; }
    }

    public class StorageException : Exception
    {
        public StorageException(int status, string message) : base(message)
        {
            RequestInformation = new RequestResult { HttpStatusCode = status };
        }

        public RequestResult RequestInformation { get; }
    }
}

namespace Microsoft.WindowsAzure.Storage.Blob
{
    using Microsoft.WindowsAzure.Storage.Auth;
    using Newtonsoft.Json.Linq;
    using StandIn;
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;

    public class CloudBlobClient
    {
        readonly StorageCredentials credentials;

        internal CloudBlobClient(StorageCredentials credentials)
        {
            this.credentials = credentials;
        }

        public CloudBlobContainer GetContainerReference(string containerName) => new CloudBlobContainer(credentials, containerName);
    }

    public class CloudBlobContainer
    {
        readonly StorageCredentials credentials;
        readonly string name;

        internal CloudBlobContainer(StorageCredentials credentials, string name)
        {
            this.credentials = credentials;
            this.name = name;
        }

        public CloudBlockBlob GetBlockBlobReference(string blobName) => new CloudBlockBlob(credentials.AccountName, name, blobName, credentials.Key, null);
    }

    [Flags]
    public enum SharedAccessBlobPermissions
    {
        /// <summary>
        /// The library's enum also has Delete (4) and List (8), which this stub leaves out.
        /// </summary>
        None = 0,
        Read = 1,
        Write = 2,
        Add = 16,
        Create = 32
    }

    public class SharedAccessBlobPolicy
    {
        public SharedAccessBlobPermissions Permissions { get; set; }
        public DateTimeOffset? SharedAccessStartTime { get; set; }
        public DateTimeOffset? SharedAccessExpiryTime { get; set; }
    }

    public class CloudBlockBlob
    {
        const string Time = "yyyy-MM-ddTHH:mm:ssZ";
        readonly string account, container, name, key;
        readonly ILookup<string, string> sas;

        /// <summary>A blob reached through its address with a shared access signature.</summary>
        public CloudBlockBlob(Uri blobAbsoluteUri)
        {
            var path = Uri.UnescapeDataString(blobAbsoluteUri.AbsolutePath).Trim('/').Split(new[] { '/' }, 2);
            account = blobAbsoluteUri.Host.Split('.')[0];
            container = path[0];
            name = path.Last();
            sas = blobAbsoluteUri.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split(new[] { '=' }, 2)).ToLookup(p => p[0], p => Uri.UnescapeDataString(p.Last()));
        }

        internal CloudBlockBlob(string account, string container, string name, string key, ILookup<string, string> sas)
        {
            this.account = account;
            this.container = container;
            this.name = name;
            this.key = key;
            this.sas = sas;
        }

        public Uri Uri => new Uri("https://" + account + ".blob.core.windows.net/" + container + "/" + name);

        string Local => Store.PathOf(account + ".blob.core.windows.net/" + container + "/" + name);

        public string DownloadText()
        {
            Authorize("r");
            if (!File.Exists(Local))
            {
                throw new StorageException(404, "The blob " + container + "/" + name + " does not exist.");
            }
            return File.ReadAllText(Local);
        }

        public bool Exists()
        {
            Authorize("r");
            return File.Exists(Local);
        }

        public void UploadText(string content)
        {
            Authorize("wc");
            // The container's folder is made as needed, so an upload succeeds where no container
            // was ever created; the blob service answers 404 when the container does not exist.
            Directory.CreateDirectory(Path.GetDirectoryName(Local));
            File.WriteAllText(Local, content);
        }

        public string GetSharedAccessSignature(SharedAccessBlobPolicy policy)
        {
            var permissions = string.Concat(new[] { SharedAccessBlobPermissions.Read, SharedAccessBlobPermissions.Add, SharedAccessBlobPermissions.Create, SharedAccessBlobPermissions.Write }
                .Where(p => policy.Permissions.HasFlag(p)).Select(p => p.ToString().ToLowerInvariant()[0]));
            var start = (policy.SharedAccessStartTime ?? DateTimeOffset.UtcNow).UtcDateTime.ToString(Time, CultureInfo.InvariantCulture);
            var expiry = policy.SharedAccessExpiryTime.Value.UtcDateTime.ToString(Time, CultureInfo.InvariantCulture);
            // This token carries only sp, st, se and sig, signed over a string of this stub's own;
            // the library's token also has sv and sr and signs a different string.
            return "?sp=" + permissions + "&st=" + start + "&se=" + expiry + "&sig=" + Uri.EscapeDataString(Sign(key, permissions, start, expiry));
        }

        string Sign(string accountKey, string permissions, string start, string expiry)
        {
            using (var hmac = new HMACSHA256(Convert.FromBase64String(accountKey)))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(
                    permissions + "\n" + start + "\n" + expiry + "\n/" + account + "/" + container + "/" + name)));
            }
        }

        void Authorize(string anyOf)
        {
            var record = Store.Find("management.azure.com/subscriptions/*/resourceGroups/*/providers/Microsoft.Storage/storageAccounts/" + account + ".json").FirstOrDefault();
            if (record == null)
            {
                throw new StorageException(404, "The storage account " + account + " does not exist.");
            }
            var keys = Store.Read<JObject>(record)["keys"].Select(k => (string)k["value"]).ToList();
            Func<string, string> field = f => sas[f].FirstOrDefault();
            // With a shared key the request passes when the key equals one of the account's keys;
            // the service instead checks a signature made with the key.
            if (sas == null ? !keys.Contains(key)
                : !keys.Any(k => Sign(k, field("sp"), field("st"), field("se")) == field("sig"))
                  || DateTime.UtcNow < DateTime.Parse(field("st"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal)
                  || DateTime.UtcNow > DateTime.Parse(field("se"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal)
                  || field("sp").IndexOfAny(anyOf.ToCharArray()) < 0)
            {
                throw new StorageException(403, "The request to " + container + "/" + name + " is not authorized.");
            }
        }
    }
}
