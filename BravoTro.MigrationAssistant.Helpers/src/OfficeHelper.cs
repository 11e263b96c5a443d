using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Win32;

using BravoTro.MigrationAssistant.Helpers.Logging;

namespace BravoTro.MigrationAssistant.Helpers
{
    /// <summary>
    /// Office and Outlook facts, read from the registry keys where Office keeps them: the version
    /// in the Click-to-Run configuration (else OUTLOOK.EXE's file version), the path of
    /// OUTLOOK.EXE in App Paths, the bitness under Office\&lt;major&gt;.0\Outlook, and the
    /// user's settings under HKEY_CURRENT_USER.
    /// OutlookVersion gives "0.0" when Outlook has no version (not configured), "0.1" for a
    /// version older than 2007 (not compatible) and "1.1" when the version can't be read.
    /// </summary>
    public static class OfficeHelper
    {
        private const string ClickToRunConfigurationKey = @"SOFTWARE\Microsoft\Office\ClickToRun\Configuration";
        private const string OutlookAppPathKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\OUTLOOK.EXE";
        private const string MailClientKey = @"SOFTWARE\Clients\Mail\Microsoft Outlook";

        /// <summary>
        /// The lowest build of Outlook 2007 (12) and 2010 (14) that connects to Office 365; later
        /// versions need no update.
        /// </summary>
        private static readonly Dictionary<int, int> RequiredBuilds = new Dictionary<int, int> { { 12, 6607 }, { 14, 6025 } };

        public static string OfficeVersion
        {
            get { return ReadValue(RegistryHelper.LocalMachineMain, ClickToRunConfigurationKey, "VersionToReport") as string ?? string.Empty; }
        }

        public static string OutlookVersion
        {
            get
            {
                try
                {
                    string version = OfficeVersion;
                    if (string.IsNullOrEmpty(version))
                    {
                        // Without Click-to-Run: the file version of the installed OUTLOOK.EXE.
                        string path = PathToOutlook();
                        if (string.IsNullOrEmpty(path))
                            return string.Empty;
                        version = File.Exists(path) ? FileVersionInfo.GetVersionInfo(path).FileVersion : null;
                        if (string.IsNullOrEmpty(version))
                            return "0.0";
                    }
                    Version parsed;
                    if (!Version.TryParse(version, out parsed))
                        return "1.1";
                    return parsed.Major < 12 ? "0.1" : version;
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log("Exception reading the Outlook version", ex, TraceEventType.Error);
                    return "1.1";
                }
            }
        }

        public static bool IsOutlookInstalled
        {
            get { return !string.IsNullOrEmpty(PathToOutlook()); }
        }

        /// <summary>
        /// The registered path of OUTLOOK.EXE, or null.
        /// </summary>
        public static string PathToOutlook()
        {
            try
            {
                return ReadValue(RegistryHelper.LocalMachineMain, OutlookAppPathKey, "") as string;
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception reading the path of Outlook", ex, TraceEventType.Error);
                return null;
            }
        }

        public static bool IsOutlookPathPresent()
        {
            var path = PathToOutlook();
            return !string.IsNullOrEmpty(path) && File.Exists(path);
        }

        public static string OutlookMajorVersion()
        {
            return OutlookMajorVersion(OutlookVersion);
        }

        /// <summary>
        /// The first number of a version, e.g. "16" for "16.0.17928.20114"; empty if there is none.
        /// </summary>
        public static string OutlookMajorVersion(string version)
        {
            int major;
            string first = (version ?? string.Empty).Split('.')[0];
            return int.TryParse(first, out major) ? major.ToString() : string.Empty;
        }

        public static string OutlookYearString(string version)
        {
            switch (OutlookMajorVersion(version))
            {
                case "12": return "2007";
                case "14": return "2010";
                case "15": return "2013";
                case "16": return "2016";
                default: return version;
            }
        }

