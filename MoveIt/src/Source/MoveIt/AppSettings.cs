/*
 * Holds the service's settings, which Common loads from a JSON settings file and which
 * ClientAccess, DataSynchronizer and the MoveIT poll read.
 */
using static System.Net.Mime.MediaTypeNames;

namespace DorveTia.SyncSide
{
    public class AppSettings
    {
        public bool IsExternal { get; set; }
        public string ConnectionString { get; set; }
        public string User { get; set; }
        public string Pass { get; set; }
        public string SupportEmailAddress { get; set; }
        /// <summary>
        /// Minutes between MoveIT polls, used as both the first delay and the period of the timer.
        /// </summary>
        public int MoveItPollTimerInMinutes { get; set; }
		public string MoveItAddress { get; set; }
        public string MoveItUser { get; set; }
        public string MoveItPassword { get; set; }

        public string Node { get; set; }

        public bool JournalizeUpdates { get; set; } = false;
	}
}
