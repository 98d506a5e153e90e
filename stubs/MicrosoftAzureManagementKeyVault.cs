// Stand-in for the key vault management library (Microsoft.Azure.Management.KeyVault + .Models) and the key
// vault resource provider behind it: a vault is the record .../resourceGroups/{rg}/providers/Microsoft.KeyVault/
// vaults/{name}.json {id, name, type, location, tags, properties:{tenantId, sku, accessPolicies}}, which the vault
// data stand-in reads; like the service, it refuses to write a vault without a sku.
namespace Microsoft.Azure.Management.KeyVault
{
    using Microsoft.Rest;
    using Microsoft.Rest.Azure;
    using Models;
    using StandIn;
    using System.Net;
    using System.Threading.Tasks;

    /// <summary>
    /// Vaults are whole records written, read and removed at the resource group's address, each
    /// call checking the token, subscription and group.
    /// </summary>
    public class KeyVaultManagementClient : ManagementService
    {
        public KeyVaultManagementClient(TokenCredentials credentials) : base(credentials)
        {
            Vaults = new VaultsOperations(this);
        }

        public VaultsOperations Vaults { get; }
    }

    public class VaultsOperations
    {
        const string Type = "Microsoft.KeyVault/vaults";
        readonly ManagementService service;

        internal VaultsOperations(ManagementService service)
        {
            this.service = service;
        }

        /// <summary>Writes the vault whole, as the parameters give it.</summary>
        public Task<Vault> CreateOrUpdateAsync(string resourceGroupName, string vaultName, VaultCreateOrUpdateParameters parameters)
        {
            // Refuses a missing sku with a 400 CloudException and accepts a null location; the
            // real client checks these itself and throws ValidationException before any request.
            if (parameters.Properties?.Sku == null)
            {
                throw new CloudException(HttpStatusCode.BadRequest, "The vault properties need a sku.");
            }
            var address = service.Resource(resourceGroupName, Type, vaultName);
            Store.Write(address + ".json", new Vault
            {
                Id = ManagementService.IdOf(address), Name = vaultName, Type = Type, Location = parameters.Location, Tags = parameters.Tags, Properties = parameters.Properties
            });
            return GetAsync(resourceGroupName, vaultName);
        }

        public Task<Vault> GetAsync(string resourceGroupName, string vaultName) =>
            Task.FromResult(ManagementService.Read<Vault>(service.Resource(resourceGroupName, Type, vaultName)));

        /// <summary>
        /// A vault that does not exist gives 404 here; the real service answers 204 and the call
        /// succeeds.
        /// </summary>
        public Task DeleteAsync(string resourceGroupName, string vaultName)
        {
            ManagementService.Delete(service.Resource(resourceGroupName, Type, vaultName));
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Azure.Management.KeyVault.Models
{
    using System;
    using System.Collections.Generic;

    public class Vault
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Location { get; set; }
        public IDictionary<string, string> Tags { get; set; }
        public VaultProperties Properties { get; set; }
    }

    public class VaultCreateOrUpdateParameters
    {
        public VaultCreateOrUpdateParameters()
        {
        }

        public VaultCreateOrUpdateParameters(string location, VaultProperties properties, IDictionary<string, string> tags = null)
        {
            Location = location;
            Properties = properties;
            Tags = tags;
        }

        public string Location { get; set; }
        public IDictionary<string, string> Tags { get; set; }
        public VaultProperties Properties { get; set; }
    }

    public class VaultProperties
    {
        public Guid TenantId { get; set; }
        public Sku Sku { get; set; }
        public IList<AccessPolicyEntry> AccessPolicies { get; set; }
    }

    public enum SkuName
    {
        Standard,
        Premium
    }

    public class Sku
    {
        public Sku(SkuName name)
        {
            Name = name;
        }

        public SkuName Name { get; set; }
    }

    public class AccessPolicyEntry
    {
        public Guid TenantId { get; set; }
        public Guid ObjectId { get; set; }
        public Permissions Permissions { get; set; }
    }

    public class Permissions
    {
        public Permissions()
        {
        }

        public Permissions(IList<string> keys, IList<string> secrets, IList<string> certificates)
        {
            Keys = keys;
            Secrets = secrets;
            Certificates = certificates;
        }

        public IList<string> Keys { get; set; }
        public IList<string> Secrets { get; set; }
        public IList<string> Certificates { get; set; }
    }
}
