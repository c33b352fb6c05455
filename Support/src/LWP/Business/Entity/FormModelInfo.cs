/*
 * Empty entity class that declares no members.
 */
namespace LWP.Business.Entity
{
    public class FormModelInfo
    {
    }
}
