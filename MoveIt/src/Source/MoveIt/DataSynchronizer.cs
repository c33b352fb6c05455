/*
 * Plugs the MoveIT ClientAccess and settings into the shared PnP synchronizer, and returns no
 * journals to process when the instance is external.
 */
using PnP.SyncSide;
using System.Collections.Generic;
using CORE.Synchronizing;

namespace DorveTia.SyncSide
{
    public class DataSynchronizer : PnP.SyncSide.DataSynchronizer
    {
        public override string SupportEmailAddress
        {
            get { return Common.Settings.SupportEmailAddress; }
        }

        public override IClientAccess DataAccess
        {
            get { return Common.ClientAccess; }
        }

        public override List<JournalIndex> GetNextJournals()
        {
            if(Common.Settings.IsExternal)
                return new List<JournalIndex>();
            else                
                return base.GetNextJournals();
        }

        /// <summary>
        /// The Common values are assigned before base.Setup so they are in place once anything
        /// reaches Common.ClientAccess, whose constructor polls MoveIT and needs ClientId and
        /// Logger.
        /// </summary>
        public override void Setup(ClientSynchronizerSetup setupInfo)
        {
            Common.ClientId = setupInfo.AppId;
            Common.SyncSettings = setupInfo.Settings;
            Common.Core = setupInfo.CoreConnection;
            Common.Logger = setupInfo.Logger;
            
            base.Setup(setupInfo);
        }
    }
}
