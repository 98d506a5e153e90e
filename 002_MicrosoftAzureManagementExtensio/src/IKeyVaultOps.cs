/*
 * Declares key vault management scoped by a settable subscription id and resource group name, with
 * an authenticator supplying credentials. Vaults are created, fetched and deleted by name. An
 * access policy grants separate certificate, key and secret permission lists to one object id.
 */
namespace Microsoft.Azure.ManagementExtensions
{
    using Microsoft.Azure.IdentityExtensions;
    using Microsoft.Azure.Management.KeyVault.Models;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    public interface IKeyVaultOps
    {
        IAuthenticator Authenticator { get; set; }

        string ResourceGroupName { get; set; }

        string SubscriptionId { get; set; }

        Task DeleteKeyVaultAsync(string keyvaultName);

        Task<Vault> GetKeyVaultAsync(string keyvaultName);

        Task<Vault> NewKeyVaultAsync(string keyvaultName, string location, IDictionary<string, string> tags = null);

        Task SetKeyVaultAccessPolicy(string keyvaultName, IList<string> certificatePermissions, IList<string> keyPermissions, IList<string> secretPermissions, string objectId);
    }
}
