/*
 * Tests KeyVaultUtils secret reads and writes against a vault whose record is seeded per test.
 * Seeded writes the app's service principal into the graph records and vault1 into resource group
 * rg1 of subscription s1. The vault has one access policy for that principal, so the permissions
 * passed in decide which calls succeed. Set and get are checked to round-trip the value, content
 * type and tags, and to move the authenticator to the vault's tenant. Failing calls are checked
 * for the status or exception they raise.
 */
namespace Tests
{
    using Microsoft.Azure.IdentityExtensions;
    using Microsoft.Azure.KeyVault;
    using Microsoft.Azure.UtilityExtensions;
    using Microsoft.IdentityModel.Clients.ActiveDirectory;
    using System.Collections.Generic;
    using System.Net;
    using System.Threading.Tasks;
    using Xunit;

    public class KeyVaultUtilsTests
    {
        const string Tenant = "7d3c9b1e-0000-4000-8000-000000000001";
        const string AppId = "app-1";
        const string Principal = "5a1f0c2d-0000-4000-8000-000000000002";
        /// <summary>
        /// vault1 in this host is the name the seeded record is stored under; vault2 has no record.
        /// </summary>
        const string Vault = "https://vault1.vault.azure.net";

        /// <summary>Seeds vault1 in Tenant whose one access policy grants the app's principal these secret permissions.</summary>
        static StandInRoot Seeded(string secretPermissions)
        {
            // The caller owns the returned root and disposes it, which both tests do through
            // using.
            var root = new StandInRoot();
            // This record ties AppId to Principal, the object id that the access policy names.
            root.Seed("graph.windows.net/" + Tenant + "/servicePrincipals/" + Principal + ".json",
                "{\"objectId\":\"" + Principal + "\",\"appId\":\"" + AppId + "\"}");
            // secretPermissions is spliced into a JSON array as given, so callers pass already
            // quoted names such as "get","set".
            root.Seed("management.azure.com/subscriptions/s1/resourceGroups/rg1/providers/Microsoft.KeyVault/vaults/vault1.json",
                "{\"name\":\"vault1\",\"properties\":{\"tenantId\":\"" + Tenant + "\",\"accessPolicies\":[{\"tenantId\":\"" + Tenant
                + "\",\"objectId\":\"" + Principal + "\",\"permissions\":{\"secrets\":[" + secretPermissions + "]}}]}}");
            return root;
        }

        [Fact]
        public async Task SetSecretThenGetSecretSignsInAtTheVaultTenant()
        {
            using (Seeded("\"get\",\"set\""))
            {
                // The authenticator starts in another tenant; the vault's challenge moves it to the vault's.
                var authenticator = new ApplicationAuthenticator(AppId, "key", "other-tenant")
                {
                    AuthenticationContext = new AuthenticationContext("https://login.windows.net/other-tenant")
                };
                var tags = new Dictionary<string, string> { { "purpose", "test" } };
                // SetSecret returns the stored secret, whose Id the following get must match.
                var set = await KeyVaultUtils.SetSecret(authenticator, Vault, "conn", "s3cret", "text/plain", tags);
                var got = await KeyVaultUtils.GetSecret(authenticator, Vault, "conn");

                // The Id is the vault address, then secrets and the name, and then a further
                // segment after the trailing slash.
                Assert.StartsWith(Vault + "/secrets/conn/", got.Id);
                Assert.Equal(set.Id, got.Id);
                Assert.Equal("s3cret", got.Value);
                Assert.Equal("text/plain", got.ContentType);
                Assert.Equal("test", got.Tags["purpose"]);
                // The authority has moved from other-tenant to the vault's Tenant.
                Assert.Equal("https://login.windows.net/" + Tenant, authenticator.AuthenticationContext.Authority);
            }
        }

        [Fact]
        public async Task MissingThingsForbiddenPrincipalAndEmptyKeyFail()
        {
            using (Seeded("\"get\""))
            {
                var authenticator = new ApplicationAuthenticator(AppId, "key");
                // A missing secret in an existing vault and a vault with no record both give
                // NotFound.
                var missing = await Assert.ThrowsAsync<KeyVaultClientException>(() => KeyVaultUtils.GetSecret(authenticator, Vault, "none"));
                Assert.Equal(HttpStatusCode.NotFound, missing.Status);
                var noVault = await Assert.ThrowsAsync<KeyVaultClientException>(() => KeyVaultUtils.GetSecret(authenticator, "https://vault2.vault.azure.net", "none"));
                Assert.Equal(HttpStatusCode.NotFound, noVault.Status);

                // The policy grants get only, so setting is refused.
                var forbidden = await Assert.ThrowsAsync<KeyVaultClientException>(() => KeyVaultUtils.SetSecret(authenticator, Vault, "conn", "v"));
                Assert.Equal(HttpStatusCode.Forbidden, forbidden.Status);

                // An empty application key surfaces as an ArgumentNullException, not as a
                // KeyVaultClientException.
                await Assert.ThrowsAsync<System.ArgumentNullException>(() => KeyVaultUtils.GetSecret(new ApplicationAuthenticator(AppId, ""), Vault, "none"));
            }
        }
    }
}
