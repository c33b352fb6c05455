/*
 * An EmailItem under another name, adding no members of its own.
 */
using LWP.Business.Entity;

namespace CORE.RequestAndResponses
{
    public class EmailSendRequest : EmailItem
    {
    }
}
