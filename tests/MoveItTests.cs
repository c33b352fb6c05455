/*
 * Runs the DorveTia plug-in against the in-process Core and MoveIt servers. Each test starts with
 * settings pointed at those servers, with an empty MoveIt store, and with empty Outbox and Inbox
 * folders. Changes go through DataAccess, and the tests decrypt the uploaded journal files with
 * the Core's keys. Building a new ClientAccess runs the poll: on the external side it uploads the
 * Outbox, and on the internal side it downloads the MoveIt folder into the Inbox.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CORE.Support;
using CORE.Synchronizing;
using DorveTia.SyncSide;
using LWP.Business;
using PnP.SyncSide;
using PnP.SyncSide.Model;
using Xunit;

namespace Tests
{
    //The plug-in as the sync service joins it: DataSynchronizer.Setup with a connection to the Core, then DataAccess.
    public class MoveItTests : IClassFixture<StandIns>
    {
        readonly StandIns standIns;
        readonly TestLogger logger = new TestLogger();
        readonly DorveTia.SyncSide.DataSynchronizer synchronizer = new DorveTia.SyncSide.DataSynchronizer();

        public MoveItTests(StandIns standIns)
        {
            this.standIns = standIns;
            // xUnit builds a new instance for each test, so this constructor resets the static
            // Common.Settings that earlier tests changed before Setup runs.
            Common.Settings.MoveItAddress = standIns.MoveItUrl;
            Common.Settings.MoveItUser = StandIns.MoveItUser;
            Common.Settings.MoveItPassword = StandIns.MoveItPassword;
            Common.Settings.Node = StandIns.MoveItFolder;
            Common.Settings.IsExternal = true;
            synchronizer.Setup(new ClientSynchronizerSetup
            {
                AppId = "DorveTia",
                Settings = new SynchronizerSettings(),
                CoreConnection = new CoreConnectionV8(standIns.CoreUrl, StandIns.CoreUser, StandIns.CorePassword),
                Logger = logger
            });
            // Clearing the store and both folders stops files left by an earlier test from being
            // counted by Assert.Single or Assert.Empty.
            standIns.MoveItStore.Files.Clear();
            foreach (var file in Directory.GetFiles(Common.OutboxLocation).Concat(Directory.GetFiles(Common.InboxLocation)))
                File.Delete(file);
        }

        List<(string Folder, string Name, byte[] Bytes)> MoveItFiles => standIns.MoveItStore.Files.Values.ToList();

        //The file is the AES-CBC ciphertext and its HMAC-SHA512, both with the Core's keys
        JournalRecord Decrypt(byte[] file)
        {
            // The last 64 bytes hold the HMAC-SHA512 (512 bits), which is checked over the
            // ciphertext before decrypting with the Core's key and IV.
            var cipher = file[..^64];
            Assert.Equal(HMACSHA512.HashData(standIns.CoreStore.EncKey, cipher), file[^64..]);
            using (var aes = Aes.Create())
            {
                aes.Key = standIns.CoreStore.EncKey;
                return JSON.Deserialize<JournalRecord>(Encoding.UTF8.GetString(aes.DecryptCbc(cipher, standIns.CoreStore.IV)));
            }
        }

        [Fact]
        public void SetupTakesTheSettingsFile()
        {
            Assert.Equal("support@dorvetia.example", synchronizer.SupportEmailAddress);
            Assert.Empty(synchronizer.GetNextJournals());
            Assert.StartsWith(Path.GetDirectoryName(typeof(Common).Assembly.Location), Common.OutboxLocation);
        }

        [Fact]
        public void ChangesBecomeEncryptedJournalsInTheMoveItFolder()
        {
            var order = new Dictionary<string, object> { { "key", "to-7" }, { "name", "An order" } };
            Assert.True(synchronizer.DataAccess.SubmitNewOrder(order, order).IsGood);
            var file = Assert.Single(MoveItFiles);
            // The file name carries the repository, the key and the ETOR ending.
            Assert.EndsWith(".TestOrder.to-7.ETOR", file.Name);
            var journal = Decrypt(file.Bytes);
            // An order is journalled with priority 900, while a Patient record below gets 200.
            Assert.Equal(("TestOrder", "to-7", 900, "An order"), (journal.RepoName, journal.CoreKey, journal.Priority, journal.RepoItem["name"].ToString()));

            standIns.MoveItStore.Files.Clear();
            var patient = new Dictionary<string, object> { { "key", "p-7" } };
            Assert.True(synchronizer.DataAccess.ModifyRecords("Patient", patient, patient).IsGood);
            journal = Decrypt(Assert.Single(MoveItFiles).Bytes);
            Assert.Equal(("Patient", "p-7", 200), (journal.RepoName, journal.CoreKey, journal.Priority));
            // A successful upload leaves nothing behind in the Outbox.
            Assert.Empty(Directory.GetFiles(Common.OutboxLocation));

            // MoveIt serves only folder 1001, so node 9999 makes the upload fail, and the journal
            // stays in the Outbox.
            Common.Settings.Node = "9999";
            var refused = synchronizer.DataAccess.SubmitNewOrder(order, order);
            Assert.False(refused.IsGood);
            Assert.Single(Directory.GetFiles(Common.OutboxLocation));

            //The refused journal waits in the Outbox for the poll
            Common.Settings.Node = StandIns.MoveItFolder;
            standIns.MoveItStore.Files.Clear();
            // Constructing ClientAccess with the good node runs the poll, which uploads the
            // waiting journal.
            new ClientAccess();
            Assert.Equal("to-7", Decrypt(Assert.Single(MoveItFiles).Bytes).CoreKey);
        }

        [Fact]
        public void IsOnlineNeedsTheMoveItLogin()
        {
            Assert.True(synchronizer.DataAccess.IsOnline().IsGood);

            // A failed MoveIt login makes IsOnline not good and also logs one error.
            Common.Settings.MoveItPassword = "wrong";
            var offline = new ClientAccess().IsOnline();
            Assert.False(offline.IsGood);
            Assert.StartsWith("MoveIT is NOT Online!", offline.Message);
            Assert.StartsWith("MoveIT filesystem is offline!", logger.Errors.Single());
        }

        [Fact]
        public void ThePollUploadsTheOutboxOnTheExternalSide()
        {
            File.WriteAllText(Path.Combine(Common.OutboxLocation, "a.ETOR"), "a");
            File.WriteAllText(Path.Combine(Common.OutboxLocation, "b.ETOR"), "b");

            //A MoveIT failure stops the upload at the first file
            Common.Settings.Node = "9999";
            // The first upload fails, the poll stops and logs a single StopError, and both files
            // stay in the Outbox.
            new ClientAccess();
            Assert.StartsWith("StopError", logger.Errors.Single());
            Assert.Equal(2, Directory.GetFiles(Common.OutboxLocation).Length);

            Common.Settings.Node = StandIns.MoveItFolder;
            new ClientAccess();
            Assert.Empty(Directory.GetFiles(Common.OutboxLocation));
            // With the right node, both files are uploaded under their own names.
            Assert.Equal(new[] { "a.ETOR", "b.ETOR" }, MoveItFiles.Select(f => f.Name).OrderBy(n => n));
        }

        [Fact]
        public void ThePollDownloadsTheFolderOnTheInternalSide()
        {
            standIns.MoveItStore.Files["f1"] = (StandIns.MoveItFolder, "c.ETOR", new byte[] { 1, 2, 3 });
            // On the internal side the poll copies the folder's files into the Inbox with their
            // bytes unchanged and removes them from MoveIt.
            Common.Settings.IsExternal = false;
            new ClientAccess();
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(Common.InboxLocation, "c.ETOR")));
            Assert.Empty(MoveItFiles);
            Assert.Empty(logger.Errors);
        }
    }
}
