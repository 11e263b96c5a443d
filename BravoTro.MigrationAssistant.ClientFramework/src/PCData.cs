/*
 * Holds machine-wide data: a PC inventory, an equipment token and a poll-delay time. Unlike the
 * other stores, it lives in the system application data folder and reports IsSystemFile as true.
 * It has no parameterless constructor, so callers must supply the device token;
 * PersistedClientData.GetPCData builds one when no file can be read.
 */
using System;
using System.Runtime.Serialization;

using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers.Storage;
using BravoTro.MigrationAssistant.WebServiceObjects;

namespace BravoTro.MigrationAssistant.ClientFramework
{
    [DataContract(Namespace = "")]
    public class PCData : StoreData
    {
        #region Variables & Constants

        #region Encrypted

        public static bool Encrypted
        {
            get
            {
                // Encrypted only when both the file constant and AppSettings.EncryptData are true.
                return ApplicationConstants.LocalFiles.PCDataXMLFile.Encrypt && AppSettings.EncryptData;
            }
        }
        #endregion

        #endregion

        #region Properties

        [DataMember]
        public PCInventory PCInventory;

        [DataMember]
        public string EquipmentToken;

        /// <summary>
        /// Not set by the constructor, so a new object holds DateTime.MinValue.
        /// </summary>
        [DataMember]
        public DateTime DelayPollTill;

        #endregion

        #region Store Overrides

        public override string FileName
        {
            get { return ApplicationConstants.LocalFiles.PCDataXMLFile.FileName; }
        }

        public override string Folder
        {
            get { return StorageHelper.GetSystemAppDataFolder; }
        }

        /// <summary>
        /// The given token is stored unchanged as EquipmentToken, and the inventory starts empty.
        /// </summary>
        public PCData(String UniqueDeviceToken)
        {
            PCInventory = new PCInventory();
            EquipmentToken = UniqueDeviceToken;
        }

        public override bool IsEncrypted
        {
            get { return PCData.Encrypted; }
        }

        /// <summary>
        /// UpdateStoreData passes this value to StorageHelper.CreateUpdateDataFile. GetPCData
        /// likewise reads with true, so writing and reading agree on this file.
        /// </summary>
        public override bool IsSystemFile
        {
            get { return true; }
        }
        #endregion
    }
}