        /// <summary>
        /// E.g. "2016 (16.0.17928.20114)".
        /// </summary>
        public static string OutlookVersionString()
        {
            string version = OutlookVersion;
            return string.Format("{0} ({1})", OutlookYearString(version), version);
        }

        public static bool Is64BitOutlook()
        {
            return Is64BitOutlook(OutlookVersion);
        }

        public static bool Is64BitOutlook(string officeVersion)
        {
            string key = string.Format(@"SOFTWARE\Microsoft\Office\{0}.0\Outlook", OutlookMajorVersion(officeVersion));
            return string.Equals(ReadValue(RegistryHelper.LocalMachineMain, key, "Bitness") as string, "x64", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsOutlookVersionAt2007OrHigher()
        {
            int major;
            return int.TryParse(OutlookMajorVersion(), out major) && major >= 12;
        }

        /// <summary>
        /// True when Outlook is installed at a supported version (2007 or later).
        /// </summary>
        public static bool IsOutlookVersionUpToDate()
        {
            return IsOutlookPathPresent() && IsOutlookVersionAt2007OrHigher();
        }

        /// <summary>
        /// True when the version (e.g. "14.0.6023.1000", or "12.0.6600.1000 MSO") is below the build
        /// its Outlook needs to connect to Office 365; patch then names the update. A version that
        /// can't be read counts as not missing a patch.
        /// </summary>
        public static bool IsPatchMissing(string version, ref string patch)
        {
            Version parsed;
            int requiredBuild;
            if (!Version.TryParse((version ?? string.Empty).Split(' ')[0], out parsed)
                || !RequiredBuilds.TryGetValue(parsed.Major, out requiredBuild) || parsed.Build >= requiredBuild)
                return false;
            patch = string.Format("Outlook {0} update to build {1}.0.{2} or later", OutlookYearString(version), parsed.Major, requiredBuild);
            return true;
        }

        /// <summary>
        /// Outlook 2013 Click-to-Run registers its MAPI in its own virtual registry only, where
        /// other programs can't load it ("interface not supported"). Copies that registration, the
        /// values of the mail client key, to the machine's mail client key. Failures are logged.
        /// </summary>
        public static void AddOffice2013RegistrySettings()
        {
            try
            {
                using (var source = RegistryHelper.LocalMachineMain.OpenSubKey(@"SOFTWARE\Microsoft\Office\15.0\ClickToRun\REGISTRY\MACHINE\" + MailClientKey))
                {
                    if (source == null)
                    {
                        ClientAppLogging.Log("No Office 2013 Click-to-Run mail client registration to copy", TraceEventType.Warning);
                        return;
                    }
                    using (var target = RegistryHelper.LocalMachineMain.CreateSubKey(MailClientKey))
                    {
                        foreach (var name in source.GetValueNames())
                        {
                            target.SetValue(name, source.GetValue(name), source.GetValueKind(name));
                        }
                    }
                }
                ClientAppLogging.Log("Office 2013 Click-to-Run mail client registration copied", TraceEventType.Verbose);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception adding the Office 2013 registry settings", ex, TraceEventType.Error);
            }
        }

        /// <summary>
        /// True when Outlook is set to ask which profile to use at start.
        /// </summary>
        public static bool IsPickLogonProfile()
        {
            return ReadValue(Registry.CurrentUser, @"Software\Microsoft\Exchange\Client\Options", "PickLogonProfile") as string == "1";
        }

        /// <summary>
        /// The LCID of the user's Office display language, else of the Windows one.
        /// </summary>
        public static int GetUILanguageLCIDForCurrentUser()
        {
            string key = string.Format(@"Software\Microsoft\Office\{0}.0\Common\LanguageResources", OutlookMajorVersion());
            var lcid = ReadValue(Registry.CurrentUser, key, "UILanguage");
            return lcid is int ? (int)lcid : CultureInfo.CurrentUICulture.LCID;
        }

        /// <summary>
        /// Appends the name and version of each installed program, 32-bit and 64-bit.
        /// </summary>
        public static void GetUninstallKeyList(StringBuilder sb)
        {
            foreach (var root in new[] { RegistryHelper.LocalMachine32Registry, RegistryHelper.LocalMachine64Registry })
            {
                using (var uninstall = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                {
                    if (uninstall == null)
                        continue;
                    sb.AppendLine(uninstall.Name);
                    foreach (var name in uninstall.GetSubKeyNames())
                    {
                        using (var product = uninstall.OpenSubKey(name))
                        {
                            var displayName = product == null ? null : product.GetValue("DisplayName") as string;
                            if (!string.IsNullOrEmpty(displayName))
                                sb.AppendLine(string.Format("  {0} {1}", displayName, product.GetValue("DisplayVersion")));
                        }
                    }
                }
            }
        }

        public static void ReadOutlookPolicyKeys(RegistryKey userKey, StringBuilder sb, string indent)
        {
            ListKey(userKey, string.Format(@"Software\Policies\Microsoft\Office\{0}.0\Outlook", OutlookMajorVersion()), sb, indent);
        }

        /// <summary>
        /// Lists the user's other settings that Outlook's start depends on: the Exchange client
        /// options (PickLogonProfile) and Office's display language.
        /// </summary>
        public static void ReadOtherRegistryEntries(RegistryKey userKey, StringBuilder sb, string indent)
        {
            ListKey(userKey, @"Software\Microsoft\Exchange\Client\Options", sb, indent);
            ListKey(userKey, string.Format(@"Software\Microsoft\Office\{0}.0\Common\LanguageResources", OutlookMajorVersion()), sb, indent);
        }

        public static void ReadAutodiscoverRegistryKeys(RegistryKey userKey, StringBuilder sb, string indent)
        {
            ListKey(userKey, AutodiscoverKey, sb, indent);
        }

        /// <summary>
        /// True when the user's Outlook AutoDiscover key holds settings; info tells what was found.
        /// </summary>
        public static bool HaveAutodiscoverRegistryKeysBeenSet(RegistryKey userKey, ref string info)
        {
            using (var key = userKey.OpenSubKey(AutodiscoverKey))
            {
                int count = key == null ? 0 : key.ValueCount;
                info = string.Format(@"{0} autodiscover registry values under {1}\{2}", count, userKey.Name, AutodiscoverKey);
                return count > 0;
            }
        }

        /// <summary>
        /// Deletes the user's offline address book files, so that Outlook downloads the whole book
        /// again.
        /// </summary>
        public static void ForceOfflineAddressBookCacheUpdate()
        {
            var folder = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Outlook", "Offline Address Books"));
            if (!folder.Exists)
                return;
            foreach (var file in folder.GetFiles("*", SearchOption.AllDirectories))
            {
                file.Delete();
            }
            ClientAppLogging.Log(string.Format("Offline address book files deleted from {0}", folder.FullName), TraceEventType.Verbose);
        }

        private static string AutodiscoverKey
        {
            get { return string.Format(@"Software\Microsoft\Office\{0}.0\Outlook\AutoDiscover", OutlookMajorVersion()); }
        }

        private static object ReadValue(RegistryKey root, string path, string name)
        {
            using (var key = root.OpenSubKey(path))
            {
                return key == null ? null : key.GetValue(name);
            }
        }

        /// <summary>
        /// Appends the key's values and those of its subkeys (RegistryHelper's listing).
        /// </summary>
        private static void ListKey(RegistryKey root, string path, StringBuilder sb, string indent)
        {
            using (var key = root.OpenSubKey(path))
            {
                if (key == null)
                {
                    sb.AppendLine(string.Format(@"{0}{1}\{2} is not present", indent, root.Name, path));
                    return;
                }
                RegistryHelper.ListRegistryValuesUnderThisKey(key, sb);
            }
        }
    }
}
