// Stand-in for the REST client runtime libraries (Microsoft.Rest, Microsoft.Rest.Azure): the credentials,
// pages and error the project's callers use.
namespace Microsoft.Rest
{
    using System;
    using System.Net;

    public class TokenCredentials
    {
        public TokenCredentials(string token)
        {
            Token = token ?? throw new ArgumentNullException("token");
        }

        public string Token { get; }
    }

    public class HttpResponseMessageWrapper
    {
        public HttpStatusCode StatusCode { get; set; }
    }
}

namespace Microsoft.Rest.Azure
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Net;

    public interface IPage<T> : IEnumerable<T>
    {
        string NextPageLink { get; }
    }

    public class Page<T> : IPage<T>
    {
        readonly List<T> items;

        public Page(IEnumerable<T> items, string nextPageLink)
        {
            this.items = new List<T>(items);
            NextPageLink = nextPageLink;
        }

        public string NextPageLink { get; }

        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    /// <summary>The error of a failed management call, with the HTTP status the service answered.</summary>
    public class CloudException : Exception
    {
        public CloudException(HttpStatusCode status, string message) : base(message)
        {
            Response = new Microsoft.Rest.HttpResponseMessageWrapper { StatusCode = status };
        }

        public Microsoft.Rest.HttpResponseMessageWrapper Response { get; }
    }
}
