/*
 * Writes a password into Windows Credential Manager through advapi32 calls. SetPassword forms the
 * target name and, when overwrite is off, checks with CredRead whether that name already exists.
 * It copies the password into unmanaged memory as UTF-16 and hands CredWrite a CREDENTIAL struct
 * that points to that memory. The finally block frees that memory on every path. Failures come
 * back as false with a reason, not as exceptions.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

using BravoTro.MigrationAssistant.Helpers.Logging;

namespace BravoTro.MigrationAssistant.Helpers
{
    /// <summary>
    /// Keeps an Office 365 password in Windows Credential Manager, where Outlook looks for it: a
    /// generic credential named "MicrosoftOffice{major}_Data:SSPI:{email address}".
    /// </summary>
    public class ClientCredManager
    {
        /// <summary>
        /// These are the Win32 values for a generic credential that persists across later logon
        /// sessions on this computer.
        /// </summary>
        private const uint CRED_TYPE_GENERIC = 1;
        private const uint CRED_PERSIST_LOCAL_MACHINE = 2;

        /// <summary>
        /// The fields follow the Win32 CREDENTIALW layout in order, and the strings marshal as
        /// UTF-16 pointers, so the field order must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CREDENTIAL
        {
            public uint Flags;
            public uint Type;
            public string TargetName;
            public string Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public uint CredentialBlobSize;
            public IntPtr CredentialBlob;
            public uint Persist;
            public uint AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias;
            public string UserName;
        }

        [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWrite(ref CREDENTIAL credential, uint flags);

        /// <summary>
        /// On success, credential points to memory owned by the system, which must be released with
        /// CredFree.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredRead(string target, uint type, uint reservedFlag, out IntPtr credential);

        [DllImport("advapi32.dll")]
        private static extern void CredFree(IntPtr buffer);

        /// <summary>
        /// Writes the password for the address and Outlook's major version. Without overwrite an
        /// existing entry is kept and reason says "Exists". On failure reason holds the cause.
        /// </summary>
        public bool SetPassword(string emailAddress, string password, string outlookMajorVersion, bool overwrite, ref string reason)
        {
            string target = String.Format("MicrosoftOffice{0}_Data:SSPI:{1}", outlookMajorVersion, emailAddress);
            IntPtr blob = IntPtr.Zero;
            try
            {
                IntPtr existing;
                // CredRead runs only when overwrite is off; with overwrite on, CredWrite simply
                // replaces an existing entry.
                if (!overwrite && CredRead(target, CRED_TYPE_GENERIC, 0, out existing))
                {
                    CredFree(existing);
                    reason = String.Format("Exists: {0}", target);
                    return false;
                }

                // The blob holds UTF-16 bytes with no terminator, so a 10-character password gives
                // a CredentialBlobSize of 20.
                byte[] secret = Encoding.Unicode.GetBytes(password);
                blob = Marshal.AllocCoTaskMem(secret.Length);
                Marshal.Copy(secret, 0, blob, secret.Length);
                var credential = new CREDENTIAL
                {
                    Type = CRED_TYPE_GENERIC,
                    TargetName = target,
                    UserName = emailAddress,
                    CredentialBlob = blob,
                    CredentialBlobSize = (uint)secret.Length,
                    Persist = CRED_PERSIST_LOCAL_MACHINE
                };
                if (!CredWrite(ref credential, 0))
                {
                    // GetLastWin32Error gives CredWrite's error code because the import sets
                    // SetLastError; it must be read before any other native call.
                    reason = String.Format("CredWrite failed for {0}, error {1}", target, Marshal.GetLastWin32Error());
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(String.Format("Unable to write the credential {0}", target), ex, TraceEventType.Error, 7575757);
                reason = ex.Message;
                return false;
            }
            finally
            {
                if (blob != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(blob);
            }
        }
    }
}
