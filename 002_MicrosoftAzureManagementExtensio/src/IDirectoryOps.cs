/*
 * Declares asynchronous directory operations on applications, users and service principals, all
 * sharing one settable authenticator. An application can be looked up by client id, by name (a
 * list, since several may match), or by name together with identifier URL.
 */
namespace Microsoft.Azure.ManagementExtensions
{
    using Microsoft.Azure.ActiveDirectory.GraphClient;
    using Microsoft.Azure.IdentityExtensions;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    public interface IDirectoryOps
    {
        IAuthenticator Authenticator { get; set; }
        Task<ApplicationResult> AddOrReplaceApplicationAync(string appName, string identifierUrl, string homePageUrl, string logoutUrl, string replyUrl);
        Task<IApplication> AddNativeApplicationAync(string appName, string replyUrl);
        Task DeleteApplicationAsync(string clientId);
        /// <summary>
        /// The user id may be omitted, in which case null is passed.
        /// </summary>
        Task<IUser> GetUserAsync(string userId = null);
        Task<IList<IApplication>> FindApplicationsByNameAsync(string appName); 
        Task<IApplication> GetApplicationByUrlAsync(string appName, string identifierUrl);
        Task<IApplication> GetApplicationAsync(string clientId);
        Task<IServicePrincipal> GetServicePrincipalAsync(string clientId);
    }
}
