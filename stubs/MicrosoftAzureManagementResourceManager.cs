// Stand-in for the Resource Manager library (Microsoft.Azure.Management.ResourceManager + .Models: resource
// groups, deployments, providers, subscriptions and tenants) and for the Resource Manager service behind every
// management client (StandIn.ManagementService). Its records live under management.azure.com/ in the
// stand-in root at the addresses the real service uses; subscriptions, tenants and the provider catalogue
// are seeded there. Every call checks its token (401), its subscription (404) and the subscription's tenant (403).
namespace StandIn
{
    using Microsoft.Rest;
    using Microsoft.Rest.Azure;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Net;

    /// <summary>What every stand-in management client shares: the caller, its subscription and records.</summary>
    public abstract class ManagementService : IDisposable
    {
        /// <summary>
        /// ManagementService turns a subscription, resource group, type and name into a record
        /// address under the host, checking the caller's token and subscription on the way, and
        /// every operation class here reads and writes Store records through it. A deployment
        /// writes one record per template resource plus a record of its own under
        /// Microsoft.Resources/deployments, which the group's resource listing leaves out.
        /// </summary>
        internal const string Host = "management.azure.com";

        protected ManagementService(TokenCredentials credentials)
        {
            Credentials = credentials;
        }

        internal TokenCredentials Credentials { get; }

        /// <summary>
        /// A null SubscriptionId is not checked here; real clients throw ValidationException before
        /// sending.
        /// </summary>
        public string SubscriptionId { get; set; }

        internal Claims Caller() => Claims.Read(Credentials.Token, "https://management.core.windows.net/")
            ?? throw new CloudException(HttpStatusCode.Unauthorized, "The access token is not valid for the management service.");

        /// <summary>The address of a subscription (the client's by default) that the caller's tenant holds.</summary>
        internal string Subscription(string subscriptionId = null)
        {
            var tenant = Caller().Tenant;
            var address = Host + "/subscriptions/" + (subscriptionId ?? SubscriptionId);
            if ((string)Read<JObject>(address)["tenantId"] != tenant)
            {
                throw new CloudException(HttpStatusCode.Forbidden, "The subscription belongs to another tenant.");
            }
            return address;
        }

        /// <summary>The address of an existing resource group of the client's subscription.</summary>
        internal string Group(string resourceGroupName)
        {
            var address = Subscription() + "/resourceGroups/" + resourceGroupName;
            Read<JObject>(address);
            return address;
        }

        internal string Resource(string resourceGroupName, string type, string name) => Group(resourceGroupName) + "/providers/" + type + "/" + name;

        /// <summary>The resource id of an address: its path below the host.</summary>
        internal static string IdOf(string address) => address.Substring(Host.Length);

        internal static T Read<T>(string address) where T : class =>
            Store.Read<T>(address + ".json") ?? throw new CloudException(HttpStatusCode.NotFound, IdOf(address) + " was not found.");

        /// <summary>Deletes an existing record with whatever lies below it.</summary>
        internal static void Delete(string address)
        {
            Read<object>(address);
            Store.Delete(address + ".json");
        }

        /// <summary>
        /// Releases nothing in this stub; the real clients dispose their HTTP pipeline.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

namespace Microsoft.Azure.Management.ResourceManager
{
    using Microsoft.Rest;
    using Microsoft.Rest.Azure;
    using Microsoft.Rest.Azure.OData;
    using Models;
    using Newtonsoft.Json.Linq;
    using StandIn;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;

    public class ResourceManagementClient : ManagementService
    {
        public ResourceManagementClient(TokenCredentials credentials) : base(credentials)
        {
            ResourceGroups = new ResourceGroupsOperations(this);
            Deployments = new DeploymentsOperations(this);
            Providers = new ProvidersOperations(this);
        }

        public ResourceGroupsOperations ResourceGroups { get; }
        public DeploymentsOperations Deployments { get; }
        public ProvidersOperations Providers { get; }
    }

    public class ResourceGroupsOperations
    {
        readonly ManagementService service;

        internal ResourceGroupsOperations(ManagementService service)
        {
            this.service = service;
        }

        public bool CheckExistence(string resourceGroupName) => Store.Exists(service.Subscription() + "/resourceGroups/" + resourceGroupName + ".json");

        public Task<bool> CheckExistenceAsync(string resourceGroupName) => Task.FromResult(CheckExistence(resourceGroupName));

        /// <summary>Writes the group's record; the resources of an existing group stay.</summary>
        public Task<ResourceGroup> CreateOrUpdateAsync(string resourceGroupName, ResourceGroup parameters)
        {
            // No location is required here; the real ResourceGroup model needs one and the client
            // throws ValidationException without it.
            var address = service.Subscription() + "/resourceGroups/" + resourceGroupName;
            var group = new ResourceGroup { Id = ManagementService.IdOf(address), Name = resourceGroupName, Location = parameters.Location, Tags = parameters.Tags };
            Store.Write(address + ".json", group);
            return Task.FromResult(group);
        }

