/*
 * Plain holder for a service's name, code, support e-mail address and web site link.
 */
namespace CORE.Settings
{
    public class ServiceSettings
    {
        public string ApplicationName { get; set; }
        public string ServiceCode { get; set; }
        public string SupportEmailAddress { get; set; }
        public string WebSiteLink { get; set; }
    }
}
