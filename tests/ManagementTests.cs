/*
 * Tests resource group operations, template deployment and the client's lazy creation of its ops
 * objects, all over JSON records seeded into a StandInRoot. The static helpers build those
 * records. Client seeds subscription sub1 and three providers before returning a client for sub1,
 * and ClientWithGroup then creates group rg1. Subscription, Provider and Resource serialize
 * anonymous objects through Seed at the address each record is read from. Status turns an expected
 * CloudException into its status code, so missing-resource checks compare against NotFound
 * directly.
 */
namespace Tests
{
    using Microsoft.Azure.IdentityExtensions;
    using Microsoft.Azure.Management.ResourceManager.Models;
    using Microsoft.Azure.ManagementExtensions;
    using Microsoft.Rest.Azure;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Threading.Tasks;
    using Xunit;

    public partial class ManagementTests
    {
        /// <summary>
        /// Tenant id shared by the seeded subscriptions, the client's sign-in and the vault record
        /// checks.
        /// </summary>
        const string Tenant = "5d3b4c2a-1f0e-4d9c-8b7a-6e5f4d3c2b1a";
        /// <summary>
        /// Address prefix of group rg1 in sub1, under which resources and role assignments are
        /// seeded or read.
        /// </summary>
        const string Group = "management.azure.com/subscriptions/sub1/resourceGroups/rg1";
        const string Accounts = "Microsoft.Storage/storageAccounts";

        /// <summary>Seeds subscription sub1 of the tenant and three providers; a client signed in to the tenant.</summary>
        static ManagementClient Client(StandInRoot root, string resourceGroupName = null)
        {
            Subscription(root, "sub1", "Production", Tenant);
            // Storage offers West US and East US, KeyVault offers East US and North Europe, and
            // Authorization offers none; the location tests at the end depend on these lists.
            Provider(root, "Microsoft.Storage", "West US", "East US");
            Provider(root, "Microsoft.KeyVault", "East US", "North Europe");
            Provider(root, "Microsoft.Authorization");
            // ResourceGroupName defaults to null, which StorageOps and KeyVaultOps refuse, so
            // tests that need them go through ClientWithGroup.
            return new ManagementClient(new ApplicationAuthenticator("app1", "key1", Tenant)) { SubscriptionId = "sub1", ResourceGroupName = resourceGroupName };
        }

        /// <summary>The client, once it made group rg1.</summary>
        static async Task<ManagementClient> ClientWithGroup(StandInRoot root)
        {
            var client = Client(root, "rg1");
            // Creates rg1 in westus with no tags and without overwrite.
            await client.ResourceGroupOps.NewResourceGroupAync("rg1", "westus", null, false);
            return client;
        }

        /// <summary>
        /// Every subscription gets the same three locations, named in lower case without spaces
        /// (West US becomes westus) while keeping the display name.
        /// </summary>
        static void Subscription(StandInRoot root, string id, string name, string tenant) =>
            Seed(root, "management.azure.com/subscriptions/" + id + ".json", new
            {
                subscriptionId = id, displayName = name, tenantId = tenant,
                locations = new[] { "West US", "East US", "Japan East" }.Select(l => new { name = l.Replace(" ", "").ToLower(), displayName = l })
            });

        /// <summary>
        /// A single resource type, things, carries all given locations, and with none given the
        /// provider offers no location.
        /// </summary>
        static void Provider(StandInRoot root, string ns, params string[] locations) =>
            Seed(root, "management.azure.com/providers/" + ns + ".json", new { @namespace = ns, resourceTypes = new[] { new { resourceType = "things", locations } } });

        /// <summary>
        /// When tags is not given it is serialized as null, which the untagged-resource filter
        /// check relies on.
        /// </summary>
        static void Resource(StandInRoot root, string type, string name, object tags = null) =>
            Seed(root, Group + "/providers/" + type + "/" + name + ".json", new { name, type, location = "westus", tags });

        static void Seed(StandInRoot root, string address, object record) => root.Seed(address, JsonConvert.SerializeObject(record));

        static async Task<HttpStatusCode> Status(Func<Task> call) => (await Assert.ThrowsAsync<CloudException>(call)).Response.StatusCode;

