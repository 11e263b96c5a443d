/*
 * Reads installation settings from the Windows registry, catching exceptions around each lookup so
 * callers get a fallback value instead of an error. OrganizationKey tries HKEY_CLASSES_ROOT first,
 * then the 32-bit and 64-bit views of HKEY_LOCAL_MACHINE obtained from RegistryHelper, and caches
 * a non-empty result in a static field. PartialOrgKeyForLogging shortens that key, and IsInstaller
 * checks a per-user flag.
 */
using System;

namespace BravoTro.MigrationAssistant.Helpers
{
    public class InstallationHelper
    {

        /// <summary>
        /// Cache shared by all calls; only a non-empty value skips the lookups, so null or "" sends
        /// each call back through all three registry locations.
        /// </summary>
        static string _OrganizationKey = null;

        public static string OrganizationKey
        {
            get
            {
                if (string.IsNullOrEmpty(_OrganizationKey))
                {
                    try
                    {
                        var classesRegistryKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"BravoTro.Organization");
                        if (classesRegistryKey != null)
                        {
                            _OrganizationKey = classesRegistryKey.GetValue("OrganizationKey") as string;
                        }
                    }
                    catch (Exception) { }
                }

                var localMachine64 = RegistryHelper.LocalMachine64Registry;
                var localMachine32 = RegistryHelper.LocalMachine32Registry;

                if (string.IsNullOrEmpty(_OrganizationKey) && localMachine32 != null)
                {
                    try
                    {
                        var softwareRegistryKey = localMachine32.OpenSubKey(@"SOFTWARE\BravoTro");
                        if (softwareRegistryKey != null)
                        {
                            _OrganizationKey = softwareRegistryKey.GetValue("OrganizationKey") as string;
                        }
                    }
                    catch (Exception) { }
                }
                // The 64-bit view is read only when the 32-bit view gave nothing and the two base
                // key objects differ.
                if (string.IsNullOrEmpty(_OrganizationKey) && localMachine64 != null && localMachine64 != localMachine32)
                {
                    try
                    {
                        var softwareRegistryKey = localMachine64.OpenSubKey(@"SOFTWARE\BravoTro");
                        if (softwareRegistryKey != null)
                        {
                            _OrganizationKey = softwareRegistryKey.GetValue("OrganizationKey") as string;
                        }
                    }
                    catch (Exception) { }
                }
                
                // A stored "N/A" is reported as ""; since "" does not satisfy the cache check, the
                // registry is read again on the next call.
                if (_OrganizationKey == "N/A")
                {
                    _OrganizationKey = "";
                }
                return _OrganizationKey;
            }
        }

        public static String PartialOrgKeyForLogging
        {
            get
            {
                try
                {
                    // Keeps everything before the last hyphen, e.g. "ab-cd-ef" gives "ab-cd"; with
                    // no hyphen LastIndexOf returns -1 and Substring throws, so the full key is
                    // returned below, and a null key likewise ends up returning null.
                    return OrganizationKey.Substring(0, OrganizationKey.LastIndexOf("-"));
                }
                catch (Exception)
                {
                }
                return OrganizationKey;
            }
        }

        public static bool IsInstaller
        {
            get
            {
                try
                {
                    var classSKOARegistryKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"CLASSES\BravoTro\SKOA");
                    if (classSKOARegistryKey != null)
                    {
                        // Only the exact, case-sensitive string "yes" counts; a missing key,
                        // another value or a non-string value yields false.
                        return classSKOARegistryKey.GetValue("IsInstaller") as string == "yes";
                    }
                }
                catch (Exception) { }

                return false;
            }
        }
    }
}
