/*
 * Outcome of a login: Success has the value 0 and Failed has 1.
 */
namespace CORE.Repositories.Enums
{
    public enum LoginResult
    {
        Success,
        Failed
    }
}
