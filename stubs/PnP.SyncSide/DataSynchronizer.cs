//Stand-in for the sync service's plug-in SDK: the service that loads the plug-in is a host program and is not rebuilt.
using System.Collections.Generic;

namespace PnP.SyncSide
{
    public abstract class DataSynchronizer
    {
        public abstract string SupportEmailAddress { get; }
        public abstract IClientAccess DataAccess { get; }

        public virtual void Setup(ClientSynchronizerSetup setupInfo)
        {
            //The service's own setup is not rebuilt.
        }

        public virtual List<JournalIndex> GetNextJournals()
        {
            //The service's own journal reading is not rebuilt.
            return new List<JournalIndex>();
        }
    }
}
