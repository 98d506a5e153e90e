// Stand-in for Microsoft.Rest.Azure.OData (the OData query of the REST client runtime): a query made from a
// filter expression, which the stand-in services apply to their records by compiling it.
namespace Microsoft.Rest.Azure.OData
{
    using System;
    using System.Linq.Expressions;

    public class ODataQuery<T>
    {
        readonly Func<T, bool> filter;

        public ODataQuery(Expression<Func<T, bool>> filter)
        {
            this.filter = filter.Compile();
        }

        /// <summary>Whether a row passes the query; every row passes a missing (null) query.</summary>
        internal static bool Matches(ODataQuery<T> query, T row) => query == null || query.filter(row);
    }
}
