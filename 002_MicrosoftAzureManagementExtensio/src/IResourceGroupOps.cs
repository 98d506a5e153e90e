/*
 * Declares a contract for managing Azure resource groups in one subscription: creating, reading,
 * deleting and checking groups, listing their resources, deploying templates and registering
 * resource providers. The operations take no subscription or credentials as parameters, leaving
 * those to the two settable properties.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using Microsoft.Azure.IdentityExtensions;
using Microsoft.Azure.Management.Authorization;
using Microsoft.Azure.Management.ResourceManager;
using Microsoft.Azure.Management.ResourceManager.Models;
using Newtonsoft.Json;

namespace Microsoft.Azure.ManagementExtensions
{
    /// <summary>
    /// This interface defines tthe minimal set of operations that a ResourceGroupOps object must
    /// implement
    /// </summary>
    public interface IResourceGroupOps
    {
        IAuthenticator Authenticator { get; set; }
        string SubscriptionId { get; set; }

        Task DeleteResourceGroupAsync(string resourceGroupName);
        Task<ResourceGroup> GetResourceGroupAsync(string resourceGroupName);
        Task<ResourceGroup> NewResourceGroupAync(string resourceGroupName, string location, IDictionary<string, string> tags, bool overwrite);
        Task<bool> ResourceGroupExistsAsync(string resourceGroupName);

        Task<List<GenericResource>> GetResourcesAsync(string resourceGroupName, GenericResourceFilter filter = null);
        /// <summary>
        /// Both overloads deploy a template into a named group and default to incremental mode.
        /// They differ only in taking parameters as text or as a dictionary of objects.
        /// </summary>
        Task<IDictionary<string, TypeValue>> DeployTemplate(string resourceGroupName, string templateText, string parametersText, DeploymentMode deployMode = DeploymentMode.Incremental);
        Task<IDictionary<string, TypeValue>> DeployTemplate(string resourceGroupName, string templateText, Dictionary<string, object> parameters, DeploymentMode deployMode = DeploymentMode.Incremental);

        /// <summary>
        /// Takes a list of provider names to register. The companion call below returns locations
        /// as plain strings.
        /// </summary>
        Task RegisterProvidersAsync(IList<string> providerList);
        Task<IList<string>> GetProviderLocationsAsync();
    }
}
