/*
 * Runs the helper library against a real registry hive, log file, temp folders and a log
 * collector, covering startup entries, registry backup and reset, capped logging, file-backed
 * dictionaries, encrypted data files and starting and stopping Outlook. Each class joins the
 * StandIns collection, so xunit runs them one at a time around one shared fixture, which the
 * Outlook tests receive through their constructor. Temp folders get a new Guid in their name, and
 * the registry test clears its key tree first, so leftovers from a failed run don't collide.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Text;
using System.Threading;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.IO;
using BravoTro.MigrationAssistant.Helpers.IO.FileStorage;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.Storage;
using Microsoft.Win32;
using Xunit;

namespace MigrationAssistant.Tests.Helpers
{
    [Collection("StandIns")]
    public class RegistryTests
    {
        [Fact]
        public void StartupEntryIsSetAndRemoved()
        {
            const string run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
            // The Run key is created first so SetStartup has a key to write into; Dispose only
            // releases the handle, and the key stays.
            Registry.CurrentUser.CreateSubKey(run).Dispose();   // as Windows has it

            // SetStartup stores the path as a value named after the entry, and RemoveStartup
            // deletes that value, so the later GetValue returns null.
            Assert.True(RegistryHelper.SetStartup("BravoTro.Tests", "/opt/skoa/SKOA.exe"));
            Assert.Equal("/opt/skoa/SKOA.exe", Registry.CurrentUser.OpenSubKey(run).GetValue("BravoTro.Tests"));
            Assert.True(RegistryHelper.RemoveStartup("BravoTro.Tests"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(run).GetValue("BravoTro.Tests"));
        }

        [Fact]
        public void ValuesAreSetWithBackupReadAndResetFromTheBackup()
        {
            const string path = @"Software\BravoTro.Tests\Registry";
            // Passing false clears what an earlier failed run left without throwing when the key
            // is absent.
            Registry.CurrentUser.DeleteSubKeyTree(path, false);
            var key = Registry.CurrentUser.CreateSubKey(path);
            key.SetValue("Existing", "old");
            // One entry replaces an existing value and one creates a value that did not exist, so
            // both cases of backup and reset are exercised.
            var list = new RegistryList
            {
                new RegistryEntry { key = key, valueName = "Existing", newValue = "new" },
                new RegistryEntry { key = key, valueName = "Absent", newValue = 5 },
            };
            var sb = new StringBuilder();

            Assert.True(RegistryHelper.SetRegistryKeysAndBackupCurrentValues(list, sb));
            Assert.Equal("new", key.GetValue("Existing"));
            // The previous value is kept under the name with an sk_ prefix; the value that was
            // absent has nothing to restore, and reset removes it instead.
            Assert.Equal("old", key.GetValue("sk_Existing"));
            Assert.Equal(5, key.GetValue("Absent"));
            Assert.True(RegistryHelper.ReadRegistryKeys(list, sb));
            // ReadRegistryKeys appends each current value to the same builder, in the wording
            // checked here.
            Assert.Contains("value Existing is 'new'", sb.ToString());

            Assert.True(RegistryHelper.ResetRegistryKeysFromBackupEntries(list, sb));
            Assert.Equal("old", key.GetValue("Existing"));
            Assert.Null(key.GetValue("Absent"));

            // A key opened read-only fails its entry; the list goes on and the others are set.
            var readOnly = Registry.CurrentUser.OpenSubKey(path, false);
            list.Insert(0, new RegistryEntry { key = readOnly, valueName = "Locked", newValue = "x" });
            sb.Clear();
            Assert.True(RegistryHelper.SetRegistryKeysAndBackupCurrentValues(list, sb));
            // The failure is reported only in the builder text, while the method still returns
            // true.
            Assert.Contains("Exception setting", sb.ToString());
            Assert.Equal("new", key.GetValue("Existing"));

            // A second run finds the new value in place and keeps the original in the backup.
            Assert.True(RegistryHelper.SetRegistryKeysAndBackupCurrentValues(list, sb));
            // Getting 'old' back shows that the second run did not overwrite the sk_ backup with
            // 'new'.
            Assert.True(RegistryHelper.ResetRegistryKeysFromBackupEntries(list, sb));
            Assert.Equal("old", key.GetValue("Existing"));
            // Without the false argument this call throws if the key is already gone.
            Registry.CurrentUser.DeleteSubKeyTree(path);
        }
    }

    [Collection("StandIns")]
    public class LoggingTests
    {
        [Fact]
        public void LogGoesToTheCappedFileAndTheCollector()
        {
            LoggingHelper.SetupLogging(ApplicationConstants.LocalFiles.LogFiles.ForApp);
            string first = "first " + Guid.NewGuid();
            string last = "last " + Guid.NewGuid();
            ClientAppLogging.Log(first, TraceEventType.Information);
            // A hundred filler lines push the file past its size cap, so the first line is dropped
            // and the last one remains.
            for (int i = 0; i < 100; i++)
                ClientAppLogging.Log("filler line " + i);
            ClientAppLogging.Log(last, TraceEventType.Warning);

            string file = ApplicationConstants.LocalFiles.LogFileApp.FilePathAndName;
            string text;
            using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                text = reader.ReadToEnd();
            Assert.True(new FileInfo(file).Length <= 4 * 1024);   // MaxLogFileSizeKB of the tests' config
            Assert.DoesNotContain(first, text);
            Assert.Contains(last, text);

            string collected = "";
            // The test polls the collector's inputs endpoint every 100 ms, up to 100 times, until
            // the last line shows up.
            for (int i = 0; i < 100 && !collected.Contains(last); i++)
            {
                Thread.Sleep(100);
                collected = new WebClient().DownloadString(StandIns.WebServices + "inputs");
            }
            // The collected JSON holds the message text, the level name and the current user's
            // name.
            Assert.Contains("\"message\":\"" + last + "\"", collected);
            Assert.Contains("\"level\":\"Warning\"", collected);
            Assert.Contains("\"UserName\":\"" + Environment.UserName + "\"", collected);
        }
    }

    [Collection("StandIns")]
    public class StorageTests
    {
        [Fact]
        public void FileDictThroughAFilterStoresAndFindsValues()
        {
            string folder = Path.Combine(Path.GetTempPath(), "skoa-filedict-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            // DictFilter maps each key through the Log.{0} format, so logs["a"] is stored as
            // Log.a, and keys without that prefix, such as other, are left out of its Keys and its
            // enumeration.
            var files = new FileDict<string>(folder);
            var logs = new DictFilter<string>("Log.{0}", files);

            logs["a"] = "first";
            logs.Add("b", "second");
            files["other"] = "not a log";
            Assert.True(files.ContainsKey("Log.a"));
            Assert.Equal("second", logs["b"]);
            Assert.Equal(new[] { "a", "b" }, logs.Keys.OrderBy(k => k));
            Assert.Equal(new[] { "a", "b" }, logs.Select(p => p.Key).OrderBy(k => k));
            Assert.True(logs.Remove("a"));
            string value;
            Assert.False(logs.TryGetValue("a", out value));
            // Adding a key that already exists throws, and reading a missing key from FileDict
            // throws KeyNotFoundException.
            Assert.Throws<ArgumentException>(() => logs.Add("b", "again"));
            Assert.Throws<KeyNotFoundException>(() => files["missing"]);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void StoredDataIsReadBackAndCorruptDataGivesNothing()
        {
            string folder = Path.Combine(Path.GetTempPath(), "skoa-storage-" + Guid.NewGuid());
            string path = Path.Combine(folder, "data.xml");
            var data = new List<string> { "profile", "store" };
            // Mono gives named mutexes no access rules, so the machine-wide lock fails its first
            // use in this process (Windows sets the rule); later uses go through.
            try { StorageHelper.DeleteDataFile(folder, "data.xml"); } catch (ApplicationException) { }

            // With true the file is written encrypted, so the plain word is absent from it, and
            // reading with true decrypts the list back.
            StorageHelper.CreateUpdateDataFile(data, folder, "data.xml", true);
            Assert.DoesNotContain("profile", File.ReadAllText(path));
            Assert.Equal(data, StorageHelper.GetStoreDataFromFile<List<string>>(path, true));
            // Data that can't be serialized leaves the stored data as it was.
            StorageHelper.CreateUpdateDataFile(new { Name = "profile" }, folder, "data.xml", true);
            Assert.Equal(data, StorageHelper.GetStoreDataFromFile<List<string>>(path, true));

            StorageHelper.CreateUpdateDataFile(data, folder, "data.xml", false);
            // A file written unencrypted and read with decryption gives null instead of throwing.
            Assert.Null(StorageHelper.GetStoreDataFromFile<List<string>>(path, true));
            Directory.Delete(folder, true);

            // A failed decryption or encryption as another user (on Mono, run as root, a user id
            // stands for its token) leaves this thread running as itself.
            string self = WindowsIdentity.GetCurrent().Name;
            Assert.ThrowsAny<Exception>(() => StorageHelper.DecryptWithImpersonation("not encrypted", (IntPtr)65534));
            Assert.Equal(self, WindowsIdentity.GetCurrent().Name);
            try { StorageHelper.EncryptWithImpersonation("profile", (IntPtr)65534); } catch (Exception) { }
            Assert.Equal(self, WindowsIdentity.GetCurrent().Name);
        }
    }

    [Collection("StandIns")]
    public class OutlookAndMachineTests
    {
        /// <summary>
        /// Fixture shared across the StandIns collection; it supplies the Outlook path the helper
        /// is expected to find.
        /// </summary>
        private readonly StandIns _standIns;

        public OutlookAndMachineTests(StandIns standIns)
        {
            _standIns = standIns;
        }

        [Fact]
        public void OutlookIsOpenedFoundAndClosed()
        {
            Assert.Equal(_standIns.OutlookPath, OfficeHelper.PathToOutlook());
            // Outlook must not be running when the test starts, or this first check fails.
            Assert.False(OutlookProcess.isOutlookOpen());

            Assert.True(OutlookProcess.openOutlook(true));
            Assert.True(OutlookProcess.isOutlookOpen());
            // After CloseOutlook returns true, no Outlook process is found anymore.
            Assert.True(OutlookProcess.CloseOutlook(true, 0, 1));
            Assert.False(OutlookProcess.isOutlookOpen());
        }
    }
}
