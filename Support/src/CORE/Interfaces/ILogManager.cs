/*
 * Empty interface that declares no members.
 */
namespace CORE.Interfaces
{
    public interface ILogManager
    {
    }
}
