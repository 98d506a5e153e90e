/*
 * Hands out per-area Azure management operation objects that all share one authenticator. Each
 * area's property builds its ops object on first access from the current SubscriptionId and
 * ResourceGroupName, then caches it. A property throws MissingMemberException while a value it
 * needs is still null, so callers set those values before the first access. The resource-group ops
 * also register a fixed set of resource providers when first created, and the caller is blocked
 * until that finishes. Location lookup keeps only the regions that appear both in the
 * subscription's location list and among the regions the resource providers list.
 */
using System;

namespace Microsoft.Azure.ManagementExtensions
{
    using IdentityExtensions;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    public class ManagementClient : IManagementClient
    {
        /// <summary>
        /// These caches are filled on demand by the properties below. Once set, each one keeps the
        /// SubscriptionId and ResourceGroupName it was built with, so changing those properties
        /// later does not affect an ops object that has already been returned.
        /// </summary>
        IResourceGroupOps _resourceGroupOps;
        IStorageOps _storageOps;
        IDirectoryOps _directoryOps;
        IKeyVaultOps _keyVaultOps;
        ISubscriptionOps _subscriptionOps;
        IAuthorizationOps _authorizationOps;

        public IAuthenticator Authenticator { get; internal set; }
        public string ResourceGroupName { get; set; }

        public string SubscriptionId { get; set; }

        /// <summary>
        /// Only these providers are registered, and only on the first ResourceGroupOps access.
        /// </summary>
        static string[] ProviderNames = new[] { "Microsoft.Storage", "Microsoft.KeyVault", "Microsoft.Authorization" };

        public ManagementClient(IAuthenticator authenticator)
        {
            Authenticator = authenticator;
            // Subscription operations need no SubscriptionId, so this one object is created up
            // front while every other ops object waits for its first access.
            _subscriptionOps = new SubscriptionOps { Authenticator = authenticator };
        }

        public IResourceGroupOps ResourceGroupOps
        {
            get
            {
                if (SubscriptionId == null)
                {
                    throw new MissingMemberException("SubscriptionId");
                }

                if (_resourceGroupOps == null)
                {
                    // A failure in the blocking registration below reaches the caller as an
                    // AggregateException thrown by Wait. Because the field then stays null, the
                    // next access builds a new object and tries registration again.
                    var resourceGroupOps = new ResourceGroupOps { Authenticator = Authenticator, SubscriptionId = SubscriptionId };

                    // Automatically attempt to register the known Resource Providers, off the caller's
                    // synchronization context; the ops are cached only once that succeeded.
                    Task.Run(() => resourceGroupOps.RegisterProvidersAsync(ProviderNames.ToList())).Wait();
                    _resourceGroupOps = resourceGroupOps;
                }

                return _resourceGroupOps;
            }
        }

        public IStorageOps StorageOps
        {
            get
            {
                if (SubscriptionId == null)
                {
                    throw new MissingMemberException("SubscriptionId");
                }
                // Storage ops are scoped to one resource group, so both the subscription and the
                // group name are required.
                if (ResourceGroupName == null)
                {
                    throw new MissingMemberException("ResourceGroupName");
                }

                if (_storageOps == null)
                {
                    _storageOps = new StorageOps { Authenticator = Authenticator, SubscriptionId = SubscriptionId, ResourceGroupName = ResourceGroupName };
                }

                return _storageOps;
            }
        }

        public IDirectoryOps DirectoryOps
        {
            get
            {
                // Directory ops need neither a subscription nor a resource group, so this property
                // never throws for missing values.
                if (_directoryOps == null)
                {
                    _directoryOps = new DirectoryOps { Authenticator = Authenticator };
                }

                return _directoryOps;
            }
        }

        public IKeyVaultOps KeyVaultOps
        {
            get
            {
                if (SubscriptionId == null)
                {
                    throw new MissingMemberException("SubscriptionId");
                }
                if (ResourceGroupName == null)
                {
                    throw new MissingMemberException("ResourceGroupName");
                }

                if (_keyVaultOps == null)
                {
                    _keyVaultOps = new KeyVaultOps { Authenticator = Authenticator, SubscriptionId = SubscriptionId, ResourceGroupName = ResourceGroupName };
                }

                return _keyVaultOps;
            }
        }

        /// <summary>
        /// This is not associated with any subscription
        /// </summary>
        public ISubscriptionOps SubscriptionOps
        {
            get
            {
                return _subscriptionOps;
            }
        }

        public IAuthorizationOps AuthorizationOps
        {
            get
            {
                if (SubscriptionId == null)
                {
                    throw new MissingMemberException("SubscriptionId");
                }

                if (_authorizationOps == null)
                {
                    _authorizationOps = new AuthorizationOps { Authenticator = Authenticator, SubscriptionId = SubscriptionId };
                }

                return _authorizationOps;
            }
        }

        public async Task<IList<string>> GetLocationsAsync()
        {
            if (SubscriptionId == null)
            {
                throw new Exception("SubscriptionId is needed");
            }

            // Gets a token for the management endpoint and hands it to the static overload, which
            // callers that already hold a token can use directly.
            var authResult = await Authenticator.Authenticate("https://management.core.windows.net/");
            return await GetLocationsAsync(authResult.AccessToken, SubscriptionId);
        }

        public static async Task<IList<string>> GetLocationsAsync(string accessToken, string subscriptionId)
        {
            var subscriptionLocations = await Microsoft.Azure.ManagementExtensions.SubscriptionOps.GetLocationsAsync(accessToken, subscriptionId);
            var providerLocations = await Microsoft.Azure.ManagementExtensions.ResourceGroupOps.GetProviderLocationsAsync(accessToken, subscriptionId);

            // Intersect uses the default case-sensitive string comparison, so a region is kept
            // only if both lists spell it identically. For example, subscription ["West US", "East
            // US"] and providers ["West US", "North Europe"] give ["West US"].
            return subscriptionLocations.Intersect(providerLocations).ToList();
        }
    }
}
