/*
 * Closes, kills, starts and checks Outlook and a fixed set of search-related processes by polling
 * Process.GetProcessesByName, and stops or restarts the Windows Search and WinHTTP auto-proxy
 * services through ServiceHelper. CloseOutlook drives the shutdown: each pass asks Outlook to
 * close through closeProcess, polls isOutlookOpen in 5-second sleeps, and may fall back to a
 * forced kill. CloseWSearchService force-kills the associated processes only once isOutlookOpen is
 * false. Every wait blocks the calling thread with Thread.Sleep, and each step logs through
 * ClientAppLogging.
 */
using System;
using System.Linq;
using System.Diagnostics;

using System.Windows.Automation;
using System.Runtime.InteropServices;


using BravoTro.MigrationAssistant.Helpers.Logging;

namespace BravoTro.MigrationAssistant.Helpers
{
    public class OutlookProcess
    {
        /// <summary>
        /// This is the process name without an extension, the form Process.GetProcessesByName looks
        /// up; openOutlook launches the file name below instead.
        /// </summary>
        private static string outlookProcessName = "outlook";
        private static string outlookExecutableName = "outlook.exe";

        /// <summary>
        /// closeProcess and anyProcessesStillAlive look up each of these names with
        /// Process.GetProcessesByName while the search service is being stopped.
        /// </summary>
        private static string[] outlookAssociatedProcessNames = new string[] { "ucmapi64", "ucmapi", "searchfilterhost.exe", "searchindexer.exe", "searchprotocolhost.exe", "searchfilterhost", "searchindexer", "searchprotocolhost" };
        private static string windowsSearchServiceName = "WSearch";
        private static string winHttpServiceName = "WinHttpAutoProxySvc";

        /// <summary>
        /// Returns true when Outlook was running at the first check and false when it was already
        /// closed; the result does not say whether the close succeeded. Each pass of the loop makes
        /// one polite close attempt and, if allowed, one kill. With maxTimes 3, at most three
        /// passes run before the method gives up with an error log.
        /// </summary>
        public static bool CloseOutlook(bool killAfterWaitIfRunning = true, int secondsToWait = 35, int maxTimes = 3)
        {
            bool needToWait = false;
            int maxAttempts = maxTimes;

            while (isOutlookOpen())
            {
                needToWait = true;

                // The counter drops at the start of each pass, so with maxTimes 3 the check below
                // breaks after the third pass even if Outlook is still running.
                maxAttempts--;
                ClientAppLogging.Log("Closing Outlook Nicely", TraceEventType.Verbose);
                // try to close outlook
                closeProcess(outlookProcessName, false);

                // give it some time to go
                for (int i = 0; i < secondsToWait; i += 5)
                {
                    // The wait runs in 5-second steps. secondsToWait 35 gives i = 0, 5, ..., 30:
                    // seven sleeps, up to 35 seconds. A value of 7 gives two sleeps, 10 seconds,
                    // and 0 skips the wait.
                    System.Threading.Thread.Sleep(5000);

                    if (!isOutlookOpen())
                    {
                        break;
                    }
                }

                // This check is repeated after the loop because the loop also ends when time runs
                // out with Outlook still open.
                if (!isOutlookOpen())
                {
                    ClientAppLogging.Log("Outlook is now closed.", TraceEventType.Verbose);
                    break;
                }

                //option to kill Outlook
                if (killAfterWaitIfRunning)
                {
                    ClientAppLogging.Log("Killing Outlook", TraceEventType.Verbose);
                    // closeProcess with kill repeats Kill under its own pass limit; the loop below
                    // then gives the process time to exit before the next pass.
                    closeProcess(outlookProcessName, true);

                    for (int i = 0; i < secondsToWait; i += 5)
                    {
                        System.Threading.Thread.Sleep(5000);
                        if (!isOutlookOpen())
                        {
                            break;
                        }
                    }

                }

                // With killAfterWaitIfRunning false, the passes only repeat the polite close.
                if (maxAttempts <= 0)
                {
                    ClientAppLogging.Log("Outlook is not closed after " + maxTimes + " attempts to stop it", TraceEventType.Error, 1000005);
                    break;
                }
            }

            return needToWait;
        }

        /// <summary>
        /// Stops the WSearch service, waiting up to secondsToWait seconds, then asks every
        /// associated process to close. The return value comes from StopService: true only when the
        /// service was running and reached Stopped in time.
        /// </summary>
        public static bool CloseWSearchService(bool killAfterWaitIfRunning = true, int secondsToWait = 20)
        {
            bool closed = ServiceHelper.StopService(windowsSearchServiceName, secondsToWait * 1000);

            // This is a polite close first; closeProcess returns at once for names with no running
            // instance.
            closeProcesses(outlookAssociatedProcessNames);

            // if Outlook has been closed then the service is dead and we can kill the rest of the processes
            // I don't want to risk killing the search service before outlook is closed because that can cause Outlook to hang.
            if (!isOutlookOpen() && anyProcessesStillAlive(outlookAssociatedProcessNames))
            {
                // Every name in the list is killed here; closeProcess with kill returns straight
                // away for names that are not running.
                foreach (string procName in outlookAssociatedProcessNames) closeProcess(procName, true);
            }

            return closed;
        }