        public Task<ResourceGroup> GetAsync(string resourceGroupName) => Task.FromResult(ManagementService.Read<ResourceGroup>(service.Group(resourceGroupName)));

        /// <summary>Deletes the group with everything below it.</summary>
        public Task DeleteAsync(string resourceGroupName)
        {
            Store.Delete(service.Group(resourceGroupName) + ".json");
            return Task.CompletedTask;
        }

        /// <summary>
        /// The group's resources that the query passes: it sees one row per tag of a resource (type, tag name,
        /// tag value), or (type, null, null) for a resource without tags.
        /// </summary>
        public Task<IPage<GenericResource>> ListResourcesAsync(string resourceGroupName, ODataQuery<GenericResourceFilter> odataQuery = null)
        {
            var resources = DeploymentsOperations.Resources(service.Group(resourceGroupName)).Select(Store.Read<GenericResource>)
                .Where(r => (r.Tags == null || r.Tags.Count == 0 ? new[] { new GenericResourceFilter { ResourceType = r.Type } }
                        : r.Tags.Select(t => new GenericResourceFilter { ResourceType = r.Type, Tagname = t.Key, Tagvalue = t.Value }))
                    .Any(row => ODataQuery<GenericResourceFilter>.Matches(odataQuery, row)));
            return Task.FromResult<IPage<GenericResource>>(Pages.First(resources));
        }

        public Task<IPage<GenericResource>> ListResourcesNextAsync(string nextPageLink) =>
            Task.FromResult<IPage<GenericResource>>(Pages.Next<GenericResource>(nextPageLink));
    }

    public class DeploymentsOperations
    {
        readonly ManagementService service;

        internal DeploymentsOperations(ManagementService service)
        {
            this.service = service;
        }

        /// <summary>The addresses of a group's resources (its deployments left out).</summary>
        internal static IEnumerable<string> Resources(string group) =>
            Store.Find(group + "/providers/*/*/*").Where(a => !a.Contains("/providers/Microsoft.Resources/deployments/"));

        /// <summary>
        /// Records the template's resources in the group (in Complete mode removing the others) and evaluates
        /// its outputs: literals or [parameters('name')], the given value else the template's defaultValue.
        /// </summary>
        public Task<DeploymentExtended> CreateOrUpdateAsync(string resourceGroupName, string deploymentName, Deployment parameters)
        {
            var group = service.Group(resourceGroupName);
            var template = JObject.FromObject(parameters.Properties.Template);
            // Values for parameters the template does not declare are ignored; the real service
            // rejects such a deployment.
            var values = parameters.Properties.Parameters == null ? new JObject() : JObject.FromObject(parameters.Properties.Parameters);
            // Only a whole-string [parameters('name')] is evaluated; any other template
            // expression, such as concat or resourceGroup(), is stored as literal text, where the
            // real service evaluates the full expression language.
            JToken Evaluate(JToken token)
            {
                var call = token?.Type == JTokenType.String ? Regex.Match((string)token, @"^\[parameters\('([^']*)'\)\]$") : Match.Empty;
                return !call.Success ? token : values[call.Groups[1].Value]?["value"] ?? template["parameters"]?[call.Groups[1].Value]?["defaultValue"]
                    ?? throw new CloudException(HttpStatusCode.BadRequest, "The template parameter " + call.Groups[1].Value + " has no value.");
            }

            var deployed = new List<string>();
            foreach (var resource in template["resources"] ?? new JArray())
            {
                var type = (string)resource["type"];
                var name = (string)Evaluate(resource["name"]);
                var address = group + "/providers/" + type + "/" + name;
                // Only type, name, location and tags are kept, and tags are not evaluated; the
                // properties, sku and nested resources of the template are dropped.
                Store.Write(address + ".json", new GenericResource
                {
                    Id = ManagementService.IdOf(address), Name = name, Type = type,
                    Location = (string)Evaluate(resource["location"]), Tags = resource["tags"]?.ToObject<Dictionary<string, string>>()
                });
                deployed.Add(address + ".json");
            }
            if (parameters.Properties.Mode == DeploymentMode.Complete)
            {
                Resources(group).Except(deployed).ToList().ForEach(a => Store.Delete(a));
            }

            JObject outputs = null;
            if (template["outputs"] is JObject declared)
            {
                outputs = new JObject();
                foreach (var output in declared)
                {
                    outputs[output.Key] = new JObject { ["type"] = output.Value["type"], ["value"] = Evaluate(output.Value["value"]) };
                }
            }
            var deploymentAddress = group + "/providers/Microsoft.Resources/deployments/" + deploymentName;
            var deployment = new DeploymentExtended { Id = ManagementService.IdOf(deploymentAddress), Name = deploymentName, Properties = new DeploymentPropertiesExtended { Outputs = outputs } };
            Store.Write(deploymentAddress + ".json", deployment);
            return Task.FromResult(deployment);
        }
    }

    /// <summary>The provider catalogue (management.azure.com/providers/{Namespace}.json) and its registrations.</summary>
    public class ProvidersOperations
    {
        readonly ManagementService service;

