/*
 * Tests CoreConnectionV8 against the in-process Core server from StandIns, covering login, service
 * info and keys, reads, writes and deletes, journals, users, reports, emails and errors. Each test
 * opens its own connection through Connect. All tests in the class share one server and its
 * CoreStore, so data written by one test stays in place for the next, and each test writes under
 * its own keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CORE.Encryption;
using CORE.Exceptions;
using CORE.Repositories;
using CORE.RequestAndResponses;
using CORE.Support;
using CORE.Synchronizing;
using LWP.Business.Entity;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit builds one StandIns for this class and hands that same instance to every test's
    /// constructor, so the servers start once per class.
    /// </summary>
    public class CoreConnectionTests : IClassFixture<StandIns>
    {
        readonly StandIns standIns;

        public CoreConnectionTests(StandIns standIns)
        {
            this.standIns = standIns;
        }

        /// <summary>
        /// The defaults log in as the user the Core server was started with; tests override these
        /// to check refusals or to send encrypted writes.
        /// </summary>
        CoreConnectionV8 Connect(string userName = StandIns.CoreUser, string password = StandIns.CorePassword, bool useEncForUpdates = false)
        {
            return new CoreConnectionV8(standIns.CoreUrl, userName, password, useEncForUpdates: useEncForUpdates);
        }

        [Fact]
        public void LoginDecidesWhetherTheCoreIsOnline()
        {
            var core = Connect();
            Assert.True(core.IsOnline());
            Assert.True(core.IsCoreReady());
            Assert.Equal("true", core.RunControllerGetMethod("LimsConnect", "IsCoreReady", null));

            var wrong = Connect(password: "wrong");
            // With a bad password IsOnline returns false by default, while passing true makes it
            // throw CoreOfflineException instead.
            Assert.False(wrong.IsOnline(false));
            Assert.Throws<CoreOfflineException>(() => wrong.IsOnline(true));

            // Each character becomes an exclamation mark followed by its decimal code, so ab
            // becomes !97!98, and the connection must accept this as the same password.
            var encoded = string.Concat(StandIns.CorePassword.Select(c => "!" + (int)c));
            Assert.True(Connect(password: encoded).IsOnline());
        }

        [Fact]
        public void ServiceInfoComesFromTheCore()
        {
            var core = Connect();
            Assert.Equal("DORVETIA", core.ServiceCode);
            Assert.Equal(StandIns.CoreUser, core.GetCurrentUser().UserName);

            var keys = core.GetEncryptionKeys();
            // Both keys arrive as Base64 wrapped by TK5Cryptography.DecodeString; the IV unwraps
            // to 16 bytes and the key to 32, the sizes for AES with a 256-bit key.
            Assert.Equal(16, Convert.FromBase64String(TK5Cryptography.DecodeString(keys["iv"])).Length);
            Assert.Equal(32, Convert.FromBase64String(TK5Cryptography.DecodeString(keys["encKey"])).Length);
        }

        [Fact]
        public void ReadingByKeyClientKeyAndQuery()
        {
            var core = Connect();
            core.Upsert("Patient", new JObject { ["key"] = "p-1", ["clientKey"] = "C1", ["name"] = "Ann" }, false);
            // The clientKey sent to Upsert is stored as limsKey on the server, and Get maps it
            // back to clientKey.
            Assert.Equal("C1", standIns.CoreStore.Find("Patient", "p-1")["limsKey"].ToString());
            Assert.Equal("C1", core.Get("Patient", "p-1")["clientKey"].ToString());

            core.UpsertClientKey(new RepositoryItemKeyInfo { RepoName = "Patient", ClientName = "Lab", Key = "p-1", ClientKey = "L-7" });
            Assert.Equal("Ann", core.GetByClientKey("Patient", "Lab", "L-7")["name"].ToString());
            Assert.Null(core.GetByClientKey("Patient", "Lab", "L-8"));

            var made = core.GetOrNewByClientKey("Patient", "Lab", "L-9");
            Assert.Equal("L-9", made["clientKey"].ToString());
            // A second call with the same client key returns the item made by the first call
            // rather than a new one.
            Assert.Equal(made["key"].ToString(), core.GetOrNewByClientKey("Patient", "Lab", "L-9")["key"].ToString());

            Assert.Equal("p-1", core.FirstOrDefault("Patient", "name", "Ann")["key"].ToString());
            Assert.Null(core.FirstOrDefault("Patient", "name", "Nobody"));

            for (int i = 0; i < 3; i++)
                core.Upsert("Sample", new JObject { ["key"] = "s" + i, ["group"] = "A" }, false);
            core.Upsert("Sample", new JObject { ["key"] = "s3", ["group"] = "B" }, false);
            // Three of the four samples are in group A, so TotalItems is 3; with page and size
            // both 2, the first page holds two items and the second holds only s2.
            var page = core.Query("Sample", "group", "A", 2, 2);
            Assert.Equal(3, page.TotalItems);
            Assert.Equal("s2", JObject.FromObject(page.Data.Single())["key"].ToString());
            Assert.Equal(3, core.Count("Sample", new List<QueryFieldFilterInfo> { QueryFieldFilterInfo.EqualsValue("group", "A") }));
        }

        [Fact]
        public void WritingUniqueValuesAndDeleting()
        {
            var core = Connect();
            Assert.Equal("C-d1", core.DirectUpsert("Device", new JObject { ["key"] = "d-1", ["code"] = "X1", ["clientKey"] = "C-d1" })["limsKey"].ToString());
            core.EntityUpdate("Device", new JObject { ["key"] = "d-1", ["code"] = "X2" });
            Assert.Equal("X2", core.Get("Device", "d-1")["code"].ToString());

            // The last argument names the item to leave out: X2 belongs to d-1, so it is not
            // unique for d-2 but is unique for d-1 itself.
            Assert.False(core.IsUniqueValue("Device", "code", "X2", "d-2"));
            Assert.True(core.IsUniqueValue("Device", "code", "X2", "d-1"));

            core.Delete("Device", "d-1");
            // Delete leaves a JSON copy under Deletions in the application path, named by
            // repository and key, and also removes the item from the store.
            Assert.True(File.Exists(Path.Combine(CoreConnectionV8.AppPath, "Deletions", "Device.d-1.Deleted.json")));
            Assert.Null(standIns.CoreStore.Find("Device", "d-1"));
        }

        [Fact]
        public void JournalsComeAndGo()
        {
            var core = Connect();
            core.Upsert("TestOrder", new JObject { ["key"] = "to-1" }, true);
            // An Upsert with true as its last argument leaves one service journal that names the
            // action, repository and key; archiving it empties the list.
            var journal = Assert.Single(core.GetServiceJournals());
            Assert.Equal(("Create", "TestOrder", "to-1"), (journal.CrudAction, journal.RepoName, journal.ItemKey));
            Assert.True(core.ArchiveJournal(journal.JournalRecordKey));
            Assert.Empty(core.GetServiceJournals());

            var plain = new JournalRecord { From = "Lab", RepoName = "Patient", ItemKey = "LAB-5", RepoItem = new JObject { ["name"] = "Bo" } };
            // A client's journal is stored with its ItemKey as that client's key, and SendJournal
            // returns the Core key of the stored item, which is reused below.
            var key = core.SendJournal(plain);
            Assert.Equal("Bo", core.GetByClientKey("Patient", "Lab", "LAB-5")["name"].ToString());

            // This connection sends its writes encrypted, yet the store lookup and the plain
            // connection's Get both read the values as plain text.
            var encoded = Connect(useEncForUpdates: true);
            var record = new JournalRecord { From = "Lab", RepoName = "Patient", ItemKey = "LAB-6", RepoItem = new JObject { ["name"] = "Cy" } };
            Assert.Equal("Cy", standIns.CoreStore.Find("Patient", encoded.SendJournal(record))["name"].ToString());
            encoded.Upsert("Patient", new JObject { ["key"] = key, ["name"] = "Bob" }, false);
            Assert.Equal("Bob", core.Get("Patient", key)["name"].ToString());
        }

        [Fact]
        public void UsersAreAddedAndChanged()
        {
            var core = Connect();
            JObject ann = core.AddUser(new UserInfo { UserName = "ann" }, "first");
            Assert.Contains("ann", core.GetAllUsers().Select(u => ((JObject)u)["userName"].ToString()));

            core.ChangeUserPassword(new UserInfo { UserName = "ann" }, "second");
            Assert.True(Connect("ann", "second").IsOnline());
            Assert.False(Connect("ann", "first").IsOnline());

            ann["labId"] = "A-1";
            // UpdateUser takes the JObject that AddUser returned, so the added labId field can
            // then find the user through GetUserInfoByClientKey.
            core.UpdateUser(ann);
            Assert.Equal("ann", core.GetUserInfoByClientKey("labId", "A-1").UserName);
        }

        [Fact]
        public void ReportsAreKeptAndRendered()
        {
            var core = Connect();
            var report = core.Upsert("Report", new ReportInfo { LimsKey = "R-1" });
            Assert.False(string.IsNullOrEmpty(report.Key));

            // GetReport writes the rendered report to a file and returns its path; the file starts
            // with the PDF header, and the test deletes it afterwards.
            var file = core.GetReport(report.Key);
            Assert.StartsWith("%PDF", File.ReadAllText(file));
            File.Delete(file);
        }

        [Fact]
        public void EmailsAndErrorsReachTheCore()
        {
            var core = Connect();
            core.SendEmail(new EmailSendRequest { Subject = "Hello", To = "lab@dorvetia.example", Message = "A message" });
            Assert.Equal("Hello", standIns.CoreStore.Emails.Single()["Subject"].ToString());
            core.ProcessNotifications();
            Assert.Empty(standIns.CoreStore.Emails);

            core.ReportError("Failed", "What failed");
            Assert.Equal("What failed", standIns.CoreStore.Errors.Single()["Message"].ToString());
        }
    }
}
