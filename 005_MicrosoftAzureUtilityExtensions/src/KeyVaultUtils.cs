/*
 * Reads and writes Key Vault secrets through a new KeyVaultClient built on each call. Each client
 * uses AuthHelper.GetAccessToken, bound to the caller's authenticator, as its token callback. That
 * callback keeps the authenticator's AuthenticationContext unless it is missing or points at
 * another authority, then requests a token for the given resource.
 */
using Microsoft.Azure.IdentityExtensions;
using Microsoft.Azure.KeyVault;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Microsoft.Azure.UtilityExtensions
{
    public static class KeyVaultUtils
    {
        public static async Task<Secret> SetSecret(IAuthenticator authenticator,
            string keyvaulName,
            string secretName,
            string secretValue,
            string contentType = null,
            Dictionary<string, string> tags = null)
        {
            // The callback replaces the AuthenticationContext on the caller's authenticator, so
            // the change outlasts this call.
            KeyVaultClient client = new KeyVaultClient(new AuthHelper() { Authenticator = authenticator }.GetAccessToken, new HttpClient());
            // Tags are passed before contentType here, so both optional arguments reach the client
            // in its own parameter order.
            return await client.SetSecretAsync(keyvaulName, secretName, secretValue, tags, contentType);
        }

        public static async Task<Secret> GetSecret(IAuthenticator authenticator,
            string keyvaulName,
            string secretName)
        {
            KeyVaultClient client = new KeyVaultClient(new AuthHelper() { Authenticator = authenticator }.GetAccessToken, new HttpClient());
            return await client.GetSecretAsync(keyvaulName, secretName);
        }

        internal class AuthHelper
        {
            public IAuthenticator Authenticator;

            public async Task<string> GetAccessToken(string authority, string resource, string scope)
            {
                // Replacing the context whenever the authority differs means the token is always
                // requested from the authority the client passes in.
                if (Authenticator.AuthenticationContext == null || Authenticator.AuthenticationContext.Authority != authority)
                {
                    Authenticator.AuthenticationContext = new AuthenticationContext(authority);
                }
                AuthenticationResult result = await Authenticator.Authenticate(resource);
                return result.AccessToken;
            }          
        }
    }
}
