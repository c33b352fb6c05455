/*
 * Names a repository item both by its key and by one client's key.
 */
namespace CORE.Repositories
{
    public class RepositoryItemKeyInfo
    {
        public string RepoName { get; set; }
        public string ClientName { get; set; }
        public string Key { get; set; }
        public string ClientKey { get; set; }
    }
}
