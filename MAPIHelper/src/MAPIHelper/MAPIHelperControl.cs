/*
 * Connects the shared RedemptionEngine to the client. Construction subscribes the engine's update,
 * milestone, completion and error events to the matching MAPIHelperActions senders and starts the
 * helper pipe. It then checks the installed Outlook and this process's bitness, and sends an issue
 * report when the helper is not needed. A static, lock-guarded timer can log how long a named
 * activity has run, and after more than a day it reports a hang and stops the process. Detailed
 * migration results are read and written through the running App.
 */
using CV.GLL.Common;
using MigrationEngine;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.WebServiceObjects;
using System;
using System.Diagnostics;
using System.Dynamic;
using System.Threading;
using Timer = System.Timers.Timer;

namespace MAPIHelper
{
    public class MAPIHelperControl
    {
        public MAPIHelperControl()
        {
            try
            {
                // Any failure during initialization is logged and swallowed, so the object is
                // still created; subscriptions made before the failure stay in place.
                InitializeMAPIHelperControl();
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception occurred when starting MAPIHelperControl", ex, TraceEventType.Error, 290001);

            }
        }


        #region Private Methods
        private void InitializeMAPIHelperControl()
        {
            ClientAppLogging.Log(string.Format("Initializing MAPIHelperControl"), TraceEventType.Verbose);

            // The first read of MigrationEngine creates the engine. Subscribing before the pipe
            // starts means every event raised from then on is forwarded to the client.
            MAPIHelperActions.MigrationEngine.OnUpdate += _migrationEngine_OnUpdate;
            MAPIHelperActions.MigrationEngine.OnMilestone += _migrationEngine_OnMilestone;
            MAPIHelperActions.MigrationEngine.OnMigrationComplete += _migrationEngine_OnMigrationComplete;
            MAPIHelperActions.MigrationEngine.OnError += _migrationEngine_OnError;

            MAPIHelperActions.InitializeClientHelperPipe();

            ClientAppLogging.Log("Wait for pipe messages.", TraceEventType.Warning);

            // Outlook is looked for with both argument values, and the helper is reported as not
            // needed only when neither call finds a supported install.
            if (!ClientOperations.IsSupportedOutlookInstalled(false) && !ClientOperations.IsSupportedOutlookInstalled(true))
            {
                ClientAppLogging.Log("MAPIHelperControl: Unsupported or no Outlook.", TraceEventType.Verbose);
                var issueReport = new IssueReport(@"MAPI Helper started, but not needed.")
                {
                    interventionLevel = InterventionLevelEnum.None
                };

                ClientOperations.SendIssueReport(issueReport);
            }
            else if (!OfficeHelper.Is64BitOutlook())
            {
                // A supported Outlook that is not 64-bit also makes the helper unnecessary; the
                // report asks for no intervention.
                ClientAppLogging.Log("MAPIHelperControl: Office is not 64bit and SKOA will NOT need to use the MAPI64Helper.", TraceEventType.Warning);
                var issueReport = new IssueReport(@"MAPI Helper started, but not needed.")
                {
                    interventionLevel = InterventionLevelEnum.None
                };

                ClientOperations.SendIssueReport(issueReport);

            }
            else if (!MachineHelper.IsCompiledAs64BitApplication)
            {
                // A 64-bit Outlook paired with a helper process not built as 64-bit is reported,
                // again with intervention level None.
                ClientAppLogging.Log("MAPIHelperControl: Office is 64bit and but the MAPI64Helper isn't.", TraceEventType.Warning);
                var issueReport = new IssueReport(@"MAPI Helper started, but is not compiled as 64-bit.")
                {
                    interventionLevel = InterventionLevelEnum.None
                };

                ClientOperations.SendIssueReport(issueReport);
            }
            else
            {
                // Only this case sends no report. In every branch the helper keeps running with
                // its pipe already listening.
                ClientAppLogging.Log("MAPIHelperControl: Office is 64bit and SKOA will need to use the MAPI64Helper.", TraceEventType.Warning);
            }

        }

        private void _migrationEngine_OnUpdate(object sender, EventArgs e)
        {
            // Each handler casts to the engine's concrete args type, so args of any other type
            // throw InvalidCastException here.
            var updateArgs = (MigrationEngine.UpdateArgs)e;
            MAPIHelperActions.SendHelperMigrationUpdate(updateArgs);
        }

        private void _migrationEngine_OnMilestone(object sender, EventArgs e)
        {
            var milestoneArgs = (MigrationEngine.Arguments.MilestoneArgs)e;
            MAPIHelperActions.SendHelperMigrationMilestone(milestoneArgs);
        }

        private void _migrationEngine_OnMigrationComplete(object sender, EventArgs e)
        {
            var completedArgs = (MigrationEngine.CompletedArgs)e;
            MAPIHelperActions.SendHelperMigrationComplete(completedArgs);
        }

        private void _migrationEngine_OnError(object sender, EventArgs e)
        {
            var errorArgs = (MigrationEngine.ErrorArgs)e;
            MAPIHelperActions.SendHelperMigrationError(errorArgs);
        }