        internal ProvidersOperations(ManagementService service)
        {
            this.service = service;
        }

        public Task<Provider> RegisterAsync(string resourceProviderNamespace)
        {
            var registration = service.Subscription() + "/providers/" + resourceProviderNamespace;
            var provider = ManagementService.Read<Provider>(ManagementService.Host + "/providers/" + resourceProviderNamespace);
            // Registration is recorded as Registered at once, and the returned provider is the
            // catalogue record without a registration state; the real service goes through
            // Registering first.
            Store.Write(registration + ".json", new { provider.Namespace, RegistrationState = "Registered" });
            return Task.FromResult(provider);
        }

        public Task<IPage<Provider>> ListAsync()
        {
            service.Subscription();
            return Task.FromResult<IPage<Provider>>(Pages.First(Store.List<Provider>(ManagementService.Host + "/providers")));
        }

        public Task<IPage<Provider>> ListNextAsync(string nextPageLink) => Task.FromResult<IPage<Provider>>(Pages.Next<Provider>(nextPageLink));
    }

    public class SubscriptionClient : ManagementService
    {
        /// <summary>
        /// The handlers are ignored here, unlike the real client, which puts them in its HTTP
        /// pipeline.
        /// </summary>
        public SubscriptionClient(TokenCredentials credentials, params DelegatingHandler[] handlers) : base(credentials)
        {
            Subscriptions = new SubscriptionsOperations(this);
            Tenants = new TenantsOperations(this);
        }

        public SubscriptionsOperations Subscriptions { get; }
        public TenantsOperations Tenants { get; }
    }

    public class SubscriptionsOperations
    {
        readonly ManagementService service;

        internal SubscriptionsOperations(ManagementService service)
        {
            this.service = service;
        }

        /// <summary>The subscriptions of the caller's tenant.</summary>
        public Task<IPage<Subscription>> ListAsync()
        {
            var tenant = service.Caller().Tenant;
            return Task.FromResult<IPage<Subscription>>(Pages.First(Store.List<JObject>(ManagementService.Host + "/subscriptions")
                .Where(s => (string)s["tenantId"] == tenant).Select(s => s.ToObject<Subscription>())));
        }

        public Task<IPage<Subscription>> ListNextAsync(string nextPageLink) => Task.FromResult<IPage<Subscription>>(Pages.Next<Subscription>(nextPageLink));

        public Task<IEnumerable<Location>> ListLocationsAsync(string subscriptionId) =>
            Task.FromResult<IEnumerable<Location>>(ManagementService.Read<JObject>(service.Subscription(subscriptionId))["locations"].ToObject<List<Location>>());
    }

    /// <summary>The tenants of the account: the records under management.azure.com/tenants.</summary>
    public class TenantsOperations
    {
        readonly ManagementService service;

        internal TenantsOperations(ManagementService service)
        {
            this.service = service;
        }

        /// <summary>
        /// Every tenant record is listed whatever the caller's tenant; only the token is checked.
        /// </summary>
        public Task<IPage<TenantIdDescription>> ListAsync()
        {
            service.Caller();
            return Task.FromResult<IPage<TenantIdDescription>>(Pages.First(Store.List<TenantIdDescription>(ManagementService.Host + "/tenants")));
        }

        public Task<IPage<TenantIdDescription>> ListNextAsync(string nextPageLink) =>
            Task.FromResult<IPage<TenantIdDescription>>(Pages.Next<TenantIdDescription>(nextPageLink));
    }
}

namespace Microsoft.Azure.Management.ResourceManager.Models
{
    using System.Collections.Generic;

    public class ResourceGroup
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Location { get; set; }
        public IDictionary<string, string> Tags { get; set; }
    }

    public class GenericResource
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Location { get; set; }
        public IDictionary<string, string> Tags { get; set; }
    }

    public class GenericResourceFilter
    {
        public string ResourceType { get; set; }
        public string Tagname { get; set; }
        public string Tagvalue { get; set; }
    }

    public enum DeploymentMode
    {
        Incremental,
        Complete
    }

    public class Deployment
    {
        public DeploymentProperties Properties { get; set; }
    }

    public class DeploymentProperties
    {
        public object Template { get; set; }
        public object Parameters { get; set; }
        public DeploymentMode Mode { get; set; }
    }

    public class DeploymentExtended
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public DeploymentPropertiesExtended Properties { get; set; }
    }

    public class DeploymentPropertiesExtended
    {
        public object Outputs { get; set; }
    }

    public class Provider
    {
        public string Namespace { get; set; }
        public IList<ProviderResourceType> ResourceTypes { get; set; }
    }

    public class ProviderResourceType
    {
        public string ResourceType { get; set; }
        public IList<string> Locations { get; set; }
    }

    public class Subscription
    {
        public string SubscriptionId { get; set; }
        public string DisplayName { get; set; }
    }

    public class Location
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
    }

    public class TenantIdDescription
    {
        public string Id { get; set; }
        public string TenantId { get; set; }
    }
}
