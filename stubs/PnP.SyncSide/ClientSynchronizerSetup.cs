//Stand-in for the sync service's plug-in SDK: the service that loads the plug-in is a host program and is not rebuilt.
using CORE.Interfaces;
using CORE.Support;
using PnP.SyncSide.Model;

namespace PnP.SyncSide
{
    public class ClientSynchronizerSetup
    {
        public string AppId { get; set; }
        public SynchronizerSettings Settings { get; set; }
        public CoreConnectionV8 CoreConnection { get; set; }
        public ILogger Logger { get; set; }
    }
}
