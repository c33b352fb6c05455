/*
 * Describes one API call as a relative controller URL, an HTTP verb and an optional request body
 * object.
 */
using LWP.Business;
using Newtonsoft.Json.Linq;


namespace DorveTia.SyncSide
{
    public class ApiRequest
    {
        public enum CallType
        {
            GET,
            POST,
            PUT,
            DELETE
        }

        public string ControllerNameAndUrl { get; set; }
        public CallType MethodType { get; set; }
        public object BodyParameter { get; set; }
    }
}
