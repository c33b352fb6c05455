/*
 * Paging, search, grouping, ordering and field filters for one query. The three lists start empty
 * rather than null, and the page numbers default to zero.
 */
using System.Collections.Generic;

namespace CORE.Repositories
{
    public class QueryFilterInfo
    {
        public string ResourceName { get; set; }
        public string GlobalSearchValue { get; set; }
        public int NumberPerPage { get; set; }
        public int PageNumber { get; set; }
        public List<string> GroupBy { get; set; } = new List<string>();
        public List<QueryOrderingInfo> Ordering { get; set; } = new List<QueryOrderingInfo>();
        public List<QueryFieldFilterInfo> Filters { get; set; } = new List<QueryFieldFilterInfo>();
    }
}
