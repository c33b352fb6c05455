/*
 * Wraps a remote HTTP service behind mostly synchronous methods: most calls block on a
 * SafeConnector task, most run IsOnline first to log in, and most pass failures through
 * HandleException. A successful login is kept for five minutes, after which the next call logs in
 * again. Entities travel as JObject. Incoming items pass through ConvertToNewCoreItem, which
 * copies limsKey into clientKey and InternalStatus into PortalStatus, while outgoing items pass
 * through ConvertToOldCore, which copies clientKey back into limsKey. The Query overloads build a
 * QueryFilterInfo and all end in Query(QueryFilterInfo). The full constructor or Setup must run
 * before any call, because they create the connector.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CORE.Encryption;
using CORE.Exceptions;
using CORE.Interfaces;
using CORE.RequestAndResponses;
using CORE.Repositories;
using CORE.Repositories.Enums;
using CORE.Settings;
using CORE.Synchronizing;
using LWP.Business;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Reflection;
using LWP.Business.DataRequest;
using LWP.Business.Entity;
using Extensions = CORE.Repositories.Extensions;

namespace CORE.Support
{
    public class CoreConnectionV8
    {
        /// <summary>
        /// Cache for CoreSettings; it stays null while the fetch returns null, so each read retries
        /// until one succeeds.
        /// </summary>
        private ServiceSettings _serviceSettings;
        /// <summary>
        /// Last user fetched by GetCurrentUser; each successful Login clears it so the next
        /// CurrentUser read fetches it again.
        /// </summary>
        private UserInfo _currentUser;
        private bool UseOldLogin { get; set; } = false;
        /// <summary>
        /// Together with LastLoginStamp this decides whether Login must post credentials again;
        /// ResetLogin clears both.
        /// </summary>
        private bool _isLoggedIn = false;
        private DateTime LastLoginStamp { get; set; } = DateTime.MinValue;
        private string CurrentSessionInfo { get; set; } = string.Empty;
        private string UserName { get; set; }
        /// <summary>
        /// May hold an encoded form; Login decodes it when it contains more than three '!'
        /// characters.
        /// </summary>
        private string Password { get; set; }
        private string CoreAPILocation { get; set; }
        private ILogManager _logger;
        private string _serviceCode;
        /// <summary>
        /// Falls back to CoreSettings.ServiceCode on first use and caches it once it is non-empty;
        /// returns "Unknown" without caching when settings cannot be fetched.
        /// </summary>
        public virtual string ServiceCode {
            get
            {
                if (string.IsNullOrEmpty(_serviceCode)) {
                    if (CoreSettings == null) return "Unknown";
                    _serviceCode = CoreSettings.ServiceCode;
                }
                return _serviceCode;
            }
        }

        private SafeConnector CoreConnector { get; set; }
        private bool UseHandlerJson { get; set; }
        private bool UseEncForUpdates { get; set; }

        /// <summary>
        /// Directory of the assembly that called this getter; Delete writes its backup files under
        /// it.
        /// </summary>
        public static string AppPath => Path.GetDirectoryName(Assembly.GetCallingAssembly().Location);

        public CoreConnectionV8() { }
        /// <summary>
        /// Same work as Setup; the connector is built here with the current session string and
        /// these flags.
        /// </summary>
        public CoreConnectionV8(string coreApiLocation, string userName, string password, bool useOldLogin = false, bool useHandlerJson = false, bool useEncForUpdates = false)
        {
            UseHandlerJson = useHandlerJson;
            UserName = userName;
            Password = password;
            CoreAPILocation = coreApiLocation;
            // The flag is only ever set to true, so once true it stays true across later Setup
            // calls.
            if (useOldLogin) UseOldLogin = useOldLogin;
            UseEncForUpdates = useEncForUpdates;
            CoreConnector = new SafeConnector(CurrentSessionInfo, CoreAPILocation, null, useHandlerJson, useEncForUpdates);
        }
        /// <summary>
        /// Replaces the credentials and flags and creates a new connector; the login state is left
        /// as it was.
        /// </summary>
        public virtual void Setup(string coreApiLocation, string userName, string password, bool useOldLogin = false, bool useHandlerJson = false, bool useEncForUpdates = false)
        {
            UseHandlerJson = useHandlerJson;
            UserName = userName;
            Password = password;
            CoreAPILocation = coreApiLocation;
            if (useOldLogin) UseOldLogin = useOldLogin;
            UseEncForUpdates = useEncForUpdates;
            CoreConnector = new SafeConnector(CurrentSessionInfo, CoreAPILocation, null, useHandlerJson, useEncForUpdates);
        }

        public Dictionary<string, string> GetEncryptionKeys()
        {
            // With true, IsOnline either returns true or throws CoreOfflineException, so a failed
            // login reaches the caller as an exception.
            if (!IsOnline(true)) return null;
            return CoreConnector.GetAsync<Dictionary<string, string>>("LimsConnect/EncryptionKeys").GetAwaiter().GetResult();
        }
        public virtual UserInfo GetUserInfoByClientKey(string keyName, string name)
        {
            if (!IsOnline(true)) return null;
            try
            {
                var postData = new Dictionary<string, string>() { { "ClientName", keyName }, { "Value", name } };
                var result = CoreConnector.PostAsync<UserInfo>("Account/GetUserByClientKey", postData).GetAwaiter().GetResult();
                return result;
            }
            catch (Exception ex) { throw HandleException(ex); }
        }
        public virtual bool IsCoreReady()
        {
            // No login is done first, so this only checks whether the service answers.
            var response = CoreConnector.GetAsync<bool>("LimsConnect/IsCoreReady").GetAwaiter().GetResult();
            return response;
        }
        public virtual UserInfo GetUser(string key)
        {
            if (!IsOnline(true)) return null;
            try
            {
                var response = CoreConnector.GetAsync<UserInfo>($"Entity/Users/{key}").GetAwaiter().GetResult();
                return response;
            }
            catch (Exception ex) { throw HandleException(ex); }
        }
        /// <summary>
        /// Shorthand for a single filter holding one value; the list-based overload does the query
        /// and the key conversion.
        /// </summary>
        public virtual JObject FirstOrDefault(string repoName, string fieldName, object value)
        {
            var filter = new QueryFieldFilterInfo { FieldName = fieldName, Values = new List<object> { value } };
            return FirstOrDefault(repoName, new List<QueryFieldFilterInfo> { filter });
        }

        /// <summary>
        /// Takes the first row of page 1 of at most 100 rows and adds the clientKey/PortalStatus
        /// copies before returning it; returns null when no rows match.
        /// </summary>
        public virtual JObject FirstOrDefault(string repoName, List<QueryFieldFilterInfo> filters)
        {
            if (!IsOnline(true)) return null;
            QueryResult queryRequest = Query(repoName, filters);
            if (!queryRequest.Data.Any()) return null;
            var iOb = JObject.FromObject(queryRequest.Data.FirstOrDefault());

            ConvertToNewCoreItem(iOb);
            return iOb;
        }

        /// <summary>
        /// The only rename is Report to Reporting; every other name passes through unchanged, e.g.
        /// "Facility" stays "Facility".
        /// </summary>
        public virtual string ChangeToOldRepoName(string repoName)
        {
            if (repoName == "Report") repoName = "Reporting";
            return repoName;
        }

        /// <summary>
        /// Names coming back are returned unchanged.
        /// </summary>
        public virtual string ChangeFromOldRepoName(string repoName)
        {
            return repoName;
        }

        /// <summary>
        /// Does not log in itself; Query(QueryFilterInfo) does, and throws when offline.
        /// </summary>
        public virtual T FirstOrDefault<T>(string repoName, List<QueryFieldFilterInfo> filters)
        {
            QueryResult queryRequest = Query(repoName, filters);
            if (!queryRequest.Data.Any()) return default(T);
            var iOb = JObject.FromObject(queryRequest.Data.FirstOrDefault());
            ConvertToNewCoreItem(iOb);
            return iOb.ToObject<T>();

        }

        public virtual T FirstOrDefault<T>(string repoName, string fieldName, object value)
        {
            var filter = QueryFieldFilterInfo.EqualsValue(fieldName, value);
            var query = FirstOrDefault(repoName, new List<QueryFieldFilterInfo> { filter });
            if (query == null) return default(T);
            return query.ToObject<T>();
        }

        public virtual JObject Get(string repoName, string key)
        {
            if (!IsOnline(true)) return null;
            try {
                // The URL uses the renamed repository, so Get("Report", k) requests
                // Entity/Reporting/k.
                repoName = ChangeToOldRepoName(repoName);
                var result = CoreConnector.GetAsync<JObject>($"Entity/{repoName}/{key}").GetAwaiter().GetResult();
                ConvertToNewCoreItem(result);
                return result;
            }
            catch (Exception ex) { throw HandleException(ex); }
        }

        /// <summary>
        /// Asks for one row per page and reads only TotalItems, so the server sends back at most
        /// one item while still reporting the full count.
        /// </summary>
        public virtual long Count(string repoName, List<QueryFieldFilterInfo> filters)
        {
            try {
                var filter = new QueryFilterInfo
                {
                    ResourceName = repoName,
                    NumberPerPage = 1,
                    PageNumber = 1
                };
                filter.Filters.AddRange(filters);
                QueryResult queryRequest = Query(filter);
                return queryRequest.TotalItems;
            }
            catch (Exception ex) { throw HandleException(ex); }
        }

        /// <summary>
        /// Fills in the newer field names from the older ones in place, in both camel and Pascal
        /// casing, because payloads may use either. Example: {"limsKey":"A1","clientKey":"X"}
        /// becomes {"limsKey":"A1","clientKey":"A1"}; an existing target value is overwritten. A
        /// null response is ignored.
        /// </summary>
        private void ConvertToNewCoreItem(JObject response)
        {
            if (response == null) return;

            if (response.ContainsKey("limsKey"))
            {
                var ck = response["limsKey"].Value<string>();
                if (response.ContainsKey("clientKey"))
                    response["clientKey"] = ck;
                else
                    response.Add("clientKey", ck);
            }

            if (response.ContainsKey("LimsKey"))
            {
                var ck = response["LimsKey"].Value<string>();
                if (response.ContainsKey("ClientKey"))
                    response["ClientKey"] = ck;
                else
                    response.Add("ClientKey", ck);
            }

            if (response.ContainsKey("InternalStatus"))
            {
                var ck = response["InternalStatus"].Value<string>();
                if (response.ContainsKey("PortalStatus"))
                    response["PortalStatus"] = ck;
                else
                    response.Add("PortalStatus", ck);
            }
            if (response.ContainsKey("internalStatus"))
            {
                var ck = response["internalStatus"].Value<string>();
                if (response.ContainsKey("portalStatus"))
                    response["portalStatus"] = ck;
                else
                    response.Add("portalStatus", ck);
            }
            
        }

        public virtual T Get<T>(string repoName, string key)
        {
            var query = Get(repoName, key);
            if (query == null) return default(T);
            return query.ToObject<T>();
        }

        public virtual T GetByClientKey<T>(string repoName, string clientUniqueName, string clientKey)
        {
            var query = GetByClientKey(repoName, clientUniqueName, clientKey);
            if (query == null) return default(T);
            return query.ToObject<T>();
        }

        /// <summary>
        /// Looks an item up by a key that belongs to a named client rather than by its own key; the
        /// lookup is done by the server.
        /// </summary>
        public virtual JObject GetByClientKey(string repoName, string clientUniqueName, string clientKey)
        {
            if (!IsOnline(true)) return null;
            try
            {
                repoName = ChangeToOldRepoName(repoName);
                var reqInfo = new ClientKeyRequest
                {
                    RepositoryName = repoName,
                    ClientName = clientUniqueName,
                    ClientKey = clientKey
                };
                var query = CoreConnector.PostAsync<JObject>("LimsConnect/GetByClientKey", reqInfo).GetAwaiter().GetResult();
                ConvertToNewCoreItem(query);
                return query;
            }
            catch (Exception ex) { throw HandleException(ex); }

        }

        /// <summary>
        /// Same request as GetByClientKey but against GetOrNewByClientKey, whose result is returned
        /// after the key copies.
        /// </summary>
        public virtual JObject GetOrNewByClientKey(string repoName, string clientUniqueName, string clientKey)
        {
            if (!IsOnline(true)) return null;
            try
            {
                repoName = ChangeToOldRepoName(repoName);
                var reqInfo = new ClientKeyRequest
                {
                    RepositoryName = repoName,
                    ClientName = clientUniqueName,
                    ClientKey = clientKey
                };
                var query = CoreConnector.PostAsync<JObject>("LimsConnect/GetOrNewByClientKey", reqInfo).GetAwaiter().GetResult();
                if (query == null) return null;
                ConvertToNewCoreItem(query);
                return query;
            }
            catch (Exception ex) { throw HandleException(ex); }
        }

        public virtual T GetOrNewByClientKey<T>(string repoName, string clientUniqueName, string clientKey)
        {
            var query = GetOrNewByClientKey(repoName, clientUniqueName, clientKey);
            return JObject.FromObject(query).ToObject<T>();
        }

        /// <summary>
        /// Uses IsOnline(false), so when offline it returns null instead of throwing; CoreSettings
        /// relies on this. ApplicationName and ServiceCode are both filled from clientCode.
        /// </summary>
        public virtual ServiceSettings GetCoreSettings()
        {
            if (!IsOnline(false)) return null;
            try
            {
                JObject res = CoreConnector.GetAsync<JObject>("LimsConnect/GetServiceSettings").GetAwaiter().GetResult();
                ServiceSettings tmpSettings = new ServiceSettings
                {
                    ApplicationName = res["clientCode"].Value<string>(),
                    ServiceCode = res["clientCode"].Value<string>(),
                    SupportEmailAddress = res["supportEmailAddress"].Value<string>(),
                    WebSiteLink =  res["webSiteLink"].Value<string>()
                };
                return tmpSettings;
            }
            catch (Exception ex) { throw HandleException(ex); }
        }

        /// <summary>
        /// Stores the result in _currentUser, which the CurrentUser property reads.
        /// </summary>
        public virtual UserInfo GetCurrentUser()
        {
            if (!IsOnline(true)) return null;
            try {
                var response = CoreConnector.GetAsync<UserInfo>("LimsConnect/GetCurrentUser").GetAwaiter().GetResult();
                _currentUser = response;
                return _currentUser;
            }
            catch (Exception ex) { throw HandleException(ex); }
        }

        public virtual ILogManager GetLogger()
        {
            return _logger;
        }

        public virtual RepositoryListing GetRepositoryListing()
        {
            if (!IsOnline(true)) return null;
            try {
                var response = CoreConnector.GetAsync<RepositoryListing>("LimsConnect/GetSyncs").GetAwaiter().GetResult();
                return response;
            }
            catch (Exception ex) { throw HandleException(ex); }
        }

        /// <summary>
        /// Fetches the item first, so a missing item is neither backed up nor deleted. Otherwise a
        /// JSON copy is written to AppPath/Deletions, e.g. "Sample.42.Deleted.json" for repository
        /// Sample and key 42, before the delete request is sent.
        /// </summary>
        public virtual void Delete(string repoName, string key)
        {
            if (!IsOnline(true)) return;
            JObject memberInfo = Get(repoName, key);
            if (memberInfo == null) return;
            
            string deletionsFolder = Path.Combine(AppPath, "Deletions");
            if (!Directory.Exists(deletionsFolder)) Directory.CreateDirectory(deletionsFolder);
            string fp = Path.Combine(deletionsFolder, $"{repoName}.{key}.Deleted.json");
            JSON.DumpToFile(fp, memberInfo);

            CoreConnector.Delete($"Entity/{repoName}/{key}");
        }

        /// <summary>
        /// Any error from the send is swallowed, so callers get no signal that it failed.
        /// </summary>
        public virtual void SendEmail(EmailSendRequest email)
        {
            if (!IsOnline(false)) return;
            try {
                CoreConnector.PutAsync("LimsConnect/SendEmail", email).GetAwaiter().GetResult();
            }
            catch {/* ignored */}
        }

        /// <summary>
        /// Wraps the text in an EmailItem with an empty recipient and hands it to RecordErrorLog.
        /// </summary>
        public virtual void ReportError(string subject, string message)
        {
            EmailItem email = new EmailItem
            {
                Subject = subject,
                To = "",
                Message = message
            };
            RecordErrorLog(email);
        }

        public virtual void RecordErrorLog(EmailItem email)
        {
            if (!IsOnline(false)) return;
            try {
                CoreConnector.PostAsync("LimsConnect/RecordError", email);
                return;
            }
            catch (Exception ex) { throw HandleException(ex); }
        }

        /// <summary>
        /// With UseEncForUpdates the sync record is serialized to JSON, UTF-8 encoded and Base64
        /// encoded, then sent to FromClientEnc; otherwise the JObject goes to FromClient. Quote
        /// characters are stripped from the reply, so "\"abc\"" is returned as abc.
        /// </summary>
        public virtual string SendJournal(JournalRecord journal)
        {
            if (!IsOnline(true)) return "";
            try
            {
                string serviceResponse=string.Empty;
                if (UseEncForUpdates)
                {
                    string jsonString = JSON.Serialize(ConvertToSyncRecord(journal));
                    var jsonBytes = System.Text.Encoding.UTF8.GetBytes(jsonString);
                    var encodedJson = Convert.ToBase64String(jsonBytes);
                    serviceResponse = CoreConnector.PutAsync("LimsConnect/FromClientEnc", encodedJson).GetAwaiter().GetResult();
                }
                else
                {
                    serviceResponse = CoreConnector.PutAsync("LimsConnect/FromClient", ConvertToSyncRecord(journal)).GetAwaiter().GetResult();
                }
                return serviceResponse.Replace("\"","");
            }
            catch (Exception ex) { throw HandleException(ex);}
        }



        /// <summary>
        /// Builds the payload for the sync endpoints. SetKey runs before the fields are read, and
        /// ConvertToOldCore changes RepoItem in place before JObject.FromObject serializes the
        /// dictionary, so the record sent carries limsKey copied from clientKey.
        /// </summary>
        public virtual JObject ConvertToSyncRecord(JournalRecord journal)
        {
            var jOb = new Dictionary<string, object>();

            journal.SetKey(journal.From, journal.ItemKey);
            jOb.Add("EntityObject", journal.RepoItem);
            jOb.Add("Stamp", journal.Stamp);
            jOb.Add("SyncFrom", journal.From);
            jOb.Add("SyncTo", journal.To);
            jOb.Add("ClientSyncId", journal.JournalRecordKey);
            jOb.Add("LWPEntityName", ChangeToOldRepoName(journal.RepoName));
            jOb.Add("Keys", journal.Keys);
            jOb.Add("CrudAction", journal.CrudAction);
            jOb.Add("Priority", journal.Priority);
            jOb.Add("SyncFilePath", journal.JournalFilePath);

            ConvertToOldCore(journal.RepoName, journal.RepoItem);
            return JObject.FromObject(jOb);
        }


        /// <summary>
        /// Reads up to maxNumberToGet pending journals and maps their camel-case fields onto
        /// JournalRecord. RepoName and ItemLocation both come from lwpEntityName, and CoreKey is
        /// set equal to ItemKey.
        /// </summary>
        public virtual List<JournalRecord> GetServiceJournals(int maxNumberToGet = 200)
        {
            if (!IsOnline(true)) return new List<JournalRecord>();
            try
            {
                List<JObject> journals = CoreConnector.GetAsync<List<JObject>>($"LimsConnect/GetSyncJournals/{maxNumberToGet}").GetAwaiter().GetResult();
                var serviceJournals = new List<JournalRecord>();
                foreach (var item in journals)
                {
                    var tryJournal = new JournalRecord
                    {
                        CrudAction = item["crudAction"].Value<string>(),
                        ItemLocation = item["lwpEntityName"].Value<string>(),
                        ItemKey = item["entityKey"].Value<string>(),
                        JournalRecordKey = item["clientSyncId"].Value<string>(),
                        RepoName = item["lwpEntityName"].Value<string>(),
                        JournalFilePath = item["syncFilePath"].Value<string>()                        
                    };
                    tryJournal.CoreKey = tryJournal.ItemKey;
                    tryJournal.RepoName = ChangeFromOldRepoName(tryJournal.RepoName);
                    serviceJournals.Add(tryJournal);
                }
                return serviceJournals;

            }
            catch (Exception ex) { throw HandleException(ex);  }
        }

        /// <summary>
        /// No login check here; a failed request surfaces through HandleException.
        /// </summary>
        public virtual List<RunnerInfo> GetServiceRunners(int maxNumberToGet = 50)
        {
            try {
                var runnersFromMessage = CoreConnector.GetAsync<List<RunnerInfo>>($"LimsConnect/GetSyncRunners/{maxNumberToGet}").GetAwaiter().GetResult();
                return runnersFromMessage;
            }
            catch (Exception ex) { throw HandleException(ex);  }
        }

        public virtual List<Dictionary<string, string>> GetRegistrationJournals()
        {
            try
            {
                var response = CoreConnector.GetAsync<List<Dictionary<string, string>>>("Saml/GetNewUserRegistrations").GetAwaiter().GetResult();
                return response;
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// The IsOnline call sits outside the try, so a login failure propagates. Inside, an error
        /// that HandleException maps to CoreOfflineException is rethrown as the original exception;
        /// any other error yields false.
        /// </summary>
        public virtual bool ArchiveJournal(string serviceJournalKey)
        {
            IsOnline(true);
            try
            {
                CoreConnector.PutAsync("LimsConnect/ArchiveJournal", serviceJournalKey).GetAwaiter().GetResult();
                return true;
            }
            catch (Exception ex)
            {
                var handledException = HandleException(ex);                
                // A bare throw rethrows the caught ex, not handledException.
                if (handledException is CoreOfflineException) throw;
                return false;
            }
        }

        public virtual void ProcessNotifications()
        {
            if (!IsOnline(true)) return;
            try
            {
                // The task is started without waiting for it, so this method returns before the
                // request finishes.
                CoreConnector.GetAsync("LimsConnect/ProcessNotifications");
            }
            catch
            {
                throw;
            }

            
        }

        public virtual MessageResponse AddUserRegistration(Dictionary<string, string> info)
        {
            try
            {
                var response = CoreConnector.PostAsync<MessageResponse>("saml/RegistrationFromAnother", info).GetAwaiter().GetResult();
                return response;
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }


        public virtual void TellCoreToCleanUp()
        {
            if (!IsOnline(true)) return;
            try {
                CoreConnector.GetAsync("LimsConnect/CleanUp");
            }
            catch (Exception ex) {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// When the server is unreachable this throws, because IsOnline(true) throws rather than
        /// returning false. The repository name is renamed on the request object itself, so the
        /// caller's request is changed.
        /// </summary>
        public virtual bool IsUniqueValue(UniqueCheckRequest request)
        {
            if (!IsOnline(true)) return true;
            try {
                request.RepositoryName = ChangeToOldRepoName(request.RepositoryName);
                var response = CoreConnector.PostAsync($"Entity/IsUniqueValue/{request.RepositoryName}", request).GetAwaiter().GetResult();
                // The raw reply text is parsed with Convert.ToBoolean, so it must read as True or
                // False.
                return Convert.ToBoolean(response);
            }
            catch (Exception ex) {
                throw HandleException(ex);
            }
        }

        public virtual bool IsUniqueValue(string repoName, string fieldName, object value, string currentKey)
        {
            var request = new UniqueCheckRequest
            {
                FieldName = fieldName,
                FieldValue = value,
                CurrentKey = currentKey,
                RepositoryName =  repoName
            };
            return IsUniqueValue(request);
        }

        public virtual void SetLogger(ILogManager logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Posts bodyParameter to controllerName/method with no login check and returns the raw
        /// reply text.
        /// </summary>
        public virtual string RunControllerPostMethod(string controllerName, string method, object bodyParameter)
        {
            var response = CoreConnector.PostAsync($"{controllerName}/{method}", bodyParameter).GetAwaiter().GetResult();
            return response;
        }

        /// <summary>
        /// Each parameter becomes a path segment, appended as-is. Example: controller "A", method
        /// "B", parameters ["1","2"] give "A/B/1/2"; null parameters give "A/B".
        /// </summary>
        public virtual string RunControllerGetMethod(string controllerName, string method, List<string> parameters)
        {
            var url = $"{controllerName}/{method}";
            if (parameters != null)
            {
                foreach (var p in parameters)
                {
                    url = $"{url}/{p}";
                }
            }
            var response = CoreConnector.GetAsync(url).GetAwaiter().GetResult();
            return response;
        }


        public virtual FormModelInfo GetFormModel(string modelKey)
        {
            if (!IsOnline(true)) return null;
            try
            {
                var response = CoreConnector.GetAsync<FormModelInfo>($"Form/Models/{modelKey}").GetAwaiter().GetResult();
                return response;
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        public virtual List<DataRequest> GetAllDataRequest()
        {
            if (!IsOnline(true)) return null;
            try
            {
                var response = CoreConnector.GetAsync<List<DataRequest>>("admin/AllDataRequests").GetAwaiter().GetResult();
                return response;
            }
            catch (Exception ex)
            {
                throw HandleException(ex);
            }
        }

        /// <summary>
        /// Every Query overload ends here. After the rename, keys starting with "StaticData" are
        /// posted to Data/GetData/{key}; all other keys go to Data/Query with the filter in the
        /// body.
        /// </summary>
        public virtual QueryResult Query(QueryFilterInfo filter)
        {
            if (!IsOnline(true)) return null;
            try {
                DataRequestFilter drf = ConvertToDataRequestFilter(filter);
                drf.DataRequestKey = ChangeToOldRepoName(drf.DataRequestKey);
                if (drf.DataRequestKey.StartsWith("StaticData"))
                {
                    var staticResponse = CoreConnector.PostAsync<QueryResult>($"Data/GetData/{drf.DataRequestKey}", drf).GetAwaiter().GetResult();
                    return staticResponse;
                }
                var response = CoreConnector.PostAsync<QueryResult>("Data/Query", drf).GetAwaiter().GetResult();
                return response;
            }
            catch (Exception ex) { throw HandleException(ex); }
        }

        /// <summary>
        /// Request body for the data endpoints. By default it asks for page 0 with 50 rows and
        /// empty ordering, filter and grouping lists; ConvertToDataRequestFilter overwrites these
        /// from the query.
        /// </summary>
        public class DataRequestFilter
        {
            public virtual string DataRequestKey { get; set; }
            public virtual string GridViewKey { get; set; }
            public virtual string GlobalSearchValue { get; set; }
            public virtual DataRequestFilter DetailsFilter { get; set; }
            public virtual bool IsOnExport { get; set; }
            public virtual int PageNumber { get; set; } = 0;
            public virtual int NumberPerPage { get; set; } = 50;

            public virtual List<QueryOrderingInfo> Ordering { get; set; } =
                new List<QueryOrderingInfo>();

            public virtual List<QueryFieldFilterInfo> Filters { get; set; } =
                new List<QueryFieldFilterInfo>();

            public virtual List<string> GroupBy { get; set; } = new List<string>();
        }

        public virtual QueryResult GetData(string repoName, params QueryFieldFilterInfo[] filters)
        {
            return GetData(repoName, filters.ToList());
        }
        /// <summary>
        /// Fixed at page 1 with 100 rows. The URL uses repoName as passed, while the body's
        /// DataRequestKey carries the renamed value.
        /// </summary>
        public virtual QueryResult GetData(string repoName, List<QueryFieldFilterInfo> filters)
        {
            if (!IsOnline(true)) return null;
            try {
                var filter = new QueryFilterInfo
                {
                    ResourceName = repoName,
                    NumberPerPage = 100,
                    PageNumber = 1
                };
                filter.Filters.AddRange(filters);
                DataRequestFilter drf = ConvertToDataRequestFilter(filter);
                drf.DataRequestKey = ChangeToOldRepoName(drf.DataRequestKey);
                var response = CoreConnector.PostAsync<QueryResult>($"Data/GetData/{repoName}", drf).GetAwaiter().GetResult();
                return response;
            }
            catch (Exception ex) { throw HandleException(ex); }
        }

        /// <summary>
        /// Same request as the non-generic GetData; the rows are deserialized as
        /// QueryResult&lt;T&gt;.
        /// </summary>
        public virtual QueryResult<T> GetData<T>(string repoName, List<QueryFieldFilterInfo> filters)
        {
            if (!IsOnline(true)) return null;
            try {
                var filter = new QueryFilterInfo
                {
                    ResourceName = repoName,
                    NumberPerPage = 100,
                    PageNumber = 1
                };
                filter.Filters.AddRange(filters);
                DataRequestFilter drf = ConvertToDataRequestFilter(filter);
                drf.DataRequestKey = ChangeToOldRepoName(drf.DataRequestKey);
                var response = CoreConnector.PostAsync<QueryResult<T>>($"Data/GetData/{repoName}", drf).GetAwaiter().GetResult();
                return response;
            }
            catch (Exception ex) { throw HandleException(ex); }
        }

        public virtual QueryResult Query(string repoName, params QueryFieldFilterInfo[] filters)
        {
            return Query(repoName, filters.ToList());
        }

        /// <summary>
        /// Defaults to page 1 with 100 rows, so callers get only the first 100 matches.
        /// </summary>
        public virtual QueryResult Query(string repoName, List<QueryFieldFilterInfo> filters)
        {
            var filter = new QueryFilterInfo
            {
                ResourceName = repoName,
                NumberPerPage = 100,
                PageNumber = 1
            };
            filter.Filters.AddRange(filters);
            return Query(filter);
        }

        public virtual QueryResult Query(string repoName, int numberPerPage = 100, int pageNumber = 1, params QueryFieldFilterInfo[] filters)
        {
            return Query(repoName, filters.ToList(), numberPerPage, pageNumber);
        }

        public virtual QueryResult Query(string repoName, List<QueryFieldFilterInfo> filters, int numberPerPage = 100, int pageNumber = 1)
        {
            var filter = new QueryFilterInfo
            {
                ResourceName = repoName,
                NumberPerPage = numberPerPage,
                PageNumber = pageNumber
            };
            filter.Filters.AddRange(filters);
            return Query(filter);
        }

        /// <summary>
        /// Single equality filter on one field, with paging chosen by the caller.
        /// </summary>
        public virtual QueryResult Query(string repoName, string fieldName, object value, int numberPerPage = 100, int pageNumber = 1)
        {
            var filter = new QueryFilterInfo
            {
                ResourceName = repoName,
                NumberPerPage = numberPerPage,
                PageNumber = pageNumber
            };
            filter.Filters.Add(QueryFieldFilterInfo.EqualsValue(fieldName, value));
            return Query(filter);
        }

        /// <summary>
        /// EntityName carries the renamed repository while SyncFileLocation carries RepoName
        /// unchanged.
        /// </summary>
        public virtual bool UpsertClientKey(RepositoryItemKeyInfo info)
        {
            if (!IsOnline(true)) return false;
            try
            {
                var postData = new Dictionary<string, string>()
                {
                    {"EntityName", ChangeToOldRepoName(info.RepoName)},
                    {"ClientName", info.ClientName},
                    {"LWPKey", info.Key },
                    {"ClientKey", info.ClientKey},
                    {"SyncFileLocation", info.RepoName}
                };
                var url = "LimsConnect/UpsertClientKey";
                CoreConnector.PutAsync(url, postData).GetAwaiter().GetResult();
                return true;
            }
            catch (Exception ex) { throw HandleException(ex); }
        }

        /// <summary>
        /// Report and Reporting items are routed to AddReportToOldSystem before any login check.
        /// Other items are converted with ConvertToOldCore and sent with PUT to Entity/{repoName},
        /// and the reply text is parsed as a JObject.
        /// </summary>
        public virtual JObject EntityUpdate(string repoName, object item)
        {
            if (repoName == "Report") return AddReportToOldSystem(item);
            if (repoName == "Reporting") return AddReportToOldSystem(item);
            if (!IsOnline(true)) return null;
            try
            {
                var jo = JObject.FromObject(item);
                ConvertToOldCore(repoName, jo);
                var url = $"Entity/{repoName}";
                var repo = CoreConnector.PutAsync(url, jo).GetAwaiter().GetResult();
                // A null reply is turned into an exception, which the catch passes through
                // HandleException.
                if (repo == null) throw new Exception("Error Updating the item, nothing was returned from the CORE.");
                return JObject.Parse(repo);
            }
            catch (Exception ex) { throw HandleException(ex); }
        }


        /// <summary>
        /// Only "Report" is routed to the report endpoint here; "Reporting" is posted like any
        /// other repository to Entity/{repoName}/.
        /// </summary>
        public virtual JObject DirectUpsert(string repoName, object item, bool journalize = true)
        {
            if (repoName == "Report") return AddReportToOldSystem(item);
            if (!IsOnline(true)) return null;
            try
            {
                var jo = JObject.FromObject(item);
                ConvertToOldCore(repoName, jo);
                var url = $"Entity/{repoName}/";
                JObject serviceResult = CoreConnector.PostAsync<JObject>(url, jo).GetAwaiter().GetResult();
                if (serviceResult == null) throw new Exception("Error Updating the item, nothing was returned from the CORE.");
                return serviceResult;
            }
            catch (Exception ex) { throw HandleException(ex); }
        }

        /// <summary>
        /// The login check runs before report routing here, unlike EntityUpdate. The item is sent
        /// as a JSON string together with RecordJournal, which is "True" or "False" from
        /// bool.ToString.
        /// </summary>
        public virtual JObject Upsert(string repoName, object item, bool journalize = true)
        {
            if (!IsOnline(true)) return null;
            try
            {
                var jo = JObject.FromObject(item);
                if (repoName == "Report") return AddReportToOldSystem(jo);
                if (repoName == "Reporting") return AddReportToOldSystem(jo);
                ConvertToOldCore(repoName, jo);
                var postData = new Dictionary<string, string>()
                {
                    {"EntityName", ChangeToOldRepoName(repoName)},
                    {"JsonObjectString", jo.ToString()},
                    {"RecordJournal", journalize.ToString()},
                };
                JObject res = null;
                if (!UseEncForUpdates) {
                    var url = "LimsConnect/Upsert";
                    res = CoreConnector.PostAsync<JObject>(url, postData).GetAwaiter().GetResult();                
                }
                else
                {
                    // The encrypted variant sends the whole dictionary as Base64-encoded UTF-8
                    // JSON, the same encoding SendJournal uses.
                    var rv = JSON.Serialize(postData);
                    var jsonBytes = System.Text.Encoding.UTF8.GetBytes(rv);
                    var encodedJson = Convert.ToBase64String(jsonBytes);
                    var url = "LimsConnect/UpsertEnc";
                    res = CoreConnector.PostAsync<JObject>(url, encodedJson).GetAwaiter().GetResult();
                }
                if (res == null) throw new Exception("Error Updating the item, nothing was returned from the CORE.");
                return res;
            }
            catch (Exception ex) { throw HandleException(ex); }

        }
        

        /// <summary>
        /// Accepts a ReportInfo or a JObject; any other type fails the JObject cast with
        /// InvalidCastException.
        /// </summary>
        private JObject AddReportToOldSystem(object item)
        {
            ReportInfo report;
            if (item is ReportInfo)
                report = item as ReportInfo;
            else
                report = ((JObject)item).ToObject<ReportInfo>();
            var url = "Reporting/AddReportInfoFromClient";
            ReportInfo res = CoreConnector.PostAsync<ReportInfo>(url, report).GetAwaiter().GetResult();
            if (res == null) throw new Exception("Error Updating the item, nothing was returned from the CORE.");
            return JObject.FromObject(res);
        }


        /// <summary>
        /// Writes a property using the casing of the object's key field: with "Key" present the
        /// first letter is upper-cased, with "key" it is lower-cased, and with neither the name is
        /// used as given. Example: on an object with "Key", attachedToLimsKey is written as
        /// AttachedToLimsKey. propertyName must be non-empty, since Substring(0, 1) throws on an
        /// empty string.
        /// </summary>
        private void UpdateJOValue(JObject objectToupdate, string propertyName, JToken value)
        {
            //check the first letter of the properyName
            var firstLetter = propertyName.Substring(0, 1);
            bool upperCamel = false;
            string casedPropertyName = propertyName;
            if (objectToupdate.ContainsKey("Key"))
            {
                upperCamel = true;
            }
            else if (objectToupdate.ContainsKey("key"))
            {
                upperCamel = false;
            }
            else
            {
                //we cant determine the Key From lwp file then
                if (objectToupdate.ContainsKey(propertyName)) objectToupdate[propertyName] = value;
                else objectToupdate.Add(propertyName, value);
                return;
            }
            if (upperCamel)
            {
                casedPropertyName = firstLetter.ToUpper() + propertyName.Substring(1);
            }
            else
            {
                casedPropertyName = firstLetter.ToLower() + propertyName.Substring(1);
            }
            if (objectToupdate.ContainsKey(casedPropertyName)) objectToupdate[casedPropertyName] = value;
            else objectToupdate.Add(casedPropertyName, value);
        }


        /// <summary>
        /// Outgoing counterpart of ConvertToNewCoreItem, changing jo in place. When clientKey is
        /// found, its value is copied to limsKey, replacing any existing limsKey value. Only the
        /// camel-case name is handled.
        /// </summary>
        private void ConvertToOldCore(string repoName, JObject jo)
        {
            var clientKey = jo.Get("clientKey");
            if (clientKey != null)
            {
                var clientKeyValue = clientKey.Value<string>();
                if (jo.Get("limsKey") != null) jo["limsKey"] = clientKeyValue;
                else {
                    if (!jo.ContainsKey("limsKey"))
                        jo.Add("limsKey", clientKeyValue);
                    else jo["limsKey"] = clientKeyValue;
                }
            }

            switch (repoName)
            {
                case "Report":
                    // Report items also get attachedToLimsKey copied from attachedToClientKey,
                    // with casing chosen by UpdateJOValue.
                    if (jo.ContainsKey("attachedToClientKey")) UpdateJOValue(jo, "attachedToLimsKey", jo["attachedToClientKey"]);
                    break;
                case "Facility":
                    break;
            }
        }



        public virtual T Upsert<T>(string repoName, T item, bool journalize = true)
        {
            // The cast to object selects the non-generic overload; without it, overload resolution
            // would pick this generic method again and recurse.
            var query = Upsert(repoName, (object)item, journalize);
            if (query == null) return default(T);
            return query.ToObject<T>();
        }
        
        public void RestartService()
        {
            try
            {
                // The login result is ignored, so the restart request is posted even when login
                // failed.
                IsOnline(false);
                CoreConnector.PostAsync("LimsConnect/RestartService", null).GetAwaiter().GetResult();
            }
            catch (Exception ex) { throw HandleException(ex); }
        }



        #region Manage Users
        public virtual List<dynamic> GetAllUsers()
        {
            if (!IsOnline(true)) return null;
            try
            {
                var response = CoreConnector.GetAsync<List<dynamic>>("Admin/Users").GetAwaiter().GetResult();
                return response;
            }
            catch (Exception ex) { throw HandleException(ex); }
        }

        /// <summary>
        /// Posts the user together with the plain password in one body; a non-null reply is parsed
        /// as a JObject.
        /// </summary>
        public virtual dynamic AddUser(UserInfo user, string password)
        {
            if (!IsOnline(true)) return null;
            try
            {
                //send it to the core as is
                var url = $"Admin/AddUser";
                var jO = new Dictionary<string, dynamic>();
                jO.Add("UserInfo", user);
                jO.Add("UserPassword", password);
                var response = CoreConnector.PostAsync(url, jO).GetAwaiter().GetResult();
                if (response == null) return null;
                return JObject.Parse(response);
            }
            catch (Exception ex) { throw HandleException(ex); }
        }
        /// <summary>
        /// Returns the raw reply string from the server.
        /// </summary>
        public virtual dynamic ChangeUserPassword(UserInfo user, string newPassword)
        {
            if (!IsOnline(true)) return null;
            var jO = new Dictionary<string, dynamic>();
            jO.Add("userName", user.UserName);
            jO.Add("newPassword", newPassword);
            try {
                
                //send it to the core as is
                var url = $"Admin/ChangePassword";
                var response = CoreConnector.PostAsync(url, jO).GetAwaiter().GetResult();
                return response;
            }
            catch (Exception ex) { throw HandleException(ex); }
        }
        public virtual dynamic UpdateUser(JObject user)
        {
            if (!IsOnline(true)) return null;
            try
            {
                //send it to the core as is
                var url = $"Admin/User";
                var response = CoreConnector.PostAsync<JObject>(url, user).GetAwaiter().GetResult();
                return response;
            }
            catch (Exception ex) { throw HandleException(ex); }
        }

        
        #endregion

        /// <summary>
        /// Forces the next IsOnline call to log in again.
        /// </summary>
        public virtual void ResetLogin()
        {
            LastLoginStamp = DateTime.MinValue;
            _isLoggedIn = false;
        }
        //throwsException if not online
        public virtual bool IsOnline(bool throwException = false)
        {
            try
            {
                Login();
                return true;
            }
            catch
            {
                if (!throwException) return false;
                throw;
            }
        }

        private void Login()
        {
            // A login is reused for five minutes. Example: after a login at stamp T, a call at T+4
            // minutes returns at once, while a call at T+6 minutes resets the state and posts the
            // credentials again.
            if (LastLoginStamp.AddMinutes(5) < DateTime.Now) ResetLogin();

            if (_isLoggedIn) return;
            var un = UserName;
            string pwd = Password;
            try {
                if (pwd.Count(t => t == '!') > 3) //A very lame way to determine if the pwd is encoded, keep this number low
                    pwd = TK5Cryptography.DecodeString(pwd);

                var rv = new LoginRequest
                {
                    UserName = un,
                    Password = pwd
                };
                // The credentials are posted to SyncLogin on every re-login.
                var apiresult = CoreConnector.PostAsync<JObject>("LoginPage/SyncLogin", rv);
                var res = apiresult.GetAwaiter().GetResult();
                // Success is decided by comparing the integer "result" field with
                // LoginResult.Success; any other value throws, and the catch below wraps that as
                // well.
                if (res.Get("result").Value<int>() == Convert.ToInt32(LoginResult.Success))
                    CurrentSessionInfo = "NotNeeded|NotNeeded";
                else
                    throw new AccessViolationException($"Could not login to the Core Server! ({res.Get("ResultString")})");

                // The cached user is cleared so CurrentUser is fetched again for this session.
                _currentUser = null;
                _isLoggedIn = true;
                LastLoginStamp = DateTime.Now;
            }
            catch (Exception ex)
            {
                // Clears the login state and rethrows every failure as CoreOfflineException, with
                // the message prefixed "[Login] - ", which IsOnline either reports as false or
                // lets through.
                ResetLogin();
                var handledException = HandleException(ex);
                throw new CoreOfflineException("[Login] - " + handledException.Message, handledException);
            }
        }

        /// <summary>
        /// Reduces an exception to its innermost cause. Errors whose message starts with "no
        /// connection could be made", compared in lower case, become CoreOfflineException so
        /// callers can tell offline from other failures; all others are returned as the innermost
        /// exception.
        /// </summary>
        internal Exception HandleException(Exception ex)
        {
            Exception returnException = ex.GetBaseException();
            while (returnException.InnerException != null)
            {
                returnException = returnException.GetBaseException();
            }
            if (returnException.Message.ToLower().StartsWith("no connection could be made")) return new CoreOfflineException(returnException.Message, returnException);
            return returnException;
        }

        #region IDisposable Support

        /// <summary>
        /// With disposing true the cached settings, user and logger are dropped; the finalizer path
        /// only sets the flag. disposedValue makes repeat calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _serviceSettings = null;
                    _currentUser = null;
                    _logger = null;
                }
                disposedValue = true;
            }
        }

        ~CoreConnectionV8()
        {
            Dispose(false);
        }

        public virtual void Dispose()
        {
            Dispose(true);
        }


        #endregion

        private bool disposedValue;

        #region Properties
        /// <summary>
        /// Lazily fetched through GetCoreSettings and cached; a null result is not cached, so the
        /// next read fetches again.
        /// </summary>
        public ServiceSettings CoreSettings => _serviceSettings ?? (_serviceSettings = GetCoreSettings());

        /// <summary>
        /// Fetches the user on first read and after each login, when Login has cleared
        /// _currentUser.
        /// </summary>
        private UserInfo CurrentUser
        {
            get
            {
                if (_currentUser == null) GetCurrentUser();
                return _currentUser;
            }
        }
        #endregion


        /// <summary>
        /// Copies paging, search, grouping, ordering and filters from the query. The lists are
        /// assigned by reference, so the two objects share them. GridViewKey, DetailsFilter and
        /// IsOnExport keep their defaults.
        /// </summary>
        public virtual DataRequestFilter ConvertToDataRequestFilter(QueryFilterInfo query)
        {
            DataRequestFilter drf = new DataRequestFilter
            {
                DataRequestKey = query.ResourceName,
                GlobalSearchValue = query.GlobalSearchValue,
                GroupBy = query.GroupBy,
                NumberPerPage = query.NumberPerPage,
                PageNumber = query.PageNumber,
                Ordering = query.Ordering,
                Filters = query.Filters
            };
            return drf;
        }

        /// <summary>
        /// Downloads the report bytes and writes them to a temporary path whose extension is
        /// changed to pdf, then returns that path. The file is left for the caller to use and
        /// remove.
        /// </summary>
        public string GetReport(string Key)
        {
            var tmpValue = CoreConnector.GetByteArrayAsync($"Reporting/GetReportbyKey/{Key}").GetAwaiter().GetResult();
            var fileName = Path.ChangeExtension(Path.GetTempFileName(), "pdf");
            File.WriteAllBytes(fileName, tmpValue);
            return fileName;
        }
    }
}