        private static void AddToDetailedResults(string key, string value)
        {
            // Adds the value under key, or replaces an existing one, in the results object held by
            // the App.
            AppDetailedMigrationResults.AddOrUpdate(key, value);
        }

        private static GALLANIX.Common.Types.DetailedResults AppDetailedMigrationResults
        {
            get
            {
                // Requires Application.Current to be the App; keeping the results there makes them
                // shared across the process.
                var app = (App)System.Windows.Application.Current;
                return app.DetailedMigrationResults;
            }
            set
            {
                var app = (App)System.Windows.Application.Current;
                app.DetailedMigrationResults = value;
            }

        }


        #region Timer that logs long running activities
        /// <summary>
        /// Per instance, so each MAPIHelperControl sends the hang report at most once, while the
        /// timer state below is static and shared.
        /// </summary>
        private volatile bool hungIssueSent = false;
        private static volatile bool _ActivityLoggingTimerActive = false;
        private static object _ActivityLoggingTimerLock = new object();
        private static string activityInProgress = "activityInProgress";
        /// <summary>
        /// Holds MaxValue until the first StartActivityLoggingTimer call records a real start time.
        /// </summary>
        private static DateTime activityStartTime = DateTime.MaxValue;

        private static Timer activityLoggingTimer;

        private void StartActivityLoggingTimer(int minutes, string activityName)
        {
            // Every call records the activity name and resets the start time, even when the timer
            // is already running, so elapsed time counts from the latest start.
            lock (_ActivityLoggingTimerLock)
            {
                activityInProgress = activityName;
                activityStartTime = DateTime.UtcNow;

                if (!_ActivityLoggingTimerActive)
                {
                    // A timer is built only when none exists, and StopActivityLoggingTimer
                    // discards it, so each restart uses that call's minutes; 30 minutes gives an
                    // interval of 1,800,000 ms.
                    if (activityLoggingTimer == null)
                    {
                        ClientAppLogging.Log(string.Format("Starting ActivityLoggingTimer to fire every {0} minutes", minutes), TraceEventType.Verbose);
                        activityLoggingTimer = new Timer();
                        activityLoggingTimer.AutoReset = true;  // Timer will fire continuously
                        activityLoggingTimer.Interval = (int)TimeSpan.FromMinutes(minutes).TotalMilliseconds;
                        activityLoggingTimer.Elapsed += activityLoggingTimer_tick;
                    }

                    _ActivityLoggingTimerActive = true;
                    activityLoggingTimer.Enabled = true;
                    activityLoggingTimer.Start();
                }
                else
                {
                    ClientAppLogging.Log(string.Format("StartActivityLoggingTimer called while _ActivityLoggingTimerActive true"), TraceEventType.Verbose);
                }
            }
        }

        private void StopActivityLoggingTimer()
        {
            lock (_ActivityLoggingTimerLock)
            {
                // Clears the active flag and then discards the timer, so the next start builds and
                // starts a fresh one.
                _ActivityLoggingTimerActive = false;
                if (activityLoggingTimer != null)
                {
                    activityLoggingTimer.Stop();
                    //Set interval long to minimize chance Elapsed event occurs after being disabled
                    activityLoggingTimer.Interval = short.MaxValue;
                    activityLoggingTimer.Enabled = false;
                    activityLoggingTimer = null;
                }
                else
                {
                    ClientAppLogging.Log(string.Format("StopActivityLoggingTimer called while activityLoggingTimer is null"), TraceEventType.Warning);
                }
            }
        }

        private void activityLoggingTimer_tick(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Elapsed fires on a thread-pool thread. The lock keeps the activity name and start
            // time consistent with Start and Stop, and those calls wait while a tick runs,
            // including its 10-second pause.
            lock (_ActivityLoggingTimerLock)
            {
                var runningTime = DateTime.UtcNow.Subtract(activityStartTime);
                double totalMinutes = runningTime.TotalMinutes;
                // The {1:0} format rounds minutes to a whole number, so 95.6 minutes is logged as
                // 96.
                string reason = string.Format("The activity: '{0}' has been running for {1:0} minutes", activityInProgress, totalMinutes);
                ClientAppLogging.Log(reason, TraceEventType.Warning);

                // Beyond 1440 minutes, for example at 1500, the hang is reported and the helper
                // process is stopped.
                if (totalMinutes > 1440) //60 min * 24
                {
                    reason = string.Format("Application will exit and restart because activity '{0}' has been running over {1} minutes",
                        activityInProgress, totalMinutes);
                    ClientAppLogging.Log(reason, TraceEventType.Warning);

                    // The flag prevents repeated reports; the 10-second pause happens only with
                    // the first report, before the process is stopped.
                    if (!hungIssueSent)
                    {
                        var issues = new IssueReport("SKOA Helper appears to have hung");
                        issues.AddIssue(reason, InterventionLevelEnum.None);
                        issues.interventionLevel = InterventionLevelEnum.Engineer_Attention_Required_Immediately;

                        ClientOperations.SendIssueReport(issues);
                        hungIssueSent = true;
                        Thread.Sleep(10000);
                    }
                    var app = (App)System.Windows.Application.Current;
                    app.StopThisProcess();
                }
            }
        }

        #endregion

        #endregion

    }
}
