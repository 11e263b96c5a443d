/*
 * Starts the helper as a single-instance WPF application and handles its process lifetime. Main
 * claims a named system mutex, then builds the App and runs it. OnStartup sets up logging and the
 * culture, localizes the title, subscribes to exit and session events, and creates the helper
 * control. Session end and user logoff both route to StopThisProcess, which shuts the application
 * down on its dispatcher thread. OnAppExit removes the static session-switch subscription.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Navigation;
using GALLANIX.Common.Types;
using Microsoft.Win32;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Properties;
using System.Configuration;
using System.Globalization;

namespace MAPIHelper
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {

        public static NavigationWindow NavWindow = null;
        /// <summary>
        /// Volatile so that a write made on one thread is seen at once by reads on other threads,
        /// with no lock.
        /// </summary>
        public static volatile bool MigrationInProgress = false;
        public static volatile bool AbandonAction = false;

        #region publicProperties  

        //Application Title
        public static string ApplicationTitle = "O365 Setup MAPI Helper";
        public bool MigrationSuccess = false;
        public bool UserDestPasswordSuccess = false;
        private MAPIHelperControl helperControl;
        /// <summary>
        /// True when the process runs as 64-bit, because pointers are then 8 bytes. It is only used
        /// to log "x64" or "x86" at startup.
        /// </summary>
        private bool IsCompiledAs64Bit = (IntPtr.Size == 8);
        public static System.Globalization.CultureInfo appCulture;
        /// <summary>
        /// Created lazily, so a read never returns null, even before anything has been assigned.
        /// </summary>
        public GALLANIX.Common.Types.DetailedResults DetailedMigrationResults
        {
            get
            {
                if (_detailMigrationResults == null)
                    _detailMigrationResults = new DetailedResults();
                return _detailMigrationResults;
            }
            set
            {
                _detailMigrationResults = value;
            }
        }

        #endregion publicProperties  

        #region privateProperties  

        private DetailedResults _detailMigrationResults;

        #endregion privateProperties  

        #region publicMethods  

        /// <summary>
        /// Replaces the results with a fresh instance and returns that same instance, so the caller
        /// and the property share one object afterwards.
        /// </summary>
        public GALLANIX.Common.Types.DetailedResults ClearDetailedMigrationResults()
        {
            DetailedMigrationResults = new DetailedResults();
            return DetailedMigrationResults;
        }

        [STAThread()]
        private static void Main()
        {
            bool startedOK;
            // Main runs before OnStartup, so the mutex name uses the initial title, not the
            // localized one. The "Global\" prefix makes the mutex visible across all user sessions
            // on the machine. startedOK is false when another process already created it. The
            // using block holds the mutex until Run returns.
            using (Mutex mutex = new Mutex(true, "Global\\" + ApplicationTitle, out startedOK))
            {
                // A second launch only logs a warning and returns, so it never creates an App.
                if (!startedOK)
                {
                    string text = string.Format("Do not start another instance of '{0}'", App.ApplicationTitle);
                    ClientAppLogging.Log(text, System.Diagnostics.TraceEventType.Warning, 7575757);
                    return;
                }

                App app = new App();
                try
                {
                    app.InitializeComponent();
                    // Run blocks until the application shuts down. This keeps the mutex held for
                    // the whole run.
                    app.Run(NavWindow);
                }
                catch (Exception ex)
                {
                    var msg = "Exception occurred when loading app.xaml";
                    ClientAppLogging.Log(msg, ex, System.Diagnostics.TraceEventType.Error, 2805001);
                    string issuerNote = String.Concat("Exception on startup");
                    ClientOperations.SendNoteOnIssueReport(issuerNote, msg);                
                    ClientAppLogging.Log("Shutdown self (O365SetupMapiHelper)",
                        System.Diagnostics.TraceEventType.Information, 0);
                    // After a startup failure, the failure is logged, reported, and then the
                    // application is shut down.
                    app.StopThisProcess();
                }
            }
        }
        #endregion publicMethods  

        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {
                // Logging is set up first, so that every later log call in startup goes to the
                // app's log files.
                LoggingHelper.SetupLogging(ApplicationConstants.LocalFiles.LogFiles.ForApp);
                ClientAppLogging.Log("====================================================================================================", System.Diagnostics.TraceEventType.Verbose, 0);
                ClientAppLogging.Log(string.Format("Starting {0} Version: {1} Dated: {2:yyyy.MM.dd hh:mm} running as {3}", ApplicationTitle, AppSettings.AppVersion, AppSettings.AppVersionDate, IsCompiledAs64Bit ? "x64" : "x86"), System.Diagnostics.TraceEventType.Information, 0);


                // The default is the UI culture of the calling thread. A "Culture" app setting
                // overrides it only when a culture can be created from that name.
                appCulture = System.Threading.Thread.CurrentThread.CurrentUICulture;
                //overrides current culture, usefule when testing
                string optionalCultureStringValue = ConfigurationManager.AppSettings["Culture"];
                if (optionalCultureStringValue != null)
                {
                    CultureInfo culture = GlobalizationHelper.TryCreateCultureFromName(optionalCultureStringValue);
                    if(culture != null)
                    {
                        appCulture = culture;
                        ClientAppLogging.Log(string.Format("Culture switched to {0} by configuration", appCulture.Name), System.Diagnostics.TraceEventType.Information, 0);
                    }
                    else
                    {
                        ClientAppLogging.Log(string.Format("Culture defaulting to {0} because configuration culture '{1}' was not found", appCulture.Name, optionalCultureStringValue), System.Diagnostics.TraceEventType.Warning, 0);
                    }
                }
                else
                {
                    ClientAppLogging.Log(string.Format("Culture defaulting to {0}", appCulture.Name), System.Diagnostics.TraceEventType.Information, 0);
                }

                // The resource culture must be set before App_Title is read, so that the title
                // comes back localized.
                BravoTro.MigrationAssistant.Properties.Resources.Culture = appCulture;
                ApplicationTitle = BravoTro.MigrationAssistant.Properties.Resources.App_Title;

                Exit += OnAppExit;
                SessionEnding += new SessionEndingCancelEventHandler (OnSessionEnding);
                // SessionSwitch is a static event, so it is removed again in OnAppExit.
                SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;

                #region MappingControlSetup
                                
                helperControl = new MAPIHelperControl();

                #endregion

                // If any earlier step throws, the catch below logs the error and swallows it, and
                // base.OnStartup is skipped.
                base.OnStartup(e);                
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception occurred in O365SetupMapiHelper onStartup", ex, System.Diagnostics.TraceEventType.Error, 2200022);
            }
        }

        /// <summary>
        /// Setting Handled keeps the dispatcher running after the exception is logged, so the
        /// exception does not end the process.
        /// </summary>
        public void UnhandledExceptionEventHandler(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            ClientAppLogging.Log("Unhandled exception occurred in O365SetupMapiHelper.", e.Exception, System.Diagnostics.TraceEventType.Error, 2200022);            
            e.Handled = true;
        }

        /// <summary>
        /// Dispatcher.Invoke runs the shutdown synchronously on the application's dispatcher
        /// thread. This makes the method usable from handlers that are raised on other threads,
        /// such as the SystemEvents callbacks.
        /// </summary>
        public void StopThisProcess()
        {
            Dispatcher.Invoke(new Action(() => {
                ClientAppLogging.Log("Shutdown self (O365SetupMapiHelper)", System.Diagnostics.TraceEventType.Information, 0);
                Application.Current.Shutdown();
            } ));
        }

        /// <summary>
        /// Because the flag is set to true, every Windows session end stops this process. The
        /// cancel flag on the event arguments is left unchanged.
        /// </summary>
        private void OnSessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            ClientAppLogging.Log(string.Format("Entered App_SessionEnding() due to {0}. ", e.ReasonSessionEnding), System.Diagnostics.TraceEventType.Verbose, 0);
            var forceTerminateHelper = true;
            if ( forceTerminateHelper )
            {
                StopThisProcess();
             }
        }

        private void OnAppExit(object sender, ExitEventArgs e)
        {
            ClientAppLogging.Log("Entered App_Exit().", System.Diagnostics.TraceEventType.Verbose, 0);
            // The removal is wrapped in a try block, so that a failure during exit is only logged
            // at verbose level.
            try
            {
                SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
            }
            catch
            {
                ClientAppLogging.Log("Error releasing sessionswitcheventhandler in App_Exit().", System.Diagnostics.TraceEventType.Verbose, 0);
            }

        }

        /// <summary>
        /// Lock, unlock and logon are only logged. Logoff also shuts the application down through
        /// StopThisProcess. Any other reason is ignored.
        /// </summary>
        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            switch (e.Reason)
            {
                case SessionSwitchReason.SessionLock:
                    ClientAppLogging.Log(string.Format("Entered SystemEvents_SessionSwitch() due to {0}. ", e.Reason), System.Diagnostics.TraceEventType.Verbose, 0);
                    break;
                case SessionSwitchReason.SessionUnlock:
                    ClientAppLogging.Log(string.Format("Entered SystemEvents_SessionSwitch() due to {0}. ", e.Reason), System.Diagnostics.TraceEventType.Verbose, 0);
                    break;
                case SessionSwitchReason.SessionLogoff:
                    ClientAppLogging.Log(string.Format("Entered SystemEvents_SessionSwitch() due to {0}. ", e.Reason), System.Diagnostics.TraceEventType.Verbose, 0);
                    var forceTerminateHelper = true;
                    if (forceTerminateHelper)
                    {
                        StopThisProcess();
                    }
                    break;
                case SessionSwitchReason.SessionLogon:
                    ClientAppLogging.Log(string.Format("Entered SystemEvents_SessionSwitch() due to {0}. ", e.Reason), System.Diagnostics.TraceEventType.Verbose, 0);
                    break;
            }
        }
    }
}
