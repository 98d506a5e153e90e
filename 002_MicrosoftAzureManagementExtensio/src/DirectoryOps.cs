namespace Microsoft.Azure.ManagementExtensions
{
    using Microsoft.Azure.ActiveDirectory.GraphClient;
    using Microsoft.Azure.IdentityExtensions;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Threading.Tasks;

    /// <summary>
    /// Set Authenticator before calling any member; each call signs in again for the directory and
    /// works in the directory of the authenticator's tenant.
    /// </summary>
    public class DirectoryOps : IDirectoryOps
    {
        public IAuthenticator Authenticator { get; set; }

        public async Task<ApplicationResult> AddOrReplaceApplicationAync(string appName, string identifierUrl, string homePageUrl, string logoutUrl, string replyUrl)
        {
            var client = await NewActiveDirectoryClient();
            // An identifier URL names one application in a directory, so whichever holds it now is
            // deleted first, with its service principal, whatever its name.
            foreach (var existing in await ListAsync(client.Applications.Where(a => a.IdentifierUris.Contains(identifierUrl))))
            {
                await DeleteApplicationAsync(client, existing);
            }

            var key = new byte[32];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(key);
            }
            var application = new Application { DisplayName = appName, Homepage = homePageUrl, LogoutUrl = logoutUrl };
            application.IdentifierUris.Add(identifierUrl);
            application.ReplyUrls.Add(replyUrl);
            application.PasswordCredentials.Add(new PasswordCredential
            {
                KeyId = Guid.NewGuid(),
                Value = Convert.ToBase64String(key),
                StartDate = DateTime.UtcNow,
                EndDate = DateTime.UtcNow.AddYears(1)
            });
            await client.Applications.AddApplicationAsync(application);

            // The service principal is what signs in for the application in this tenant.
            var servicePrincipal = new ServicePrincipal { AppId = application.AppId, DisplayName = appName, AccountEnabled = true };
            await client.ServicePrincipals.AddServicePrincipalAsync(servicePrincipal);
            return new ApplicationResult
            {
                Application = application,
                ServicePrincipal = servicePrincipal,
                AppKey = application.PasswordCredentials[0].Value
            };
        }

        public async Task<IApplication> AddNativeApplicationAync(string appName, string replyUrl)
        {
            var client = await NewActiveDirectoryClient();
            // A native application is a public client: it has no key and no identifier URL.
            var application = new Application { DisplayName = appName, PublicClient = true };
            application.ReplyUrls.Add(replyUrl);
            await client.Applications.AddApplicationAsync(application);
            return application;
        }

        /// <summary>
        /// Deletes the application of the client id with its service principal; an unknown client id
        /// deletes nothing.
        /// </summary>
        public async Task DeleteApplicationAsync(string clientId)
        {
            var client = await NewActiveDirectoryClient();
            foreach (var application in await ListAsync(client.Applications.Where(a => a.AppId == clientId)))
            {
                await DeleteApplicationAsync(client, application);
            }
        }

        public async Task<IUser> GetUserAsync(string userId = null)
        {
            var authResult = await Authenticator.Authenticate("https://graph.windows.net/");
            // Without an id, the signed-in principal's own object id; a missing user throws 404.
            return await NewActiveDirectoryClient(authResult.AccessToken).Users
                .GetByObjectId(userId ?? authResult.UserInfo.UniqueId).ExecuteAsync();
        }

        public async Task<IList<IApplication>> FindApplicationsByNameAsync(string appName)
        {
            var client = await NewActiveDirectoryClient();
            return await ListAsync(client.Applications.Where(a => a.DisplayName == appName));
        }

        /// <summary>
        /// Null unless an application has both the name and the identifier URL.
        /// </summary>
        public async Task<IApplication> GetApplicationByUrlAsync(string appName, string identifierUrl)
        {
            var client = await NewActiveDirectoryClient();
            return (await ListAsync(client.Applications.Where(a => a.DisplayName == appName && a.IdentifierUris.Contains(identifierUrl))))
                .FirstOrDefault();
        }

        /// <summary>
        /// Null when no application has the client id.
        /// </summary>
        public async Task<IApplication> GetApplicationAsync(string clientId)
        {
            var client = await NewActiveDirectoryClient();
            return (await ListAsync(client.Applications.Where(a => a.AppId == clientId))).FirstOrDefault();
        }

        /// <summary>
        /// Null when no service principal has the client id.
        /// </summary>
        public async Task<IServicePrincipal> GetServicePrincipalAsync(string clientId)
        {
            var client = await NewActiveDirectoryClient();
            return (await ListAsync(client.ServicePrincipals.Where(s => s.AppId == clientId))).FirstOrDefault();
        }

        async Task<ActiveDirectoryClient> NewActiveDirectoryClient()
        {
            var authResult = await Authenticator.Authenticate("https://graph.windows.net/");
            return NewActiveDirectoryClient(authResult.AccessToken);
        }

        ActiveDirectoryClient NewActiveDirectoryClient(string accessToken) =>
            new ActiveDirectoryClient(new Uri("https://graph.windows.net/" + Authenticator.TenantId), () => Task.FromResult(accessToken));

        static async Task DeleteApplicationAsync(ActiveDirectoryClient client, IApplication application)
        {
            foreach (var servicePrincipal in await ListAsync(client.ServicePrincipals.Where(s => s.AppId == application.AppId)))
            {
                await servicePrincipal.DeleteAsync();
            }
            await application.DeleteAsync();
        }

        /// <summary>
        /// Pages through the whole answer of a query.
        /// </summary>
        static async Task<IList<T>> ListAsync<T>(IReadOnlyQueryableSet<T> query)
        {
            var found = new List<T>();
            var page = await query.ExecuteAsync();
            found.AddRange(page.CurrentPage);
            while (page.MorePagesAvailable)
            {
                page = await page.GetNextPageAsync();
                found.AddRange(page.CurrentPage);
            }
            return found;
        }
    }
}
