/*
 * A field name with a list of values. EqualsValue builds one whose Values list holds just the
 * given value.
 */
using System.Collections.Generic;

namespace CORE.Repositories
{
    public class QueryFieldFilterInfo
    {
        public string FieldName { get; set; }
        public List<object> Values { get; set; }

        public static QueryFieldFilterInfo EqualsValue(string fieldName, object value)
        {
            return new QueryFieldFilterInfo { FieldName = fieldName, Values = new List<object> { value } };
        }
    }
}