        public static void RestartWSearchService(int secondsToWait = 20)
        {
            // This waits up to secondsToWait seconds for Running. An already running service makes
            // ServiceController.Start throw, which ServiceHelper logs as an error without
            // rethrowing.
            ServiceHelper.StartService(windowsSearchServiceName, secondsToWait * 1000);
        }

        public static void RestartWinHttpProxyService()
        {
            // The service is restarted only when it is running; the stop and the start each get up
            // to 60 seconds.
            ServiceHelper.RestartServiceIfRunning(winHttpServiceName, 60 * 1000);
        }

        /// <summary>
        /// Returns true when no process with this name is left. Without kill, each instance gets
        /// CloseMainWindow, a 2-second pause and Close, then one more second before the recount.
        /// With kill, the method repeatedly kills the last instance found and recounts.
        /// </summary>
        public static bool closeProcess(string processName, bool kill = false)
        {
            Process[] processes = Process.GetProcessesByName(processName);

            // No instances means nothing to do, and that counts as success.
            if (!(processes.Length > 0))
                return true;

            if (kill)
            {
                ClientAppLogging.Log(String.Format("closeProcess: {0} Go for kill", processName), TraceEventType.Verbose);

                // kill processes with this name as long as the last one is not denied.
                int oldLength = processes.Length;

                while (processes.Length > 0)
                {
                    try
                    {
                        // Each pass kills only the last entry of the fresh lookup; the recount at
                        // the end of the pass picks up the rest, one per second.
                        Process p = processes[processes.Length - 1];

                        ClientAppLogging.Log(String.Format("closeProcess: {0} killing", p.ProcessName), TraceEventType.Verbose);
                        p.Kill();

                        ClientAppLogging.Log(String.Format("closeProcess: {0} killed", p.ProcessName), TraceEventType.Verbose);
                    }
                    catch (Exception e)
                    {
                        ClientAppLogging.Log(String.Format("Exception on closeProcess: {0} kill", processName), e, TraceEventType.Error);

                        // This matches the exception's text, so only a message containing "access
                        // is denied" stops the loop early; other failures are retried after the
                        // pause.
                        if (e.ToString().ToLower().Contains("access is denied"))
                        {
                            break;      // just move on - it can't be killed
                        }
                    }

                    // oldLength starts at the first process count, so the cap depends on it. One
                    // process allows up to 10 passes (2 rising to 11); three processes allow up to
                    // 8 (4 rising to 11).
                    oldLength++;
                    if (oldLength > 10) //if process is being automatically restarted at regular intervals, this method would never end. Limit to just 10 kill attempts and let other code decide what to do.
                    {
                        break;
                    }

                    System.Threading.Thread.Sleep(1000);

                    processes = Process.GetProcessesByName(processName);
                }

                // The result is false when an instance outlived the passes, including after an
                // access-denied break.
                return (processes.Length == 0);
            }

            ClientAppLogging.Log(String.Format("closeProcess: {0} instance(s) of {1} running will now be terminated.", processes.Length, processName), TraceEventType.Verbose);

            //after the method completes, no process should be an instance of a previous one. In other words, a False return value indicates multiple running instances, but not necessarily... that's what the Log() is for.
            foreach (Process p in processes)
            {
                try
                {
                    ClientAppLogging.Log(String.Format("closeProcess: About to terminate process named: '{0}'", p.ProcessName), TraceEventType.Verbose);
                    // CloseMainWindow only sends a close request to a process that has a main
                    // window; a process without one is not affected by it.
                    p.CloseMainWindow(); // polite close
                    ClientAppLogging.Log(String.Format("closeProcess: {0} CloseMainWindow called", processName), TraceEventType.Verbose);
                    System.Threading.Thread.Sleep(2000);
                    // Process.Close releases this Process object's resources but does not end the
                    // process, so whether the process exits depends on the close request above.
                    p.Close();
                    ClientAppLogging.Log(String.Format("closeProcess: {0} Close= called", processName), TraceEventType.Verbose);
                }
                catch (Exception e)
                {
                    // A failure on one instance is logged, and the loop moves on to the next.
                    ClientAppLogging.Log(String.Format("closeProcess: {0} exception", processName), e, TraceEventType.Warning);
                }
            }

            // wait for it to finish closing
            System.Threading.Thread.Sleep(1000);

            // This is a fresh lookup, so any instance still present, old or newly started, makes
            // the result false.
            processes = Process.GetProcessesByName(processName);
            if (processes.Length == 0)
                return true; // closed successfully

            return false; // process still running
        }

