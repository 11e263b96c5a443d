/*
 * Exercises ClientOperations and the persisted client data against locally running web services
 * and blob storage, the registry and the user's app-data folder. It covers authorization, issue
 * reports and migration updates, autodiscovery, Outlook inventory and version checks, saved
 * profile and settings, and log upload. All three classes join the "StandIns" collection, so they
 * share one StandIns fixture, which starts before them, and they never run in parallel with each
 * other. A configured setting is changed only inside StandIns.WithSetting, which runs a static
 * method in a new application domain and returns what that method stored under "result".
 * WithOutlookVersion writes registry values around each Outlook check and puts the version and App
 * Paths values back afterwards.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.IO.BlobStorage;
using BravoTro.MigrationAssistant.Helpers.Storage;
using BravoTro.MigrationAssistant.WebServiceObjects;
using GALLANIX.Common.Types;
using MigrationAssistant.Tests.Helpers;
using Microsoft.CSharp;
using Microsoft.Win32;
using Xunit;

namespace MigrationAssistant.Tests.ClientFramework
{
    /// <summary>
    /// Joining the collection means the web services and blob storage are already listening when
    /// any test here starts.
    /// </summary>
    [Collection("StandIns")]
    public class AuthorizationAndReportTests
    {
        [Fact]
        public void AuthorizationIsAskedAndRefusedByTheLicenceServer()
        {
            string reason = null;
            // With the configured activation endpoint, the test expects a refusal for this
            // address, and the refusal text comes back through the ref parameter.
            Assert.False(ClientOperations.IsAuthorizedForOutlookSetupAssistant("ann@contoso.com", "secret", ref reason));
            Assert.Equal("This address is not licensed to use the Outlook Setup Assistant.", reason);

            // A local port with nothing listening makes the request fail. The expected reason is
            // then the generic one, not the refusal text above, so a failed connection and a
            // refusal give different reasons.
            reason = (string)StandIns.WithSetting("PostSKOAActivation", "http://127.0.0.1:1/zentafen/activation", AuthorizationReason);
            Assert.Equal("Outlook Setup Assistant is unable to obtain authorization for use of this application.", reason);
        }

        [Fact]
        public void AReplyOfAnUnknownTypeIsRefused()
        {
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:18081/");
                listener.Start();
                // Answers every request with JSON whose "type" the client is expected not to
                // accept. GetContext blocks until a request arrives, and the loop ends only when
                // disposing the listener makes it throw.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        while (true)
                        {
                            var context = listener.GetContext();
                            byte[] reply = Encoding.UTF8.GetBytes("{\"type\":\"maintenance\",\"message\":\"down\"}");
                            context.Response.OutputStream.Write(reply, 0, reply.Length);
                            context.Response.Close();
                        }
                    }
                    catch (Exception) { }   // the listener was closed
                });

                // A well-formed reply of an unknown type must give the same generic reason as a
                // connection that failed.
                string reason = (string)StandIns.WithSetting("PostSKOAActivation", "http://127.0.0.1:18081/activation", AuthorizationReason);
                Assert.Equal("Outlook Setup Assistant is unable to obtain authorization for use of this application.", reason);
            }
        }

        /// <summary>
        /// Runs inside the domain WithSetting creates, so ClientOperations reads that domain's
        /// config. A CrossAppDomainDelegate returns nothing, so the reason goes back through domain
        /// data under "result", the key WithSetting reads.
        /// </summary>
        private static void AuthorizationReason()
        {
            string reason = null;
            ClientOperations.IsAuthorizedForOutlookSetupAssistant("ann@contoso.com", "secret", ref reason);
            AppDomain.CurrentDomain.SetData("result", reason);
        }

        [Fact]
        public void ReportsReachTheServiceAndAFailureIsNotThrown()
        {
            // A fresh GUID in each title lets the checks pick out this run's records among
            // everything the services have kept.
            string tag = Guid.NewGuid().ToString();
            var report = new IssueReport("Review " + tag) { interventionLevel = InterventionLevelEnum.Warning };
            report.AddIssue("Profile was re-created", InterventionLevelEnum.HardStop);
            ClientOperations.SendIssueReport(report);
            ClientOperations.SendNoteOnIssueReport("Note " + tag, "two profiles");
            var results = new DetailedResults();
            // This password entry is here so the final check can show that the value "secret" is
            // not in the stored update text.
            results.Add("Password", "secret");
            results.Add("Mail", "Completed");
            ClientOperations.SendMigrationUpdate(new MigrationUpdate("Final " + tag, migrationUpdateMarkEnum.RedemptionFinal, new MigrationReport(), results));

            // The fragments expected below show that enums are sent by name, that an issue's level
            // is stored as AssociatedValue, and that a note's title is stored under lower-case
            // "title".
            string issues = Kept("issuereports");
            Assert.Contains("\"Title\":\"Review " + tag + "\"", issues);
            Assert.Contains("\"interventionLevel\":\"Warning\"", issues);
            Assert.Contains("\"AssociatedValue\":\"HardStop\"", issues);
            Assert.Contains("\"title\":\"Note " + tag + "\"", Kept("issuereportnotes"));
            string updates = Kept("migrationupdates");
            Assert.Contains("\"Mark\":\"RedemptionFinal\"", updates);
            // Detailed results show up in the update as "key: value" text, while the password
            // value must not appear anywhere in it.
            Assert.Contains("Mail: Completed", updates);
            Assert.DoesNotContain("secret", updates);

            // The only check here is that sending to an address that refuses connections returns
            // without throwing.
            StandIns.WithSetting("PostIssueReport", "http://127.0.0.1:1/zentafen/issuereports",
                () => ClientOperations.SendIssueReport(new IssueReport("Nobody listens")));
        }

        [Fact]
        public void CredentialsAreValidatedByAutodiscovery()
        {
            var settings = new ConfigurationSettings { UserName365 = "ann@contoso.com", EmailAddress365 = "ann@contoso.com", Password365 = "secret" };
            string reason = null;

            // A successful call fills ServerURL with an address ending in the user's domain and
            // ProxyServer with 127.0.0.1. The second call shows that a ServerURL already holding
            // the discovered value still passes.
            Assert.True(ClientOperations.ValidateCredentialsByAutodiscovery(settings, ref reason));
            Assert.EndsWith("@contoso.com", settings.ServerURL);
            Assert.True(ClientAutodiscover.ServerIsConnectionPoint(settings.ServerURL));
            Assert.Equal("127.0.0.1", settings.ProxyServer);
            Assert.True(ClientOperations.ValidateCredentialsByAutodiscovery(settings, ref reason));

            // A stored ServerURL that differs from the discovered one is refused, and the reason
            // names the mismatch.
            settings.ServerURL = "other@contoso.com";
            Assert.False(ClientOperations.ValidateCredentialsByAutodiscovery(settings, ref reason));
            Assert.Contains("different server value", reason);

            // With an empty password the reason must carry the HTTP 401 status.
            settings.Password365 = "";
            Assert.False(ClientOperations.ValidateCredentialsByAutodiscovery(settings, ref reason));
            Assert.Contains("401", reason);
        }

        /// <summary>
        /// Returns, as text, what the services kept under "zentafen/" plus the given name.
        /// WebServices is read from the tests' config and must end with a slash for this
        /// concatenation to give a valid path.
        /// </summary>
        private static string Kept(string reports)
        {
            return new WebClient().DownloadString(StandIns.WebServices + "zentafen/" + reports);
        }
    }

    [Collection("StandIns")]
    public class OutlookAndInventoryTests
    {
        [Fact]
        public void InventoryIsCompiledFromTheMachineAndOffice()
        {
            // Build 6023 is below the 14.0.6025 update that the expected note names. The inventory
            // must therefore set both the patch flag and the service-pack flag, keep the Outlook
            // flag false, and record the missing patch in Notes.
            WithOutlookVersion("14.0.6023.1000", "x64", () =>
            {
                bool patch = false, servicePack = false, noOutlook = false;
                PCInventory inventory = ClientOperations.CompileInventory(ref patch, ref servicePack, ref noOutlook);

                Assert.Equal("14.0.6023.1000", inventory.OutlookVersion);
                // OfficeVersion starts with the version followed by the bitness written under the
                // Outlook key, with "x64" shown as "(64-bit)".
                Assert.StartsWith("14.0.6023.1000 (64-bit)", inventory.OfficeVersion);
                Assert.True(patch && servicePack && !noOutlook && inventory.PatchMissing);
                Assert.Contains("patch is missing: Outlook 2010 update to build 14.0.6025", inventory.Notes);
                // These fields come from the machine itself, not from the registry values written
                // here.
                Assert.Equal(Environment.MachineName, inventory.Image);
                Assert.Equal(MachineHelper.CurrentOSBitness, inventory.SystemType);
                Assert.True(inventory.DriveSpaceKB > 0);
            });

            // Installed without Click-to-Run: the version is the file version of OUTLOOK.EXE.
            string exe = Path.Combine(Path.GetTempPath(), "OUTLOOK-" + Guid.NewGuid() + ".exe");
            // Builds an assembly that holds nothing but a file version, so the version can be read
            // from OUTLOOK.EXE as from an installed file.
            new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { OutputAssembly = exe },
                "[assembly: System.Reflection.AssemblyFileVersion(\"14.0.6023.1000\")]");
            // Passing exe removes VersionToReport and registers the file under App Paths, so the
            // version must now come from the file. Here "x86" must show as "(32-bit)".
            WithOutlookVersion("14.0.6023.1000", "x86", () =>
            {
                bool patch = false, servicePack = false, noOutlook = false;
                PCInventory inventory = ClientOperations.CompileInventory(ref patch, ref servicePack, ref noOutlook);

                Assert.Equal("14.0.6023.1000", inventory.OutlookVersion);
                Assert.StartsWith("14.0.6023.1000 (32-bit)", inventory.OfficeVersion);
                Assert.Contains("patch is missing: Outlook 2010 update to build 14.0.6025", inventory.Notes);
                Assert.True(ClientOperations.IsSupportedOutlookInstalled(true));
            }, exe);
            File.Delete(exe);
        }

        [Fact]
        public void SupportedOutlookAndNeededUpdatesFollowTheInstalledVersion()
        {
            string patch = null;
            // A current build must count as supported, need no update and report no missing patch.
            WithOutlookVersion("16.0.17928.20114", "x86", () =>
            {
                Assert.True(ClientOperations.IsSupportedOutlookInstalled(true));
                Assert.False(ClientOperations.DoesOutlookNeedUpdating(OfficeHelper.OutlookVersion));
                Assert.False(OfficeHelper.IsPatchMissing(OfficeHelper.OutlookVersion, ref patch));
            });
            // Version 11 passes only when the argument is false, so passing true applies a check
            // that this version fails.
            WithOutlookVersion("11.0.8000.0", "x86", () =>
            {
                Assert.True(ClientOperations.IsSupportedOutlookInstalled(false));
                Assert.False(ClientOperations.IsSupportedOutlookInstalled(true));
            });
            // The text is taken as the inventory reports it, including an "MSO (...)" suffix.
            // Build 12.0.6600 needs updating and 14.0.7015 does not, while text that isn't a
            // version gives false instead of an exception.
            Assert.True(ClientOperations.DoesOutlookNeedUpdating("12.0.6600.1000 MSO (12.0.6600.1000)"));
            Assert.False(ClientOperations.DoesOutlookNeedUpdating("14.0.7015.1000"));
            Assert.False(ClientOperations.DoesOutlookNeedUpdating("not a version"));
        }

        /// <summary>
        /// Runs check with the Outlook version and bitness written where Office keeps them, or
        /// with no Click-to-Run version and outlookExe registered as OUTLOOK.EXE, then puts the
        /// version and path back.
        /// </summary>
        private static void WithOutlookVersion(string version, string bitness, Action check, string outlookExe = null)
        {
            // CreateSubKey opens a key that already exists, so the earlier values are still there
            // to be saved and restored. Writing under HKLM needs rights to the machine hive.
            using (var configuration = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Office\ClickToRun\Configuration"))
            using (var appPath = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\OUTLOOK.EXE"))
            {
                // These values are read before anything is written so the finally block can put
                // them back. A null means VersionToReport was absent, so it is deleted again.
                object previous = configuration.GetValue("VersionToReport");
                object previousPath = appPath.GetValue("");
                if (outlookExe == null)
                    configuration.SetValue("VersionToReport", version);
                else
                {
                    configuration.DeleteValue("VersionToReport", false);
                    appPath.SetValue("", outlookExe);
                }
                // The major version picks the key; for example, "14.0.6023.1000" gives
                // Office\14.0\Outlook.
                using (var outlook = Registry.LocalMachine.CreateSubKey(string.Format(@"SOFTWARE\Microsoft\Office\{0}.0\Outlook", version.Split('.')[0])))
                    outlook.SetValue("Bitness", bitness);
                try
                {
                    check();
                }
                finally
                {
                    if (previous == null)
                        configuration.DeleteValue("VersionToReport", false);
                    else
                        configuration.SetValue("VersionToReport", previous);
                    // Puts back the App Paths value, which the StandIns fixture sets to the
                    // Outlook program it builds.
                    appPath.SetValue("", previousPath);
                }
            }
        }
    }

    [Collection("StandIns")]
    public class ClientDataTests
    {
        [Fact]
        public void ProfileAndStoreToMigrateAreSavedAndReadBack()
        {
            // The third argument is stored as ProfilesAvailable and read back as the string "2".
            ClientOperations.SaveProfileAndStoreToMigrate("Outlook", "Mailbox - Ann", "2");
            Assert.True(ClientOperations.AreProfileAndDataFileSaved("Outlook", "Mailbox - Ann"));
            // Profile and store names are compared case-sensitively, so a store name that differs
            // only in case doesn't match.
            Assert.False(ClientOperations.AreProfileAndDataFileSaved("Outlook", "mailbox - ann"));
            Assert.True(ClientOperations.IsProfileAndDataFileConfigured());
            var saved = PersistedClientData.GetClientStateData();
            Assert.Equal(new[] { "Outlook", "Mailbox - Ann", "2" }, new[] { saved.ProfileToMigrate, saved.StoreToMigrate, saved.ProfilesAvailable });

            // A profile with no store counts as not configured. No profile at all, with "0"
            // available, counts as configured and as zero profiles.
            ClientOperations.SaveProfileAndStoreToMigrate("Outlook", null, "1");
            Assert.False(ClientOperations.IsProfileAndDataFileConfigured());
            ClientOperations.SaveProfileAndStoreToMigrate(null, null, "0");
            Assert.True(ClientOperations.IsProfileAndDataFileConfigured());
            Assert.True(ClientOperations.AreZeroProfilesAvailable());
        }

        [Fact]
        public void MigrationSettingsAreUpdatedAndSavedEncrypted()
        {
            // The in-memory values set here are what the update must keep. ServerURL and
            // ProxyServer are read back from here, not from the update's own ProxyServer.
            var stored = ClientOperations.ClientMigrationDataInMemory.MigrationSettings.ConfigurationSettings;
            stored.ServerURL = "server@contoso.com";
            stored.ProxyServer = "outlook.contoso.com";
            var settings = new UserMigrationSettings();
            settings.PreReqs.MaxMailBoxSize = 50;
            var update = settings.ConfigurationSettings;
            update.ProfileName = "Ann.O365";
            update.EmailAddress365 = "ann@contoso.com";
            update.Password365 = "secret";
            update.ProxyServer = "other.proxy";
            update.ScheduledMigrationDate = new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            var stores = new MigrationStoreCollection
            {
                new MigrationStore { StoreID = "0001", Scopes = new MailboxScopeCollection { "Switch Profile", "PST Files" }, MigratedMailSizeCutoff_KB = 10 }
            };

            // The first call also sets the store settings. The second call passes no stores and
            // must leave them in place, as the checks on Scopes and the cutoff show.
            ClientOperations.UpdateMigrationSettings(settings, stores);
            ClientOperations.UpdateMigrationSettings(settings);

            string file = Path.Combine(StorageHelper.GetUserAppDataFolder, ApplicationConstants.LocalFiles.ClientMigrationDataXMLFile.FileName);
            // The e-mail address must not appear as plain text in the file on disk, yet reading it
            // back through PersistedClientData returns the settings.
            Assert.DoesNotContain("ann@contoso.com", File.ReadAllText(file));
            var read = PersistedClientData.GetClientMigrationData();
            var readSettings = read.MigrationSettings.ConfigurationSettings;
            // A dot in the profile name comes back as an underscore.
            Assert.Equal("Ann_O365", readSettings.ProfileName);
            Assert.Equal("server@contoso.com", readSettings.ServerURL);
            Assert.Equal("outlook.contoso.com", readSettings.ProxyServer);
            // The scheduled date is read back as MigrationDate on the whole data object, not on
            // the settings.
            Assert.Equal(update.ScheduledMigrationDate, read.MigrationDate);
            Assert.Equal(50, read.MigrationSettings.PreReqs.MaxMailBoxSize);
            Assert.Equal(new[] { "Switch Profile", "PST Files" }, readSettings.StoreSettings.Single().Scopes);
            Assert.Equal(10, readSettings.StoreSettings.Single().MigratedMailSizeCutoff_KB);

            ClientOperations.DeleteSensitiveDataFromStoredSettings();
            // The stored password is blanked to an empty string, not to null.
            Assert.Equal("", PersistedClientData.GetClientMigrationData().MigrationSettings.ConfigurationSettings.Password365);
        }

        [Fact]
        public void ClientDataFilesAreWrittenAndReadBack()
        {
            var pcData = PersistedClientData.GetPCData();
            string image = "PC-" + Guid.NewGuid();
            pcData.PCInventory.Image = image;
            // Each data object saves itself to its own file, and the matching getter reads it
            // back. A new GUID means that a file left over from an earlier run can't pass the
            // check.
            pcData.SaveDataToFile();
            Assert.Equal(image, PersistedClientData.GetPCData().PCInventory.Image);

            var user = new SKUserData { BravoTroUserName = "ann", UserToken = Guid.NewGuid() };
            user.SaveDataToFile();
            Assert.Equal(user.UserToken, ClientOperations.GetUserToken());

            var email = new EmailData();
            email.AutocompleteItems.Add(new AutocompleteItem { Type = "SMTP", Name = "Bob", SMTPAddress = "bob@contoso.com" });
            email.EmailAccounts.Add(new EmailAccount { AccountID = "Ann", IsDefault = true, Stores = new ProfileStoreCollection { new ProfileStore { StoreName = "Mailbox", StoreSize = 0.1 } } });
            email.SaveDataToFile();
            var readEmail = PersistedClientData.GetEmailData();
            // nicknameEntry formats the item as "Name <address>".
            Assert.Equal("Bob <bob@contoso.com>", readEmail.AutocompleteItems.Single().nicknameEntry());
            Assert.Equal("Mailbox", readEmail.EmailAccounts.Single().Stores.Single().StoreName);

            // A file that can't be read gives a new, empty object.
            File.WriteAllText(Path.Combine(user.Folder, user.FileName), "not the data");
            Assert.Equal(Guid.Empty, PersistedClientData.GetUserData().UserToken);
        }

        [Fact]
        public void LogsAreRetrievedIntoBlobStorage()
        {
            // The Shell Folders value gets the same folder that Environment reports, so the log
            // written below is found whichever of the two is consulted.
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders"))
                key.SetValue("Local AppData", localAppData);   // as Windows has it
            string folder = Path.Combine(localAppData, ApplicationConstants.SKOAFolderPath);
            Directory.CreateDirectory(folder);
            string log = Path.Combine(folder, "test-" + Guid.NewGuid() + ".log");
            File.WriteAllText(log, "log text");
            // Opens the container that uploads go to, so the test can list the names written
            // there.
            var uploads = new BlobDict<byte[]>("uploads", StorageSettings.CommonStorageAccount.LogFileUploads);
            try
            {
                Assert.True(ClientOperations.CompleteLogRetrieval("ann@contoso.com", "R42"));
                // The upload name must start with the prefix, the request id, the address and the
                // machine name, and end with a dash and the log's file name. The part in between
                // isn't checked.
                string name = uploads.Keys.Single(k => k.StartsWith("Zentafen/R42.ann@contoso.com_" + Environment.MachineName + "_")
                    && k.EndsWith("-" + Path.GetFileName(log)));
                Assert.Equal("log text", Encoding.UTF8.GetString(uploads[name]));
            }
            finally
            {
                File.Delete(log);
            }

            // A folder that doesn't exist still returns true but uploads nothing under its prefix.
            Assert.True(SharedOperations.RetrieveLogs(Path.Combine(folder, "missing"), "ann@contoso.com", "Zentafen/R43."));
            Assert.DoesNotContain(uploads.Keys, k => k.StartsWith("Zentafen/R43."));
        }
    }
}
