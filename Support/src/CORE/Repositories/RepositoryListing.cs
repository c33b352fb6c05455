/*
 * Empty class that declares no members.
 */
namespace CORE.Repositories
{
    public class RepositoryListing
    {
    }
}
