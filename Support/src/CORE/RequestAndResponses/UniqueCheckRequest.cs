/*
 * Carries a repository, field name, value and current item key for a uniqueness check.
 */
namespace CORE.RequestAndResponses
{
    public class UniqueCheckRequest
    {
        public string RepositoryName { get; set; }
        public string FieldName { get; set; }
        public object FieldValue { get; set; }
        public string CurrentKey { get; set; }
    }
}
