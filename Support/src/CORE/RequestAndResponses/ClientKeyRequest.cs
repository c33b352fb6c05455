/*
 * Holds a repository name, a client name and that client's key.
 */
namespace CORE.RequestAndResponses
{
    public class ClientKeyRequest
    {
        public string RepositoryName { get; set; }
        public string ClientName { get; set; }
        public string ClientKey { get; set; }
    }
}
