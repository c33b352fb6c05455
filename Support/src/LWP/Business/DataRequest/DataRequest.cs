/*
 * Empty class that declares no members.
 */
namespace LWP.Business.DataRequest
{
    public class DataRequest
    {
    }
}
