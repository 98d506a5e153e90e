// Stand-in for the directory's client library (Microsoft.Azure.ActiveDirectory.GraphClient, with the
// data-service error it throws, System.Data.Services.Client) and the directory behind it: applications,
// service principals and users kept as records at graph.windows.net/{tenant}/applications|servicePrincipals|users/{objectId}.json.
// Every request takes a token from the client's getter: one not for https://graph.windows.net/ is refused
// (401), one of another tenant than the service root's too (403). Adding assigns the object id (and an
// application's app id); queries apply their expression to the records and hand them out in pages.
namespace System.Data.Services.Client
{
    public class DataServiceClientException : InvalidOperationException
    {
        public DataServiceClientException(string message, int statusCode) : base(message)
        {
            StatusCode = statusCode;
        }

        public int StatusCode { get; }
    }
}

namespace Microsoft.Azure.ActiveDirectory.GraphClient
{
    using Microsoft.Rest.Azure;
    using StandIn;
    using System;
    using System.Collections.Generic;
    using System.Data.Services.Client;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Threading.Tasks;

    public class ActiveDirectoryClient
    {
        readonly string tenant;
        readonly string root;
        readonly Func<Task<string>> accessTokenGetter;

        /// <summary>serviceRoot is https://graph.windows.net/{tenant}.</summary>
        public ActiveDirectoryClient(Uri serviceRoot, Func<Task<string>> accessTokenGetter)
        {
            tenant = serviceRoot.AbsolutePath.Trim('/');
            root = serviceRoot.Host + "/" + tenant;
            this.accessTokenGetter = accessTokenGetter;
            Applications = new ApplicationCollection(this);
            ServicePrincipals = new ServicePrincipalCollection(this);
            Users = new UserCollection(this);
        }

        public ApplicationCollection Applications { get; }
        public ServicePrincipalCollection ServicePrincipals { get; }
        public UserCollection Users { get; }

        /// <summary>The folder of a set of records, once this request's token is found good for the directory.</summary>
        internal async Task<string> Folder(string set)
        {
            var claims = Claims.Read(await accessTokenGetter(), "https://graph.windows.net/");
            if (claims == null)
            {
                throw new DataServiceClientException("The token is not one for the directory", 401);
            }
            if (claims.Tenant != tenant)
            {
                throw new DataServiceClientException("The token is for another tenant: " + claims.Tenant, 403);
            }
            return root + "/" + set;
        }
    }

    /// <summary>One set of directory objects (applications, servicePrincipals, users).</summary>
    public class DirectoryObjectCollection<T, TEntity> where TEntity : DirectoryObject, T
    {
        readonly ActiveDirectoryClient client;
        readonly string set;

        internal DirectoryObjectCollection(ActiveDirectoryClient client, string set)
        {
            this.client = client;
            this.set = set;
        }

        /// <summary>
        /// The stub compiles the predicate and runs it over the stored records in memory; the
        /// library instead translates the expression into an OData filter that the directory
        /// service evaluates.
        /// </summary>
        public IReadOnlyQueryableSet<T> Where(Expression<Func<T, bool>> predicate) =>
            new Query<T>(async () =>
            {
                var match = predicate.Compile();
                var folder = await client.Folder(set);
                var found = Store.List<TEntity>(folder).Where(e => match(e)).Select(e => (T)Attach(e));
                return new PagedCollection<T>(Pages.First(found), () => client.Folder(set));
            });

        public IFetcher<T> GetByObjectId(string objectId) =>
            new Query<T>(async () =>
            {
                var entity = Store.Read<TEntity>(await client.Folder(set) + "/" + objectId + ".json");
                if (entity == null)
                {
                    throw new DataServiceClientException("No such object: " + objectId, 404);
                }
                return Attach(entity);
            });

        protected async Task AddAsync(TEntity entity)
        {
            var folder = await client.Folder(set);
            entity.ObjectId = Guid.NewGuid().ToString();
            Store.Write(folder + "/" + entity.ObjectId + ".json", entity);
            Attach(entity);
        }

        TEntity Attach(TEntity entity)
        {
            entity.Address = async () => await client.Folder(set) + "/" + entity.ObjectId + ".json";
            return entity;
        }
    }

    public class ApplicationCollection : DirectoryObjectCollection<IApplication, Application>
    {
        internal ApplicationCollection(ActiveDirectoryClient client) : base(client, "applications") { }

