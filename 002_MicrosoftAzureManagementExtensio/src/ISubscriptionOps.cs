namespace Microsoft.Azure.ManagementExtensions
{
    using Microsoft.Azure.IdentityExtensions;
    using Microsoft.Azure.Management.ResourceManager.Models;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    /// <summary>
    /// Tenant lookup by name and location listing are on the implementation only, not this
    /// contract.
    /// </summary>
    public interface ISubscriptionOps
    {
        IAuthenticator Authenticator { get; set; }
        Task<IList<Subscription>> GetSubscriptionsAsync();
        Task<Subscription> GetSubscriptionByName(string subscriptionName);
        Task<IList<string>> GetTenantsAsync();
    }
}
