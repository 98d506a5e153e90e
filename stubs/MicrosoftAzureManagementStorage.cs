// Stand-in for the storage management library (Microsoft.Azure.Management.Storage + .Models) and the storage
// resource provider behind it: an account is the record .../resourceGroups/{rg}/providers/Microsoft.Storage/
// storageAccounts/{name}.json, with two random keys made when it is first created (the blob stand-in reads them).
namespace Microsoft.Azure.Management.Storage
{
    using Microsoft.Rest;
    using Models;
    using StandIn;
    using System;
    using System.Net.Http;
    using System.Security.Cryptography;
    using System.Threading.Tasks;

    /// <summary>
    /// Accounts are records at their resource group's address, holding two keys made on first
    /// creation.
    /// </summary>
    public class StorageManagementClient : ManagementService
    {
        /// <summary>
        /// Handlers are ignored here, unlike the real client, which adds them to its HTTP pipeline.
        /// </summary>
        public StorageManagementClient(TokenCredentials credentials, params DelegatingHandler[] handlers) : base(credentials)
        {
            StorageAccounts = new StorageAccountsOperations(this);
        }

        public StorageAccountsOperations StorageAccounts { get; }
    }

    public class StorageAccountsOperations
    {
        const string Type = "Microsoft.Storage/storageAccounts";
        readonly ManagementService service;

        internal StorageAccountsOperations(ManagementService service)
        {
            this.service = service;
        }

        /// <summary>Writes the account's record; an existing account keeps its keys.</summary>
        public Task<StorageAccount> CreateAsync(string resourceGroupName, string accountName, StorageAccountCreateParameters parameters)
        {
            // Any name is taken, unique only within its group; the real service wants 3 to 24
            // lowercase letters or digits, unique across Azure.
            var address = service.Resource(resourceGroupName, Type, accountName);
            var keys = Store.Read<StorageAccountListKeysResult>(address + ".json")?.Keys ?? new[] { NewKey("key1"), NewKey("key2") };
            Store.Write(address + ".json", new
            {
                Id = ManagementService.IdOf(address), Name = accountName, Type, parameters.Location, parameters.Tags, parameters.Kind, parameters.Sku, Keys = keys
            });
            return GetPropertiesAsync(resourceGroupName, accountName);
        }

        public Task<StorageAccount> GetPropertiesAsync(string resourceGroupName, string accountName) =>
            Task.FromResult(ManagementService.Read<StorageAccount>(service.Resource(resourceGroupName, Type, accountName)));

        /// <summary>
        /// A missing account gives 404 here; the real service answers 204 and the call succeeds.
        /// </summary>
        public Task DeleteAsync(string resourceGroupName, string accountName)
        {
            ManagementService.Delete(service.Resource(resourceGroupName, Type, accountName));
            return Task.CompletedTask;
        }

        public Task<StorageAccountListKeysResult> ListKeysAsync(string resourceGroupName, string accountName) =>
            Task.FromResult(ManagementService.Read<StorageAccountListKeysResult>(service.Resource(resourceGroupName, Type, accountName)));

        static StorageAccountKey NewKey(string keyName)
        {
            var bytes = new byte[64];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            return new StorageAccountKey { KeyName = keyName, Value = Convert.ToBase64String(bytes), Permissions = KeyPermission.Full };
        }
    }
}

namespace Microsoft.Azure.Management.Storage.Models
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    public enum SkuName
    {
        [EnumMember(Value = "Standard_LRS")] StandardLRS,
        [EnumMember(Value = "Standard_GRS")] StandardGRS
    }

    public enum Kind
    {
        Storage,
        BlobStorage
    }

    public enum KeyPermission
    {
        Read,
        Full
    }

    public class Sku
    {
        public Sku(SkuName name)
        {
            Name = name;
        }

        public SkuName Name { get; set; }
    }

    public class StorageAccountCreateParameters
    {
        public string Location { get; set; }
        public IDictionary<string, string> Tags { get; set; }
        public Kind Kind { get; set; }
        public Sku Sku { get; set; }
    }

    public class StorageAccount
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Location { get; set; }
        public IDictionary<string, string> Tags { get; set; }
        public Kind? Kind { get; set; }
        public Sku Sku { get; set; }
    }

    public class StorageAccountKey
    {
        public string KeyName { get; set; }
        public string Value { get; set; }
        public KeyPermission? Permissions { get; set; }
    }

    public class StorageAccountListKeysResult
    {
        public IList<StorageAccountKey> Keys { get; set; }
    }
}
