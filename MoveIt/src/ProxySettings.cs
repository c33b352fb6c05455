/*
 * Holds a proxy address with the user name and password for it.
 */
using LWP.Business;

namespace DorveTia.SyncSide
{
    public class ProxySettings
    {
        public string Url { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
