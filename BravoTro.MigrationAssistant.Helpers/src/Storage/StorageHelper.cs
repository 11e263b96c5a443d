/*
 * Reads, writes and deletes data files under one named system-wide mutex, so that processes of
 * different users and sessions do not touch a file at the same time. WCFRESTHelper turns objects
 * into DataContract XML, which can be DPAPI-protected before writing: system-folder files use
 * LocalMachine scope and the others CurrentUser scope. A reader must pass the same encryption and
 * folder flags the writer used. The impersonating variants work in the DPAPI context of the user
 * behind a token.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;

using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Common.Constants;

namespace BravoTro.MigrationAssistant.Helpers.Storage
{
    public class StorageHelper
    {
        System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
        private static Mutex _mutexLock;
        /// <summary>
        /// The mutex is created on first use. The Global prefix makes every session share one
        /// mutex, and the rule grants Everyone full control so processes under other accounts can
        /// open and wait on it.
        /// </summary>
        private static Mutex MutexLock
        {
            get
            {
                if (_mutexLock == null)
                {
                    bool createdNew;
                    _mutexLock = new Mutex(false, "Global\\BravoTro.Storage", out createdNew);
                    MutexAccessRule accessRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
                    MutexSecurity security = new MutexSecurity();
                    security.AddAccessRule(accessRule);
                    _mutexLock.SetAccessControl(security);
                }
                return _mutexLock;
            }
        }

        /// <summary>
        /// This cache is filled from ApplicationConstants on first read; a value assigned to this
        /// public field before that read replaces the constant.
        /// </summary>
        public static string _UserDataFolder = null;
        public static string GetUserAppDataFolder
        {
            get
            {
                if (_UserDataFolder == null)
                {
                    _UserDataFolder = ApplicationConstants.SystemFolders.SKOAAppDataFolder;
                }
                return _UserDataFolder;
            }
        }

        /// <summary>
        /// This uses the same caching as _UserDataFolder, but for the service data folder.
        /// </summary>
        public static string _SystemDataFolder = null;
        public static string GetSystemAppDataFolder
        {
            get
            {
                if (_SystemDataFolder == null)
                {
                    _SystemDataFolder = ApplicationConstants.SystemFolders.SKOAServiceDataFolder;
                }
                return _SystemDataFolder;
            }
        }

        /// <summary>
        /// The file is emptied only when new contents are written. If info turns out empty or all
        /// zeros, or serialization throws, the file keeps its old contents.
        /// </summary>
        public static void CreateUpdateDataFile(object data, string FilePath, string FileName, bool encryptData, bool systemFolder = false)
        {
            // This runs outside the try and before the lock, so a failure creating the folder
            // reaches the caller instead of the log.
            Directory.CreateDirectory(FilePath);
            string fullFilename = Path.Combine(FilePath, FileName);

            bool lockTimedOut = false;
            try
            {
                // Waits up to 2 minutes for the lock. The write goes ahead after a timeout as well;
                // the lock, which this thread then does not hold, is not released.
                lockTimedOut = !MutexLock.WaitOne(new TimeSpan(0, 2, 0));

                // OpenOrCreate does not truncate, which is what keeps the old contents when the
                // write is skipped; the SetLength(0) below clears them only right before a write.
                using (FileStream fs = new FileStream(fullFilename, FileMode.OpenOrCreate))
                using (StreamWriter sw = new StreamWriter(fs, new System.Text.UTF8Encoding(false)))
                {
                    // Serialization runs after the file is opened, so a throw here leaves the
                    // existing file unchanged and is logged below.
                    string info = WCFRESTHelper.Serialize(data);
                    // Encryption is skipped for empty text; for any non-empty input, the Base64
                    // result is itself non-empty.
                    if (encryptData && info.Length > 0)
                    {
                        if (systemFolder)
                        {
                            info = Encrypt(info, DataProtectionScope.LocalMachine);
                        }
                        else
                        {
                            info = Encrypt(info, DataProtectionScope.CurrentUser);
                        }
                    }
                    if (info.Length == 0)
                    {
                        ClientAppLogging.Log(String.Format("Warning: {0} is being written with 0 length. {1}", fullFilename, encryptData ? "Encrypted":"Not encrypted"), TraceEventType.Warning, 4444444);
                    }
                    else if (fileContentsAreAllZero(info))
                    {
                        ClientAppLogging.Log(String.Format("Warning: Writing entire file {0} to {1} zeros will be ignored. {2}", fullFilename, info.Length, encryptData ? "Encrypted" : "Not encrypted"), TraceEventType.Warning, 4444444);
                    }
                    else
                    {
                        // Without truncation, a shorter new text would leave the tail of the old
                        // file after it. For example, 80 bytes written over a 100-byte file would
                        // leave 20 stale bytes.
                        fs.SetLength(0);
                        sw.Write(info);
                    }
                }
            }
            catch (Exception ex)
            {
                // An AbandonedMutexException from WaitOne also ends up here: the lock is then
                // owned, the write is skipped, and the finally block releases it.
                ClientAppLogging.Log(String.Format("Exception writing user data file: {0}", fullFilename), ex, TraceEventType.Error, 4444444);
            }
            finally
            {
                // The mutex is released only when WaitOne returned true or threw
                // AbandonedMutexException, since both give this thread ownership.
                if (!lockTimedOut)
                    MutexLock.ReleaseMutex();
            }
        }

        /// <summary>
        /// Returns true when every character is U+0000; the caller handles the empty string before
        /// calling this.
        /// </summary>
        private static bool fileContentsAreAllZero(string info)
        {
            for (int i = 0; i < info.Length; i++) if (info[i] != 0) return false;
            return true;
        }

        /// <summary>
        /// Removes the file under the same lock as writes. A missing file is not an error, and
        /// exceptions are logged, not rethrown.
        /// </summary>
        public static void DeleteDataFile(string FilePath, string FileName)
        {
            string fullFilename = Path.Combine(FilePath, FileName);

            bool lockTimedOut = false;
            try
            {
                lockTimedOut = !MutexLock.WaitOne(new TimeSpan(0, 2, 0));

                if (System.IO.File.Exists(fullFilename))
                {
                    System.IO.File.Delete(fullFilename);
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(String.Format("Exception deleting file: {0}", fullFilename), ex, TraceEventType.Error, 4444444); 
            }
            finally
            {
                if (!lockTimedOut)
                    MutexLock.ReleaseMutex();
            }
        }
        public static bool FileExists(string path)
        {
            return System.IO.File.Exists(path);
        }

        /// <summary>
        /// Returns one line naming every file directly in the folder, separated by "; ", or a
        /// message for a missing folder or an exception; it never throws.
        /// </summary>
        public static string FolderListing(string directoryPath)
        {
            try
            {
                if (!System.IO.Directory.Exists(directoryPath))
                {
                    return "Directory " + directoryPath + " does not exist";
                }

                return "Listing of files in " + directoryPath + " " + string.Join("; ", System.IO.Directory.EnumerateFiles(directoryPath));
            }
            catch (Exception ex)
            {
                return "Listing of files in directory " + directoryPath + " encountered exception: " + ex.ToString();
            }
        }

        /// <summary>
        /// Appends one line per file in the folder, with name, size, UTC creation time and, for
        /// .exe and .dll files, the file version, followed by a blank line. Always returns true;
        /// errors are written into sb as text.
        /// </summary>
        public static bool FolderListingWithSizes(string directoryPath, StringBuilder sb, bool includeSubdirectories = false, bool includeFileVersion = true)
        {
            try
            {
                if (!System.IO.Directory.Exists(directoryPath))
                {
                    sb.AppendLine("Directory " + directoryPath + " does not exist");
                }
                else
                {
                    System.IO.DirectoryInfo dirInfo = new System.IO.DirectoryInfo(directoryPath);
                    System.IO.FileInfo[] files = dirInfo.GetFiles();

                    if (files.Count() > 0)
                    {
                        foreach (System.IO.FileInfo fi in files)
                        {
                            // The {2:g} format writes the time as the current culture's short date
                            // and short time.
                            sb.AppendFormat("{0}\t{1} bytes\tcreated: {2:g}", fi.Name, fi.Length, fi.CreationTimeUtc);
                            if (includeFileVersion)
                            {
                                // Version lookup failures are swallowed, so one unreadable file
                                // does not end the listing.
                                if ((fi.Extension.ToLower() == ".exe") || (fi.Extension.ToLower() == ".dll"))
                                {
                                    try
                                    {
                                        System.Diagnostics.FileVersionInfo v = System.Diagnostics.FileVersionInfo.GetVersionInfo(fi.FullName);
                                        sb.AppendFormat("\tVer: {0}", v.FileVersion);
                                    }
                                    catch (Exception) { }
                                }
                            }
                            sb.AppendLine();
                        }
                    }
                    else
                    {
                        sb.AppendLine("- no files found -");
                    }

                    sb.AppendLine();
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("Listing of files in directory " + directoryPath + " encountered exception: " + ex.ToString());
            }
            return true;
        }

        /// <summary>
        /// Returns default(T) when the file is missing or empty, or cannot be decrypted or
        /// deserialized. Only errors reading the file itself propagate, and only after the lock is
        /// released.
        /// </summary>
        public static T GetStoreDataFromFile<T>(string path, bool dataIsEncrypted, bool systemFolder = false)
        {
            string info = string.Empty;
            T data = default(T);

            if (!File.Exists(path))
                return data;

            bool lockTimedOut = false;
            try
            {
                lockTimedOut = !MutexLock.WaitOne(new TimeSpan(0, 2, 0));

                // Only the read is locked; decryption and deserialization below run outside the
                // lock.
                info = System.IO.File.ReadAllText(path);
            }
            finally
            {
                if (!lockTimedOut)
                    MutexLock.ReleaseMutex();
            }

            if (string.IsNullOrEmpty(info))
                return data;

            try
            {
                // The scope must match the one CreateUpdateDataFile used: systemFolder true means
                // LocalMachine, false means CurrentUser.
                if (dataIsEncrypted)
                {
                    if (systemFolder)
                    {
                        info = Decrypt(info, DataProtectionScope.LocalMachine);
                    }
                    else
                    {
                        info = Decrypt(info, DataProtectionScope.CurrentUser);
                    }
                }
                data = (T)WCFRESTHelper.Deserialize(info, typeof(T));
            }
            catch (Exception ex)
            {
                // Encrypted contents are hidden in the log, while plain contents are logged in
                // full.
                LoggingHelper.Log(String.Format("Contents of '{0}' cannot be {1}deserialized. Data: '{2}'", path, dataIsEncrypted ? "decrypted and " : "", dataIsEncrypted ? "(hidden)" : info), ex, TraceEventType.Error, 4555555);
            }
            return data;
        }

        /// <summary>
        /// Turns the text into UTF-8 bytes, protects them with DPAPI without extra entropy in the
        /// given scope, and returns Base64. LocalMachine output can be decrypted by any account on
        /// the same machine, CurrentUser output only by the same user.
        /// </summary>
        public static string Encrypt(String plainText, DataProtectionScope scope = DataProtectionScope.LocalMachine)
        {
            return System.Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), null, scope));
        }

        /// <summary>
        /// DPAPI CurrentUser scope uses the profile of the impersonated user, so a service can
        /// protect data that the user's own process can later read. The impersonation is undone
        /// also when Encrypt throws.
        /// </summary>
        public static string EncryptWithImpersonation(String plainText, IntPtr userToken)
        {
            using WindowsIdentity identity = new WindowsIdentity(userToken);
            WindowsImpersonationContext impersonationContext = identity.Impersonate();
            string response;
            try
            {
                response = Encrypt(plainText, DataProtectionScope.CurrentUser);
            }
            finally
            {
                impersonationContext.Undo();
            }
            return response;
        }

        /// <summary>
        /// Reverses Encrypt in two stages. Either a Base64 error or DPAPI refusing the bytes, as
        /// with a different user, machine or scope, throws a plain Exception that wraps the cause.
        /// DecryptWithImpersonation relies on this throw to try another scope.
        /// </summary>
        public static string Decrypt(String encryptedText, DataProtectionScope scope = DataProtectionScope.LocalMachine)
        {
			byte[] encryptedBytes = null;

			try
			{
				encryptedBytes = Convert.FromBase64String(encryptedText);
			}
			catch (FormatException e)
			{
                // The full text goes to the log at Verbose level.
                LoggingHelper.Log(String.Format("encryptedText is corrupted. Length = {0} Data: {1}", encryptedText.Length, encryptedText), TraceEventType.Verbose);
				throw new Exception("encryptedText cannot be converted to bytes.", e);
			}

			try
			{
				return Encoding.UTF8.GetString(ProtectedData.Unprotect(encryptedBytes, null, scope));
			}
			catch (Exception e)
			{
                LoggingHelper.Log(String.Format("encryptedBytes are corrupted. Length = {0} Data: {1}", encryptedBytes.Length, encryptedText), e, TraceEventType.Error, 4555555);
				throw new Exception("encryptedBytes cannot be decrypted due to an exception.", e);
			}
		}

        /// <summary>
        /// Decrypts as the user behind userToken, first with CurrentUser scope and then, on any
        /// failure, with LocalMachine scope while still impersonated. Text from Encrypt with its
        /// LocalMachine default fails the first try and succeeds on the second. If both fail, the
        /// second exception propagates after the finally block undoes the impersonation.
        /// </summary>
        public static string DecryptWithImpersonation(String encryptedText, IntPtr userToken)
        {
            using WindowsIdentity identity = new WindowsIdentity(userToken);
            WindowsImpersonationContext impersonationContext = identity.Impersonate();
            string response;
            try
            {
                response = Decrypt(encryptedText, DataProtectionScope.CurrentUser);
            }
            catch
            {
                LoggingHelper.Log(String.Format("Try decryting with DataProtectionScope.LocalMachine"), TraceEventType.Verbose);
                response = Decrypt(encryptedText, DataProtectionScope.LocalMachine);
            }
            finally
            {
                impersonationContext.Undo();
            }
            return response;
        }

        /// <summary>
        /// Returns null when serialization throws, and logs the type name.
        /// </summary>
        public static string SerializeData(object data)
        {
            string ret = null;
            try
            {
                ret = WCFRESTHelper.Serialize(data);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(String.Format("Exception serializing data: {0}", data.GetType().ToString()), ex, TraceEventType.Error, 4444444);
            }
            return ret;
        }

        /// <summary>
        /// Returns default(T) for null or empty input and for text that does not deserialize into
        /// T; the failing text is logged in full.
        /// </summary>
        public static T DeserializeString<T>(string info)
        {
            T obj = default(T);

            if (string.IsNullOrEmpty(info))
                return obj;

            try
            {
                obj = (T)WCFRESTHelper.Deserialize(info, typeof(T));
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(String.Format("String cannot be deserialized into type. Data: '{0}'", info), ex, TraceEventType.Error, 4555555);
            }
            return obj;
        }
    }
}
