/*
 * Gives locked, static load and save access to the five store types. Each getter reads from a
 * fixed path and, when the read yields null, logs a warning and returns a default object, so the
 * getters never hand back null. Saving runs from StoreData.SaveDataToFile into UpdateStoreData,
 * which takes the folder, name, encryption and system flags from the object itself. The
 * *FileExists checks take no lock and only test whether the file is present.
 */
using System;
using System.Diagnostics;
using System.IO;

using BravoTro.MigrationAssistant.Common.Constants;

using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Storage;
using BravoTro.MigrationAssistant.Helpers.Logging;

namespace BravoTro.MigrationAssistant.ClientFramework
{
    public class PersistedClientData
    {
        #region Store Operations

        /// <summary>
        /// One lock covers every store, so a read of any file waits for a save of any other. A C#
        /// lock is process-local and does not coordinate with other processes.
        /// </summary>
        private static object lockReadWrite = new object();

        public static void UpdateStoreData(StoreData data)
        {
            lock (lockReadWrite)
            {
                // Logged at Warning level. FilePath joins folder and name with "/", while the
                // write receives them separately.
                ClientAppLogging.Log(string.Format("Save '{0}' at: '{1}'",
                                                    data.FileName,
                                                    data.FilePath),
                                                    TraceEventType.Warning, 0);

                StorageHelper.CreateUpdateDataFile(data, data.Folder, data.FileName, data.IsEncrypted, data.IsSystemFile);
            }
        }

        #endregion

        #region PCData

        /// <summary>
        /// Rebuilt on every access from the same folder and file name that PCData reports. The path
        /// read here is therefore the one UpdateStoreData writes to.
        /// </summary>
        private static string PCDataFilePath
        {
            get { return Path.Combine(StorageHelper.GetSystemAppDataFolder, ApplicationConstants.LocalFiles.PCDataXMLFile.FileName); }
        }

        /// <summary>
        /// Takes no lock, so the answer can be out of date by the time the caller acts on it.
        /// </summary>
        public static bool PCDataFileExists()
        {
            return StorageHelper.FileExists(PCDataFilePath);
        }

        public static PCData GetPCData()
        {
            lock (lockReadWrite)
            {
                // Passes true as the last argument, where the other getters pass false, matching
                // PCData.IsSystemFile.
                PCData answer = StorageHelper.GetStoreDataFromFile<PCData>(PCDataFilePath, PCData.Encrypted, true);

                if (answer == null)
                {
                    ClientAppLogging.Log(string.Format("PCData file does not exist: '{0}'",
                                                        PCDataFilePath),
                                                        TraceEventType.Warning, 0);
                    ClientAppLogging.Log("Return empty PCData", TraceEventType.Warning, 0);

                    CPUInfo cpuInfo = MachineHelper.CPUInfo;
                    // Builds the token from the machine name and processor ID, joined with "_";
                    // for example, machine "PC01" with processor ID "X1" gives "PC01_X1". The new
                    // object is not saved here, so the caller must call SaveDataToFile to persist
                    // it.
                    answer = new PCData(Environment.MachineName + "_" + cpuInfo.ProcessorID);
                }

                return answer;
            }
        }
        #endregion

        #region EmailData

        private static string EmailDataFilePath
        {
            get { return Path.Combine(StorageHelper.GetUserAppDataFolder, ApplicationConstants.LocalFiles.EmailProfilesDataXMLFile.FileName); }
        }

        public static bool EmailDataFileExists()
        {
            return StorageHelper.FileExists(EmailDataFilePath);
        }

        public static EmailData GetEmailData()
        {
            lock (lockReadWrite)
            {
                EmailData result = StorageHelper.GetStoreDataFromFile<EmailData>(EmailDataFilePath, EmailData.Encrypted, false);

                if (result == null)
                {
                    ClientAppLogging.Log("Return empty EmailData", TraceEventType.Warning, 0);
                    // The returned object comes from the EmailData constructor, with empty account
                    // and autocomplete collections.
                    result = new EmailData();
                }

                return result;
            }
        }
        #endregion

        #region User Data

        private static string UserDataFilePath
        {
            get { return Path.Combine(StorageHelper.GetUserAppDataFolder, ApplicationConstants.LocalFiles.SKUserDataXMLFile.FileName); }
        }

        public static bool UserDataFileExists()
        {
            return StorageHelper.FileExists(UserDataFilePath);
        }

        public static SKUserData GetUserData()
        {
            lock (lockReadWrite)
            {
                // The encryption flag comes from the static SKUserData.Encrypted, the same value
                // the object's IsEncrypted returns when it is saved.
                SKUserData answer = StorageHelper.GetStoreDataFromFile<SKUserData>(UserDataFilePath, SKUserData.Encrypted, false);

                if (answer == null)
                {
                    ClientAppLogging.Log(string.Format("Create empty UserData object. The file '{0}' does not exist.",
                                                        UserDataFilePath),
                                                        TraceEventType.Warning, 0);
                    // The default object has empty strings and Guid.Empty tokens. It exists only
                    // in memory until SaveDataToFile is called.
                    answer = new SKUserData();
                }

                return answer;
            }
        }
        #endregion

        #region Migration Data

        private static string ClientMigrationDataFilePath
        {
            get { return Path.Combine(StorageHelper.GetUserAppDataFolder, ApplicationConstants.LocalFiles.ClientMigrationDataXMLFile.FileName); }
        }

        public static bool ClientMigrationDataFileExists()
        {
            return StorageHelper.FileExists(ClientMigrationDataFilePath);
        }

        public static ClientMigrationData GetClientMigrationData()
        {
            lock (lockReadWrite)
            {
                ClientMigrationData result = StorageHelper.GetStoreDataFromFile<ClientMigrationData>(ClientMigrationDataFilePath, ClientMigrationData.Encrypted, false);

                if (result == null)
                {
                    ClientAppLogging.Log(string.Format("Create empty ClientMigrationData object. The file '{0}' does not exist.",
                                                        ClientMigrationDataFilePath),
                                                        TraceEventType.Warning, 0);
                    // The fallback has new MigrationSettings and a DateTime.MinValue migration
                    // date.
                    result = new ClientMigrationData();
                }

                return result;
            }
        }
        #endregion

        #region Client State Data
        private static string ClientStateDataFilePath
        {
            get { return Path.Combine(StorageHelper.GetUserAppDataFolder, ApplicationConstants.LocalFiles.ClientStateDataXMLFile.FileName); }
        }

        public static bool ClientStateDataFileExists()
        {
            return StorageHelper.FileExists(ClientStateDataFilePath);
        }

        public static ClientStateData GetClientStateData()
        {
            lock (lockReadWrite)
            {
                ClientStateData answer = StorageHelper.GetStoreDataFromFile<ClientStateData>(ClientStateDataFilePath, ClientStateData.Encrypted, false);

                if (answer == null)
                {
                    ClientAppLogging.Log(string.Format("Create empty ClientStateData object. The file '{0}' does not exist.",
                                                        ClientStateDataFilePath),
                                                        TraceEventType.Warning, 0);
                    // The fallback has a null UsersCompleted list, which the ClientStateData
                    // methods handle.
                    answer = new ClientStateData();
                }

                return answer;
            }
        }
        #endregion
    }
}
