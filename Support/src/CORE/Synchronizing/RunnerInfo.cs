/*
 * Empty class that declares no members.
 */
namespace CORE.Synchronizing
{
    public class RunnerInfo
    {
    }
}
