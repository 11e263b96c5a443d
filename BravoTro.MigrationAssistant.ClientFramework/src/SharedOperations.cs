/*
 * Static client helpers: one describes a DNS lookup as text, one waits for the user to go idle,
 * one uploads log files to blob storage through BlobHelper, and one starts the uninstall command
 * of the installer bundle found by its upgrade code. ListDNSHostEntries, WaitForUserInactivity and
 * RetrieveLogs catch exceptions and report through logs or their return value. The methods share
 * no state beyond the BundleUpgradeCode constant.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.IO;
using System.Threading;

using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.IO;

namespace BravoTro.MigrationAssistant.ClientFramework
{
    public class SharedOperations
    {
        /// <summary>
        /// UninstallBundle passes this upgrade code to RegistryHelper.GetBundleUninstallString to
        /// find the bundle's uninstall command.
        /// </summary>
        static Guid BundleUpgradeCode = new Guid("{00755CBC-C42C-4E7F-9816-B4A5797BE8FC}");
        public static string ListDNSHostEntries(string domainName)
        {
            string answer = string.Format("DNS lookup not executed on domain '{0}'", domainName);
            try
            {
                IPHostEntry entry = System.Net.Dns.GetHostEntry(domainName);
                if (entry != null)
                {
                    List<string> ipsStr = new List<string>();

                    foreach (IPAddress ip in entry.AddressList)
                    {
                        ipsStr.Add(ip.ToString());
                    }

                    answer = string.Format("DNS.GetHostEntry({0}) returned HostName: '{1}' Aliases: {2} and Addresses: {3}", domainName, entry.HostName, string.Join(":", entry.Aliases), string.Join(":", ipsStr));
                }
                else
                    answer = string.Format("DNS.GetHostEntry({0}) returned nothing", domainName);
            }
            catch (System.Net.Sockets.SocketException)
            {
                // SocketException is caught before the general Exception clause. The more specific
                // catch has to come first, and it gets its own wording without the exception
                // message.
                answer = string.Format("GetHostEntry({0})- socket error implies that address is not valid", domainName);
            }
            catch (Exception ex)
            {
                answer = string.Format("DNS.GetHostEntry({0}) - exception implies that address is not valid - {1}", domainName, ex.Message);
            }
            return answer;
        }

        /// <summary>
        /// Checks once a second, up to maxMinutes*60 times (900 for the default 15). Elapsed time
        /// is measured from entry: if the process is already absent on the first check, the result
        /// reads "completed in" a fraction of a second; if it never disappears, the result reads
        /// "still running after 15 minutes".
        /// </summary>
        private static string WaitAndReturnDurationOfProcess(string processName, int maxMinutes = 15)
        {
            DateTime sinceWhen = DateTime.UtcNow;
            DateTime detectedAt = DateTime.MinValue;
            int seconds = maxMinutes * 60;

            for (int ii = 0; ii < seconds; ii++)
            {
                if (Process.GetProcessesByName(processName).Length == 0)
                {
                    detectedAt = DateTime.UtcNow;
                    break;
                }

                Thread.Sleep(1000);
            }

            string result = string.Format("still running after {0} minutes", maxMinutes);

            if (detectedAt != DateTime.MinValue)
                result = "completed in " + detectedAt.Subtract(sinceWhen).TotalSeconds.ToString() + " seconds";

            return result;
        }

        /// <summary>
        /// Checks at most maxMinutesToWait times, sleeping 60 seconds after each failed check,
        /// against an idle threshold of minutesIdle*60 seconds. For example, 5 and 30 give up to 30
        /// checks for 300 idle seconds. It returns true only from inside the loop; exhausting the
        /// loop or an exception returns false. A value of zero or less skips the checks entirely.
        /// </summary>
        public static bool WaitForUserInactivity(int minutesIdle, int maxMinutesToWait)
        {
            int intervalSeconds = 60;
            string logMessage = string.Format("Waiting for a user inactivity time of {0} minutes to minimize interruption to your work. (Will wait up to {1} minutes.)", minutesIdle, maxMinutesToWait);
            bool answer = false;

            try
            {
                ClientAppLogging.Log(logMessage, TraceEventType.Verbose, 0);
               
                int counter;

                for (counter = maxMinutesToWait; counter > 0; counter--)
                {
                    if (Helpers.WindowsActivity.hasBeenIdleForLongerThan(minutesIdle * intervalSeconds, 15))
                    {
                        ClientAppLogging.Log(string.Format("User has been inactive for {0} minutes.", minutesIdle), TraceEventType.Verbose, 0);
                        return true;
                    }

                    Thread.Sleep(intervalSeconds * 1000);
                }

                // Reaching this point without an exception means the loop ran out, so the
                // condition holds every time it is evaluated.
                if (counter <= 0)
                    ClientAppLogging.Log(string.Format("User has not been inactive for {0} minutes during that past {1} minutes.", minutesIdle, maxMinutesToWait), TraceEventType.Verbose, 0);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception waiting for inactivity. Will not wait.", ex, TraceEventType.Error, 24000007);
            }

            return answer;
        }


        /// <summary>
        /// Puts the tag before the bare file name; for example, tag "T" with "C:\Logs\app.log"
        /// gives "T-app.log".
        /// </summary>
        private static string CreateBlobStoreFileName(string sourceLogFileName, string uniqueTag)
        {
            return string.Format("{0}-{1}", uniqueTag, Path.GetFileName(sourceLogFileName));
        }

        /// <summary>
        /// Uploads every *.log file in the folder under the caller's prefix, then the image file
        /// under a fixed prefix. It returns true unless an exception escapes. A missing or null
        /// folder only logs an error: Directory.Exists(null) is false, and the image step is
        /// skipped for null or empty paths.
        /// </summary>
        public static bool RetrieveLogs(string currentAppDataPath, string currentBravoTroUser, string prefix)
        {
            string uniqueTag = currentBravoTroUser;

            //has to include a datetime value so that upload is treated as updated client log file
            string detailsTime = String.Format("{0:yyyyMMddHHmm} UTC", DateTime.UtcNow);

            // For user "bob" on machine "PC01", the tag becomes "bob_PC01_" followed by the
            // minute-level UTC time and " UTC". The tag then passes through
            // ReplaceInvalidFilenameChars before it is used in blob names.
            if (String.IsNullOrEmpty(uniqueTag))
                uniqueTag = @"UserNameUnknown_" + Environment.MachineName + "_" + detailsTime;
            else
                uniqueTag = uniqueTag + "_" + Environment.MachineName + "_" + detailsTime;

            uniqueTag = CV.GLL.Common.Util.ReplaceInvalidFilenameChars(uniqueTag);

            bool answer = false;

            try
            {
                ClientAppLogging.Log("Uploading Logs", System.Diagnostics.TraceEventType.Verbose, 0);

                BlobHelper helper = new BlobHelper();

                //retrieve client logs

                if (Directory.Exists(currentAppDataPath) == false)
                    ClientAppLogging.Log("Application Log Folder " + currentAppDataPath + " does not exist", TraceEventType.Error, 7575757);
                else
                {
                    DirectoryInfo directory = new DirectoryInfo(currentAppDataPath);

                    foreach (FileInfo file in directory.GetFiles("*.log"))
                    {
                        string logfile = Path.Combine(currentAppDataPath, file.Name);
                        // If SafeUploadFile's retry also throws, the exception reaches the outer
                        // catch. The remaining files are skipped and the method returns false.
                        SafeUploadFile(helper, logfile, uniqueTag, prefix);
                    }
                }

                //retrieve image files if present
                if (!String.IsNullOrEmpty(currentAppDataPath))
                {
                    string imageFile = Path.Combine(currentAppDataPath, ApplicationConstants.LocalFiles.ImageFiles.FileName);

                    // Uses its own fixed prefix, not the prefix passed by the caller.
                    if (File.Exists(imageFile))
                        SafeUploadFile(helper, imageFile, uniqueTag, "ZentaFen/GD.");
                }

                answer = true;
            }
            catch (Exception e)
            {
                ClientAppLogging.Log("Log Retrieval Exception", e, TraceEventType.Error, 1000073);
                answer = false;
            }

            return answer;
        }

        /// <summary>
        /// Tries the tag-based name first. On any exception it logs and retries once under a name
        /// built from a new GUID. A failure of that retry is not caught here and propagates to the
        /// caller.
        /// </summary>
        private static void SafeUploadFile(BravoTro.MigrationAssistant.Helpers.IO.BlobHelper helper, string logfile, string uniqueTag, string preface = "Log.")
        {
            string blobName = CreateBlobStoreFileName(logfile, uniqueTag);
            try
            {
                helper.UploadFile(logfile, blobName, preface);
            }
            catch (Exception ex)
            {
                //attempt to upload with a randon string instead of date, just to get the Log recorded and uploaded...
                string uniqueblobName = CreateBlobStoreFileName(logfile, Guid.NewGuid().ToString());
                ClientAppLogging.Log(string.Format("Exception: Upload of {0} failed. Try just {1}", blobName, uniqueblobName), ex, TraceEventType.Error, 7575757);
                helper.UploadFile(logfile, uniqueblobName, preface);
            }
        }

       
        /// <summary>
        /// Splits the uninstall string at " /uninstall": everything before it becomes the
        /// executable, and "/uninstall" onward becomes the arguments. For example, "setup.exe
        /// /uninstall /quiet" gives "setup.exe" and "/uninstall /quiet". True means the process
        /// started, not that the uninstall finished.
        /// </summary>
        public static bool UninstallBundle()
        {
            bool answer = false;

            string uninstallString = RegistryHelper.GetBundleUninstallString(BundleUpgradeCode);

            // A missing registry value (null) and a string without " /uninstall" both give -1, so
            // both end in the early false return.
            int indexUninstall = uninstallString == null ? -1 : uninstallString.IndexOf(" /uninstall");
            if (indexUninstall < 0)
            {
                ClientAppLogging.Log("No usable uninstall command found for the bundle.", TraceEventType.Verbose, 0);
                return answer;
            }
            string executable = uninstallString.Substring(0, indexUninstall);
            // The +1 skips the space that precedes "/uninstall", so the arguments start with the
            // switch itself.
            string arguments = uninstallString.Substring(indexUninstall + 1);

            ClientAppLogging.Log(String.Format("Execute file: '{0}' parameters: '{1}'",
                                                executable,
                                                arguments),
                                                TraceEventType.Verbose, 0);


            var process = new System.Diagnostics.Process()
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = executable,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = false,
                    Arguments = arguments
                }
            };

            answer = process.Start(); //msiexec.exe immediately returns to GarleRix.exe before uninstalling sometimes

            if (answer == false)
                ClientAppLogging.Log(String.Format("Execution failed> msiexec {0}.",
                                arguments),
                                TraceEventType.Verbose, 0);
            else
            {
                try
                {
                    // WaitForExit(2000) returns false if the process is still running after 2
                    // seconds. That result is ignored, so the "Completed" log entry does not mean
                    // the process exited.
                    process.WaitForExit(2000);//each will wait at most 2 seconds

                    ClientAppLogging.Log(String.Format("Completed msiexec {0}.",
                                    arguments),
                                    TraceEventType.Verbose, 0);
                }
                catch(Exception ex)
                {
                    // The process did start, but an exception while waiting makes the method
                    // report false.
                    answer = false; //assume it failed

                    ClientAppLogging.Log(String.Format("Exception waiting for msiexec {0}.",
                                    arguments),
                                    ex,
                                    TraceEventType.Error, 7575757);
                }
            }
            
            return answer;
        }

    }
}
