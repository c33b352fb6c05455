/*
 * Holds only a user name.
 */
namespace LWP.Business.Entity
{
    public class UserInfo
    {
        public string UserName { get; set; }
    }
}