        public Task AddApplicationAsync(IApplication application)
        {
            ((Application)application).AppId = Guid.NewGuid().ToString();
            return AddAsync((Application)application);
        }
    }

    public class ServicePrincipalCollection : DirectoryObjectCollection<IServicePrincipal, ServicePrincipal>
    {
        internal ServicePrincipalCollection(ActiveDirectoryClient client) : base(client, "servicePrincipals") { }

        public Task AddServicePrincipalAsync(IServicePrincipal servicePrincipal) => AddAsync((ServicePrincipal)servicePrincipal);
    }

    public class UserCollection : DirectoryObjectCollection<IUser, User>
    {
        internal UserCollection(ActiveDirectoryClient client) : base(client, "users") { }
    }

    public interface IReadOnlyQueryableSet<T>
    {
        Task<IPagedCollection<T>> ExecuteAsync();
    }

    public interface IFetcher<T>
    {
        Task<T> ExecuteAsync();
    }

    class Query<T> : IReadOnlyQueryableSet<T>, IFetcher<T>
    {
        readonly Func<Task<IPagedCollection<T>>> list;
        readonly Func<Task<T>> fetch;

        internal Query(Func<Task<IPagedCollection<T>>> list) { this.list = list; }

        internal Query(Func<Task<T>> fetch) { this.fetch = fetch; }

        Task<IPagedCollection<T>> IReadOnlyQueryableSet<T>.ExecuteAsync() => list();

        Task<T> IFetcher<T>.ExecuteAsync() => fetch();
    }

    public interface IPagedCollection<T>
    {
        IReadOnlyList<T> CurrentPage { get; }
        bool MorePagesAvailable { get; }
        Task<IPagedCollection<T>> GetNextPageAsync();
    }

    class PagedCollection<T> : IPagedCollection<T>
    {
        readonly Page<T> page;
        readonly Func<Task<string>> check;

        internal PagedCollection(Page<T> page, Func<Task<string>> check)
        {
            this.page = page;
            this.check = check;
        }

        public IReadOnlyList<T> CurrentPage => page.ToList();
        public bool MorePagesAvailable => page.NextPageLink != null;

        public async Task<IPagedCollection<T>> GetNextPageAsync()
        {
            await check();
            return new PagedCollection<T>(Pages.Next<T>(page.NextPageLink), check);
        }
    }

    public interface IDirectoryObject
    {
        string ObjectId { get; }
        Task DeleteAsync();
    }

    public abstract class DirectoryObject : IDirectoryObject
    {
        internal Func<Task<string>> Address;

        public string ObjectId { get; set; }

        public async Task DeleteAsync()
        {
            var address = await Address();
            if (!Store.Delete(address))
            {
                throw new DataServiceClientException("No such object: " + ObjectId, 404);
            }
        }
    }

    public interface IApplication : IDirectoryObject
    {
        string AppId { get; }
        string DisplayName { get; }
        IList<string> IdentifierUris { get; }
        string Homepage { get; }
        string LogoutUrl { get; }
        IList<string> ReplyUrls { get; }
        bool? PublicClient { get; }
        IList<PasswordCredential> PasswordCredentials { get; }
    }

    public class Application : DirectoryObject, IApplication
    {
        public string AppId { get; set; }
        public string DisplayName { get; set; }
        public IList<string> IdentifierUris { get; } = new List<string>();
        public string Homepage { get; set; }
        public string LogoutUrl { get; set; }
        public IList<string> ReplyUrls { get; } = new List<string>();
        public bool? PublicClient { get; set; }
        public IList<PasswordCredential> PasswordCredentials { get; } = new List<PasswordCredential>();
    }

    public class PasswordCredential
    {
        public Guid? KeyId { get; set; }
        public string Value { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
    }

    public interface IServicePrincipal : IDirectoryObject
    {
        string AppId { get; }
        string DisplayName { get; }
        bool? AccountEnabled { get; }
    }

    public class ServicePrincipal : DirectoryObject, IServicePrincipal
    {
        public string AppId { get; set; }
        public string DisplayName { get; set; }
        public bool? AccountEnabled { get; set; }
    }

    public interface IUser : IDirectoryObject
    {
        string UserPrincipalName { get; }
        string DisplayName { get; }
    }

    public class User : DirectoryObject, IUser
    {
        public string UserPrincipalName { get; set; }
        public string DisplayName { get; set; }
    }
}
