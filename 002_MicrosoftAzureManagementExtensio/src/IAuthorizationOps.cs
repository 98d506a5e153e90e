/*
 * Declares role assignment under a subscription, with a settable authenticator and subscription id
 * alongside the assignment call.
 */
namespace Microsoft.Azure.ManagementExtensions
{
    using Microsoft.Azure.IdentityExtensions;
    using System.Threading.Tasks;

    public interface IAuthorizationOps
    {
        IAuthenticator Authenticator { get; set; }
        string SubscriptionId { get; set; }
        Task AssignRoleToPrincipalAsync(string scope, string roleName, string principal);
    }

}
