/*
 * Tests RedemptionEngine's profile and store jobs against profiles, stores, items and migration
 * data that MapiTestData writes to the registry and to per-test files. Each test wraps its setup
 * in a using block, so Dispose removes the data and restores the registry values it replaced. The
 * jobs that reach ProfMan are checked either for the exception message or for the failure reason
 * that the job builds from it. SizeOf recomputes a store's size independently of the engine, and
 * LogOf captures the engine's trace output so that log text can be asserted.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Helpers.Logging;
using MigrationEngine;
using Redemption;
using Xunit;

namespace MigrationAssistant.Tests.MigrationEngine
{
    /// <summary>
    /// The engine's profile and store jobs, called on the engine as the MAPI helper creates it, on
    /// profiles and stores made through the Redemption stand-in. The jobs that reach ProfMan or a
    /// running Outlook by COM activation end in their own error handling here (Mono can't activate).
    /// </summary>
    [Collection("StandIns")]
    public class EngineProfileJobsTests
    {
        /// <summary>
        /// Contains "365_", one of the patterns GetListOfProfiles drops when asked to skip this
        /// program's profiles, so it must never appear in a skipped list.
        /// </summary>
        const string Destination = "ZentaFen_O365_1234";
        /// <summary>
        /// Compared exactly when a job lets the exception escape, or as part of a longer reason
        /// when the job catches it.
        /// </summary>
        const string Unmanaged = "Unmanaged activation is not supported";
        readonly RedemptionEngine engine = new RedemptionEngine(CultureInfo.CurrentUICulture);

        [Fact]
        public void GetListOfProfilesPutsTheDefaultFirstAndLeavesOutTheOnesThisProgramMade()
        {
            using (var data = new MapiTestData())
            {
                data.CreateProfile("Home");
                data.MakeSourceProfile("Outlook");
                data.CreateProfile(Destination);

                // The first flag skips this program's profiles. Setting the second flag makes the
                // call throw, so that mode is only checked for the exception.
                var profiles = engine.GetListOfProfiles(out string defaultProfile, true, false);

                // MakeSourceProfile made "Outlook" the default, so it comes first even though
                // "Home" was created before it.
                Assert.Equal("Outlook", defaultProfile);
                Assert.Equal("Outlook", profiles[0]);
                Assert.Contains("Home", profiles);
                Assert.DoesNotContain(Destination, profiles);
                Assert.Throws<NotImplementedException>(() => engine.GetListOfProfiles(out defaultProfile, true, true));
            }
        }

        [Fact]
        public void ProfilesThisProgramMadeAreKnownByName()
        {
            using (var data = new MapiTestData())
            {
                // Each name hits one exclusion pattern: a "_SK" suffix, "365_" or "365 test".
                // "Office365 Home" matches none of them and stays in the list.
                foreach (string name in new[] { "Work_SK", "Contoso o365_Backup", "ZentaFen_O365 test", "Office365 Home" })
                    data.CreateProfile(name);
                // The default is a profile that gets skipped, and the expected default is then ""
                // rather than its name.
                data.SetDefaultProfile("ZentaFen_O365 test");

                var skipped = engine.GetListOfProfiles(out string defaultProfile, true, false);
                // With skipping off, all four names come back.
                var all = engine.GetListOfProfiles(out _, false, false);

                Assert.Equal("", defaultProfile);
                Assert.Contains("Office365 Home", skipped);
                Assert.DoesNotContain(skipped, name => name.EndsWith("_SK") || name.Contains("365_") || name.Contains("365 test"));
                Assert.Subset(all.ToHashSet(), new[] { "Work_SK", "Contoso o365_Backup", "ZentaFen_O365 test", "Office365 Home" }.ToHashSet());
            }
        }

        [Fact]
        public void GetNamesOfStoresAvailableToMigrateOnProfileOffersTheOwnStoresWithTheirKind()
        {
            using (var data = new MapiTestData())
            {
                data.MakeSourceProfile("Outlook");
                // makeDefault false keeps the PST as the profile's default store.
                data.AddStore("Outlook", "Mailbox - owner@example.com", "owner@example.com", makeDefault: false);
                // A delegate mailbox is expected to be left out of the offered stores.
                data.AddStore("Outlook", "Team", "team@example.com", TxStoreKind.skDelegateExchangeMailbox, false);

                var stores = engine.GetNamesOfStoresAvailableToMigrateOnProfile("Outlook", out string defaultStore, out bool isOpenInOutlook);

                // Each entry is the store name with its kind in brackets. The PST shows [POP]
                // because a POP3 account delivers to it.
                Assert.Equal(new[] { "Personal Folders [POP]", "Mailbox - owner@example.com [Exchange]" }, stores);
                Assert.Equal("Personal Folders", defaultStore);
                // Without a running Outlook, the store is reported as not open.
                Assert.False(isOpenInOutlook);
            }
        }

        [Fact]
        public void StoresAreNamedByKindAndConnectionAndSomeKindsAreNotOffered()
        {
            using (var data = new MapiTestData())
            {
                data.CreateProfile("Stores");
                // Archive has no account and keeps the [PST Store] label. Web Mail gets [HTTP]
                // from its account. IMAP Data is not offered once an IMAP account points at it.
                foreach (string pst in new[] { "Archive", "Web Mail", "IMAP Data" })
                    data.AddPstStore("Stores", pst, false);
                data.AddAccount("Stores", rdoAccountType.atHTTP, "Web", "Web Mail");
                data.AddAccount("Stores", rdoAccountType.atIMAP, "Imap", "IMAP Data");
                data.AddStore("Stores", "Phone", "owner@example.com", TxStoreKind.skEAS, false);
                // A null SMTP address is written as "". Of these kinds, only Hotmail and Unknown
                // are expected in the result.
                foreach (var kind in new[] { TxStoreKind.skHotmail, TxStoreKind.skUnknown, TxStoreKind.skBCM, TxStoreKind.skPublicFolders, TxStoreKind.skIMAP4 })
                    data.AddStore("Stores", kind.ToString(), null, kind, false);

                var stores = engine.GetNamesOfStoresAvailableToMigrateOnProfile("Stores", out string defaultStore, out _);

                Assert.Equal(new[] { "Archive [PST Store]", "Web Mail [HTTP]", "Phone [Exchange ActiveSync]", "skHotmail [Hotmail]", "skUnknown [Unknown Type]" }, stores);
                // No store here was made the default, so none is reported.
                Assert.Equal("", defaultStore);
            }
        }

        [Fact]
        public void GetActiveProfileFromOutlookSessionFindsNoSessionWithoutARunningOutlook()
        {
            using (new MapiTestData())
            {
                Assert.False(engine.GetActiveProfileFromOutlookSession(out string profile));
                Assert.Equal("", profile);
            }
        }

        [Fact]
        public void IsBravoTroInvitationInProfileFindsAnInvitationNewerThanTheDate()
        {
            using (var data = new MapiTestData())
            {
                string pst = data.MakeSourceProfile("Outlook");
                // The subject counts as an invitation. The mail was received 10 days ago.
                data.AddMail(pst, "Thank You for Your Password Reset", DateTime.Now.AddDays(-10));

                // DateTime.MinValue accepts any received time, and the out value names the store
                // with its kind label.
                Assert.True(engine.IsBravoTroInvitationInProfile("Outlook", DateTime.MinValue, out string store));
                Assert.Equal("Personal Folders [POP]", store);
                // A cutoff 5 days ago is later than the mail, so nothing is found and the store
                // comes back as "".
                Assert.False(engine.IsBravoTroInvitationInProfile("Outlook", DateTime.Now.AddDays(-5), out store));
                Assert.Equal("", store);
            }
        }

        [Fact]
        public void GetEmailConfigurationReportListsTheProfilesThroughProfMan()
        {
            using (var data = new MapiTestData())
            {
                data.MakeSourceProfile("Outlook");
                Assert.Equal(Unmanaged, Assert.Throws<NotImplementedException>(() => engine.GetEmailConfigurationReport()).Message);
            }
        }

        [Fact]
        public void CalculateStoreSizeSumsTheItemsAndCountsRulesAndOtherConnections()
        {
            using (var data = new MapiTestData())
            {
                data.MakeSourceProfile("Outlook");
                data.AddStore("Outlook", "Mailbox - owner@example.com", "owner@example.com", makeDefault: false);
                data.AddPstStore("Outlook", "Downloads", false);
                // A second POP3 account on another PST. With the mailbox added above, the expected
                // count of other connections is 1.
                data.AddAccount("Outlook", rdoAccountType.atPOP3, "Second POP", "Downloads");

                // The rule count of 1 comes from the rule that MakeSourceProfile adds to the PST.
                double size = engine.CalculateStoreSize("Outlook", "Personal Folders", out int? rules, out int? connections);

                // The expected size comes from a separate session on the same profile. "Personal
                // Folders" is that profile's default store.
                RDOSession session = RedemptionLoader.new_RDOSession();
                session.Logon("Outlook");
                Assert.Equal(SizeOf(session.Stores.DefaultStore.IPMRootFolder), size);
                Assert.Equal(1, rules);
                Assert.Equal(1, connections);
            }
        }

        [Fact]
        public void CaptureEmailDataTakesTheAutocompleteItemsAndSignatures()
        {
            using (var data = new MapiTestData())
            {
                data.MakeSourceProfile("Outlook");
                // Returns the EmailData object that the job fills in.
                var emailData = PersistedClientData.GetEmailData();
                string reason = "";

                Assert.True(engine.CaptureEmailData("Outlook", emailData, ref reason, true, true));

                // An entry given as a bare address gets that address as its name as well.
                Assert.Equal(new[] { "Ann Lee ann@example.com", "bob@example.com bob@example.com" }, emailData.AutocompleteItems.Select(i => i.Name + " " + i.SMTPAddress));
                // The signatures come from the POP3 account values that MakeSourceProfile writes.
                Assert.Equal("Work Signature", emailData.DefaultSignatureNew);
                Assert.Equal("Reply Signature", emailData.DefaultSignatureReply);
                Assert.True(emailData.DefaultSignaturesCaptured);
                Assert.Equal("", reason);
            }
        }

        [Fact]
        public void GetBusinessRulesFindsAliasesAndGroupMembersInTheDirectory()
        {
            using (var data = new MapiTestData())
            {
                data.CreateProfile("Corp");
                string mailbox = data.AddStore("Corp", "Mailbox - ann@contoso.com", "ann@contoso.com");
                // Of the three proxy addresses, the test expects one alias.
                data.AddDirectoryEntry(mailbox, "Ann Lee", "ann@contoso.com", "SMTP:ann@contoso.com", "smtp:ann.lee@contoso.com", "X500:/o=Org/cn=ann");
                // A group with two members gives "2 members". The entry and the group are the "2
                // of 2 items".
                data.AddGroup(mailbox, "Sales", "sales@contoso.com", "ann@contoso.com", "bob@contoso.com");
                // The job takes the source profile name from the reloaded migration data rather
                // than from a literal.
                data.SaveMigrationData("Corp", "", Destination, new string[0]);
                string reason = null;
                bool found = false;

                // found is set inside the lambda, because LogOf only returns the captured log.
                string log = LogOf(() => found = engine.GetBusinessRules(ClientOperations.RefreshClientMigrationDataInMemory.MigrationSettings.ConfigurationSettings.SourceProfileName, ref reason));

                Assert.True(found);
                Assert.Contains("completed processing 2 of 2 items resulting in 1 aliases and 2 members", log);
                Assert.Equal("", reason);
            }
        }

        [Fact]
        public void MakeProfileDefaultByNameNeedsProfMan()
        {
            using (var data = new MapiTestData())
            {
                data.CreateProfile(Destination);
                string reason = "";
                bool wasDefault = false;
                // This job lets the exception escape, while the create and repair jobs catch it
                // and return false with a reason.
                Assert.Equal(Unmanaged, Assert.Throws<NotImplementedException>(() => engine.MakeProfileDefaultByName(Destination, ref reason, ref wasDefault)).Message);
            }
        }

        [Fact]
        public void CreateProfileNeedsProfMan()
        {
            using (var data = new MapiTestData())
            {
                var settings = data.SaveMigrationData("Outlook", "Personal Folders", Destination, new string[0]).MigrationSettings.ConfigurationSettings;

                Assert.False(engine.CreateProfile(settings.ProfileName, settings.UserName365, settings.Password365, settings.EmailAddress365,
                    "outlook.office365.com", "outlook.office365.com", false, settings.CacheModeOff, settings.SourceProfileName, out string reason, false));
                // The reason is a fixed prefix followed by the exception's type and message.
                Assert.StartsWith("Failure to create profile due to exception: System.NotImplementedException: " + Unmanaged, reason);
            }
        }

        [Fact]
        public void RepairProfileByNameNeedsProfMan()
        {
            using (var data = new MapiTestData())
            {
                data.CreateProfile(Destination);
                Assert.False(engine.RepairProfileByName(Destination, "owner", "secret", "owner@contoso.com", "outlook.office365.com", "outlook.office365.com",
                    false, true, out string reason, false, true));
                Assert.StartsWith("Failure to repair profile due to exception: System.NotImplementedException: " + Unmanaged, reason);
            }
        }

        [Fact]
        public void DeleteExistingProfileByNameNeedsProfMan()
        {
            using (var data = new MapiTestData())
            {
                data.CreateProfile(Destination);
                Assert.False(engine.DeleteExistingProfileByName(Destination, out string reason));
                // Deletion reports a fixed reason without the exception's text.
                Assert.Equal("Exception while deleting profile.", reason);
            }
        }

        [Fact]
        public void PreMigrationCheckStopsAtTheProfManListOfProfiles()
        {
            using (var data = new MapiTestData())
            {
                data.MakeSourceProfile("Outlook");
                data.MakeDestinationProfile(Destination, "owner@contoso.onmicrosoft.com");
                var settings = data.SaveMigrationData("Outlook", "Personal Folders", Destination, new[] { "Switch Profile" }).MigrationSettings.ConfigurationSettings;
                string reason = "";

                // The check gets past the source and destination settings and fails when it lists
                // profiles through ProfMan.
                Assert.False(engine.PreMigrationCheck(Destination, settings.SourceProfileName, settings.SourceStoreName, settings.SourceUserName, settings.SourcePassword, ref reason));
                Assert.StartsWith("Exception during pre-check System.NotImplementedException: " + Unmanaged, reason);
            }
        }

        [Fact]
        public void ValidateDestinationProfileOpensTheDestinationBeforeProfMan()
        {
            using (var data = new MapiTestData())
            {
                data.MakeDestinationProfile(Destination, "owner@contoso.onmicrosoft.com");
                string reason = "";

                // Clearing StoreSettings before the save triggers the missing-setting reason
                // before any profile is opened.
                data.SaveMigrationData("Outlook", "Personal Folders", Destination, new string[0], s => s.StoreSettings.Clear());
                Assert.False(engine.ValidateDestinationProfile(ref reason));
                Assert.Equal("Migration can not be completed due to a missing configuration setting.", reason);

                // This destination name was never created, so signing in fails and the reason
                // names it.
                data.SaveMigrationData("Outlook", "Personal Folders", "ZentaFen_O365_missing", new string[0]);
                Assert.False(engine.ValidateDestinationProfile(ref reason));
                Assert.StartsWith("Migration pre-migration failed due to exception while signing in to new profile. The profile 'ZentaFen_O365_missing' does not exist", reason);

                data.SaveMigrationData("Outlook", "Personal Folders", Destination, new string[0]);
                // With a destination that exists, the job gets past signing in and throws when it
                // reaches ProfMan.
                Assert.Equal(Unmanaged, Assert.Throws<NotImplementedException>(() => engine.ValidateDestinationProfile(ref reason)).Message);
            }
        }

        /// <summary>
        /// Adds up the Size of every item in the folder and recurses into each subfolder. For
        /// example, items of 10 and 20 plus a subfolder holding 5 give 35.
        /// </summary>
        static double SizeOf(RDOFolder folder)
        {
            double size = 0;
            foreach (RDOMail item in folder.Items)
                size += item.Size;
            foreach (RDOFolder subfolder in folder.Folders)
                size += SizeOf(subfolder);
            return size;
        }

        /// <summary>What the engine logs while the job runs.</summary>
        static string LogOf(Action job)
        {
            var writer = new StringWriter();
            var listener = new TextWriterTraceListener(writer);
            TraceSource previous = LoggingHelper.LoggingTS;
            // Reuses an existing trace source so the engine keeps logging to it. A new source is
            // created at SourceLevels.All only when none is set.
            LoggingHelper.LoggingTS = previous ?? new TraceSource("BravoTro", SourceLevels.All);
            LoggingHelper.LoggingTS.Listeners.Add(listener);
            try
            {
                job();
            }
            finally
            {
                // Runs in finally so a failing job still detaches the listener and restores the
                // previous source, including null, and later tests do not write into this writer.
                LoggingHelper.LoggingTS.Listeners.Remove(listener);
                LoggingHelper.LoggingTS = previous;
            }
            return writer.ToString();
        }
    }
}
