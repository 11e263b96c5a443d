/*
 * Wraps Windows registry access: picking 32- or 64-bit views, locating a named user's hive under
 * HKEY_USERS, dumping keys as text, applying and undoing value changes, reading Windows Installer
 * upgrade-code data, and editing the current user's Run key. SetRegistryKeysAndBackupCurrentValues
 * and ResetRegistryKeysFromBackupEntries work as a pair: the first writes each RegistryEntry's
 * value and records the prior state in a sibling "sk_" value, the second reads that sibling to
 * restore or delete. GUIDs are converted to and from the Installer's packed 32-character form by
 * reversing fixed-length groups. Many methods catch exceptions, log through ClientAppLogging, and
 * return null, false or an empty value instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using System.Security.Principal;
using BravoTro.MigrationAssistant.Helpers.Logging;
using System.Security.Permissions;
using System.Security;

namespace BravoTro.MigrationAssistant.Helpers
{
    public class RegistryHelper
    {
        public static RegistryKey CurrentUser
        {
            get
            {
                return Registry.CurrentUser;
            }
        }

        /// <summary>
        /// When MachineHelper.Is64BitOperatingSystem returns true, the explicit 64-bit view is
        /// returned so a 32-bit process still reads the native keys rather than the redirected
        /// ones; otherwise the process's default HKEY_LOCAL_MACHINE.
        /// </summary>
        public static RegistryKey LocalMachineMain
        {
            get
            {
                if (MachineHelper.Is64BitOperatingSystem())
                {
                    return LocalMachine64Registry;
                }
                return Registry.LocalMachine;
            }
        }

        public static RegistryKey LocalMachine64Registry
        {
            get
            {
                return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            }
        }

        public static RegistryKey LocalMachine32Registry
        {
            get
            {
                return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            }
        }

        /// <summary>
        /// Same view choice as LocalMachineMain, applied to HKEY_CLASSES_ROOT.
        /// </summary>
        public static RegistryKey ClassesRootMain
        {
            get
            {
                if (MachineHelper.Is64BitOperatingSystem())
                {
                    return ClassesRoot64Registry;
                }
                return Registry.ClassesRoot;
            }
        }
        public static RegistryKey ClassesRoot64Registry
        {
            get
            {
                return RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64);
            }
        }

        public static RegistryKey ClassesRoot32Registry
        {
            get
            {
                return RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry32);
            }
        }

        /// <summary>
        /// Builds a trace of how far the ProfMan.Profiles lookup got: "&gt;" when the key is
        /// missing, the key's name when it has no Clsid subkey, the Clsid key's name plus "." when
        /// its default value is empty, otherwise that name followed by "(default) = " and the
        /// value.
        /// </summary>
        public static string ProfManKeyValue
        {
            get
            {
                string result = ">";
                RegistryKey profManKey = Registry.ClassesRoot.OpenSubKey("ProfMan.Profiles");
                if (profManKey == null)
                {
                    return result;
                }
                // RegistryKey.ToString gives the key's full name, such as
                // "HKEY_CLASSES_ROOT\ProfMan.Profiles".
                result = profManKey.ToString();

                RegistryKey clsidSubkey = profManKey.OpenSubKey("Clsid");
                if (clsidSubkey == null)
                {
                    return result;
                }
                result = clsidSubkey.ToString();

                // GetValue(null) reads the key's unnamed default value.
                string defaultValue = clsidSubkey.GetValue(null) as string;
                if (string.IsNullOrEmpty(defaultValue))
                {
                    return result + ".";
                }

                result += @"(default) = " + defaultValue;
                return result;
            }
        }


        /// <summary>
        /// Group lengths for the packed GUID form; they sum to 32 hex digits and Reverse flips each
        /// group in place. The first three groups are the dashed GUID's first three fields, and the
        /// remaining 16 digits are flipped two at a time.
        /// </summary>
        private static readonly int[] GuidRegistryFormatPattern = { 8, 4, 4, 2, 2, 2, 2, 2, 2, 2, 2 };

        /// <summary>
        /// Per-user Run key, opened under HKEY_CURRENT_USER by SetStartup and RemoveStartup.
        /// </summary>
        private static string runKeyName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        
        public static RegistryKey CurrentUserRegistryKey(bool writable)
        {
            return Registry.CurrentUser;
        }

        /// <summary>
        /// Finds a named account's hive in two steps: resolve the name to a SID and open
        /// HKEY_USERS\&lt;SID&gt;, else match the name against profile folders in ProfileList. sid
        /// starts as "unknown" and path as empty; sid changes only when the name resolves, and the
        /// fallback leaves it as is. HKEY_USERS holds only loaded hives, so a user without a loaded
        /// hive yields null.
        /// </summary>
        public static RegistryKey CurrentUserRegistryKey(string user, bool writable, ref string sid, ref string path)
        {
            RegistryKey rk = null;

            sid = "unknown";
            path = string.Empty;

            try
            {
                SecurityIdentifier userSid = SafeGetSecurityIdentifier(user);
                if (userSid != null)
                {
                    sid = userSid.Value;
                    try
                    {
                        rk = Registry.Users.OpenSubKey(sid, writable);
                        if (rk != null)
                        {
                            try
                            {
                                var username = ((NTAccount)userSid.Translate(typeof(NTAccount))).Value;
                            }
                            catch (Exception)
                            {
                            }
                            // path is filled from ProfileList; when that lookup fails, the empty
                            // string set above is kept.
                            path = SafeGetProfilePathForSid(sid, path);
                            return rk;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                var userProfilesInfo = new StringBuilder();
                userProfilesInfo.AppendLine();
                userProfilesInfo.AppendLine("Profiles in registry:");
                try
                {
                    var profileRootKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");

                    foreach (var subkeyName in profileRootKey.GetSubKeyNames())
                    {
                        // Only SIDs with the S-1-5-21 prefix are examined, which skips the
                        // built-in system and service account profiles.
                        if (subkeyName.StartsWith(@"S-1-5-21"))
                        {
                            var userProfileSubkey = profileRootKey.OpenSubKey(subkeyName);
                            if (userProfileSubkey != null)
                            {
                                var profilePath = userProfileSubkey.GetValue("ProfileImagePath") as string;

                                userProfilesInfo.AppendLine(string.Format("'{0}' Path: '{1}'", subkeyName, profilePath));
                                // Case-insensitive match on the profile folder: for user
                                // "someuser", "C:\Users\someuser" matches by its ending and
                                // "C:\Users\someuser.DOMAIN" through "\someuser."; a null
                                // ProfileImagePath throws here, and the catch below ends the whole
                                // scan.
                                if (profilePath.ToLower().EndsWith(@"\" + user.ToLower()) || profilePath.ToLower().Contains(@"\" + user.ToLower() + @"."))
                                {
                                    rk = Registry.Users.OpenSubKey(subkeyName, writable);
                                    if (rk != null)
                                    {
                                        path = profilePath;
                                        return rk;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception) { }

                var subkeyNames = Registry.Users.GetSubKeyNames();

                userProfilesInfo.AppendLine();
                userProfilesInfo.AppendLine("Available Keys under Users:");
                userProfilesInfo.AppendLine(string.Join("; ", subkeyNames));

            }
            catch (Exception) { }

            // Reaching this point means neither step opened a hive, so rk is null.
            return rk;
        }

        /// <summary>
        /// Opens HKEY_USERS\&lt;sid&gt; directly with no name lookup; returns null, with path left
        /// empty, when that hive is absent or cannot be opened.
        /// </summary>
        public static RegistryKey CurrentUserRegistryKeyBySID(string sid, bool writable, ref string path)
        {
            RegistryKey rk = null;
            path = string.Empty;

            try
            {
                rk = Registry.Users.OpenSubKey(sid, writable);
                if (rk != null)
                {
                    path = SafeGetProfilePathForSid(sid, path);
                    return rk;
                }
            }
            catch (Exception)
            {
            }
            return rk;
        }

        /// <summary>
        /// Returns the SID's ProfileImagePath from ProfileList, or the given path unchanged when
        /// the key is missing or reading throws; when the SID's key exists but has no string
        /// ProfileImagePath, the result is null.
        /// </summary>
        public static string SafeGetProfilePathForSid(string sid, string path)
        {
            try
            {
                var userProfile = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList").OpenSubKey(sid);
                if (userProfile != null)
                {
                    path = userProfile.GetValue("ProfileImagePath") as string;
                }
            }
            catch (Exception) { }
            return path;
        }

        /// <summary>
        /// Maps an account name to its SID; any failure, such as an unknown account or a null name,
        /// returns null.
        /// </summary>
        private static SecurityIdentifier SafeGetSecurityIdentifier(string user)
        {
            try
            {
                var account = new NTAccount(user);
                if (account != null)
                {
                    account.IsValidTargetType(typeof(SecurityIdentifier));
                    return (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Prefers the direct SID route when a SID is given; both routes open the hive writable,
        /// and the profile path they find is discarded.
        /// </summary>
        public static RegistryKey GetUserKey(string userName, string sid)
        {
            var path = string.Empty;
            if (!string.IsNullOrEmpty(sid))
            {
                return CurrentUserRegistryKeyBySID(sid, true, ref path);
            }

            // otherwise try to find the user's profile by searching directories; only works when running elevated!
            return CurrentUserRegistryKey(userName, true, ref sid, ref path);
        }

        /// <summary>
        /// A missing Shell Folders key makes OpenSubKey return null, and the resulting exception,
        /// like a missing or empty value, yields string.Empty.
        /// </summary>
        public static string GetUserAppDataPath(RegistryKey userKey, string valueName)
        {
            try
            {
                var appDataValue = userKey.OpenSubKey(string.Format(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders")).GetValue(valueName);
                if (appDataValue != null && !string.IsNullOrEmpty(appDataValue.ToString()))
                {
                    return appDataValue.ToString();
                }
            }
            catch (Exception)
            {
            }
            return string.Empty;
        }

        /// <summary>
        /// Appends exactly one line saying whether the value is missing, empty or has text; the
        /// preset message remains only when reading the value throws.
        /// </summary>
        public static void ListRegistryValueUnderThisKey(RegistryKey registryKey, string valueName, StringBuilder sbResult)
        {
            var outputString = string.Format(@"Key {0} value {1} check failed.", registryKey, valueName);
            try
            {
                var value = registryKey.GetValue(valueName);

                if (value == null)
                {
                    outputString = string.Format(@"Key {0} value {1} is missing or null", registryKey.Name, valueName, value);
                }
                else if (string.IsNullOrEmpty(value.ToString()))
                {
                    outputString = string.Format(@"Key {0} value {1} has empty value", registryKey.Name, valueName, value);
                }
                else
                {
                    outputString = string.Format(@"Key {0} value {1} is '{2}'", registryKey.Name, valueName, value);
                }
            }
            catch (Exception)
            {
            }
            sbResult.AppendLine(outputString);
        }

        /// <summary>
        /// Depth-first dump: the key's own values, then each subkey recursively. An error listing
        /// this key's values propagates to the caller, while a failing subkey is caught in the loop
        /// below, so a deep failure drops only that branch after whatever it already wrote.
        /// </summary>
        public static void ListRegistryValuesUnderThisKey(RegistryKey registryKey, StringBuilder sbResult)
        {   
            // list values under this registry key
            sbResult.AppendLine(string.Format(@"Values under {0}:", registryKey));
            foreach (string valueName in registryKey.GetValueNames())
            {
                // for each value FOUND
                var value = registryKey.GetValue(valueName);
                sbResult.AppendLine(string.Format("{0} = {1}", valueName, value));
            }
            sbResult.AppendLine();

            // recurse through all of the sub keys
            foreach (var subkeyname in registryKey.GetSubKeyNames())
            {
                try
                {
                    var subkey = registryKey.OpenSubKey(subkeyname);
                    if (subkey != null)
                    {
                        ListRegistryValuesUnderThisKey(subkey, sbResult);
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// For each entry, writes newValue and records the prior state in the sibling named by
        /// RegistryEntryBackupName: the DeleteRegistryEntryValue marker when the value did not
        /// exist, otherwise the old value. A failure on one entry is logged and the loop continues;
        /// false is returned only if enumerating the list throws. Example: Foo=1 with newValue 2
        /// gives Foo=2 and sk_Foo=1; a later run that again finds a different value keeps sk_Foo=1,
        /// so the oldest value survives.
        /// </summary>
        public static bool SetRegistryKeysAndBackupCurrentValues(RegistryList registrySet, StringBuilder sbResult)
        {
            ClientAppLogging.Log("SetRegistryKeys according to registry list", System.Diagnostics.TraceEventType.Verbose);
            try
            {   // Set the values that are needed
                foreach (RegistryEntry entry in registrySet)
                {
                    try
                    {
                        // GetValue returns null when the named value does not exist, which selects
                        // the first branch.
                        var currentValue = entry.key.GetValue(entry.valueName);
                        var backupRegistryEntryName = RegistryEntryBackupName(entry.valueName);

                        // In this branch the marker is written whether or not a backup already
                        // exists, so a later reset deletes the value.
                        if (currentValue == null)
                        {
                            // Set the current value to the required value
                            entry.key.SetValue(entry.valueName, entry.newValue);
                            // Set the current backup entry value to the deletion marker
                            entry.key.SetValue(backupRegistryEntryName, DeleteRegistryEntryValue);

                            var msg1 = string.Format("Add {0} value {1} to {2} and record {3} in backup entry {4}",
                                entry.key, entry.valueName, entry.newValue, DeleteRegistryEntryValue, backupRegistryEntryName);
                            sbResult.AppendLine(msg1);
                            ClientAppLogging.Log(msg1, System.Diagnostics.TraceEventType.Verbose);
                        }
                        else if (!ObjectValuesAreEqual(entry, currentValue))
                        {
                            // Set the current valu eof the entry to the required value
                            entry.key.SetValue(entry.valueName, entry.newValue);

                            var msg1 = string.Format("Set {0} value {1} to {2} and save value {3} in backup entry {4}",
                                entry.key, entry.valueName, entry.newValue, currentValue, backupRegistryEntryName);
                            // Only if there is no other backup value?
                            if (entry.key.GetValue(backupRegistryEntryName) == null)
                            {
                                // Set the current backup entry value to the new value.  This way we can "reset" later if we like.
                                entry.key.SetValue(backupRegistryEntryName, currentValue);
                            }
                            else
                            {
                                // Replaces the message above when an earlier backup exists, so the
                                // report shows that the current value was not recorded.
                                msg1 = string.Format("Set {0} value {1} to {2}, but backup entry {3} is already set, so {4} will not be saved.",
                                    entry.key, entry.valueName, entry.newValue, backupRegistryEntryName, currentValue );
                            }

                            sbResult.AppendLine(msg1);
                            ClientAppLogging.Log(msg1, System.Diagnostics.TraceEventType.Verbose);
                        }
                        else
                        {
                            // make sure we save the backup data if needed
                            if (entry.key.GetValue(backupRegistryEntryName) == null)
                            {
                                // Recording an unchanged value gives
                                // ResetRegistryKeysFromBackupEntries a backup for this entry too,
                                // so the entry is restored rather than reported as having none.
                                entry.key.SetValue(backupRegistryEntryName, currentValue);
                            }

                            var msg1 = string.Format("Key {0} value {1} is already {2}",
                                entry.key, entry.valueName, currentValue);
                            sbResult.AppendLine(msg1);
                            ClientAppLogging.Log(msg1, System.Diagnostics.TraceEventType.Verbose);
                        }
                    }
                    catch (Exception ex)
                    {
                        var msg1 = string.Format("Exception setting {0} value {1} to {2}",
                            entry.key, entry.valueName, entry.newValue);
                        sbResult.AppendLine(msg1);
                        ClientAppLogging.Log(msg1, ex, System.Diagnostics.TraceEventType.Error);
                    }
                }
                ClientAppLogging.Log("SetRegistryKeys completed", System.Diagnostics.TraceEventType.Verbose);
                return true;
            }
            catch (Exception ex)
            {
                var msg1 = "SetRegistryKeys exception";
                sbResult.AppendLine(msg1);
                ClientAppLogging.Log(msg1, ex, System.Diagnostics.TraceEventType.Error);
            }
            return false;
        }

        /// <summary>
        /// The raw registry value is passed to RegistryEntry.Equals, so the result depends on how
        /// that type defines Equals, and exceptions from it are ignored; the fallback applies ==
        /// with currentValue typed object. A false result only makes the caller write newValue
        /// again.
        /// </summary>
        private static bool ObjectValuesAreEqual(RegistryEntry entry, object currentValue)
        {
            // check a variety of types for an equals contract
            try
            {
                if (entry.Equals(currentValue)) return true;
            }
            catch {}

            // fallthrough
            return (entry.newValue == currentValue) ? true : false;   
        }

        /// <summary>
        /// Reports each entry's current value as null, empty or its text, both to sbResult and the
        /// log, without writing anything; per-entry failures are reported and skipped, and false is
        /// returned only if enumerating the list throws.
        /// </summary>
        public static bool ReadRegistryKeys(RegistryList registrySet, StringBuilder sbResult)
        {
            ClientAppLogging.Log("ReadRegistryKeys according to registry list", System.Diagnostics.TraceEventType.Verbose);
            try
            {   // Set the values that are needed
                foreach (RegistryEntry entry in registrySet)
                {
                    try
                    {
                        var currentValue = entry.key.GetValue(entry.valueName);
                        string outputString = "";

                        if (currentValue == null)
                        {
                            outputString = string.Format(@"Key {0} value {1} is null", entry.key, entry.valueName, currentValue);
                        }
                        else if (string.IsNullOrEmpty(currentValue.ToString()))
                        {
                            outputString = string.Format(@"Key {0} value {1} has empty value", entry.key, entry.valueName, currentValue);
                        }
                        else
                        {
                            outputString = string.Format(@"Key {0} value {1} is '{2}'", entry.key, entry.valueName, currentValue);
                        }
                        sbResult.AppendLine(outputString);
                        ClientAppLogging.Log(outputString, System.Diagnostics.TraceEventType.Verbose);
                    }
                    catch (Exception ex)
                    {
                        var msg1 = string.Format("Exception reading {0} value {1}",
                            entry.key, entry.valueName );
                        sbResult.AppendLine(msg1);
                        ClientAppLogging.Log(msg1, ex, System.Diagnostics.TraceEventType.Error);
                    }
                }
                ClientAppLogging.Log("ReadRegistryKeys completed", System.Diagnostics.TraceEventType.Verbose);
                return true;
            }
            catch (Exception ex)
            {
                var msg1 = "ReadRegistryKeys exception";
                sbResult.AppendLine(msg1);
                ClientAppLogging.Log(msg1, ex, System.Diagnostics.TraceEventType.Error);
            }
            return false;
        }

        /// <summary>
        /// Marker stored in a backup value meaning the value did not exist before it was set;
        /// ResetRegistryKeysFromBackupEntries deletes the value when it reads this marker.
        /// </summary>
        static string DeleteRegistryEntryValue
        {
            get
            {
                return "<<delete>>";
            }
        }

        /// <summary>
        /// The backup sits in the same key as the value: "Foo" is backed up in "sk_Foo", and a null
        /// valueName, meaning the default value, formats to "sk_".
        /// </summary>
        static string RegistryEntryBackupName(string valueName)
        {
            return string.Format("sk_{0}", valueName);
        }

        /// <summary>
        /// Reverses SetRegistryKeysAndBackupCurrentValues from each entry's sk_ value: the marker
        /// deletes the current value, any other backup is written back, and a missing backup is
        /// only reported. Backups stay in place afterwards, so a later set run that finds an
        /// existing, differing value keeps the old backup instead of recording the then-current
        /// value. Per-entry failures are logged and skipped; false is returned only when
        /// enumerating the list throws.
        /// </summary>
        public static bool ResetRegistryKeysFromBackupEntries(RegistryList registrySet, StringBuilder sbResult)
        {
            var msg1 = "ResetRegistryKeys according to backup list";
            sbResult.AppendLine(msg1);
            ClientAppLogging.Log(msg1, System.Diagnostics.TraceEventType.Verbose);
            try
            {
                var entryCount = registrySet.Count;
                            
                foreach (RegistryEntry entry in registrySet)
                {
                    try
                    {
                        var backupRegistryEntryName = RegistryEntryBackupName(entry.valueName);
                        // Reading the backup is the first step for each entry; if this throws, the
                        // outer catch reports the entry and moves to the next.
                        var backupValue = entry.key.GetValue(backupRegistryEntryName);

                        if (backupValue == null)
                        {
                            msg1 = string.Format("Key {0} has no backup value in {1}",
                                entry.key, backupRegistryEntryName);
                            sbResult.AppendLine(msg1);
                            ClientAppLogging.Log(msg1, System.Diagnostics.TraceEventType.Verbose);
                        }
                        else
                        {
                            try
                            {
                                var currentValue = entry.key.GetValue(entry.valueName);
                                if (backupValue == null)
                                {
                                    msg1 = string.Format( "Key {0} value {1} has no backup entry",
                                        entry.key, entry.valueName);
                                    sbResult.AppendLine(msg1);
                                    ClientAppLogging.Log(msg1, System.Diagnostics.TraceEventType.Verbose);
                                }
                                else if (backupValue as string == DeleteRegistryEntryValue)
                                {
                                    // Deleting only when present avoids the exception DeleteValue
                                    // raises for a missing value.
                                    if (currentValue != null)
                                    {
                                        // the absence of the value indicates it wasn't in the registry before
                                        entry.key.DeleteValue(entry.valueName);
                                        msg1 = string.Format("Key {0} value {1} = {2} deleted",
                                            entry.key, entry.valueName, currentValue);
                                    }
                                    else
                                    {
                                        msg1 = string.Format("Key {0} value {1} = {2} is not present, doesn't need to be deleted",
                                            entry.key, entry.valueName, currentValue);
                                    }
                                    sbResult.AppendLine(msg1);
                                    ClientAppLogging.Log(msg1, System.Diagnostics.TraceEventType.Verbose);
                                }
                                else if( backupValue != currentValue )
                                {
                                    // Set the current valu eof the entry to the required value
                                    entry.key.SetValue(entry.valueName, backupValue);

                                    msg1 = string.Format("Set {0} value {1} back to {2} from {3}",
                                        entry.key, entry.valueName, backupValue, currentValue);
                                    sbResult.AppendLine(msg1);
                                    ClientAppLogging.Log(msg1, System.Diagnostics.TraceEventType.Verbose);
                                }
                                else
                                {
                                    msg1 = string.Format("Key {0} value {1} is already {2}",
                                        entry.key, entry.valueName, currentValue);
                                    sbResult.AppendLine(msg1);
                                    ClientAppLogging.Log(msg1, System.Diagnostics.TraceEventType.Verbose);
                                }
                            }
                            catch (Exception ex)
                            {
                                msg1 = string.Format("Exception setting {0} value {1} back to old value {2}",
                                    entry.key, entry.valueName, backupValue);
                                sbResult.AppendLine(msg1);
                                ClientAppLogging.Log(msg1, ex, System.Diagnostics.TraceEventType.Error);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        msg1 = string.Format("Exception getting old value for {0}",
                            entry.key);
                        sbResult.AppendLine(msg1);
                        ClientAppLogging.Log(msg1, ex, System.Diagnostics.TraceEventType.Error);
                    }
                }
                ClientAppLogging.Log("ResetRegistryKeys completed", System.Diagnostics.TraceEventType.Verbose);
                return true;
            }
            catch (Exception ex)
            {
                msg1 = "ResetRegistryKeys exception";
                sbResult.AppendLine(msg1);
                ClientAppLogging.Log(msg1, ex, System.Diagnostics.TraceEventType.Error);
            }
            return false;
        }


        /// <summary>
        /// Lists the product codes registered under an upgrade code, found as a subkey named by the
        /// packed upgrade code. Returns null when neither Installer root nor that subkey is found,
        /// an empty list when the subkey has no 32-character value names, and the codes collected
        /// so far if an exception occurs.
        /// </summary>
        public static List<Guid> GetProductCodesForUpgradeCode(Guid upgradeCode)
        {
            var result = new List<Guid>();

            var upgradeCodeInRegistryFormat = ConvertToRegistryFormat(upgradeCode);
            try
            {
                // Find the subkey for the upgrade code. 
                const string upgradeCodeRegistryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes";
                // LocalMachineMain resolves to the 64-bit view on a 64-bit OS, so this first root
                // is the native Installer data.
                var upgradeCodeKey = LocalMachineMain.OpenSubKey(upgradeCodeRegistryKey);
                if( upgradeCodeKey == null )
                {
                    ClientAppLogging.Log(string.Format("Did not find registry root for upgradecoderegistrykey '{0}' in LocalMachineMain", upgradeCodeRegistryKey),
                        System.Diagnostics.TraceEventType.Error);

                    // try the ClassesRoot hive
                    const string upgradeCodeRegistryKeyCR = @"Installer\UpgradeCodes";
                    upgradeCodeKey = ClassesRootMain.OpenSubKey(upgradeCodeRegistryKeyCR);
                    if (upgradeCodeKey == null)
                    {
                        ClientAppLogging.Log(string.Format("Did not find registry root for upgradecoderegistrykey '{0}' in ClassesRootMain", upgradeCodeRegistryKeyCR),
                            System.Diagnostics.TraceEventType.Error);
                        // Returning null here, unlike the empty list built above, tells callers
                        // that the Installer data could not be reached at all.
                        return null;
                    }
                    ClientAppLogging.Log(string.Format("Found registry root for upgradecoderegistrykey '{0}'", upgradeCodeRegistryKeyCR),
                        System.Diagnostics.TraceEventType.Verbose);
                }

                var upgradeKey = upgradeCodeKey.OpenSubKey(upgradeCodeInRegistryFormat);
                if (upgradeKey == null)
                {
                    ClientAppLogging.Log(string.Format("Did not find registry key for upgradecode '{0}' ({1})", upgradeCode, upgradeCodeInRegistryFormat),
                        System.Diagnostics.TraceEventType.Error);
                    return null;
                }

                // Find every value with a productcode in the subkey
                var productCodes = new List<string>(upgradeKey.GetValueNames().Where(s => s.Length == 32));
                if (productCodes.Count > 0)
                {
                    foreach (var productCode in productCodes)
                    {
                        var productCodeInGuid = ConvertFromRegistryFormat(productCode);
                        result.Add(productCodeInGuid);
                    }
                }
                ClientAppLogging.Log(string.Format("Found {0} product codes for UpgradeCode '{1}' ({2}) = {3}", result.Count, upgradeCode, upgradeCodeInRegistryFormat, string.Join("; ", result)),
                    System.Diagnostics.TraceEventType.Verbose);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(string.Format("Exception finding product codes for UpgradeCode '{0}' ({1})", upgradeCode, upgradeCodeInRegistryFormat), ex, System.Diagnostics.TraceEventType.Error);
            }

            return result;
        }

        /// <summary>
        /// Search for the upgrade code and if found, return the bundle uninstall string from it.
        /// The documentation seems to guarantee that the BundleUpgradeCode is the same as our Bundle UpgradeCode
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/aa370535(v=vs.85).aspx 
        /// </summary>
        /// <param name="bundleUpgradeCode">The upgrade code that should be found</param>
        /// <returns>Uninstall string if found, otherwise null</returns>
        public static string GetBundleUninstallString(Guid bundleUpgradeCode)
        {
            // Searches only the 32-bit view of the Uninstall key. A subkey matches when it opens,
            // has a multi-string BundleUpgradeCode whose first element equals the braced GUID
            // ignoring case, has a Publisher of exactly "BravoTro", and has a non-empty
            // QuietUninstallString; the first such subkey wins.
            try
            {
                // Find the subkey for the upgrade code. 
                const string uninstallCodeRegistryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
                var uninstallCodeKey = LocalMachine32Registry.OpenSubKey(uninstallCodeRegistryKey);
                if (uninstallCodeKey == null)
                {
                    ClientAppLogging.Log(string.Format("Did not find registry root for bundle upgradecode in LocalMachine32Registry '{0}'", uninstallCodeRegistryKey), System.Diagnostics.TraceEventType.Error);
                    return null;
                }

                // search for a subkey that has the bundle upgrade code
                string bundleUpgradeCodeString = bundleUpgradeCode.ToString("B");
                ClientAppLogging.Log(string.Format("Searching for uninstall string for bundle upgrade code '{0}' in '{1}'", bundleUpgradeCodeString, uninstallCodeKey.ToString()), System.Diagnostics.TraceEventType.Verbose);
                foreach (var subkeyName in uninstallCodeKey.GetSubKeyNames())
                {
                    // Opened read-only, since only values are read.
                    var subkey = uninstallCodeKey.OpenSubKey(subkeyName, false);
                    if (subkey == null)
                    {
                        ClientAppLogging.Log(string.Format("Could not read subkey '{0}' in '{1}'", subkeyName, uninstallCodeKey.ToString()), System.Diagnostics.TraceEventType.Verbose);
                        continue;
                    }

                    var bundleUpgradeCodeValue = subkey.GetValue("BundleUpgradeCode");
                    if (bundleUpgradeCodeValue == null)
                    {
                        continue;
                    }

                    // we're treating this value as a possible multi string
                    var upgradeCodes = bundleUpgradeCodeValue as string[];
                    if (upgradeCodes == null || upgradeCodes.Length == 0)
                    {
                        continue;
                    }

                    var bundleUpgradeCodeInSubkey = upgradeCodes[0];
                    if (!bundleUpgradeCodeString.Equals(bundleUpgradeCodeInSubkey, StringComparison.InvariantCultureIgnoreCase))
                    {
                        continue;
                    }

                    var publisher = subkey.GetValue("Publisher") as string;
                    // Exact, case-sensitive publisher check: a matching upgrade code from another
                    // publisher is logged and passed over.
                    if (publisher != "BravoTro")
                    {
                        ClientAppLogging.Log(string.Format("Found uninstall stringwith publisher '{1}' for Bundle UpgradeCode '{0}' ", bundleUpgradeCodeString, publisher), System.Diagnostics.TraceEventType.Verbose);
                        continue;
                    }

                    var uninstallString = subkey.GetValue("QuietUninstallString") as string;

                    if (string.IsNullOrEmpty(uninstallString))
                    {
                        ClientAppLogging.Log(string.Format("Found bundle, but no @QuietUninstallString value for Bundle UpgradeCode '{0}' on '{1}", bundleUpgradeCodeString, subkey.ToString()), System.Diagnostics.TraceEventType.Verbose);
                        continue;
                    }

                    // found it.
                    ClientAppLogging.Log(string.Format("Found uninstall string for Bundle UpgradeCode '{0}'", uninstallString), System.Diagnostics.TraceEventType.Verbose);
                    return uninstallString;
                }

                ClientAppLogging.Log(string.Format("Did not find uninstall string for bundle upgradecode '{0}'", bundleUpgradeCodeString), System.Diagnostics.TraceEventType.Error);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(string.Format("Exception finding uninstall string for bundle upgradecode '{0}'", bundleUpgradeCode.ToString("B")), ex, System.Diagnostics.TraceEventType.Error);
            }

            return null;
        }

        /// <summary>
        /// Search for the product code and if found, return the upgrade code used to search it. 
        /// </summary>
        /// <param name="productCode">The product code that should be found</param>
        /// <returns>The upgrade code if found, otherwise null</returns>
        public static Guid? GetUpgradeCode(Guid productCode)
        {
            // Works opposite to GetProductCodesForUpgradeCode: every subkey of
            // Installer\UpgradeCodes under LocalMachineMain is checked for a value name containing
            // the packed product code, ignoring case, and the first matching subkey's name is
            // unpacked. There is no ClassesRoot fallback and no exception handling, so a matching
            // subkey whose name is not 32 characters throws FormatException to the caller.
            var productCodeSearchString = ConvertToRegistryFormat(productCode);
            const string upgradeCodeRegistryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes";
            var upgradeCodeKey = LocalMachineMain.OpenSubKey(upgradeCodeRegistryKey);
            if (upgradeCodeKey == null)
                return null;

            foreach (var registryKeyName in upgradeCodeKey.GetSubKeyNames())
            {
                var subkey = upgradeCodeKey.OpenSubKey(registryKeyName);
                if (subkey == null)
                    continue;

                if (subkey.GetValueNames().Any(s => s.IndexOf(productCodeSearchString, StringComparison.OrdinalIgnoreCase) >= 0))
                    return ConvertFromRegistryFormat(subkey.Name.Split('\\').LastOrDefault());
            }

            return null;
        }

        /// <summary>
        /// Guid.ToString() yields lowercase dashed text, so the packed result is lowercase;
        /// registry names match ignoring case. Example: 12345678-abcd-ef01-2345-6789abcdef01
        /// becomes 87654321dcba10fe32547698badcfe10.
        /// </summary>
        private static string ConvertToRegistryFormat(Guid productCode)
        {
            return Reverse(productCode, GuidRegistryFormatPattern);
        }

        /// <summary>
        /// Reverse is its own inverse, so the same pattern turns a packed name back into the
        /// 32-digit form Guid.Parse accepts; any length other than 32 is rejected first.
        /// </summary>
        private static Guid ConvertFromRegistryFormat(string upgradeCode)
        {
            if (upgradeCode == null || upgradeCode.Length != 32)
            {
                throw new FormatException("Product code was in an invalid format");
            }

            upgradeCode = Reverse(upgradeCode, GuidRegistryFormatPattern);
            return Guid.Parse(upgradeCode);
        }

        /// <summary>
        /// Takes any object so both Guid and string inputs work; dashes are dropped before slicing,
        /// and input shorter than the pattern's 32 characters makes Substring throw.
        /// </summary>
        private static string Reverse(object value, params int[] pattern)
        {
            var productCode = value.ToString().Replace("-", "");
            var result = new StringBuilder();
            var offset = 0;

            foreach (var length in pattern)
            {
                // Enumerable.Reverse flips this group's characters, and ToArray lets them be
                // appended as a char array.
                result.Append(productCode.Substring(offset, length).Reverse().ToArray());
                offset += length;
            }

            return result.ToString();
        }

        /// <summary>
        /// Sets appName to executablePath in the current user's Run key, overwriting any existing
        /// value of that name; if the key cannot be opened writable, the exception is logged and
        /// false is returned.
        /// </summary>
        public static bool SetStartup(string appName, string executablePath)
        {
            try
            {
                Registry.CurrentUser.OpenSubKey(runKeyName, true).SetValue(appName, executablePath);
                ClientAppLogging.Log(string.Format("Added app '{0}' to run '{1}' at startup" , appName, executablePath), System.Diagnostics.TraceEventType.Verbose);
                return true;
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(string.Format("Exception adding app '{0}' to run '{1}' at startup", appName, executablePath), ex, System.Diagnostics.TraceEventType.Error);
                return false;
            }
        }


        /// <summary>
        /// Deletes the value only when present, so an absent entry still returns true; false means
        /// opening the key or deleting failed.
        /// </summary>
        public static bool RemoveStartup(string appName)
        {
            try
            {
                var key = Registry.CurrentUser.OpenSubKey(runKeyName, true);
                if (key.GetValue(appName) != null)
                {
                    key.DeleteValue(appName);
                    ClientAppLogging.Log(string.Format("Deleted app '{0}' from run at startup", appName), System.Diagnostics.TraceEventType.Verbose);
                }
                return true;
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(string.Format("Exception deleting app '{0}' from run at startup", appName), ex, System.Diagnostics.TraceEventType.Error);
                return false;
            }
        }
    }
}
