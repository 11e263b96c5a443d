using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.ClientFramework
{
    /// <summary>
    /// Base of every locally stored file. KnownType lists each subclass so a StoreData can be
    /// serialized as any of them. A new store type has to be added to this list.
    /// </summary>
    [DataContract(Namespace = "")]
    [KnownType(typeof(SKUserData))]
    [KnownType(typeof(ClientMigrationData))]
    [KnownType(typeof(ClientStateData))]
    [KnownType(typeof(PCData))]
    [KnownType(typeof(EmailData))]
    public abstract class StoreData
    {
        //abstract - implemented in data base classes
        public abstract string FileName { get; } //Name of files to be stored in appdata location(s)
        public abstract string Folder { get; }//appdata location 
        public abstract bool IsEncrypted { get; }//does the file content need to be decrypted when retrieved?

        public virtual bool IsSystemFile
        {
            get { return false; }
        }

        /// <summary>
        /// Path text used in the save log message, joined with '/'.
        /// </summary>
        public string FilePath
        {
            get { return string.Format("{0}/{1}",Folder, FileName); }
        }

        System.Runtime.Serialization.ExtensionDataObject extensionDataObject_value;
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData
        {
            get
            {
                return extensionDataObject_value;
            }
            set
            {
                extensionDataObject_value = value;
            }
        }

        /// <summary>
        /// Goes through PersistedClientData, so the save takes the shared read/write lock.
        /// </summary>
        public void SaveDataToFile()
        {
            PersistedClientData.UpdateStoreData(this);
        }

    }
}