        [Fact]
        public async Task ResourceGroupIsCreatedReadAndDeleted()
        {
            using (var root = new StandInRoot())
            {
                var groups = Client(root).ResourceGroupOps;
                await groups.NewResourceGroupAync("rg1", "westus", new Dictionary<string, string> { { "env", "test" } }, false);
                Assert.True(await groups.ResourceGroupExistsAsync("rg1"));
                var group = await groups.GetResourceGroupAsync("rg1");
                Assert.Equal("westus", group.Location);
                Assert.Equal("test", group.Tags["env"]);

                await groups.DeleteResourceGroupAsync("rg1");
                // After deletion the group no longer exists, and reading it throws NotFound.
                Assert.False(await groups.ResourceGroupExistsAsync("rg1"));
                Assert.Equal(HttpStatusCode.NotFound, await Status(() => groups.GetResourceGroupAsync("rg1")));
            }
        }

        [Fact]
        public async Task OverwriteDeletesTheExistingGroupWithItsResources()
        {
            using (var root = new StandInRoot())
            {
                var groups = (await ClientWithGroup(root)).ResourceGroupOps;
                // acct1 is seeded directly under rg1 rather than deployed.
                Resource(root, Accounts, "acct1");

                // Without overwrite, creating an existing group keeps its resources even with a
                // new location.
                await groups.NewResourceGroupAync("rg1", "eastus", null, false);
                Assert.Single(await groups.GetResourcesAsync("rg1"));
                // With overwrite, the existing group is deleted together with acct1 before it is
                // made again.
                await groups.NewResourceGroupAync("rg1", "eastus", null, true);
                Assert.Empty(await groups.GetResourcesAsync("rg1"));
            }
        }

        [Fact]
        public async Task ResourcesAreListedOverPagesAndFilteredOnTypeAndTagTogether()
        {
            using (var root = new StandInRoot())
            {
                var groups = (await ClientWithGroup(root)).ResourceGroupOps;
                Resource(root, Accounts, "acct1", new { env = "prod", team = "data" });
                Resource(root, Accounts, "acct2", new { env = "dev" });
                Resource(root, "Microsoft.KeyVault/vaults", "vault1");

                // The listing order is not relied on, so the names are sorted before comparing.
                Assert.Equal(new[] { "acct1", "acct2", "vault1" }, (await groups.GetResourcesAsync("rg1")).Select(r => r.Name).OrderBy(n => n));
                // The type and both tag fields must all match: acct1 with env prod passes, and
                // acct2 with env dev fails.
                var filter = new GenericResourceFilter { ResourceType = Accounts, Tagname = "env", Tagvalue = "prod" };
                Assert.Equal("acct1", Assert.Single(await groups.GetResourcesAsync("rg1", filter)).Name);
                // Tag fields left null are compared too: only untagged resources pass.
                Assert.Equal("vault1", Assert.Single(await groups.GetResourcesAsync("rg1", new GenericResourceFilter { ResourceType = "Microsoft.KeyVault/vaults" })).Name);
                // Both accounts carry tags, so a filter on the account type alone finds none.
                Assert.Empty(await groups.GetResourcesAsync("rg1", new GenericResourceFilter { ResourceType = Accounts }));
            }
        }

        /// <summary>
        /// This is single-quoted JSON whose OUTPUTS marker each test replaces with an outputs
        /// section or with nothing. sku has a default value, so parameters may leave it out.
        /// </summary>
        const string Template = @"{ 'parameters': { 'accountName': { 'type': 'string' }, 'sku': { 'type': 'string', 'defaultValue': 'Standard_LRS' } },
            'resources': [ { 'type': 'Microsoft.Storage/storageAccounts', 'name': ""[parameters('accountName')]"", 'location': 'westus' } ] OUTPUTS }";

