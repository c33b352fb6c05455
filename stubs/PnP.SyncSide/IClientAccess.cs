//Stand-in for the sync service's plug-in SDK: the service that loads the plug-in is a host program and is not rebuilt.
using System.Collections.Generic;
using CORE.RequestAndResponses;

namespace PnP.SyncSide
{
    public interface IClientAccess
    {
        MessageResponse IsOnline();
        MessageResponse ModifyRecords(string repoName, Dictionary<string, object> slimModel, Dictionary<string, object> fullModel);
        MessageResponse SubmitNewOrder(Dictionary<string, object> slimOrder, Dictionary<string, object> fullOrder);
    }
}
