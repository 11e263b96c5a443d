using System;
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
    /// in the Click-to-Run configuration, the path of OUTLOOK.EXE in App Paths, the bitness under
    /// Office\&lt;major&gt;.0\Outlook, and the user's settings under HKEY_CURRENT_USER.
    /// OutlookVersion gives "0.0" when Outlook has no version (not configured), "0.1" for a
    /// version older than 2007 (not compatible) and "1.1" when the version can't be read.
    /// </summary>
    public static class OfficeHelper
    {
        private const string ClickToRunConfigurationKey = @"SOFTWARE\Microsoft\Office\ClickToRun\Configuration";
        private const string OutlookAppPathKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\OUTLOOK.EXE";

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
                        return IsOutlookInstalled ? "0.0" : string.Empty;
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
        /// Appends the key's values and, indented further, those of its subkeys.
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
                sb.AppendLine(indent + key.Name);
                foreach (var name in key.GetValueNames())
                {
                    sb.AppendLine(string.Format("{0}  {1} = {2}", indent, name, key.GetValue(name)));
                }
                foreach (var name in key.GetSubKeyNames())
                {
                    ListKey(key, name, sb, indent + "  ");
                }
            }
        }
    }
}