        [Fact]
        public async Task TemplateWithTextParametersDeploysItsResourcesAndReturnsOutputsByName()
        {
            using (var root = new StandInRoot())
            {
                var groups = (await ClientWithGroup(root)).ResourceGroupOps;
                // Parameters are passed as JSON text; accountName is given and sku falls back to
                // Standard_LRS.
                var outputs = await groups.DeployTemplate("rg1", Template.Replace("OUTPUTS", @", 'outputs': { 'AccountName': { 'type': 'string', 'value': ""[parameters('accountName')]"" },
                    'sku': { 'type': 'string', 'value': ""[parameters('sku')]"" }, 'count': { 'type': 'int', 'value': 3 } }"), "{ 'parameters': { 'accountName': { 'value': 'acct9' } } }");

                // Output names are read in lower case, so AccountName is found under accountname.
                Assert.Equal("acct9", outputs["accountname"].Value);
                Assert.Equal("Standard_LRS", outputs["sku"].Value);
                Assert.Equal("int", outputs["count"].Type);
                // The int output comes back as the long 3 with its declared type int.
                Assert.Equal(3L, outputs["count"].Value);
                Assert.Equal("acct9", Assert.Single(await groups.GetResourcesAsync("rg1")).Name);
            }
        }

        [Fact]
        public async Task TemplateWithDictionaryParametersInCompleteModeLeavesOnlyItsResources()
        {
            using (var root = new StandInRoot())
            {
                var groups = (await ClientWithGroup(root)).ResourceGroupOps;
                Resource(root, "Microsoft.KeyVault/vaults", "vault1");

                // Complete mode removes vault1, which the template does not list, leaving only
                // acct7.
                var outputs = await groups.DeployTemplate("rg1", Template.Replace("OUTPUTS", ""), new Dictionary<string, object> { { "accountName", "acct7" } }, DeploymentMode.Complete);

                // A template without an outputs section yields null rather than an empty
                // dictionary.
                Assert.Null(outputs);
                Assert.Equal("acct7", Assert.Single(await groups.GetResourcesAsync("rg1")).Name);
            }
        }

        [Fact]
        public void ClientMakesEachOpsOnceRegistersProvidersAndNeedsItsNames()
        {
            using (var root = new StandInRoot())
            {
                var client = Client(root);
                // Without a subscription id, ResourceGroupOps and AuthorizationOps throw
                // MissingMemberException; with one but no group name, StorageOps and KeyVaultOps
                // do.
                client.SubscriptionId = null;
                Assert.Throws<MissingMemberException>(() => client.ResourceGroupOps);
                Assert.Throws<MissingMemberException>(() => client.AuthorizationOps);
                client.SubscriptionId = "sub1";
                Assert.Throws<MissingMemberException>(() => client.StorageOps);
                Assert.Throws<MissingMemberException>(() => client.KeyVaultOps);

                // A failed registration caches nothing, so the next read registers the providers.
                System.IO.File.Delete(System.IO.Path.Combine(root.Folder, "management.azure.com/providers/Microsoft.Authorization.json"));
                // Reading ResourceGroupOps registers the providers, and with the Authorization
                // record gone this fails as an AggregateException.
                Assert.Throws<AggregateException>(() => client.ResourceGroupOps);
                Provider(root, "Microsoft.Authorization");
                // Repeated reads return the same instance, so the ops object is made once and then
                // cached.
                Assert.Same(client.ResourceGroupOps, client.ResourceGroupOps);
                foreach (var ns in new[] { "Microsoft.Storage", "Microsoft.KeyVault", "Microsoft.Authorization" })
                {
                    // Registration leaves a record containing Registered for each provider under
                    // sub1.
                    Assert.Contains("Registered", root.Text("management.azure.com/subscriptions/sub1/providers/" + ns + ".json"));
                }
                client.ResourceGroupName = "rg1";
                // Once a group name is set, StorageOps is made and cached as well.
                Assert.Same(client.StorageOps, client.StorageOps);
            }
        }

        [Fact]
        public async Task ClientLocationsAreTheSubscriptionsThatSomeProviderOffers()
        {
            using (var root = new StandInRoot())
            {
                var client = Client(root);
                // The locations of all providers are united without duplicates: East US is offered
                // twice but appears once.
                Assert.Equal(new[] { "East US", "North Europe", "West US" }, (await client.ResourceGroupOps.GetProviderLocationsAsync()).OrderBy(l => l));
                // The subscription's locations are kept in their order if some provider offers
                // them, so Japan East, offered by none, is dropped.
                Assert.Equal(new[] { "West US", "East US" }, await client.GetLocationsAsync());
            }
        }
    }
}
