/*
 * Declares a facade grouping the per-area operation objects (resource groups, storage, directory,
 * key vault, subscriptions, authorization) with one authenticator and resource group name. Only
 * the subscription id is settable here.
 */
namespace Microsoft.Azure.ManagementExtensions
{
    using Microsoft.Azure.IdentityExtensions;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    public interface IManagementClient
    {
        string SubscriptionId { get; set; }

        IAuthenticator Authenticator { get; }

        string ResourceGroupName { get; }

        IResourceGroupOps ResourceGroupOps { get; }

        IStorageOps StorageOps { get; }

        IDirectoryOps DirectoryOps { get; }

        IKeyVaultOps KeyVaultOps { get; }

        ISubscriptionOps SubscriptionOps { get; }

        IAuthorizationOps AuthorizationOps { get; }

        Task<IList<string>> GetLocationsAsync();
    }
}
