/*
 * Gets client-credential tokens for a resource, making its authentication context on the first
 * call when none was set and reusing it afterwards.
 */
namespace Microsoft.Azure.IdentityExtensions
{
    using Microsoft.IdentityModel.Clients.ActiveDirectory;
    using System.Threading.Tasks;

    /// <summary>
    /// Signs in an application with its client id and key. Without a context set, the authority is
    /// login.windows.net/{TenantId}.
    /// </summary>
    public class ApplicationAuthenticator : IAuthenticator
    {
        readonly string clientId;
        readonly string appKey;

        public ApplicationAuthenticator(string clientId, string appKey, string tenantId = null)
        {
            this.clientId = clientId;
            this.appKey = appKey;
            TenantId = tenantId;
        }

        public string TenantId { get; set; }

        public AuthenticationContext AuthenticationContext { get; set; }

        public async Task<AuthenticationResult> Authenticate(string resource)
        {
            if (AuthenticationContext == null)
            {
                AuthenticationContext = new AuthenticationContext("https://login.windows.net/" + TenantId);
            }
            return await AuthenticationContext.AcquireTokenAsync(resource, new ClientCredential(clientId, appKey));
        }
    }
}
