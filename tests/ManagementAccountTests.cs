/*
 * Covers the storage account, key vault, subscription, tenant and role assignment operations of
 * ManagementClient, each test on a fresh StandInRoot. It uses helpers of the partial
 * ManagementTests class. ClientWithGroup gives a client with group rg1, and Seed and Subscription
 * write JSON records. Status returns the code of an expected CloudException, and Group, Accounts
 * and Tenant are shared constants. Results are checked both through the ops' own getters and by
 * parsing the JSON record the root keeps at each resource's address.
 */
namespace Tests
{
    using Microsoft.Azure.IdentityExtensions;
    using Microsoft.Azure.Management.Storage.Models;
    using Microsoft.Azure.ManagementExtensions;
    using Newtonsoft.Json.Linq;
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Threading.Tasks;
    using Xunit;

    public partial class ManagementTests
    {
        [Fact]
        public async Task StorageAccountIsCreatedReadKeyedAndDeleted()
        {
            using (var root = new StandInRoot())
            {
                var client = await ClientWithGroup(root);
                // Tags are passed as null; the sku and kind are given explicitly and both are read
                // back.
                var account = await client.StorageOps.NewStorageAccountAsync("acct1", "westus", null, SkuName.StandardGRS, Kind.BlobStorage);
                Assert.Equal(SkuName.StandardGRS, account.Sku.Name);
                Assert.Equal(Kind.BlobStorage, (await client.StorageOps.GetStorageAccountAsync("acct1")).Kind);

                var keys = await client.StorageOps.GetStorageAccountKeysAsync("acct1");
                // The stored account record lists its keys, and GetStorageAccountKeysAsync must
                // return the same values in the same order.
                var record = JObject.Parse(root.Text(Group + "/providers/" + Accounts + "/acct1.json"));
                Assert.Equal(record["keys"].Select(k => (string)k["value"]), keys.Select(k => k.Value));

                await client.StorageOps.DeleteStorageAccountAsync("acct1");
                // After deletion the getter throws a CloudException, and Status extracts its
                // NotFound code.
                Assert.Equal(HttpStatusCode.NotFound, await Status(() => client.StorageOps.GetStorageAccountAsync("acct1")));
            }
        }

        [Fact]
        public async Task KeyVaultIsCreatedForTheSignedInPrincipalAndKeepsAddedPolicies()
        {
            using (var root = new StandInRoot())
            {
                var client = await ClientWithGroup(root);
                // The unique id of the principal signed in for the management resource should head
                // the vault's access policies.
                var principal = (await client.Authenticator.Authenticate("https://management.core.windows.net/")).UserInfo.UniqueId;
                await client.KeyVaultOps.NewKeyVaultAsync("vault1", "westus");
                var other = Guid.NewGuid().ToString();
                // The third array becomes the secrets permissions of the policy added for other,
                // as the record check below shows.
                await client.KeyVaultOps.SetKeyVaultAccessPolicy("vault1", new[] { "get" }, new string[0], new[] { "get", "set" }, other);

                var vault = await client.KeyVaultOps.GetKeyVaultAsync("vault1");
                // Policies keep their order, creator first and the added one second, so adding a
                // policy does not replace the existing one.
                Assert.Equal(new[] { principal, other }, vault.Properties.AccessPolicies.Select(p => p.ObjectId.ToString()));
                var record = JObject.Parse(root.Text(Group + "/providers/Microsoft.KeyVault/vaults/vault1.json"))["properties"];
                Assert.Equal(Tenant, (string)record["tenantId"]);
                // The creator's policy grants all on certificates, and the vault sku is Standard.
                Assert.Equal(new[] { "all" }, record["accessPolicies"][0]["permissions"]["certificates"].Values<string>());
                Assert.Equal(new[] { "get", "set" }, record["accessPolicies"][1]["permissions"]["secrets"].Values<string>());
                Assert.Equal("Standard", (string)record["sku"]["name"]);

                await client.KeyVaultOps.DeleteKeyVaultAsync("vault1");
                Assert.Equal(HttpStatusCode.NotFound, await Status(() => client.KeyVaultOps.GetKeyVaultAsync("vault1")));
            }
        }

