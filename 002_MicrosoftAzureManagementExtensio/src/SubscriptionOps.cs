/*
 * Looks up subscriptions, tenants and locations through the Resource Manager SubscriptionClient,
 * and resolves tenant ids from an OpenID discovery document. Each instance method gets a
 * management-endpoint token from Authenticator and hands it to a static overload that takes the
 * token explicitly. The list lookups follow NextPageLink until it is null, so results span all
 * pages. The subscription name lookup stops at the first page that holds a match. The tenant name
 * lookup fetches the tenant's openid-configuration with a plain HttpClient and extracts the id
 * from an endpoint URL with a regular expression.
 */
namespace Microsoft.Azure.ManagementExtensions
{
    using Microsoft.Azure.IdentityExtensions;
    using Microsoft.Azure.Management.ResourceManager;
    using Microsoft.Azure.Management.ResourceManager.Models;
    using Microsoft.Rest;
    using Microsoft.Rest.Azure;
    using Newtonsoft.Json.Linq;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;

    public class SubscriptionOps : ISubscriptionOps
    {
        public IAuthenticator Authenticator { get; set; }
        public async Task<IList<Subscription>> GetSubscriptionsAsync()
        {
            var authResult = await this.Authenticator.Authenticate("https://management.core.windows.net/");
            return await GetSubscriptionsAsync(authResult.AccessToken);
        }

        public async Task<Subscription> GetSubscriptionByName(string subscriptionName)
        {
            var authResult = await this.Authenticator.Authenticate("https://management.core.windows.net/");
            return await GetSubscriptionByName(authResult.AccessToken, subscriptionName);
        }

        public async Task<IList<string>> GetTenantsAsync()
        {
            var authResult = await this.Authenticator.Authenticate("https://management.core.windows.net/");
            return await GetTenantsAsync(authResult.AccessToken);
        }

        public async Task<string> GetTenantByNameAsync(string tenantName)
        {
            var authResult = await this.Authenticator.Authenticate("https://management.core.windows.net/");
            return await GetTenantByNameAsync(authResult.AccessToken, tenantName);
        }

        public async Task<IList<string>> GetLocationsAsync(string subscriptionId)
        {
            var authResult = await this.Authenticator.Authenticate("https://management.core.windows.net/");
            return await GetLocationsAsync(authResult.AccessToken, subscriptionId);
        }

        /// <summary>
        /// Returns a new client authenticated for the management endpoint. The caller owns it and
        /// must dispose it.
        /// </summary>
        protected static async Task<SubscriptionClient> NewSubscriptionClient(IAuthenticator authenticator)
        {
            var authResult = await authenticator.Authenticate("https://management.core.windows.net/");
            return new SubscriptionClient(new TokenCredentials(authResult.AccessToken), new DelegatingHandler[0]);
        }

        public static async Task<IList<Subscription>> GetSubscriptionsAsync(string accessToken)
        {
            using (var client = new SubscriptionClient(new TokenCredentials(accessToken), new DelegatingHandler[0]))
            {
                var subscriptionList = new List<Subscription>();
                var subscriptions = await client.Subscriptions.ListAsync();
                // Pages are appended in service order. For example, pages of 3 and then 2
                // subscriptions give a list of 5 after one ListNextAsync call, and the loop ends
                // once NextPageLink is null.
                while (subscriptions != null)
                {
                    subscriptionList.AddRange(subscriptions);
                    if (subscriptions.NextPageLink == null) break;
                    subscriptions = await client.Subscriptions.ListNextAsync(subscriptions.NextPageLink);
                }
                return subscriptionList;
            }
        }

        public static async Task<Subscription> GetSubscriptionByName(string accessToken, string subscriptionName)
        {
            using (var client = new SubscriptionClient(new TokenCredentials(accessToken), new DelegatingHandler[0]))
            {
                var subscriptions = await client.Subscriptions.ListAsync();
                while (subscriptions != null)
                {
                    // Display names are compared case-insensitively under the current culture.
                    // When names repeat, the first in page order wins; if no page matches, the
                    // method falls through to return null.
                    var match = subscriptions.Where(s => string.Compare(s.DisplayName, subscriptionName, System.StringComparison.CurrentCultureIgnoreCase) == 0).FirstOrDefault();
                    if (match != null) return match;
                    if (subscriptions.NextPageLink == null) break;
                    subscriptions = await client.Subscriptions.ListNextAsync(subscriptions.NextPageLink);
                }
                return null;
            }
        }

        public static async Task<IList<string>> GetTenantsAsync(string accessToken)
        {
            using (var client = new SubscriptionClient(new TokenCredentials(accessToken), new DelegatingHandler[0]))
            {
                var tenantList = new List<string>();
                var tenants = await client.Tenants.ListAsync();
                while (tenants != null)
                {
                    // Only each tenant's TenantId is kept, across all pages.
                    tenantList.AddRange(tenants.Select(t => t.TenantId));
                    if (tenants.NextPageLink == null) break;
                    tenants = await client.Tenants.ListNextAsync(tenants.NextPageLink);
                }
                return tenantList;
            }
        }

        public static async Task<string> GetTenantByNameAsync(string accessToken, string tenantName)
        {
            using (var client = new HttpClient())
            {
                // The tenant name fills the path segment of the login endpoint's OpenID discovery
                // document URL.
                var uri = string.Format("https://login.windows.net//{0}/.well-known/openid-configuration", tenantName);
                var response = await client.GetAsync(uri);
                // A non-success status gives null rather than an exception.
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    if (content != null)
                    {
                        var jsonObject = JObject.Parse(content);
                        // Top-level properties are scanned in document order, and the first of
                        // authorization_endpoint or token_endpoint decides the result. If no id
                        // can be extracted from that one, null is returned without trying the
                        // other.
                        foreach (var item in jsonObject)
                        {
                            if (item.Key == "authorization_endpoint" || item.Key == "token_endpoint")
                            {
                                return ExtractTenantIdFromUrl(item.Value.ToString());
                            }
                        }
                    }
                }
                return null;
            }
        }

        public static async Task<IList<string>> GetLocationsAsync(string accessToken, string subscriptionId)
        {
            using (var client = new SubscriptionClient(new TokenCredentials(accessToken), new DelegatingHandler[0]))
            {
                var locations = await client.Subscriptions.ListLocationsAsync(subscriptionId);
                // Returns display names of the subscription's locations, in the order received.
                return locations.Select(l => l.DisplayName).ToList();
            }
        }

        private static string ExtractTenantIdFromUrl(string endpoint)
        {
            // A null endpoint gives null.
            if (endpoint == null) return null;
            Match match = Regex.Match(endpoint, @"\w+:\/\/[^\/]+\/([0-9a-zA-Z\-]+)");
            if (match.Success)
            {
                // Groups counts the whole match as group 0, so this guards the access to group 1
                // below.
                if (match.Groups.Count <= 1) return null;
                // Segments under 32 characters are rejected, so a name such as "common" (6
                // characters) gives null. A GUID passes, at 32 characters without hyphens or 36
                // with them.
                if (match.Groups[1].Value.Length < 32) return null;
                return match.Groups[1].Value;
            }
            return null;
        }
    }
}
