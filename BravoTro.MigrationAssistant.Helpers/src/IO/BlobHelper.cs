/*
 * Reads a local file's bytes and stores them in a dictionary built over the "uploads" name and a
 * configured storage setting. The public UploadFile wraps that dictionary in a DictFilter whose
 * template is the preface followed by {0}, so destFileName "a.txt" with the default preface is
 * stored under "Log.a.txt". File reads and dictionary writes each take their own per-instance
 * lock.
 */
using BravoTro.MigrationAssistant.Helpers.IO.BlobStorage;
using System;
using System.Collections.Generic;
using System.IO;

namespace BravoTro.MigrationAssistant.Helpers.IO
{
    public class BlobHelper
    {
        private Object _FileLock = new Object();
        private Object _AzureLock = new Object();

        public void UploadFile(string sourceFilePath, string destFileName, string preface = "Log.")
        {
            var list = new BlobDict<byte[]>("uploads", StorageSettings.CommonStorageAccount.LogFileUploads);
            var azureFilter = new DictFilter<Byte[]>(preface + "{0}", list);

            // Get file contents
            Byte[] bytes = null;
            lock (_FileLock)
            {
                // FileShare.ReadWrite lets the file be read while another handle still has it open
                // for writing.
                FileStream sourceStream = File.Open(sourceFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                bytes = new byte[sourceStream.Length];
                sourceStream.Read(bytes, 0, (int)sourceStream.Length);
                sourceStream.Close();
            }
            this.UploadFile(azureFilter, destFileName, bytes);
        }

        private void UploadFile(DictFilter<Byte[]> azureFilter, string strIdentifier, Byte[] bytes)
        {
            // A null byte array is skipped, so nothing is written.
            if (bytes != null)
            {
                lock (_AzureLock)
                {
                    azureFilter[strIdentifier] = bytes;
                }
            }
        }

        private void DeleteFile(DictFilter<Byte[]> azureFilter, string strIdentifier)
        {
            lock (_AzureLock)
            {
                // The key is checked first so a missing key is skipped without calling Remove.
                if (azureFilter.ContainsKey(strIdentifier))
                {
                    azureFilter.Remove(strIdentifier);
                }
            }
        }
    }
}
