/*
 * A success flag with an optional message. IsSuccessful leaves Message null, and HasFailed sets
 * IsGood to false and carries the given text.
 */
namespace CORE.RequestAndResponses
{
    public class MessageResponse
    {
        public bool IsGood { get; set; }
        public string Message { get; set; }

        public static MessageResponse IsSuccessful()
        {
            return new MessageResponse { IsGood = true };
        }

        public static MessageResponse HasFailed(string message)
        {
            return new MessageResponse { IsGood = false, Message = message };
        }
    }
}
