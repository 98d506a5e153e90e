/*
 * Tests DirectoryOps, which adds, replaces, finds and deletes directory applications and reads
 * users, against records kept under a StandInRoot. Each test makes one DirectoryOps signed in as
 * admin-app of a fixed tenant. Web applications are added through AddWeb with the same identifier
 * URL every time, so a second add replaces the first application together with its service
 * principal. Native applications are told apart by reply URL, get no service principal, and
 * several may share a name. User lookups read seeded user records, and an unknown id fails with a
 * 404.
 */
namespace Tests
{
    using Microsoft.Azure.IdentityExtensions;
    using Microsoft.Azure.ManagementExtensions;
    using System.Data.Services.Client;
    using System.Linq;
    using System.Threading.Tasks;
    using Xunit;

    public class DirectoryOpsTests
    {
        /// <summary>
        /// Tenant id used for sign-in and in every graph address seeded below.
        /// </summary>
        const string Tenant = "7d3f1c2a-0b4e-4f6a-9c8d-2e5b7a9f1c30";
        /// <summary>
        /// Prefix of user record addresses; a user's object id plus .json is appended to it.
        /// </summary>
        const string Users = "graph.windows.net/" + Tenant + "/users/";

        /// <summary>
        /// Each call builds a new DirectoryOps with its own authenticator, so no sign-in state is
        /// shared between tests.
        /// </summary>
        static DirectoryOps Ops() =>
            new DirectoryOps { Authenticator = new ApplicationAuthenticator("admin-app", "admin-key", Tenant) };

        /// <summary>
        /// The identifier URL is the same on every call, and that shared URL is what makes a second
        /// AddWeb replace the first application.
        /// </summary>
        static Task<ApplicationResult> AddWeb(DirectoryOps ops, string name) =>
            ops.AddOrReplaceApplicationAync(name, "https://web.example/app", "https://web.example/", "https://web.example/logout", "https://web.example/reply");

        [Fact]
        public async Task AddsOrReplacesWebApplicationAndLooksItUp()
        {
            using (new StandInRoot())
            {
                var ops = Ops();
                var first = await AddWeb(ops, "web");
                // Only the display name changes, so the lookups below can tell which application
                // survived.
                var result = await AddWeb(ops, "web renamed");

                // The same identifier URL replaces the first application and its service principal.
                Assert.Null(await ops.GetApplicationAsync(first.Application.AppId));
                Assert.Null(await ops.GetServicePrincipalAsync(first.Application.AppId));
                // No application is left under the old name.
                Assert.Empty(await ops.FindApplicationsByNameAsync("web"));

                var application = await ops.GetApplicationAsync(result.Application.AppId);
                Assert.Equal(result.Application.ObjectId, application.ObjectId);
                Assert.Equal(new[] { "https://web.example/app" }, application.IdentifierUris);
                Assert.Equal(new[] { "https://web.example/reply" }, application.ReplyUrls);
                Assert.Equal("https://web.example/logout", application.LogoutUrl);
                // The key returned by the add is the value of the application's single password
                // credential.
                Assert.Equal(result.AppKey, application.PasswordCredentials.Single().Value);
                Assert.Equal(application.ObjectId, (await ops.GetApplicationByUrlAsync("web renamed", "https://web.example/app")).ObjectId);
                // Both name and URL must match, so the old name with the same URL finds nothing.
                Assert.Null(await ops.GetApplicationByUrlAsync("web", "https://web.example/app"));
                Assert.Equal(application.ObjectId, (await ops.FindApplicationsByNameAsync("web renamed")).Single().ObjectId);

                var servicePrincipal = await ops.GetServicePrincipalAsync(application.AppId);
                Assert.Equal(result.ServicePrincipal.ObjectId, servicePrincipal.ObjectId);
                Assert.True(servicePrincipal.AccountEnabled);
            }
        }

        [Fact]
        public async Task AddsNativeApplicationsAndFindsAllOfAName()
        {
            using (new StandInRoot())
            {
                var ops = Ops();
                // Three applications share a name but differ in reply URL, and none replaces
                // another.
                for (var i = 0; i < 3; i++)
                {
                    await ops.AddNativeApplicationAync("native", "urn:native:" + i);
                }
                await ops.AddNativeApplicationAync("other", "urn:other");

                var found = await ops.FindApplicationsByNameAsync("native");
                // The application named other is excluded by its name.
                Assert.Equal(3, found.Count);
                Assert.All(found, a => Assert.True(a.PublicClient));
                // The order of found is not relied on, so the reply URLs are sorted before
                // comparing.
                Assert.Equal(new[] { "urn:native:0", "urn:native:1", "urn:native:2" }, found.Select(a => a.ReplyUrls.Single()).OrderBy(u => u));
                // Native applications get no service principal.
                Assert.Null(await ops.GetServicePrincipalAsync(found[0].AppId));
            }
        }

        [Fact]
        public async Task DeletesApplicationWithItsServicePrincipal()
        {
            using (new StandInRoot())
            {
                var ops = Ops();
                var result = await AddWeb(ops, "web");
                var native = await ops.AddNativeApplicationAync("native", "urn:native");

                await ops.DeleteApplicationAsync(result.Application.AppId);
                // Deleting an unknown client id completes without throwing.
                await ops.DeleteApplicationAsync("no-such-client");

                Assert.Null(await ops.GetApplicationAsync(result.Application.AppId));
                Assert.Null(await ops.GetServicePrincipalAsync(result.Application.AppId));
                // Only the deleted application goes; the native one stays.
                Assert.NotNull(await ops.GetApplicationAsync(native.AppId));
            }
        }

        [Fact]
        public async Task GetsSignedInUserOrUserById()
        {
            using (var root = new StandInRoot())
            {
                // The sign-in names the object id of the service principal of the signing-in client id.
                root.Seed("graph.windows.net/" + Tenant + "/servicePrincipals/sp-1.json", "{\"objectId\":\"sp-1\",\"appId\":\"admin-app\"}");
                root.Seed(Users + "sp-1.json", "{\"objectId\":\"sp-1\",\"userPrincipalName\":\"admin@contoso.example\"}");
                root.Seed(Users + "u-2.json", "{\"objectId\":\"u-2\",\"userPrincipalName\":\"ann@contoso.example\",\"displayName\":\"Ann\"}");
                var ops = Ops();

                // With no id the signed-in user is returned, and with an id that user is returned.
                Assert.Equal("admin@contoso.example", (await ops.GetUserAsync()).UserPrincipalName);
                Assert.Equal("Ann", (await ops.GetUserAsync("u-2")).DisplayName);
                // An unseeded user throws a DataServiceClientException with status 404 rather than
                // returning null as the application lookups do.
                var missing = await Assert.ThrowsAsync<DataServiceClientException>(() => ops.GetUserAsync("u-3"));
                Assert.Equal(404, missing.StatusCode);
            }
        }
    }
}
