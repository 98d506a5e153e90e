/*
 * Grants an Azure role to a principal at a scope, and does nothing when that principal already
 * holds that role there. The instance method gets a token from Authenticator for the management
 * endpoint and passes it, with SubscriptionId, to the static overload. That overload resolves the
 * role name to a definition, checks existing assignments, and only then creates one. Each static
 * helper builds and disposes its own AuthorizationManagementClient from the same token and
 * subscription, and the list helpers follow NextPageLink to gather every page before using the
 * results.
 */
namespace Microsoft.Azure.ManagementExtensions
{
    using IdentityExtensions;
    using Management.Authorization;
    using Management.Authorization.Models;
    using Rest;
    using Rest.Azure.OData;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Threading.Tasks;

    public class AuthorizationOps : IAuthorizationOps
    {
        /// <summary>
        /// Must be set before the instance AssignRoleToPrincipalAsync is called, since it is used
        /// without a null check.
        /// </summary>
        public IAuthenticator Authenticator { get; set; }
        /// <summary>
        /// Copied onto every AuthorizationManagementClient created for calls from this instance.
        /// </summary>
        public string SubscriptionId { get; set; }

        /// <summary>
        /// Awaits the token before the assignment, so the calling thread is not blocked on
        /// authentication.
        /// </summary>
        public async Task AssignRoleToPrincipalAsync(string scope, string roleName, string principal) =>
            await AssignRoleToPrincipalAsync((await Authenticator.Authenticate("https://management.core.windows.net/")).AccessToken, SubscriptionId, scope, roleName, principal);

        /// <summary>
        /// Throws a plain Exception when no definition named roleName is visible at scope; if
        /// several match, the first one returned is used.
        /// </summary>
        public static async Task AssignRoleToPrincipalAsync(
            string accessToken,
            string subscriptionId,
            string scope,
            string roleName,
            string principalObjectId)
        {
            // This client is used only for CreateAsync; the lookups below open and dispose their
            // own clients with the same token.
            using (var client = NewAuthorizationManagementClient(accessToken, subscriptionId))
            {
                var roleDefinitions = await FindRoleDefinitionAsync(accessToken, subscriptionId, scope, roleName);
                var roleDefinition = roleDefinitions.FirstOrDefault();
                if (roleDefinition == null)
                {
                    throw new Exception($"Role was not found: {roleName}");
                }

                // Only an assignment of this same role to the principal at this scope counts as done.
                var roleAssignment = await GetRoleAssignmentAsync(accessToken, subscriptionId, scope, principalObjectId, roleDefinition.Id);
                if (roleAssignment != null)
                {
                    return;
                }

                var roleAssignmentProperties = new RoleAssignmentProperties
                {
                    PrincipalId = principalObjectId,
                    RoleDefinitionId = roleDefinition.Id
                };
                // The assignment name is a new GUID in "N" format, 32 hex digits with no hyphens,
                // so every creation gets a fresh name.
                await client.RoleAssignments.CreateAsync(scope, Guid.NewGuid().ToString("N"), roleAssignmentProperties);
            }
        }

        /// <summary>
        /// Returns every definition whose RoleName equals roleName at scope, or an empty list if
        /// none match; the name test is sent to the service as an OData filter.
        /// </summary>
        public static async Task<IList<RoleDefinition>> FindRoleDefinitionAsync(
            string accessToken,
            string subscriptionId,
            string scope,
            string roleName)
        {
            using (var client = NewAuthorizationManagementClient(accessToken, subscriptionId))
            {
                var result = new List<RoleDefinition>();
                var filter = new ODataQuery<RoleDefinitionFilter>(r =>
                    r.RoleName == roleName);
                var page = await client.RoleDefinitions.ListAsync(scope, filter);
                // Reads the first page, then follows NextPageLink until it is null; a null page
                // also ends the loop.
                while (page != null)
                {
                    result.AddRange(page.ToList());
                    if (page.NextPageLink == null)
                    {
                        break;
                    }

                    page = await client.RoleDefinitions.ListNextAsync(page.NextPageLink);
                }

                return result;
            }
        }

        /// <summary>
        /// Only the principal is filtered by the service; the optional role definition is matched
        /// locally after all pages are read.
        /// </summary>
        public static async Task<RoleAssignment> GetRoleAssignmentAsync(
            string accessToken,
            string subscriptionId,
            string scope,
            string principalObjectId,
            string roleDefinitionId = null)
        {
            using (var client = NewAuthorizationManagementClient(accessToken, subscriptionId))
            {
                var result = new List<RoleAssignment>();
                ODataQuery<RoleAssignmentFilter> filter = new ODataQuery<RoleAssignmentFilter>(a =>
                    a.PrincipalId == principalObjectId);

                var page = await client.RoleAssignments.ListForScopeAsync(scope, filter);
                while (page != null)
                {
                    result.AddRange(page.ToList());
                    if (page.NextPageLink == null)
                    {
                        break;
                    }

                    page = await client.RoleAssignments.ListForScopeNextAsync(page.NextPageLink);
                }

                // Returns null when the principal has no assignment (of roleDefinitionId, where
                // given) at the scope; callers treat null as "not yet assigned".
                return result.FirstOrDefault(a => roleDefinitionId == null || a.Properties.RoleDefinitionId == roleDefinitionId);
            }
        }

        /// <summary>
        /// Wraps the raw access token as credentials for the client; the caller owns and disposes
        /// the returned client.
        /// </summary>
        private static AuthorizationManagementClient NewAuthorizationManagementClient(string accessToken, string subscriptionId)
        {
            return new AuthorizationManagementClient(new TokenCredentials(accessToken))
            {
                SubscriptionId = subscriptionId
            };
        }
    }
}
