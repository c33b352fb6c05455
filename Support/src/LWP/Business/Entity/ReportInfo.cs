/*
 * A report's key plus two further keys, LimsKey and AttachedToLimsKey.
 */
namespace LWP.Business.Entity
{
    public class ReportInfo
    {
        public string Key { get; set; }
        public string LimsKey { get; set; }
        public string AttachedToLimsKey { get; set; }
    }
}
