using Microsoft.Azure.IdentityExtensions;
using Microsoft.Azure.Management.Storage;
using Microsoft.Azure.Management.Storage.Models;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Microsoft.Azure.ManagementExtensions
{
    /// <summary>
    /// This interface defines tthe minimal set of operations that a IStorageOps object must
    /// implement
    /// </summary>
    public interface IStorageOps
    {
        IAuthenticator Authenticator { get; set; }
        /// <summary>
        /// Every account operation runs inside this resource group, so it has to be set before any
        /// call is made.
        /// </summary>
        string ResourceGroupName { get; set; }
        string SubscriptionId { get; set; }

        Task DeleteStorageAccountAsync(string accountName);
        Task<StorageAccount> GetStorageAccountAsync(string accountName);
        Task<IList<StorageAccountKey>> GetStorageAccountKeysAsync(string accountName);
        /// <summary>
        /// Unless the caller passes other values, a new account uses the StandardLRS SKU and the
        /// Storage kind.
        /// </summary>
        Task<StorageAccount> NewStorageAccountAsync(string location, string storageName, IDictionary<string, string> tags, SkuName sku = SkuName.StandardLRS, Kind kind = Kind.Storage);
    }
}
