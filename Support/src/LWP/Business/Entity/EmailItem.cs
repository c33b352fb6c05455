/*
 * Subject, recipient and message text of one e-mail.
 */
namespace LWP.Business.Entity
{
    public class EmailItem
    {
        public string Subject { get; set; }
        public string To { get; set; }
        public string Message { get; set; }
    }
}
