/*
 * Manages storage accounts through the Azure Storage management client. Each instance method first
 * asks Authenticator for a token for the management endpoint. It then passes that token, with the
 * instance's SubscriptionId and ResourceGroupName, to the static overload of the same name. So
 * Authenticator, SubscriptionId and ResourceGroupName must all be set before any instance call.
 * The static overloads can also be called directly with an existing token; each builds a fresh
 * client, makes one service call and disposes the client.
 */
namespace Microsoft.Azure.ManagementExtensions
{
    using Microsoft.Azure.IdentityExtensions;
    using Microsoft.Azure.Management.Storage;
    using Microsoft.Azure.Management.Storage.Models;
    using Microsoft.Rest;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Threading.Tasks;

    public class StorageOps : IStorageOps
    {
        public string ResourceGroupName { get; set; }

        public IAuthenticator Authenticator { get; set; }

        public string SubscriptionId { get; set; }

        public async Task<StorageAccount> NewStorageAccountAsync(string accountName, string location, IDictionary<string, string> tags, SkuName sku=SkuName.StandardLRS, Kind kind=Kind.Storage)
        {
            // A null Authenticator makes this line throw before any request is sent. The
            // AccessToken of the result is what the static overload wraps in TokenCredentials.
            var authResult = await Authenticator.Authenticate("https://management.core.windows.net/");

            // Sku and kind are forwarded unchanged, so the defaults that apply are the ones on
            // this method's own signature.
            return await NewStorageAccountAsync(authResult.AccessToken, this.SubscriptionId, this.ResourceGroupName, accountName, location, tags, sku, kind);
        }

        public async Task<StorageAccount> GetStorageAccountAsync(string accountName)
        {
            var authResult = await Authenticator.Authenticate("https://management.core.windows.net/");

            return await GetStorageAccountAsync(authResult.AccessToken, this.SubscriptionId, this.ResourceGroupName, accountName);
        }

        public async Task DeleteStorageAccountAsync(string accountName)
        {
            var authResult = await Authenticator.Authenticate("https://management.core.windows.net/");

            await DeleteStorageAccountAsync(authResult.AccessToken, this.SubscriptionId, this.ResourceGroupName, accountName);
        }

        public async Task<IList<StorageAccountKey>> GetStorageAccountKeysAsync(string accountName)
        {
            var authResult = await Authenticator.Authenticate("https://management.core.windows.net/");

            return await GetStorageAccountKeysAsync(authResult.AccessToken, this.SubscriptionId, this.ResourceGroupName, accountName);
        }

        /// <summary>
        /// Builds the create parameters from location, tags, kind and a Sku wrapping the given sku
        /// name. The resource group and account name identify the account to create.
        /// </summary>
        public static async Task<StorageAccount> NewStorageAccountAsync(string accessToken, string subscriptionId,
            string resourceGroupName, string accountName, string location, IDictionary<string, string> tags, SkuName sku = SkuName.StandardLRS,
            Kind kind = Kind.Storage)
        {
            // SubscriptionId on the client scopes the request to that subscription. The empty
            // DelegatingHandler array adds no handlers to the HTTP pipeline. The using block
            // disposes the client once the awaited call completes or throws.
            using (var client = new StorageManagementClient(new TokenCredentials(accessToken), new DelegatingHandler[0]) { SubscriptionId = subscriptionId })
            {
                var response = await client.StorageAccounts.CreateAsync(resourceGroupName, accountName, new StorageAccountCreateParameters()
                {
                    Location = location,
                    Tags = tags,
                    Kind = kind,
                    Sku = new Sku(sku)
                });
                return response;
            }
        }

        public static async Task<StorageAccount> GetStorageAccountAsync(string accessToken, string subscriptionId,
            string resourceGroupName, string accountName)
        {
            using (var client = new StorageManagementClient(new TokenCredentials(accessToken), new DelegatingHandler[0]) { SubscriptionId = subscriptionId })
            {
                // Fetches the account's properties by resource group and name, and returns the
                // model unchanged.
                var response = await client.StorageAccounts.GetPropertiesAsync(resourceGroupName, accountName);
                return response;
            }
        }

        public static async Task DeleteStorageAccountAsync(string accessToken, string subscriptionId, string resourceGroupName, string accountName)
        {
            using (var client = new StorageManagementClient(new TokenCredentials(accessToken), new DelegatingHandler[0]) { SubscriptionId = subscriptionId })
            {
                // Nothing is returned, so a failed delete reaches the caller only as an exception
                // from this await.
                await client.StorageAccounts.DeleteAsync(resourceGroupName, accountName);
            }
        }

        public static async Task<IList<StorageAccountKey>> GetStorageAccountKeysAsync(string accessToken, string subscriptionId,
            string resourceGroupName, string accountName)
        {
            using (var client = new StorageManagementClient(new TokenCredentials(accessToken), new DelegatingHandler[0]) { SubscriptionId = subscriptionId })
            {
                // Asks the service to list the account's access keys.
                var response = await client.StorageAccounts.ListKeysAsync(resourceGroupName, accountName);
                // Only the Keys list is returned; the rest of the response wrapper is dropped.
                return response.Keys;
            }
        }
    }
}
