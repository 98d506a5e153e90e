/*
 * Declares storage account operations scoped by a settable resource group, subscription id and
 * authenticator, with accounts addressed by name within that scope.
 */
namespace Microsoft.Azure.ManagementExtensions
{
    using Microsoft.Azure.IdentityExtensions;
    using Microsoft.Azure.Management.Storage.Models;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    public interface IStorageOps
    {
        string ResourceGroupName { get; set; }
        IAuthenticator Authenticator { get; set; }
        string SubscriptionId { get; set; }
        /// <summary>
        /// Tags has no default, so callers must pass it, possibly as null. Sku and kind may be
        /// omitted.
        /// </summary>
        Task<StorageAccount> NewStorageAccountAsync(string accountName, string location, IDictionary<string, string> tags, SkuName sku = SkuName.StandardLRS, Kind kind = Kind.Storage);
        Task<StorageAccount> GetStorageAccountAsync(string accountName);
        Task DeleteStorageAccountAsync(string accountName);
        Task<IList<StorageAccountKey>> GetStorageAccountKeysAsync(string accountName);
    }
}
