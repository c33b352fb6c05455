/*
 * Connects the synchronizer to a MoveIT file location. Outgoing records are wrapped in a
 * JournalRecord, serialized to JSON, encrypted into a file in the Outbox folder and uploaded. A
 * timer polls MoveIT and, depending on IsExternal, either pushes leftover Outbox files or pulls
 * incoming files into the Inbox. Most lookup members return null or fixed values, and data moves
 * through these journal files. The constructor runs a first poll synchronously and then starts the
 * timer, and each poll tracks offline periods in OfflineStart and LastNotified to limit alerts.
 */
using CORE.Db.Entities;
using CORE.Encryption;
using CORE.RequestAndResponses;
using CORE.Synchronizing;
using LWP.Business.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PnP.SyncSide;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace DorveTia.SyncSide
{
    public class ClientAccess : IClientAccess
    {
        /// <summary>
        /// Used for IsOnline and for the immediate upload in UploadToFTP; each poll creates its own
        /// MoveItDataAccess instead and logs it out afterward.
        /// </summary>
        private readonly MoveItDataAccess DataAccess;
        /// <summary>
        /// Cache for EncryptKeys: index 0 holds the IV bytes and index 1 the key bytes.
        /// </summary>
        private List<byte[]> KEYS;
        /// <summary>
        /// Guard so that a poll starting while the previous one still runs returns at once; it is
        /// set and cleared only in TimerFunctions.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// DateTime.MinValue means MoveIT is not currently known to be offline; any other value is
        /// the local time the first failed check was seen.
        /// </summary>
        private DateTime OfflineStart;
        private DateTime LastNotified;
        /// <summary>
        /// Holding the timer in a field keeps it reachable; an unreferenced System.Threading.Timer
        /// can be collected and stop firing.
        /// </summary>
        private System.Threading.Timer _pollTimer;

        private AppSettings Settings
        {
            get { return Common.Settings; }
        }

        /// <summary>
        /// Looked up on every read by Windows time zone id; FindSystemTimeZoneById throws
        /// TimeZoneNotFoundException where that id is not installed.
        /// </summary>
        public TimeZoneInfo TimeZone { get => TimeZoneInfo.FindSystemTimeZoneById("Pacific Standard Time"); }

        public string ModelKey => "8aa51b32-224c-4c49-a1be-90f21de1a1d8";


        public bool MustHaveContact => true;

        public bool SyncAllPatients => false;

        public bool SendFullTestOrder => true;

        public bool TestOrderContainsPatient => false;

        public bool CanProcessRecord(DataRow row, object item) => true;

        private bool IsExternal => Settings.IsExternal;

        /// <summary>
        /// Reading Settings here loads the settings file on first use. SetupTimer runs the first
        /// poll synchronously, so construction does not return until that poll ends, and that poll
        /// already needs Common.ClientId and Common.Logger to be set.
        /// </summary>
        public ClientAccess()
        {
			DataAccess = new MoveItDataAccess(Settings.MoveItAddress, Settings.MoveItUser, Settings.MoveItPassword);
			SetupTimer();
		}

        /// <summary>
        /// Any exception from the check becomes a failed response carrying its message, so callers
        /// get a MessageResponse rather than an exception.
        /// </summary>
        public MessageResponse IsOnline()
        {
            try
            {
                return DataAccess.IsOnline(true);
            }
            catch (Exception ex)
            {
                return MessageResponse.HasFailed("MoveIT is NOT Online!\nError: " + ex.Message);
            }
        }

        public void CleanUpIfNeeded()
        {
        }

        public void SetArchiveJournalRecord(string journalKey)
        {
        }

        public void SetProcessingJournalRecord(string journalKey)
        {
        }

        /// <summary>
        /// Local time, not UTC.
        /// </summary>
        public object GetNextHotStamp()
        {
            return DateTime.Now;
        }

        public void InformLabPersonal(SynchronizeProcessInfo info)
        {
        }

        public void InformLabPersonal(string message)
        {
        }

        #region Facilities
        /// <summary>
        /// Returns an empty table, not null, so callers see zero rows; hotStamp and paging are
        /// ignored.
        /// </summary>
        public DataTable GetUpdatesFor(string tableName, string uniqueKeyField, object hotStamp, int pageNumber)
        {
            return new DataTable();
        }

        public DataRow GetFacilityInfo(string uniqueKey)
        {
            return null;
        }

        public DataTable GetActiveFacilities(int pageNumber)
        {
            return null;
        }
        #endregion

        #region Tests

        public DataTable GetTestsForOrder(string folderNo)
        {
            return null;
        }

        public DataRow GetTestInfo(string clientUniqueKey)
        {
            return null;
        }

        public DataTable GetAllTests(int pageNumber)
        {
            return null;
        }
        public DataTable GetUpdatesForTest(object hotStamp, int pageNumber)
        {
            return null;
        }
        #endregion

        #region Contact

        public DataRow GetContactInfo(string clientUniqueKey)
        {
            return null;
        }

        public DataTable GetContactsForFacility(string rasClientID, int page)
        {
            return null;
        }

        public DataTable GetContactsForTestOrder(string folderNo)
        {
            return null;
        }
        #endregion

        #region Patient

        public DataTable GetPatientsForFacility(string rasClientId, int pageNumber)
        {
            return null;
        }

        public DataTable GetPatientInsurance(string patientId)
        {
            return null;
        }

        public DataRow GetPatientInfo(string patientId)
        {
            return null;
        }
        #endregion

        #region Test Order

        public MessageResponse BeforeUpdateToTestOrder(string clientKey)
        {
            //Everything happens via Journals
            return MessageResponse.IsSuccessful();
        }

        public DataTable GetTestsForTestOrder(TestOrderInfo to)
        {
            return null;
        }

        public DataTable GetTestOrdersForFacility(string rasClientId, int pageNumber)
        {
            return null;
        }

        public DataRow GetTestOrder(string clientUniqueKey)
        {
            return null;
        }

        #endregion

        #region Reports
        public DataRow GetReportInfo(string clientUniqueKey)
        {
            return null;
        }

        public DataTable GetReportsForTestOrder(TestOrderInfo to)
        {
            return null;
        }
        public string GetReport(string starDoc)
        {
            return null;
        }
        #endregion

        #region Static Data Stuff
        /// <summary>
        /// Ignores category and builds a one-row placeholder table on each call. The Key column
        /// gets a fresh GUID every time, so keys differ between calls, and since AcceptChanges runs
        /// before the row is added, the row stays in the Added state.
        /// </summary>
        public DataTable GetStaticDataFor(string category)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("Display");
            dt.Columns.Add("Category");
            dt.Columns.Add("Sorter");
            dt.Columns.Add("Code");
            dt.Columns.Add("Key");
            dt.AcceptChanges();

            DataRow dr = dt.NewRow();
            dr["Display"] = "Unknown";
            dr["Category"] = "Unknown";
            dr["Sorter"] = 0;
            dr["Code"] = "Unknown";
            dr["Key"] = Guid.NewGuid().ToString();
            dt.Rows.Add(dr);

            return dt;
        }

        public DataRow GetStaticDataInfo(string clientUniqueKey)
        {
            return null;
        }
        #endregion

        /// <summary>
        /// Wraps the full model as a priority-200 journal; slimModel is not used.
        /// </summary>
        public MessageResponse ModifyRecords(string repoName, Dictionary<string, object> slimModel, Dictionary<string, object> fullModel)
        {
            return UploadToFTP(200, repoName, fullModel);
        }

        /// <summary>
        /// Same path as ModifyRecords, but with priority 900 and the fixed repo name TestOrder;
        /// SlimOrder is not used.
        /// </summary>
        public MessageResponse SubmitNewOrder(Dictionary<string, object> SlimOrder, Dictionary<string, object> fullOrder)
        {
            return UploadToFTP(900, "TestOrder", fullOrder);
        }

        /// <summary>
        /// Built once from Common.EncryptionKeys: the "iv" and "encKey" entries are each passed
        /// through TK5Cryptography.DecodeString and then Base64-decoded. A missing entry throws
        /// KeyNotFoundException and bad Base64 a FormatException, and KEYS stays null so the next
        /// read tries again.
        /// </summary>
        public List<byte[]> EncryptKeys
        {
            get
            {
                if (KEYS == null)
                {
                    var keys = Common.EncryptionKeys;
                    string ivX = TK5Cryptography.DecodeString(keys["iv"]);
                    string ekX = TK5Cryptography.DecodeString(keys["encKey"]);

                    var encIV = Convert.FromBase64String(ivX);
                    var encKey = Convert.FromBase64String(ekX);
                    var k = new List<byte[]>();
                    k.Add(encIV);
                    k.Add(encKey);
                    KEYS = k;

                }

                return KEYS;
            }
        }

        /// <summary>
        /// fullModel must contain a "key" entry; without it the indexer throws, the catch returns a
        /// failed response and no file is written. The encrypted file is written before the upload,
        /// which reads from it, and the finally block decides whether it stays. Every failure,
        /// including encryption or file errors, comes back as a failed MessageResponse rather than
        /// an exception.
        /// </summary>
        private MessageResponse UploadToFTP(int priority, string repoName, Dictionary<string, object> fullModel)
        {
            var j = new JournalRecord();
            string fileName = string.Empty;
            bool uploaded = false;
            try
            {
                j.CoreKey = fullModel["key"].ToString();
                j.From = "Core";
                j.RepoName = repoName;
                j.RepoItem = JObject.FromObject(fullModel);
                j.Priority = priority;
                j.ItemKey = fullModel["key"].ToString();
                j.ItemLocation = repoName;

                string uid = Guid.NewGuid().ToString().Replace("-", "");
                // The name is a 12-digit UTC timestamp, then the GUID as 32 hex digits without
                // dashes, the repo name, the core key and the ETOR extension, as in
                // <timestamp>-<32 hex>.TestOrder.<key>.ETOR.
                string journalName = $"{DateTime.UtcNow.ToString("yyyyMMddhhmm")}-{uid}.{repoName}.{j.CoreKey}.ETOR";

                fileName = Path.Combine(Common.OutboxLocation, journalName);
                var json = LWP.Business.JSON.Serialize(j);
                byte[] data = Encoding.UTF8.GetBytes(json);
                // x[0] is the IV and x[1] the key, matching the order EncryptKeys builds.
                var x = this.EncryptKeys;

                AESHMAC512.SaveEncryptedFile(fileName, data, x[0], x[1]);
                // Uploads to the folder named by Settings.Node; the response is returned as is,
                // good or bad.
                var response = DataAccess.UploadFile(fileName, Settings.Node);
                // Recorded before returning so the finally block, which runs after the return
                // value is chosen, knows whether to delete the local file.
                uploaded = response.IsGood;
                return response;
            }
            catch (Exception ex)
            {
                string message = "Failed to send a journal to the MoveIT location for this order: " + j.CoreKey + "\nError: " + ex.Message + "\nStack: ClientAccess.ModifyRecords\nBigStack: " + ex.StackTrace;
                return MessageResponse.HasFailed(message);
            }
            finally
            {
                //A journal that was not uploaded stays in the Outbox, for the poll's UploadJournals to send
                if (uploaded && !string.IsNullOrEmpty(fileName))
                    if (File.Exists(fileName))
                    {
                        try
                        {
                            // A failed delete is ignored and leaves the file in the Outbox, where
                            // UploadJournals picks it up on a later external poll.
                            File.Delete(fileName);
                        }
                        catch
                        {
                            //Do nothing at this point
                        }
                    }
            }
        }

        #region Scheduled Check for MoveIT stuff
        /// <summary>
        /// Each poll checks MoveIT, tracks offline time, and then either uploads the Outbox or
        /// downloads into the Inbox. Exceptions are logged and swallowed so the timer keeps
        /// running. The finally block logs out and clears _isRunning even on the early offline
        /// return.
        /// </summary>
        protected virtual void TimerFunctions(object state)
        {
            //Could do MS Timer, but this is for sure no overlap into next tick
            if (_isRunning)
                return;

            _isRunning = true;

            var moveIT = new MoveItDataAccess(Settings.MoveItAddress, Settings.MoveItUser, Settings.MoveItPassword);

            try
            { 
                if(!moveIT.IsOnline(false).IsGood)
                {
                    if(this.OfflineStart == DateTime.MinValue)
                    {
                        this.OfflineStart = DateTime.Now;
                        // Starting LastNotified 40 minutes back makes the 30-minute test below
                        // pass on this same tick, so the first offline poll alerts at once:
                        // offline seen at 10:00 gives LastNotified 9:20, and 9:50 < 10:00.
                        this.LastNotified = DateTime.Now.AddMinutes(-40);
                    }

                    if(this.LastNotified.AddMinutes(30) < DateTime.Now)
                    {
                        var message = "MoveIT filesystem is offline!  LimsConnect could not get a connection.\nOffline Start: " + this.OfflineStart.ToString();
                        Common.Logger.LogError(message);
                        this.InformLabPersonal(message);
                        // Setting LastNotified 30 minutes ahead means the test above passes again
                        // only once 60 minutes have gone by, so repeated alerts come about hourly
                        // while MoveIT stays offline.
                        this.LastNotified = DateTime.Now.AddMinutes(30);
                    }
                    
                    // Offline polls stop here; no upload or download is tried.
                    return;
                }
                else
                {
                    //IT's Online!
                    if(this.OfflineStart != DateTime.MinValue)
                    {
                        //Previously went offline.
                        var offlineMinutes = Convert.ToInt32(DateTime.Now.Subtract(this.OfflineStart).TotalMinutes);

                        var message = $"MoveIT filesystem is now back ONLINE!  LimsConnect is active! Was offline for {offlineMinutes} minutes.";
                        Common.Logger.LogEvent(message);

                        // Resetting both fields lets the next outage start a fresh alert cycle.
                        this.OfflineStart = DateTime.MinValue;
                        this.LastNotified = DateTime.MinValue;

                        this.InformLabPersonal(message);
                    }
                }

                //Actually do whatever needed.
                if (IsExternal) this.UploadJournals(moveIT);
                else this.DownloadJournals(moveIT);
            }
            catch(Exception ex)
            {
                Common.Logger.LogError(ex);
            }
            finally
            {
                moveIT.Logout();
                _isRunning = false;
            }
        }

        /// <summary>
        /// Runs the first poll immediately on the calling thread, then schedules polls with both
        /// due time and period set to MoveItPollTimerInMinutes. With the default of 0, the timer
        /// fires once right away and the zero period turns off repeating, so no further polls
        /// follow.
        /// </summary>
        private void SetupTimer()
        {
            //First do it, and after that on timer.
            TimerFunctions(null);

            //Each x minutes
            var tcb = new TimerCallback(TimerFunctions);
            var t = new System.Threading.Timer(tcb);
            _pollTimer = t;
            var ts = new TimeSpan(0, Settings.MoveItPollTimerInMinutes, 0);
            t.Change(ts, new TimeSpan(0, Settings.MoveItPollTimerInMinutes, 0));
        }

        /// <summary>
        /// executionTime is local time and should lie ahead. The delay is the remaining
        /// milliseconds cast to int, and the action runs as a continuation that is not awaited, so
        /// its exceptions are not reported to the caller.
        /// </summary>
        public void ScheduleAction(Action action, DateTime executionTime)
        {
            Task t = Task.Delay((int)(executionTime.Subtract(DateTime.Now).TotalMilliseconds));
            t.ContinueWith((x) => action());
        }

        /// <summary>
        /// Tries each Outbox file in turn and deletes it only after a good upload. A failure is
        /// logged. A message starting with "stoperror", in any case, ends the whole pass and leaves
        /// the remaining files for the next poll, while any other failure moves on to the next
        /// file.
        /// </summary>
        public void UploadJournals(MoveItDataAccess moveIT)
        {
            var location = Common.OutboxLocation;
            var files = Directory.EnumerateFiles(location);
            foreach(var f in files)
            {
                var response = moveIT.UploadFile(f, Settings.Node);
                if (response.IsGood)
                    File.Delete(f);
                else
                {
                    Common.Logger.LogError(response.Message);
                    if (response.Message.ToLower().StartsWith("stoperror"))
                        return;
                    else
                        continue;
                }
            }
        }

        /// <summary>
        /// Downloads the Node folder's files into the Inbox; a failed response is thrown so that
        /// TimerFunctions logs it.
        /// </summary>
        public void DownloadJournals(MoveItDataAccess moveIT)
        {
            var location = Common.InboxLocation;
            var response = moveIT.DownloadAndRemoveFiles(Settings.Node, location);
            if (!response.IsGood)
                throw new Exception(response.Message);
        }
        #endregion
    }
}
