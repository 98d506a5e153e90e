// Stand-in for the authorization management library (Microsoft.Azure.Management.Authorization + .Models) and
// the role service behind it: role definitions and assignments are records at
// management.azure.com{scope}/providers/Microsoft.Authorization/roleDefinitions|roleAssignments/{name}.json
// (the built-in definitions, seeded, at the root scope); those listed for a scope include its ancestors'.
namespace Microsoft.Azure.Management.Authorization
{
    using Microsoft.Rest;
    using Microsoft.Rest.Azure;
    using Microsoft.Rest.Azure.OData;
    using Models;
    using StandIn;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// Role assignments and definitions are records in Store, read back for a scope together with
    /// those of every ancestor prefix; each call first checks the caller's subscription and the
    /// scope record.
    /// </summary>
    public class AuthorizationManagementClient : ManagementService
    {
        public AuthorizationManagementClient(TokenCredentials credentials) : base(credentials)
        {
            RoleAssignments = new RoleAssignmentsOperations(this);
            RoleDefinitions = new RoleDefinitionsOperations(this);
        }

        public RoleAssignmentsOperations RoleAssignments { get; }
        public RoleDefinitionsOperations RoleDefinitions { get; }

        /// <summary>Checks the caller's subscription and that the scope exists.</summary>
        internal void CheckScope(string scope)
        {
            Subscription();
            Read<object>(Host + scope);
        }

        /// <summary>The records of a kind at an existing scope and at each of its ancestors.</summary>
        internal List<T> AtScopeAndAbove<T>(string scope, string kind) where T : class
        {
            CheckScope(scope);
            var segments = scope.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            return Enumerable.Range(0, segments.Length + 1)
                .SelectMany(n => Store.List<T>(Host + "/" + string.Join("/", segments.Take(n)) + "/providers/Microsoft.Authorization/" + kind)).ToList();
        }
    }

    public class RoleAssignmentsOperations
    {
        readonly AuthorizationManagementClient client;

        internal RoleAssignmentsOperations(AuthorizationManagementClient client)
        {
            this.client = client;
        }

        /// <summary>
        /// Any name and role definition id are written as given; the real service refuses an
        /// assignment name that is not a GUID.
        /// </summary>
        public Task<RoleAssignment> CreateAsync(string scope, string roleAssignmentName, RoleAssignmentProperties properties)
        {
            client.CheckScope(scope);
            var id = scope + "/providers/Microsoft.Authorization/roleAssignments/" + roleAssignmentName;
            var assignment = new RoleAssignment
            {
                Id = id, Name = roleAssignmentName, Type = "Microsoft.Authorization/roleAssignments",
                Properties = new RoleAssignmentPropertiesWithScope { Scope = scope, RoleDefinitionId = properties.RoleDefinitionId, PrincipalId = properties.PrincipalId }
            };
            Store.Write(ManagementService.Host + id + ".json", assignment);
            return Task.FromResult(assignment);
        }

        /// <summary>
        /// Only assignments at the scope and above are listed, filter or not; unfiltered, the real
        /// service also lists those below the scope.
        /// </summary>
        public Task<IPage<RoleAssignment>> ListForScopeAsync(string scope, ODataQuery<RoleAssignmentFilter> odataQuery = null) =>
            Task.FromResult<IPage<RoleAssignment>>(Pages.First(client.AtScopeAndAbove<RoleAssignment>(scope, "roleAssignments")
                .Where(a => ODataQuery<RoleAssignmentFilter>.Matches(odataQuery, new RoleAssignmentFilter { PrincipalId = a.Properties.PrincipalId }))));

        public Task<IPage<RoleAssignment>> ListForScopeNextAsync(string nextPageLink) => Task.FromResult<IPage<RoleAssignment>>(Pages.Next<RoleAssignment>(nextPageLink));
    }

    public class RoleDefinitionsOperations
    {
        readonly AuthorizationManagementClient client;

        internal RoleDefinitionsOperations(AuthorizationManagementClient client)
        {
            this.client = client;
        }

        public Task<IPage<RoleDefinition>> ListAsync(string scope, ODataQuery<RoleDefinitionFilter> odataQuery = null) =>
            Task.FromResult<IPage<RoleDefinition>>(Pages.First(client.AtScopeAndAbove<RoleDefinition>(scope, "roleDefinitions")
                .Where(d => ODataQuery<RoleDefinitionFilter>.Matches(odataQuery, new RoleDefinitionFilter { RoleName = d.Properties.RoleName }))));

        public Task<IPage<RoleDefinition>> ListNextAsync(string nextPageLink) => Task.FromResult<IPage<RoleDefinition>>(Pages.Next<RoleDefinition>(nextPageLink));
    }
}

namespace Microsoft.Azure.Management.Authorization.Models
{
    public class RoleAssignmentProperties
    {
        public string RoleDefinitionId { get; set; }
        public string PrincipalId { get; set; }
    }

    public class RoleAssignment
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public RoleAssignmentPropertiesWithScope Properties { get; set; }
    }

    public class RoleAssignmentPropertiesWithScope
    {
        public string Scope { get; set; }
        public string RoleDefinitionId { get; set; }
        public string PrincipalId { get; set; }
    }

    public class RoleAssignmentFilter
    {
        public string PrincipalId { get; set; }
    }

    public class RoleDefinition
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public RoleDefinitionProperties Properties { get; set; }
    }

    public class RoleDefinitionProperties
    {
        public string RoleName { get; set; }
    }

    public class RoleDefinitionFilter
    {
        public string RoleName { get; set; }
    }
}
