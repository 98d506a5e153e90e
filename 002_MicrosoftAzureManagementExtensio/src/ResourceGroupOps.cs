/*
 * Wraps Azure Resource Manager calls for resource groups, template deployments and resource
 * providers. Each instance method first gets a token for the management endpoint from
 * Authenticator, then passes it along with SubscriptionId to a static counterpart. The static
 * method builds a fresh ResourceManagementClient, makes one request, and disposes the client when
 * its using block ends. The static methods therefore also work on their own with any access token.
 * The two public DeployTemplate overloads both turn their parameters into a name-to-{"value": ...}
 * shape and then call one private method that performs the deployment.
 */
using Microsoft.Azure.Management.ResourceManager;
using Microsoft.Azure.Management.ResourceManager.Models;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Microsoft.Rest;
using Microsoft.Rest.Azure.OData;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Azure.IdentityExtensions;
using System;

namespace Microsoft.Azure.ManagementExtensions
{
    public class ResourceGroupOps : IResourceGroupOps
    {
        /// <summary>
        /// Both must be set before any instance method runs; ManagementClient sets them when it
        /// creates this object.
        /// </summary>
        public IAuthenticator Authenticator { get; set; }
        public string SubscriptionId { get; set; }

        public async Task<ResourceGroup> NewResourceGroupAync(
            string resourceGroupName,
            string location,
            IDictionary<string, string> tags,
            bool overwrite)
        {
            AuthenticationResult authResult = await Authenticator.Authenticate("https://management.core.windows.net/");

            return await NewResourceGroupAync(authResult.AccessToken, SubscriptionId, resourceGroupName, location, tags, overwrite);
        }

        public async Task<ResourceGroup> GetResourceGroupAsync(string resourceGroupName)
        {
            AuthenticationResult authResult = await Authenticator.Authenticate("https://management.core.windows.net/");

            return await GetResourceGroupAsync(authResult.AccessToken, SubscriptionId, resourceGroupName);
        }

        public async Task DeleteResourceGroupAsync(string resourceGroupName)
        {
            AuthenticationResult authResult = await Authenticator.Authenticate("https://management.core.windows.net/");

            await DeleteResourceGroupAsync(authResult.AccessToken, SubscriptionId, resourceGroupName);
        }

        public async Task<bool> ResourceGroupExistsAsync(string resourceGroupName)
        {
            AuthenticationResult authResult = await Authenticator.Authenticate("https://management.core.windows.net/");

            return await ResourceGroupExistsAsync(authResult.AccessToken, SubscriptionId, resourceGroupName);
        }

        public async Task<List<GenericResource>> GetResourcesAsync(string resourceGroupName, GenericResourceFilter filter = null)
        {
            AuthenticationResult authResult = await Authenticator.Authenticate("https://management.core.windows.net/");

            return await GetResourcesAsync(authResult.AccessToken, SubscriptionId, resourceGroupName, filter);
        }

        /// <summary>
        /// Deploy the ARM Template specified to the Resource Group supplied
        /// </summary>
        /// <param name="resourceGroupName">The name of the target Resource Group</param>
        /// <param name="templateText">The contents of the ARM template to be deployed</param>
        /// <param name="parametersText">The contents of the parameters file to use with the template</param>
        /// <param name="deployMode">Incremental/Complete</param>
        /// <returns>The outputs property of the templage export</returns>
        public async Task<IDictionary<string, TypeValue>> DeployTemplate(
            string resourceGroupName,
            string templateText,
            string parametersText,
            DeploymentMode deployMode = DeploymentMode.Incremental)
        {
            // Read the parameters file
            var parameters = JObject.Parse(parametersText)["parameters"].ToObject<Dictionary<string, Dictionary<string, object>>>();

            // The "parameters" section already maps each name to its own object, such as {"value":
            // "westus"}, so it is passed on unchanged. templateText is parsed into a JObject to
            // form the request body.
            return await DeployTemplate(resourceGroupName, JObject.Parse(templateText), parameters, deployMode);
        }

        /// <summary>
        /// Deploy ARM Template with a Dictionary style Parameter list (simple types Only)
        /// </summary>
        /// <param name="resourceGroupName">The name of the target Resource Group</param>
        /// <param name="templateText">The contents of the ARM template to be deployed</param>
        /// <param name="parameters">The string input parameters</param>
        /// <param name="deployMode">Incremental/Complete</param>
        /// <returns>The outputs property of the templage export</returns>
        public async Task<IDictionary<string, TypeValue>> DeployTemplate(
            string resourceGroupName,
            string templateText,
            Dictionary<string, object> parameters,
            DeploymentMode deployMode = DeploymentMode.Incremental)
        {
            // Transform parameter list by adding "value:" prefix

            var paramObject = new Dictionary<string, Dictionary<string, Object>>();
            // Wraps each plain value, so {"location": "westus"} becomes {"location": {"value":
            // "westus"}}, the same shape as a parameters file. Keys cannot collide because they
            // come from a dictionary, and parameters must not be null.
            foreach (var item in parameters)
            {
                paramObject.Add(item.Key, new Dictionary<string, Object> { { "value", item.Value } });
            }

            return await DeployTemplate(resourceGroupName, JObject.Parse(templateText), paramObject, deployMode);
        }

