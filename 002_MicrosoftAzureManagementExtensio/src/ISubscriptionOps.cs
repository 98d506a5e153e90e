/*
 * Declares subscription, tenant and location lookups that need only an authenticator. Locations
 * take an explicit subscription id because none is held here, and tenants come back as plain
 * strings.
 */
namespace Microsoft.Azure.ManagementExtensions
{
    using Microsoft.Azure.IdentityExtensions;
    using Microsoft.Azure.Management.ResourceManager.Models;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    public interface ISubscriptionOps
    {
        IAuthenticator Authenticator { get; set; }
        Task<IList<Subscription>> GetSubscriptionsAsync();
        Task<Subscription> GetSubscriptionByName(string subscriptionName);
        Task<IList<string>> GetTenantsAsync();
        Task<string> GetTenantByNameAsync(string tenantName);
        Task<IList<string>> GetLocationsAsync(string subscriptionId);
    }
}