        [Fact]
        public async Task SubscriptionsTenantsAndLocationsOfTheTenantAreListed()
        {
            using (var root = new StandInRoot())
            {
                // Client has already seeded sub1 as Production in Tenant, so the listing holds
                // sub1 besides the subscriptions seeded here.
                var subscriptions = Client(root).SubscriptionOps;
                Subscription(root, "sub2", "Test", Tenant);
                Subscription(root, "sub3", "Dev", Tenant);
                // sub4 belongs to another tenant and is left out of both the listing and the name
                // lookup.
                Subscription(root, "sub4", "Elsewhere", Guid.NewGuid().ToString());
                // The tenants are sorted ordinally because the result of GetTenantsAsync is
                // compared against this list in order.
                var tenants = new[] { Tenant, Guid.NewGuid().ToString() }.OrderBy(t => t, StringComparer.Ordinal).ToList();
                tenants.ForEach(t => Seed(root, "management.azure.com/tenants/" + t + ".json", new { id = "/tenants/" + t, tenantId = t }));

                Assert.Equal(new[] { "sub1", "sub2", "sub3" }, (await subscriptions.GetSubscriptionsAsync()).Select(s => s.SubscriptionId));
                // The name lookup ignores case, so DEV finds Dev.
                Assert.Equal("sub3", (await subscriptions.GetSubscriptionByName("DEV")).SubscriptionId);
                // A subscription of another tenant gives null rather than an exception.
                Assert.Null(await subscriptions.GetSubscriptionByName("Elsewhere"));
                Assert.Equal(tenants, await subscriptions.GetTenantsAsync());
                // Locations come back as display names in the order Subscription seeded them.
                Assert.Equal(new[] { "West US", "East US", "Japan East" }, await subscriptions.GetLocationsAsync("sub2"));
            }
        }

        [Fact]
        public async Task TenantIsFoundByNameThroughItsDiscoveryDocument()
        {
            using (var root = new StandInRoot(served: true))
            {
                var name = "tenant" + Guid.NewGuid().ToString("N");
                var tenantId = Guid.NewGuid().ToString();
                // The tenant's id appears only inside authorization_endpoint, and
                // GetTenantByNameAsync returns that segment after login.windows.net/.
                root.Seed("login.windows.net/" + name + "/.well-known/openid-configuration",
                    "{ \"authorization_endpoint\": \"https://login.windows.net/" + tenantId + "/oauth2/authorize\" }");
                var ops = new ManagementClient(new ApplicationAuthenticator("app1", "key1", Tenant)).SubscriptionOps;

                Assert.Equal(tenantId, await ops.GetTenantByNameAsync(name));
                // A name with no discovery document gives null.
                Assert.Null(await ops.GetTenantByNameAsync(name + "x"));
            }
        }

        [Fact]
        public async Task EachRoleIsAssignedOnceAndAnUnknownRoleThrows()
        {
            using (var root = new StandInRoot())
            {
                var client = await ClientWithGroup(root);
                const string Definitions = "/providers/Microsoft.Authorization/roleDefinitions/";
                foreach (var role in new[] { "Owner", "Contributor", "Reader" })
                {
                    Seed(root, "management.azure.com" + Definitions + role + ".json", new { id = Definitions + role, name = role, properties = new { roleName = role } });
                }
                var scope = "/subscriptions/sub1/resourceGroups/rg1";
                // Each assignment is a file in this folder, so counting files counts assignments.
                var assignments = Path.Combine(root.Folder, Group, "providers/Microsoft.Authorization/roleAssignments");

                await client.AuthorizationOps.AssignRoleToPrincipalAsync(scope, "Contributor", "principal-1");
                // Assert.Single fails unless exactly one assignment exists after the first grant.
                var assignment = JObject.Parse(File.ReadAllText(Assert.Single(Directory.GetFiles(assignments))))["properties"];
                Assert.Equal(Definitions + "Contributor", (string)assignment["roleDefinitionId"]);

                // Another role is granted beside the first; a role the principal holds is not granted again.
                await client.AuthorizationOps.AssignRoleToPrincipalAsync(scope, "Reader", "principal-1");
                await client.AuthorizationOps.AssignRoleToPrincipalAsync(scope, "Contributor", "principal-1");
                Assert.Equal(2, Directory.GetFiles(assignments).Length);
                // An unknown role throws a plain Exception whose message names the role, and no
                // assignment is added.
                var error = await Assert.ThrowsAsync<Exception>(() => client.AuthorizationOps.AssignRoleToPrincipalAsync(scope, "Auditor", "principal-2"));
                Assert.Contains("Auditor", error.Message);
                Assert.Equal(2, Directory.GetFiles(assignments).Length);
            }
        }
    }
}
