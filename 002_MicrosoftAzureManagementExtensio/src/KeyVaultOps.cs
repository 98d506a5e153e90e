/*
 * Creates, reads and deletes Azure Key Vaults and adds access policies to them through the Key
 * Vault management client. Each instance method gets a token for the management endpoint from
 * Authenticator. It then passes that token, along with the subscription, resource group and, where
 * needed, the tenant, to a static overload of the same name. Each static overload builds its own
 * client from the raw token, makes its service calls and disposes the client. Authenticator,
 * SubscriptionId and ResourceGroupName must be set before any instance method is used.
 */
using Microsoft.Azure.IdentityExtensions;
using Microsoft.Azure.Management.KeyVault;
using Microsoft.Azure.Management.KeyVault.Models;
using Microsoft.Rest;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Microsoft.Azure.ManagementExtensions
{
    public class KeyVaultOps : IKeyVaultOps
    {
        public string ResourceGroupName { get; set; }
        public IAuthenticator Authenticator { get; set; }
        public string SubscriptionId { get; set; }

        public async Task<Vault> NewKeyVaultAsync(string keyvaultName, string location,
            IDictionary<string, string> tags = null)
        {
            var authResult = await Authenticator.Authenticate("https://management.core.windows.net/");
            // The signed-in user's unique ID becomes the object ID that the new vault grants full
            // access to, so a missing ID stops the call before any request is sent.
            var objectId = authResult.UserInfo.UniqueId;
            if (objectId == null)
                throw new Exception("Can't get the current user's object ID");

            return await NewKeyVaultAsync(authResult.AccessToken, Authenticator.TenantId, SubscriptionId,
                ResourceGroupName, keyvaultName, location, objectId, tags);
        }

        public async Task<Vault> GetKeyVaultAsync(string keyvaultName)
        {
            var authResult = await Authenticator.Authenticate("https://management.core.windows.net/");
            return await GetKeyVaultAsync(authResult.AccessToken, SubscriptionId, ResourceGroupName, keyvaultName);
        }

        public async Task DeleteKeyVaultAsync(string keyvaultName)
        {
            var authResult = await Authenticator.Authenticate("https://management.core.windows.net/");
            await DeleteKeyVaultAsync(authResult.AccessToken, SubscriptionId, ResourceGroupName, keyvaultName);
        }

        /// <summary>
        /// Unlike NewKeyVaultAsync, this grants permissions to the object ID the caller passes, not
        /// to the signed-in user.
        /// </summary>
        public async Task SetKeyVaultAccessPolicy(string keyvaultName, IList<string> certificatePermissions,
                      IList<string> keyPermissions, IList<string> secretPermissions, string objectId)
        {
            var authResult = await Authenticator.Authenticate("https://management.core.windows.net/");
            await SetKeyVaultAccessPolicy(authResult.AccessToken, Authenticator.TenantId, SubscriptionId, 
                      ResourceGroupName, keyvaultName, certificatePermissions, keyPermissions, secretPermissions, objectId);
        }


        /// <summary>
        /// Authenticates and returns a client bound to the subscription without disposing it, so
        /// the caller owns the client and must dispose it.
        /// </summary>
        protected static async Task<KeyVaultManagementClient> NewKeyVaultManagementClient(
                            IAuthenticator authenticator, string subscriptionId)
        {
            var authResult = await authenticator.Authenticate("https://management.core.windows.net/");
            var client = new KeyVaultManagementClient(
                credentials: new TokenCredentials(authResult.AccessToken))
            { SubscriptionId = subscriptionId };
            return client;
        }


        public static async Task<Vault> NewKeyVaultAsync(string accessToken, string tenantId, string subscriptionId, 
                                                         string resourceGroupName, string keyvaultName, string location,
                      string currentUserObjectId, IDictionary<string, string> tags = null)
        {
            // One array is shared by certificates, keys and secrets, so the creator gets the "all"
            // permission on each of the three.
            var permissions = new string[] { "all" };
            using (var client = new KeyVaultManagementClient(new TokenCredentials(accessToken))
            { SubscriptionId = subscriptionId })
            {
                // Guid.Parse throws a FormatException if the tenant or object ID is not a GUID,
                // before the vault request is sent.
                Guid tenant = Guid.Parse(tenantId);
                // The vault and its single access policy use the same tenant, and the vault is
                // created on the Standard SKU.
                var properties = new VaultProperties
                {
                    AccessPolicies = new List<AccessPolicyEntry>
                    {
                        new AccessPolicyEntry
                        {
                            TenantId = tenant,
                            ObjectId = Guid.Parse(currentUserObjectId),
                            Permissions = new Permissions
                            {
                                Certificates = permissions,
                                Keys = permissions,
                                Secrets = permissions
                            }
                        }
                    },
                    TenantId = tenant,
                    Sku = new Sku(SkuName.Standard)
                };
                // Tags may be null, in which case the vault is created without tags.
                return await client.Vaults.CreateOrUpdateAsync(resourceGroupName, keyvaultName, 
                    new VaultCreateOrUpdateParameters(location, properties, tags));
            }
        }


        public static async Task<Vault> GetKeyVaultAsync(string accessToken, string subscriptionId, 
                                  string resourceGroupName, string keyvaultName)
        {
            using (var client = new KeyVaultManagementClient(new TokenCredentials(accessToken))
            { SubscriptionId = subscriptionId })
            {
                var keyVault = await client.Vaults.GetAsync(resourceGroupName, keyvaultName);
                return keyVault;
            }
        }


        public static async Task DeleteKeyVaultAsync(string accessToken, string subscriptionId,
                                 string resourceGroupName, string keyvaultName)
        {
            using (var client = new KeyVaultManagementClient(new TokenCredentials(accessToken))
            { SubscriptionId = subscriptionId })
            {
                await client.Vaults.DeleteAsync(resourceGroupName, keyvaultName);
            }
        }

        public static async Task SetKeyVaultAccessPolicy(string accessToken, string tenantId, string subscriptionId,
                                                         string resourceGroupName, string keyvaultName,
                                                         IList<string> certificatePermissions, IList<string> keyPermissions,
                                                         IList<string> secretPermissions, string objectId)
        {
            using (var client = new KeyVaultManagementClient(new TokenCredentials(accessToken))
            { SubscriptionId = subscriptionId })
            {
                // The current vault is fetched first so that its existing access policies are kept
                // and the new entry is appended to them, and then the whole property set is
                // written back.
                var keyvault = await client.Vaults.GetAsync(resourceGroupName, keyvaultName);
                keyvault.Properties.AccessPolicies.Add(new AccessPolicyEntry
                {
                    ObjectId = Guid.Parse(objectId),
                    Permissions = new Permissions(keyPermissions, secretPermissions, certificatePermissions),
                    TenantId = Guid.Parse(tenantId)
                });

                // Location and tags are copied from the fetched vault so that the update leaves
                // them unchanged. The vault's own Name is used, not the keyvaultName argument.
                await client.Vaults.CreateOrUpdateAsync(resourceGroupName, keyvault.Name,
                    new VaultCreateOrUpdateParameters() { Location = keyvault.Location, Tags = keyvault.Tags, Properties = keyvault.Properties });
            }
        }
    }
}
