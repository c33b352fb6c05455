//Stand-in for the sync service's plug-in SDK: the service that loads the plug-in is a host program and is not rebuilt.
namespace PnP.SyncSide
{
    public class JournalIndex
    {
    }
}
