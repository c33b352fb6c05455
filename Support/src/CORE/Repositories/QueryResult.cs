/*
 * One page of rows plus the total item count. The non-generic form holds rows as objects.
 */
using System.Collections.Generic;

namespace CORE.Repositories
{
    public class QueryResult<T>
    {
        public List<T> Data { get; set; }
        public long TotalItems { get; set; }
    }

    public class QueryResult : QueryResult<object>
    {
    }
}
