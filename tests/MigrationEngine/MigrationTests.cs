/*
 * These xUnit tests run the RedemptionEngine's migration jobs against profiles, PST stores and
 * saved client migration data built by MapiTestData, then check the results, the raised events,
 * the destination's contents and the reports the web service keeps. Each test builds its data
 * inside a using block, so the data is disposed when the test ends. The constructor collects
 * engine events into one list per test instance. Private helpers reach the engine's non-public
 * phase methods through reflection, log on to profiles, and read folder subjects in sorted order
 * so that assertions never depend on item order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.WebServiceObjects;
using GALLANIX.Common.Types;
using MigrationAssistant.Tests.Helpers;
using MigrationEngine;
using MigrationEngine.Arguments;
using Redemption;
using Xunit;

namespace MigrationAssistant.Tests.MigrationEngine
{
    /// <summary>
    /// The engine's migration jobs, called on the engine as the MAPI helper creates it, with the
    /// client migration data saved where ClientOperations reads it, on profiles and stores made
    /// through the Redemption stand-in. PerformMigrationScopes lists the profiles through ProfMan
    /// before any scope, and Mono can't activate ProfMan, so here the job ends in its own error
    /// handling; the scopes, cut-offs and error paths it rests on are shown through the two phases
    /// it hands the scopes to next, and its store migration, called as it calls them.
    /// </summary>
    [Collection("StandIns")]
    public class MigrationTests
    {
        /// <summary>
        /// The source profile name is also built into the archive file name in MigrateStore,
        /// together with SourceStore, which is also the archive's display name there.
        /// </summary>
        const string Source = "Outlook";
        const string SourceStore = "Personal Folders";
        const string Owner = "owner@contoso.onmicrosoft.com";
        /// <summary>
        /// Property keys read from the destination's first account: the signature names when that
        /// scope is chosen, null when it is left out.
        /// </summary>
        const int SignatureNew = 0x0016001F, SignatureReply = 0x0017001F;
        /// <summary>
        /// Order matters here, because the full-settings test skips the first entry, "Switch
        /// Profile", whose outcome it does not check.
        /// </summary>
        static readonly string[] AllScopes = { "Switch Profile", "Mail", "Calendar", "Contacts", "Tasks", "Notes", "PST Files", "AutoComplete Data", "Signature Settings" };

        /// <summary>
        /// Supplied through the "StandIns" collection; it gives the client executable path and the
        /// web service base address.
        /// </summary>
        readonly StandIns standIns;
        readonly RedemptionEngine engine = new RedemptionEngine(CultureInfo.InvariantCulture);
        /// <summary>
        /// Events are kept in the order they are raised, so tests can use First, Last and Single on
        /// each event type.
        /// </summary>
        readonly List<EventArgs> events = new List<EventArgs>();
        /// <summary>A name of this test's own, so that what the service keeps from it can be found.</summary>
        readonly string destination = "ZentaFen_O365_" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public MigrationTests(StandIns standIns)
        {
            this.standIns = standIns;
            // Handlers are attached here, before any test calls the engine, so every update,
            // milestone and completion is recorded.
            engine.OnUpdate += (sender, e) => events.Add(e);
            engine.OnMilestone += (sender, e) => events.Add(e);
            engine.OnMigrationComplete += (sender, e) => events.Add(e);
        }

        [Fact]
        public void NullMigrationRecordsEveryScopeIgnoredAndCompletes()
        {
            using (var data = new MapiTestData())
            {
                // Source profile and store are both "N/A", so no real source is involved; only the
                // saved scopes matter to NullMigration.
                data.SaveMigrationData("N/A", "N/A", destination, AllScopes);

                DetailedResults results = engine.NullMigration(new DetailedResults());

                // Both sides are sorted because only the set of scope keys is checked, not the
                // order the engine adds them in.
                Assert.Equal(AllScopes.OrderBy(s => s), results.Keys.OrderBy(s => s));
                Assert.All(results.Keys, scope => Assert.Equal("Ignored", results.value(scope)));
                Assert.Equal(1.0, Assert.Single(events.OfType<UpdateArgs>()).PercentComplete);
                Assert.True(Assert.Single(events.OfType<MilestoneArgs>()).Passed);
                CompletedArgs completed = Assert.Single(events.OfType<CompletedArgs>());
                Assert.True(completed.Success);
                // The completion event must carry the very results object the job returns, not a
                // copy.
                Assert.Same(results, completed.DetailedResults);
            }
        }

        [Fact]
        public void PerformMigrationScopesEndsAtTheProfManListOfProfilesAndReportsEveryScopeFailed()
        {
            using (var data = new MapiTestData())
            {
                data.MakeSourceProfile(Source);
                string mailbox = data.MakeDestinationProfile(destination, Owner);
                // Unlike the null test, a real source profile and destination mailbox exist, so
                // any scope that ran could have written to the mailbox file.
                data.SaveMigrationData(Source, SourceStore, destination, AllScopes);
                // A snapshot of the mailbox file, so the final check can show the failed job wrote
                // nothing to it.
                string before = File.ReadAllText(mailbox);

                DetailedResults results;
                // Outlook runs, as it does for the user; were it closed, the error path would open it and wait a minute for it.
                using (Process outlook = Process.Start(standIns.OutlookPath))
                {
                    try
                    {
                        results = engine.PerformMigrationScopes(new DetailedResults());
                    }
                    finally
                    {
                        // The process is killed only if still running, and WaitForExit then makes
                        // sure it is gone before the assertions and the next test.
                        if (!outlook.HasExited)
                            outlook.Kill();
                        outlook.WaitForExit();
                    }
                }

                // When the job stops at its profile listing, every saved scope is recorded as
                // Failed and the exception text names GetProfManProfiles.
                Assert.All(AllScopes, scope => Assert.Equal("Failed", results.value(scope)));
                Assert.Contains("NotImplementedException: Unmanaged activation is not supported", results.value("Exception"));
                Assert.Contains("GetProfManProfiles", results.value("Exception"));
                // The first update names the first task the job reports; the last milestone is the
                // failing one.
                Assert.Equal("Loading configuration", events.OfType<UpdateArgs>().First().CurrentTask);
                Assert.False(events.OfType<MilestoneArgs>().Last().Passed);
                CompletedArgs completed = Assert.Single(events.OfType<CompletedArgs>());
                Assert.False(completed.Success);
                Assert.Same(results, completed.DetailedResults);
                Assert.Equal(before, File.ReadAllText(mailbox));
                // The failure is also reported to the service, with the destination name in the
                // text so this test's report can be told apart.
                Assert.Contains("This inhibited the completion of the migration to " + destination + ".", Kept("migrationupdates"));
            }
        }

        [Fact]
        public void EachScopeOfTheSettingsArrivesInTheDestination()
        {
            using (var data = new MapiTestData())
            {
                data.MakeSourceProfile(Source);
                // A second, non-default PST on the source, expected to arrive attached to the
                // destination with the same name and path.
                string otherPst = data.AddPstStore(Source, "Archive 2019", false);
                data.MakeDestinationProfile(destination, Owner);
                var statistics = new ClientMigrationStatistics();

                // Every scope is saved, so MigrateScopes captures signatures and autocomplete data
                // before running both phases.
                DetailedResults results = MigrateScopes(data.SaveMigrationData(Source, SourceStore, destination, AllScopes), statistics);

                RDOSession session = Logon(destination);
                Assert.Equal(new[] { "Old news", "Quarterly report" }, Subjects(session.GetDefaultFolder(rdoDefaultFolders.olFolderInbox)));
                Assert.Equal(new[] { "Team meeting" }, Subjects(session.GetDefaultFolder(rdoDefaultFolders.olFolderCalendar)));
                Assert.Equal(new[] { "Ann Lee" }, Subjects(session.GetDefaultFolder(rdoDefaultFolders.olFolderContacts)));
                Assert.Equal(new[] { "File taxes" }, Subjects(session.GetDefaultFolder(rdoDefaultFolders.olFolderTasks)));
                Assert.Equal(new[] { "Call Bob" }, Subjects(session.GetDefaultFolder(rdoDefaultFolders.olFolderNotes)));
                // The attached archive is expected at index 2 of the destination's store list, as
                // a PST store.
                RDOPstStore attached = Assert.IsType<RDOPstStore>(session.Stores[2]);
                Assert.Equal(new[] { "Archive 2019", otherPst }, new[] { attached.Name, attached.PstPath });
                var nicknames = new List<string>();
                // Nicknames are read one by one into a list so they can be sorted before the
                // comparison.
                foreach (RDONickName nickname in session.GetNicknames())
                    nicknames.Add(nickname.SMTPAddress);
                Assert.Equal(new[] { "ann@example.com", "bob@example.com" }, nicknames.OrderBy(n => n));
                Assert.Equal("Work Signature", (string)session.Accounts[1][SignatureNew]);
                Assert.Equal("Reply Signature", (string)session.Accounts[1][SignatureReply]);

                // Skip(1) drops "Switch Profile"; every other scope must be Completed.
                Assert.All(AllScopes.Skip(1), scope => Assert.Equal("Completed", results.value(scope)));
                // Worked numbers: 2 messages + 1 appointment + 1 contact + 1 task + 1 note = 6
                // items succeeded, matching the 6 source items counted below.
                Assert.Equal(new[] { 2, 1, 1, 1, 1, 6 }, new[] { statistics.NumberOfMessagesCreated, statistics.NumberOfAppointmentsCreated,
                    statistics.NumberOfContactsCreated, statistics.NumberOfTasksCreated, statistics.NumberOfNotesCreated, statistics.MR.NEW_NumItemsSuccess });
                // One extra PST attached and two autocomplete entries copied, the same two
                // addresses found among the nicknames.
                Assert.Equal(new[] { 1, 2 }, new[] { statistics.NumberOfPSTStoresAttached, statistics.NumberOfAutocompleteItemsCopied });
                Assert.Equal(new[] { 6, 9 }, new[] { statistics.MR.NEW_NumSourceItems, statistics.NumberOfFoldersInSource });
            }
        }

        [Fact]
        public void AScopeLeftOutOfTheSettingsMovesNothing()
        {
            using (var data = new MapiTestData())
            {
                data.MakeSourceProfile(Source);
                data.AddPstStore(Source, "Archive 2019", false);
                data.MakeDestinationProfile(destination, Owner);

                // Only "Calendar" is saved, though a second PST exists on the source, so its not
                // being attached shows the PST scope was skipped.
                DetailedResults results = MigrateScopes(data.SaveMigrationData(Source, SourceStore, destination, new[] { "Calendar" }), new ClientMigrationStatistics());

                RDOSession session = Logon(destination);
                Assert.Equal(new[] { "Team meeting" }, Subjects(session.GetDefaultFolder(rdoDefaultFolders.olFolderCalendar)));
                foreach (var folder in new[] { rdoDefaultFolders.olFolderInbox, rdoDefaultFolders.olFolderContacts, rdoDefaultFolders.olFolderTasks, rdoDefaultFolders.olFolderNotes })
                    Assert.Empty(Subjects(session.GetDefaultFolder(folder)));
                // A single store means the extra source PST was not attached.
                Assert.Equal(1, session.Stores.Count);
                Assert.Equal(0, session.GetNicknames().Count);
                Assert.Null((object)session.Accounts[1][SignatureNew]);
                // The results hold exactly four keys: the chosen scope as Completed and three
                // others as Ignored; scopes that were not saved get no key at all.
                Assert.Equal(new[] { "AutoComplete Data: Ignored", "Calendar: Completed", "PST Files: Ignored", "Shared Mailboxes: Ignored" },
                    results.Keys.OrderBy(k => k).Select(k => k + ": " + results.value(k)));
            }
        }

        [Fact]
        public void MailAppointmentsAndTasksPastTheirDatesGoToTheArchivePst()
        {
            using (var data = new MapiTestData())
            {
                // A bare profile with one PST named as the source store, so only the items added
                // below exist in it.
                data.CreateProfile(Source);
                string pst = data.AddPstStore(Source, SourceStore);
                // Cut-offs are one year before now: "Years ago" (3 years) is older and goes to the
                // archive, "This week" stays.
                DateTime now = DateTime.Now;
                data.AddMail(pst, "Years ago", now.AddYears(-3));
                data.AddMail(pst, "This week", now.AddDays(-2));
                // Each appointment starts an hour before its end; the old recurring one is
                // expected to stay with the upcoming one, while the old single one is archived.
                foreach (var (subject, end, recurring) in new[] { ("Past meeting", now.AddYears(-2), false), ("Weekly sync", now.AddYears(-2), true), ("Next week", now.AddDays(7), false) })
                    data.AddItem(pst, rdoDefaultFolders.olFolderCalendar, "IPM.Appointment", false, ("Subject", subject), ("Start", end.AddHours(-1)), ("End", end), ("IsRecurring", recurring));
                // Tasks are split by completion, not by date: the completed task is expected in
                // the archive, the open one in the destination.
                data.AddItem(pst, rdoDefaultFolders.olFolderTasks, "IPM.Task", false, ("Subject", "Done task"), ("Complete", true));
                data.AddItem(pst, rdoDefaultFolders.olFolderTasks, "IPM.Task", false, ("Subject", "Open task"), ("Complete", false));
                data.MakeDestinationProfile(destination, Owner);
                // One chained assignment sets the mail and appointment thresholds to the same
                // date.
                ClientMigrationData settings = data.SaveMigrationData(Source, SourceStore, destination, new[] { "Mail", "Calendar", "Tasks" },
                    s => s.StoreSettings[0].HistoricMailDateThreshold = s.StoreSettings[0].HistoricAppointmentDateThreshold = now.AddYears(-1));

                // The data phase makes the archive in the source store's folder, which it takes from a Windows path (up to the last '\').
                Exception noArchive = Assert.Throws<Exception>(() => MigrateScopes(settings, new ClientMigrationStatistics()));
                // Since the phases stop here, the cut-offs are then checked by calling the store
                // migration directly with an archive made beforehand.
                Assert.Equal("Unable to create archive PST for storing items not moved to the cloud", noArchive.Message);

                RDOStore archive = MigrateStore(data, settings);

                RDOSession session = Logon(destination);
                Assert.Equal(new[] { "This week" }, Subjects(session.GetDefaultFolder(rdoDefaultFolders.olFolderInbox)));
                // Archived items are found by folder name under the archive's IPM root.
                Assert.Equal(new[] { "Years ago" }, Subjects(Folder(archive, "Inbox")));
                Assert.Equal(new[] { "Next week", "Weekly sync" }, Subjects(session.GetDefaultFolder(rdoDefaultFolders.olFolderCalendar)));
                Assert.Equal(new[] { "Past meeting" }, Subjects(Folder(archive, "Calendar")));
                Assert.Equal(new[] { "Open task" }, Subjects(session.GetDefaultFolder(rdoDefaultFolders.olFolderTasks)));
                Assert.Equal(new[] { "Done task" }, Subjects(Folder(archive, "Tasks")));
            }
        }

        [Fact]
        public void InboxMailPastTheSizeCutOffGoesToTheArchivePstUnlessTheWholeStoreIsSmaller()
        {
            using (var data = new MapiTestData())
            {
                data.CreateProfile(Source);
                string pst = data.AddPstStore(Source, SourceStore);
                // Three mails, each with a 600-character body.
                foreach (string subject in new[] { "First", "Second", "Third" })
                    data.AddMail(pst, subject, DateTime.Now, new string('x', 600));
                data.MakeDestinationProfile(destination, Owner);
                // A second destination, suffixed "b", so the two runs below fill separate
                // mailboxes.
                data.MakeDestinationProfile(destination + "b", Owner);

                // With a 100 KB cut-off all three mails stay in the destination inbox and the
                // archive's inbox stays empty.
                RDOStore archive = MigrateStore(data, data.SaveMigrationData(Source, SourceStore, destination + "b", new[] { "Mail" }, s => s.StoreSettings[0].MigratedMailSizeCutoff_KB = 100));
                Assert.Equal(new[] { "First", "Second", "Third" }, Subjects(Logon(destination + "b").GetDefaultFolder(rdoDefaultFolders.olFolderInbox)));
                Assert.Empty(Subjects(Folder(archive, "Inbox")));

                // With a 1 KB cut-off the test expects only "First" to stay, with "Second" and
                // "Third" in the archive.
                archive = MigrateStore(data, data.SaveMigrationData(Source, SourceStore, destination, new[] { "Mail" }, s => s.StoreSettings[0].MigratedMailSizeCutoff_KB = 1));
                Assert.Equal(new[] { "First" }, Subjects(Logon(destination).GetDefaultFolder(rdoDefaultFolders.olFolderInbox)));
                Assert.Equal(new[] { "Second", "Third" }, Subjects(Folder(archive, "Inbox")));
            }
        }

        [Fact]
        public void WithoutStoreSettingsNeitherJobMigratesAndTheReasonIsGiven()
        {
            using (var data = new MapiTestData())
            {
                // Clearing StoreSettings leaves the saved data with no store configuration at all.
                data.SaveMigrationData(Source, SourceStore, destination, AllScopes, s => s.StoreSettings.Clear());
                const string reason = "Migration can not be completed due to a missing configuration setting.";

                // NullMigration lets the reason escape as an exception.
                Assert.Equal(reason, Assert.Throws<Exception>(() => engine.NullMigration(new DetailedResults())).Message);
                // PerformMigrationScopes instead catches the same reason, records it under a
                // single "Exception" key and reports a failed completion.
                DetailedResults results = engine.PerformMigrationScopes(new DetailedResults());

                Assert.Equal("Exception", Assert.Single(results.Keys));
                Assert.Contains("System.Exception: " + reason, results.value("Exception"));
                Assert.False(Assert.Single(events.OfType<CompletedArgs>()).Success);
            }
        }

        [Fact]
        public void AMissingStoreOrProfileFailsTheDataScopesWithTheReason()
        {
            using (var data = new MapiTestData())
            {
                data.MakeSourceProfile(Source);
                data.MakeDestinationProfile(destination, Owner);
                string[] scopes = { "Mail", "Contacts" };
                // The missing name embeds the destination name, so it is unique to this test and
                // cannot match a real profile or store.
                string gone = "Gone " + destination;

                // Four runs: a missing store, a missing source profile, an empty store name and a
                // missing destination profile.
                DetailedResults noStore = MigrateScopes(data.SaveMigrationData(Source, gone, destination, scopes), new ClientMigrationStatistics());
                DetailedResults noProfile = MigrateScopes(data.SaveMigrationData(gone, SourceStore, destination, scopes), new ClientMigrationStatistics());
                // An empty store name means no store was chosen, so its scopes are Ignored rather
                // than Failed.
                DetailedResults noneChosen = MigrateScopes(data.SaveMigrationData(Source, "", destination, scopes), new ClientMigrationStatistics());
                // A missing destination profile aborts the phases with an exception instead of
                // recording per-scope results.
                Exception noDestination = Assert.Throws<Exception>(() => MigrateScopes(data.SaveMigrationData(Source, SourceStore, gone, scopes), new ClientMigrationStatistics()));

                Assert.All(new[] { noStore, noProfile }, results => Assert.All(scopes, scope => Assert.Equal("Failed", results.value(scope))));
                Assert.All(scopes, scope => Assert.Equal("Ignored", noneChosen.value(scope)));
                // The first two runs' failures must appear among the service's issue reports with
                // their reasons.
                string issues = Kept("issuereports");
                Assert.Contains("The selected store '" + gone + "' is no longer present on the source profile 'Outlook' which has no Exchange or IMAP stores.", issues);
                Assert.Contains("Logon to source profile '" + gone + "'.", issues);
                Assert.Equal("Error logging in to the newly provisioned profile.", noDestination.Message);
                // An empty inbox shows that none of the four runs moved mail into the real
                // destination.
                Assert.Empty(Subjects(Logon(destination).GetDefaultFolder(rdoDefaultFolders.olFolderInbox)));
            }
        }

        /// <summary>
        /// What PerformMigrationScopes does after its ProfMan list of profiles: it builds the
        /// configuration from the saved settings, captures the signatures and autocomplete items of
        /// the source into the saved email data, and hands the scopes to its two phases (settings
        /// before Outlook is reopened, then data) with the arguments it passes them.
        /// </summary>
        DetailedResults MigrateScopes(ClientMigrationData data, ClientMigrationStatistics statistics)
        {
            // Both phases read profile, store and credential values from these saved configuration
            // settings.
            ConfigurationSettings settings = data.MigrationSettings.ConfigurationSettings;
            global::Domain.Model.Configuration configuration = Configuration(data);
            var emailData = new EmailData();
            // Email data is captured only when autocomplete or signatures are chosen; the two
            // flags tell the capture which of them to take.
            if (configuration.Scopes.Contains("AutoComplete Data") || configuration.Scopes.Contains("Signature Settings"))
            {
                string reason = "";
                // The reason filled in by reference is not inspected here.
                engine.CaptureEmailData(settings.SourceProfileName, emailData, ref reason, configuration.Scopes.Contains("AutoComplete Data"), configuration.Scopes.Contains("Signature Settings"));
                // Saved to file so that later steps can read the captured data back.
                emailData.SaveDataToFile();
            }
            // The results, statistics and issue report are shared by both phases, so their entries
            // accumulate in one place.
            var results = new DetailedResults();
            var issues = new IssueReport("Review Migration Issue(s)");
            // The settings phase is called with true then false for its two flags and a fresh
            // StringBuilder.
            Call("MigrateNonDataScopesPriorToReopeningOutlook", settings, configuration, true, false, settings.SourceProfileName, settings.SourceStoreName,
                settings.UserName365, settings.Password365, results, false, statistics, issues, new StringBuilder(), emailData);
            // The data phase is called with false and the saved UseExistingSessionOnDestination as
            // its two flags, after the settings phase, in the same order the job uses.
            Call("MigratePostOutlookReopened", settings, configuration, false, settings.UseExistingSessionOnDestination, settings.SourceProfileName, settings.SourceStoreName,
                settings.UserName365, settings.Password365, results, false, statistics, issues, new StringBuilder(), emailData);
            return results;
        }

        /// <summary>
        /// The store migration of the data phase, from the source profile's default store to the
        /// destination's mailbox, with the archive PST added to the destination where the data
        /// phase adds it on Windows (beside the source store); returns the archive.
        /// </summary>
        RDOStore MigrateStore(MapiTestData data, ClientMigrationData settings)
        {
            // The destination is logged on through the profile name saved in the settings.
            RDOSession destinationSession = Logon(settings.MigrationSettings.ConfigurationSettings.ProfileName);
            // The archive file is made in the test data folder, named from the source store and
            // profile, and added to the destination session so the store migration can write to
            // it.
            RDOStore archive = destinationSession.Stores.AddPSTStore(Path.Combine(data.Folder, "_Archived " + SourceStore + " - " + Source + ".pst"), 1, "_Archived " + SourceStore);
            // The source store is the default store of a fresh logon to the source profile;
            // statistics are a fresh instance not checked by callers.
            Call("MigrateStore", Configuration(settings), Logon(Source).Stores.DefaultStore, destinationSession.Stores.DefaultStore, archive, 9, new ClientMigrationStatistics());
            return archive;
        }

        /// <summary>The configuration PerformMigrationScopes builds from the first store setting.</summary>
        static global::Domain.Model.Configuration Configuration(ClientMigrationData data)
        {
            // Only the first store setting is read; an empty StoreSettings list makes this indexer
            // throw.
            MigrationStore store = data.MigrationSettings.ConfigurationSettings.StoreSettings[0];
            return new global::Domain.Model.Configuration
            {
                // The destination profile comes from the configuration settings, and the mailbox
                // size limit comes from the prerequisites.
                DestinationProfile = data.MigrationSettings.ConfigurationSettings.ProfileName,
                MaxStoreSize = data.MigrationSettings.PreReqs.MaxMailBoxSize,
                Scopes = new List<string>(store.Scopes),
                HistoricAppointmentDateThreshold = store.HistoricAppointmentDateThreshold,
                HistoricMailDateThreshold = store.HistoricMailDateThreshold,
                MigratedMailSizeCutoff_KB = store.MigratedMailSizeCutoff_KB,
                SourceStoreId = store.StoreID
            };
        }

        /// <summary>
        /// Finds a non-public instance method of RedemptionEngine by name alone and invokes it on
        /// this test's engine, discarding any return value.
        /// </summary>
        void Call(string method, params object[] arguments)
        {
            try
            {
                typeof(RedemptionEngine).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(engine, arguments);
            }
            catch (TargetInvocationException e)
            {
                // Rethrows the engine's own exception with its original stack, so Assert.Throws
                // sees its real type and message rather than a TargetInvocationException.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        static RDOSession Logon(string profile)
        {
            // Each call makes and logs on a new session, so every check reads the profile's
            // current state.
            RDOSession session = RedemptionLoader.new_RDOSession();
            session.Logon(profile);
            return session;
        }

        static RDOFolder Folder(RDOStore store, string name)
        {
            // Only the top-level folders under the IPM root are searched, by exact name.
            foreach (RDOFolder folder in store.IPMRootFolder.Folders)
                if (folder.Name == name)
                    return folder;
            // An absent folder throws, naming the folder and store, instead of returning null.
            throw new InvalidOperationException("No folder " + name + " in " + store.Name);
        }

        static string[] Subjects(RDOFolder folder)
        {
            var subjects = new List<string>();
            foreach (RDOMail item in folder.Items)
                subjects.Add(item.Subject);
            // Subjects are sorted, so expected arrays are written in sorted order whatever the
            // folder's item order is.
            return subjects.OrderBy(s => s).ToArray();
        }

        /// <summary>What the service stand-in keeps of the reports of one kind, as a JSON array.</summary>
        static string Kept(string reports)
        {
            // A synchronous GET on the service address plus the report kind; the whole JSON text
            // is returned, so callers check it with Contains.
            return new WebClient().DownloadString(StandIns.WebServices + "zentafen/" + reports);
        }
    }
}