        /// <summary>
        /// Deploy the ARM Template specified to the Resource Group supplied
        /// </summary>
        /// <param name="resourceGroupName">The name of the target Resource Group</param>
        /// <param name="template">The contents of the ARM template to be deployed</param>
        /// <param name="parameters">The contents of the parameters file to use with the template</param>
        /// <param name="deployMode">Incremental/Complete</param>
        /// <returns>The outputs property of the templage export</returns>
        private async Task<IDictionary<string, TypeValue>> DeployTemplate(
            string resourceGroupName,
            object template,
            Dictionary<string, Dictionary<string, object>> parameters,
            DeploymentMode deployMode = DeploymentMode.Incremental)
        {
            // A new token and a new client are obtained for each deployment, and the client is
            // disposed when the using block ends.
            AuthenticationResult authResult = await Authenticator.Authenticate("https://management.core.windows.net/");

            var serviceCreds = new TokenCredentials(authResult.AccessToken);

            using (var client = new ResourceManagementClient(serviceCreds))
            {
                client.SubscriptionId = SubscriptionId;

                var deployDefinition = new Deployment
                {
                    Properties = new DeploymentProperties
                    {
                        Template = template,
                        Parameters = parameters,
                        Mode = deployMode
                    }
                };

                // The deployment name comes from the group name: group "rg1" gives
                // "rg1-deployment". As a result, every deployment to the same group creates or
                // replaces that one named deployment.
                var deployment = await client.Deployments.CreateOrUpdateAsync(resourceGroupName, resourceGroupName + "-deployment", deployDefinition);

                var outputs = deployment.Properties.Outputs;

                // A template with no outputs section returns null rather than an empty dictionary,
                // so callers must check for null.
                if (outputs == null)
                {
                    return null;
                }

                // Output names are matched ignoring case. If two outputs have names that differ
                // only in case, Add throws ArgumentException.
                var result = new Dictionary<string, TypeValue>(StringComparer.CurrentCultureIgnoreCase);
                foreach (var output in (JObject)outputs)
                {
                    // Each output comes back as a JSON object, which is deserialized into a
                    // TypeValue.
                    TypeValue typeValue = output.Value.ToObject<TypeValue>();

                    result.Add(output.Key, typeValue);
                }

                return result;
            }
        }

        /// <summary>
        /// ManagementClient calls this, blocking, the first time its ResourceGroupOps property is
        /// read.
        /// </summary>
        public async Task RegisterProvidersAsync(IList<string> providerList)
        {
            AuthenticationResult authResult = await Authenticator.Authenticate("https://management.core.windows.net/");

            await RegisterProvidersAsync(authResult.AccessToken, SubscriptionId, providerList);
        }
        public async Task<IList<string>> GetProviderLocationsAsync()
        {
            AuthenticationResult authResult = await Authenticator.Authenticate("https://management.core.windows.net/");

            return await GetProviderLocationsAsync(authResult.AccessToken, SubscriptionId);
        }
    
        public static async Task<ResourceGroup> NewResourceGroupAync(
            string accessToken,
            string subscriptionId,
            string resourceGroupName,
            string location,
            IDictionary<string, string> tags,
            bool overwrite)
        {
            var serviceCreds = new TokenCredentials(accessToken);

            using (var client = new ResourceManagementClient(serviceCreds))
            {
                client.SubscriptionId = subscriptionId;

                // With overwrite set, an existing group is deleted, along with everything in it,
                // before it is recreated. The existence check uses the blocking form, and the
                // create is sent only after the delete has been awaited.
                if (overwrite)
                {
                    if (client.ResourceGroups.CheckExistence(resourceGroupName) == true)
                    {
                        await client.ResourceGroups.DeleteAsync(resourceGroupName);
                    }
                }

                // Without overwrite, no existence check is made, and CreateOrUpdate applies these
                // settings to any existing group with that name.
                var newGroup = new ResourceGroup
                {
                    Location = location,
                    Tags = tags
                };

                ResourceGroup rgResult = await client.ResourceGroups.CreateOrUpdateAsync(resourceGroupName, newGroup);

                return rgResult;
            }
        }