        /// <summary>
        /// Calls Kill once on every current instance without waiting for exit or recounting;
        /// failures are logged as warnings and do not stop the loop.
        /// </summary>
        public static void killProcess(string processName)
        {
            Process[] processes = Process.GetProcessesByName(processName);

            if (processes.Length != 0)
            {
                foreach (Process p in processes)
                {
                    try
                    {
                        p.Kill();
                        ClientAppLogging.Log(String.Format("closeProcess: {0} killed", processName), TraceEventType.Verbose);
                    }
                    catch (Exception e)
                    {
                        ClientAppLogging.Log(String.Format("killProcess: {0} exception", processName), e, TraceEventType.Warning);
                    }
                }
            }
        }

        /// <summary>
        /// The names are closed in order, and each call's result is discarded.
        /// </summary>
        public static void closeProcesses(string[] processNames, bool kill = false)
        {
            foreach (string processName in processNames)
                closeProcess(processName, kill);
        }

        public static void killProcesses(string[] processNames, bool kill = false)
        {
            foreach (string processName in processNames)
                killProcess(processName);
        }

        /// <summary>
        /// Stops at the first name that has a running instance; an empty array gives false.
        /// </summary>
        public static bool anyProcessesStillAlive(string[] processNames)
        {
            foreach (string processName in processNames)
                if (Process.GetProcessesByName(processName).Length > 0)
                    return true;

            return false;
        }

        public static bool isOutlookOpen()
        {
            if (Process.GetProcessesByName(outlookProcessName).Length == 0)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Returns true when Outlook was already running or is found running right after the start
        /// call, which is checked with no delay. Returns false otherwise, including when the outer
        /// catch handles an exception.
        /// </summary>
        public static bool openOutlook(bool minimized = false, string arguments = "")
        {
            try
            {
                // An open Outlook is left as is, and minimized and arguments then have no effect.
                if (isOutlookOpen())
                {
                    ClientAppLogging.Log("openOutlook: Outlook already running", TraceEventType.Verbose);
                    return true;
                }

                ClientAppLogging.Log("openOutlook: outlook is closed, okay to open", TraceEventType.Verbose);

                // start Outlook.exe
                try
                {
                    Process process = new Process();
                    // UseShellExecute lets the shell resolve the bare executable name without a
                    // full path.
                    process.StartInfo = new ProcessStartInfo
                    {
                        FileName = outlookExecutableName,
                        WindowStyle = minimized ? ProcessWindowStyle.Minimized : ProcessWindowStyle.Normal,
                        UseShellExecute = true,
                        Arguments = arguments
                    };

                    ClientAppLogging.Log(String.Format("opening Outlook now ({0})", minimized ? "minimized" : "normal"), TraceEventType.Verbose);
                    process.Start();
                }
                catch (Exception e)
                {
                    // A launch failure leads to a second try with the full path from
                    // OfficeHelper.PathToOutlook; that try passes no arguments.
                    ClientAppLogging.Log("Exception attempting to start Outlook.exe.", e, TraceEventType.Error, 757575);
                    // Try to start explicitly
                    String path = OfficeHelper.PathToOutlook();
                    // A null or empty path skips the second try, and the result then depends only
                    // on the check below.
                    if (!String.IsNullOrEmpty(path))
                    {
                        ClientAppLogging.Log(String.Format("Attempt to start {0}.", path), TraceEventType.Verbose);
                        try
                        {
                            Process process = new Process();
                            process.StartInfo = new ProcessStartInfo
                            {
                                FileName = path,
                                WindowStyle = minimized ? ProcessWindowStyle.Minimized : ProcessWindowStyle.Normal,
                                UseShellExecute = true,
                            };

                            ClientAppLogging.Log(String.Format("opening Outlook now at {0} ({1})", path, minimized ? "minimized" : "normal"), TraceEventType.Verbose);
                            process.Start();
                        }
                        catch (Exception e2)
                        {
                            ClientAppLogging.Log(String.Format("Exception attempting to start {0}", path), e2, TraceEventType.Error, 757575);
                        }
                    }
                }

                // check Outlook is running now
                if (!isOutlookOpen())
                {
                    ClientAppLogging.Log("openOutlook: Outlook didn't start as expected.", TraceEventType.Verbose);
                    return false;
                }

                ClientAppLogging.Log("openOutlook: Outlook is running now.", TraceEventType.Verbose);
                return true;
            }
            catch (Exception e)
            {
                ClientAppLogging.Log("Exception in openOutlook: ", e, TraceEventType.Error, 757457);
            }

            return false;
        }
    }
}
