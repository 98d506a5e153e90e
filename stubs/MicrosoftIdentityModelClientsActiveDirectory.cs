// Stand-in for the sign-in library (Microsoft.IdentityModel.Clients.ActiveDirectory) and the sign-in
// service behind it: an application signs in with its client id and key and gets a stand-in token naming
// the tenant of the authority, the resource and its principal. The principal is the object id of the
// application's service principal where the directory's state (graph.windows.net/{tenant}/servicePrincipals)
// holds one for the client id, else a GUID derived from the client id.
namespace Microsoft.IdentityModel.Clients.ActiveDirectory
{
    using Newtonsoft.Json.Linq;
    using StandIn;
    using System;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading.Tasks;

    public class AuthenticationContext
    {
        public AuthenticationContext(string authority)
        {
            Authority = authority;
        }

        public string Authority { get; }

        public Task<AuthenticationResult> AcquireTokenAsync(string resource, ClientCredential clientCredential)
        {
            var tenant = new Uri(Authority).AbsolutePath.Trim('/');
            var principal = Store.Find("graph.windows.net/" + tenant + "/servicePrincipals/*")
                .Select(Store.Read<JObject>)
                .Where(sp => (string)sp["appId"] == clientCredential.ClientId)
                .Select(sp => (string)sp["objectId"]).FirstOrDefault()
                ?? new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(clientCredential.ClientId))).ToString();
            return Task.FromResult(new AuthenticationResult(Claims.Issue(tenant, resource, principal), tenant, new UserInfo { UniqueId = principal }));
        }
    }

    public class ClientCredential
    {
        public ClientCredential(string clientId, string clientSecret)
        {
            if (string.IsNullOrEmpty(clientId))
            {
                throw new ArgumentNullException("clientId");
            }
            if (string.IsNullOrEmpty(clientSecret))
            {
                throw new ArgumentNullException("clientSecret");
            }
            ClientId = clientId;
        }

        public string ClientId { get; }
    }

    public class AuthenticationResult
    {
        internal AuthenticationResult(string accessToken, string tenantId, UserInfo userInfo)
        {
            AccessToken = accessToken;
            TenantId = tenantId;
            UserInfo = userInfo;
        }

        public string AccessToken { get; }
        public string TenantId { get; }
        public UserInfo UserInfo { get; }
    }

    public class UserInfo
    {
        public string UniqueId { get; internal set; }
    }
}
