/*
 * Connects to a Core using the URL, user and password given on the command line, and sets up the
 * DataSynchronizer plug-in with that connection and a console logger. It then checks that the
 * MOVEit side is online. Each service journal is read back from the Core as a dictionary and
 * passed to the plug-in's data access. Journals whose answer is good are archived; any others stay
 * in the Core for a later run.
 */
using System;
using System.Collections.Generic;
using CORE.Support;
using PnP.SyncSide;
using PnP.SyncSide.Model;

namespace SyncHost
{
    //Does the sync service's part and no more: sets the plug-in up and hands it the Core's journals.
    //Arguments: the Core's URL, user and password.
    public class Program
    {
        public static void Main(string[] args)
        {
            // Needs at least three arguments; with fewer, indexing args throws before anything is
            // set up.
            var core = new CoreConnectionV8(args[0], args[1], args[2]);
            var synchronizer = new DorveTia.SyncSide.DataSynchronizer();
            synchronizer.Setup(new ClientSynchronizerSetup
            {
                AppId = "DorveTia",
                Settings = new SynchronizerSettings(),
                CoreConnection = core,
                Logger = new ConsoleLogger()
            });

            Console.WriteLine("Support: " + synchronizer.SupportEmailAddress);
            var online = synchronizer.DataAccess.IsOnline();
            Console.WriteLine(online.IsGood ? "MOVEit is online." : online.Message);

            foreach (var journal in core.GetServiceJournals())
            {
                var item = core.Get<Dictionary<string, object>>(journal.RepoName, journal.ItemKey);
                // The repository name alone picks the call: "TestOrder" goes to SubmitNewOrder and
                // every other name goes to ModifyRecords. CrudAction is only printed.
                var answer = journal.RepoName == "TestOrder"
                    ? synchronizer.DataAccess.SubmitNewOrder(item, item)
                    : synchronizer.DataAccess.ModifyRecords(journal.RepoName, item, item);
                Console.WriteLine($"{journal.CrudAction} {journal.RepoName} {journal.ItemKey}: " + (answer.IsGood ? "handed on" : answer.Message));
                if (answer.IsGood)
                    core.ArchiveJournal(journal.JournalRecordKey);
            }

            Console.WriteLine("Next journals: " + synchronizer.GetNextJournals().Count);
            Console.WriteLine("The MOVEit poll runs; press Enter to stop.");
            // Main, and with it the program, ends only once Enter is pressed.
            Console.ReadLine();
        }
    }
}
