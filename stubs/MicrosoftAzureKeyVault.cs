// Stand-in for the Key Vault data client (Microsoft.Azure.KeyVault) and the vault service behind it: a vault
// exists where its management record is; each call first asks the token callback for a token from the
// vault tenant's authority, then honours the vault's access policies for the token's principal. Secrets
// live at {vault}.vault.azure.net/secrets/{name}.json.
namespace Microsoft.Azure.KeyVault
{
    using Newtonsoft.Json.Linq;
    using StandIn;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Threading.Tasks;

    public class KeyVaultClient
    {
        const string Resource = "https://vault.azure.net";

        public delegate Task<string> AuthenticationCallback(string authority, string resource, string scope);

        readonly AuthenticationCallback callback;

        /// <summary>The stand-in answers from the root; the HttpClient is not used.</summary>
        public KeyVaultClient(AuthenticationCallback callback, HttpClient httpClient)
        {
            this.callback = callback;
        }

        public async Task<Secret> SetSecretAsync(string vault, string secretName, string value, Dictionary<string, string> tags = null, string contentType = null)
        {
            var host = await Authorize(vault, "set");
            var secret = new Secret
            {
                Id = "https://" + host + "/secrets/" + secretName + "/" + Guid.NewGuid().ToString("N"),
                Value = value,
                ContentType = contentType,
                Tags = tags
            };
            // Each secret name is kept in one file, so setting it again replaces the stored value
            // and the versions named in earlier Ids cannot be read back from this stub, unlike Key
            // Vault, which keeps every version of a secret.
            Store.Write(host + "/secrets/" + secretName + ".json", secret);
            return secret;
        }

        public async Task<Secret> GetSecretAsync(string vault, string secretName)
        {
            var host = await Authorize(vault, "get");
            return Store.Read<Secret>(host + "/secrets/" + secretName + ".json")
                ?? throw new KeyVaultClientException(HttpStatusCode.NotFound, "Secret not found: " + secretName);
        }

        /// <summary>Finds the vault, signs in through the callback and checks the access policies; returns the vault's host.</summary>
        async Task<string> Authorize(string vault, string permission)
        {
            var host = new Uri(vault).Host;
            var name = host.EndsWith(".vault.azure.net") ? host.Substring(0, host.Length - ".vault.azure.net".Length) : "";
            var record = Store.Find("management.azure.com/subscriptions/*/resourceGroups/*/providers/Microsoft.KeyVault/vaults/" + name + ".json")
                .Select(Store.Read<JObject>).FirstOrDefault();
            if (name == "" || record == null)
            {
                throw new KeyVaultClientException(HttpStatusCode.NotFound, "Vault not found: " + vault);
            }
            var tenant = (string)record["properties"]["tenantId"];
            var claims = Claims.Read(await callback("https://login.windows.net/" + tenant, Resource, null), Resource);
            if (claims == null || claims.Tenant != tenant)
            {
                throw new KeyVaultClientException(HttpStatusCode.Unauthorized, "The token is not valid for vault " + name);
            }
            var allowed = record["properties"]["accessPolicies"]
                .Where(p => (string)p["objectId"] == claims.Principal && (string)p["tenantId"] == tenant)
                .SelectMany(p => p["permissions"]?["secrets"]?.Values<string>() ?? new string[0])
                .Any(p => string.Equals(p, permission, StringComparison.OrdinalIgnoreCase) || string.Equals(p, "all", StringComparison.OrdinalIgnoreCase));
            if (!allowed)
            {
                throw new KeyVaultClientException(HttpStatusCode.Forbidden, "Principal " + claims.Principal + " may not " + permission + " secrets in vault " + name);
            }
            return host;
        }
    }

    public class Secret
    {
        public string Id { get; set; }
        public string Value { get; set; }
        public string ContentType { get; set; }
        public Dictionary<string, string> Tags { get; set; }
    }

    public class KeyVaultClientException : Exception
    {
        public KeyVaultClientException(HttpStatusCode status, string message) : base(message)
        {
            Status = status;
        }

        public HttpStatusCode Status { get; }
    }
}