        public static async Task<ResourceGroup> GetResourceGroupAsync(
            string accessToken,
            string subscriptionId,
            string resourceGroupName)
        {
            var serviceCreds = new TokenCredentials(accessToken);

            using (var client = new ResourceManagementClient(serviceCreds))
            {
                client.SubscriptionId = subscriptionId;

                ResourceGroup rgResult = await client.ResourceGroups.GetAsync(resourceGroupName);

                return rgResult;
            }
        }

        public static async Task DeleteResourceGroupAsync(
            string accessToken,
            string subscriptionId,
            string resourceGroupName)
        {
            var serviceCreds = new TokenCredentials(accessToken);

            using (var client = new ResourceManagementClient(serviceCreds))
            {
                client.SubscriptionId = subscriptionId;

                // Deleting a resource group also removes every resource it contains.
                await client.ResourceGroups.DeleteAsync(resourceGroupName);
            }
        }

        public static async Task<bool> ResourceGroupExistsAsync(
            string accessToken,
            string subscriptionId,
            string resourceGroupName)
        {
            var serviceCreds = new TokenCredentials(accessToken);

            using (var client = new ResourceManagementClient(serviceCreds))
            {
                client.SubscriptionId = subscriptionId;

                // Comparing with true makes the result false unless the service explicitly reports
                // true.
                bool hasResourceGroup = await client.ResourceGroups.CheckExistenceAsync(resourceGroupName) == true;

                return hasResourceGroup;
            }
        }

        public static async Task<List<GenericResource>> GetResourcesAsync(
            string accessToken,
            string subscriptionId,
            string resourceGroupName,
            GenericResourceFilter filter = null)
        {
            var serviceCreds = new TokenCredentials(accessToken);

            using (var client = new ResourceManagementClient(serviceCreds))
            {
                client.SubscriptionId = subscriptionId;

                var resourceList = new List<GenericResource>();

                ODataQuery<GenericResourceFilter> odataFilter = null;
                // A null filter sends no query, so every resource in the group is listed.
                if (filter != null)
                {
                    // The filter's values are captured in the expression, which becomes the
                    // request's OData filter, with all three conditions required at once.
                    odataFilter = new ODataQuery<GenericResourceFilter>(r => r.ResourceType == filter.ResourceType && r.Tagname == filter.Tagname && r.Tagvalue == filter.Tagvalue);
                }

                var resources = await client.ResourceGroups.ListResourcesAsync(resourceGroupName, odataFilter);

                // Follows NextPageLink from page to page until a page has no link. Each page's
                // items are appended in the order they arrive, so the list ends up holding the
                // whole listing.
                while (resources != null)
                {
                    resourceList.AddRange(resources.AsEnumerable());

                    if (resources.NextPageLink == null)
                    {
                        break;
                    }
                    resources = await client.ResourceGroups.ListResourcesNextAsync(resources.NextPageLink);
                }

                return resourceList;
            }
        }


        public static async Task RegisterProvidersAsync(string accessToken, string subscriptionId, IList<string> providerList)
        {
            var serviceCreds = new TokenCredentials(accessToken);

            using (var client = new ResourceManagementClient(serviceCreds))
            {
                client.SubscriptionId = subscriptionId;

                // Providers are registered one at a time in list order. The first failure ends the
                // loop, and any providers later in the list are not attempted.
                foreach (var providerName in providerList)
                {
                    // Registering a provider is idempotent.  If the provider is already registered
                    // trying to register again has no effect and takes only milliseconds to finish.
                    await client.Providers.RegisterAsync(providerName);
                }
            }

        }

        public static async Task<IList<string>> GetProviderLocationsAsync(string accessToken, string subscriptionId)
        {
            var serviceCreds = new TokenCredentials(accessToken);

            using (var client = new ResourceManagementClient(serviceCreds))
            {
                client.SubscriptionId = subscriptionId;

                // Like the Distinct below within one provider, this set compares regions across
                // providers without regard to letter casing.
                var locationSet = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

                // Provider listings are paged the same way as resource listings, and regions from
                // every page go into the one set.
                var providers = await client.Providers.ListAsync();

                while (providers != null)
                {
                    foreach (var provider in providers)
                    {
                        // Flattens the locations of all of the provider's resource types. For
                        // example, types listing ["West US", "East US"] and ["west us"] contribute
                        // only "West US" and "East US". Across providers, the set keeps whichever
                        // spelling it saw first.
                        foreach (var region in provider.ResourceTypes.SelectMany(rt => rt.Locations).Distinct(StringComparer.InvariantCultureIgnoreCase))
                        {
                            locationSet.Add(region);
                        }
                    }

                    if (providers.NextPageLink == null)
                    {
                        break;
                    }

                    providers = await client.Providers.ListNextAsync(providers.NextPageLink);
                }


                // The list's order follows the hash set's enumeration and carries no meaning.
                return locationSet.ToList();
            }
        }

    }
}
