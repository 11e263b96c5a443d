/*
 * Drives a WPF page that takes a user from entering an email address and password, through
 * checking the installed Outlook, to creating a new mail profile and making it the default, and
 * optionally to copying settings from an older profile and store. Credential checks run on a
 * shared password worker, and its completion handler starts the shared setup worker. The setup
 * worker calls isOutlookReady, createProfile and switchProfile in that order, then finishes, asks
 * for a source profile and store, or starts the migration worker. Background threads update the
 * view model and controls through the page Dispatcher, and the setup thread can block in sleep
 * loops until the Desktop Setup button sets a static flag. Instance flags such as outlookReady,
 * profileCreated and profileSwitched survive between setup runs, so the retry buttons skip steps
 * that already finished; migration progress and completion arrive as static proxy events, and
 * FinalAction reports a short result code.
 */
using GALLANIX.Common.Types;
using GarleRix;
using MigrationEngine;
using MigrationEngine.Arguments;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Properties;
using BravoTro.MigrationAssistant.ViewModels;
using BravoTro.MigrationAssistant.WebServiceObjects;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using MethodInvoker = System.Windows.Forms.MethodInvoker;
using MigrationEngineProxy = GarleRix.ClientActions.MigrationEngineProxy;

namespace BravoTro.MigrationAssistant
{
    /// <summary>
    /// <see cref="Page"/> to let the user input their O365 account information.
    /// </summary>
    public partial class MainPage : Page
    {

        /// <summary>
        /// Number of days after the build date (AppSettings.AppVersionDate) during which the
        /// password completion handler treats the user as licensed with no further condition.
        /// appWatch_Tick also uses this value as a minute modulus.
        /// </summary>
        private const int DaysToLicenseExpriration = 60;

        /// <summary>
        /// A longer window, also counted from the build date, that still counts as licensed as long
        /// as the bypass test marker was not entered. For example, 100 days after the build passes
        /// only through this window.
        /// </summary>
        private const int DaysToLicenseExprirationFinal = 365;

        /// <summary>
        /// Each property creates its worker on first read and returns the same static instance
        /// afterwards, so every MainPage instance shares these workers.
        /// </summary>
        private static BackgroundWorker MigrationBgWorker
        {
            get
            {
                if (_migrationBgWorker == null)
                {
                    _migrationBgWorker = new BackgroundWorker();
                }
                return _migrationBgWorker;
            }
        }
        private static BackgroundWorker PasswordBgWorker
        {
            get
            {
                if (_passwordBgWorker == null)
                {
                    _passwordBgWorker = new BackgroundWorker();
                }
                return _passwordBgWorker;
            }
        }

        private static BackgroundWorker SetupBgWorker
        {
            get
            {
                if (_setupBgWorker == null)
                {
                    _setupBgWorker = new BackgroundWorker();
                }
                return _setupBgWorker;
            }
        }


        /// <summary>
        /// Records whether StartAppWatchTimer has run since the last StopAppWatchTimer. It is read
        /// and written under _AppWatchTimerLock, and it is volatile so timer threads see the latest
        /// value.
        /// </summary>
        private static volatile bool _AppWatchTimerActive = false;
        private static Object _AppWatchTimerLock = new Object();

        /// <summary>
        /// Set while a tick is being handled. appWatch_Tick tests it before taking the lock, so an
        /// overlapping tick skips its work instead of queuing behind the lock.
        /// </summary>
        private static bool AppWatchTimerHandlerInProgress = false;

        /// <summary>
        /// AutoResetEvent to signal when the user has clicked Cancel or Next
        /// </summary>
        public static AutoResetEvent _WaitingForUser = new AutoResetEvent(false);

        /// <summary>
        /// Static guards ensure the shared password and setup workers get their handlers only once,
        /// from the first MainPage built. Later instances reuse those handlers, which stay bound to
        /// that first instance.
        /// </summary>
        private static bool _PasswordBgWorkerInitialized = false;
        private static BackgroundWorker _migrationBgWorker;
        private static BackgroundWorker _passwordBgWorker;

        /// <summary>
        /// A migration worker owned by this instance. The constructor creates it and StartTransfer
        /// runs it. It is a different object from the static MigrationBgWorker that
        /// Progress_Unloaded checks.
        /// </summary>
        private BackgroundWorker _bgMigrationWorker;

        /// <summary>
        /// The shared one-minute timer. StopAppWatchTimer sets it to null, so the next
        /// StartAppWatchTimer builds a new timer and attaches a new Elapsed handler to it.
        /// </summary>
        private static System.Timers.Timer appWatchTimer;
        private const int CHECKVERSIONMINUTES = 20;

        /// <summary>
        /// RunDesktopSetup sets this flag. isOutlookReady and createProfile reset it to false, show
        /// the Open Office Setup button and then poll it once a second, so the setup thread waits
        /// until the button is clicked.
        /// </summary>
        private static bool ranDesktopSetup = false;
        private static bool _SetupBgWorkerInitialized = false;
        private static BackgroundWorker _setupBgWorker;
        /// <summary>
        /// Holds the trimmed email address with any test markers removed. Because it is static it
        /// survives into a new MainPage, so InitPasswordPanel can refill the box, and
        /// isOutlookReady reads the domain for the web-mail hint from it.
        /// </summary>
        private static string _previous_emailaddressinput = "";
        private static string activityInProgress = Properties.Resources.Shared_NA;
        private static DateTime activityStartTime = DateTime.MaxValue;

        private ObservableCollection<MilestoneArgs> _milestones = new ObservableCollection<MilestoneArgs>();



        /// <summary>
        /// Bound as the DataContext. Its flags and texts decide which panels, step rows and status
        /// icons the page shows. Background workers set them either directly or through the
        /// Dispatcher.
        /// </summary>
        private MainPageViewModel viewModel = new MainPageViewModel();

        /// <summary>
        /// Create an instance
        /// </summary>
        public MainPage()
        {
            try
            {
                // Every step runs inside one try block. A failure part-way therefore leaves the
                // later steps (worker wiring, page setup, startup registration) undone and only
                // logs the exception.
                ClientAppLogging.Log("MainPage: Constructor called!", TraceEventType.Verbose);
                InitializeComponent();
                this.DataContext = viewModel;
                // Add event handlers
                if (!MainPage._PasswordBgWorkerInitialized)
                {
                    // The handlers attached here belong to this instance, and because the workers
                    // are static they keep serving any later page as well.
                    PasswordBgWorker.DoWork += bgPasswordWorker_ValidateAndSavePassword;
                    PasswordBgWorker.RunWorkerCompleted += _bgPasswordWorker_RunWorkerCompleted;
                    MainPage._PasswordBgWorkerInitialized = true;
                }
                if (!MainPage._SetupBgWorkerInitialized)
                {
                    SetupBgWorker.DoWork += this.SetupWorker;
                    MainPage._SetupBgWorkerInitialized = true;
                    SetupBgWorker.RunWorkerCompleted += this.SetupBgWorker_RunWorkerCompleted;
                }

                // Migration Engine
                MigrationEngineProxy.OnUpdate += _migrationEngine_OnUpdate;
                // The proxy events are static, so each constructed page adds its own handlers.
                // Each handler moves its UI work onto the Dispatcher itself.
                MigrationEngineProxy.OnMilestone += _migrationEngine_OnMilestone;
                MigrationEngineProxy.OnMigrationComplete += _migrationEngine_OnMigrationComplete;

                // DoWork only starts the transfer. The final outcome of a migration arrives
                // separately through the OnMigrationComplete event.
                _bgMigrationWorker = new BackgroundWorker();
                _bgMigrationWorker.DoWork += bgWorker_Migrate;
                _bgMigrationWorker.RunWorkerCompleted += _bgWorker_RunWorkerCompleted;

                this.InitializePageState();

                // Registers the executable to run at startup every time a page is constructed.
                // FinalAction (when asked to) and CloseFinal_Click remove that entry when a flow
                // ends.
                AddSelfToStartup();
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception occurred when constructing the MainPage", ex, TraceEventType.Error, 0290001);
            }
        }

        /// <summary>
        /// Only logs. The step after the setup worker is driven from inside SetupWorker itself, not
        /// from this completion handler.
        /// </summary>
        private void SetupBgWorker_RunWorkerCompleted(Object sender, RunWorkerCompletedEventArgs e)
        {
            ClientAppLogging.Log("SetupBgWorkerCompleted", TraceEventType.Verbose);
        }

        /// <summary>
        /// Countdown in timer ticks, one minute each, before appWatch_Tick checks Outlook again. It
        /// is reset to CHECKVERSIONMINUTES after each check, so with the value 20 a check happens
        /// about every 20 minutes.
        /// </summary>
        private volatile int checkVersionMinutes = CHECKVERSIONMINUTES;
        /// <summary>
        /// Counts checks that found Outlook up to date but a patch still missing. From the third
        /// such pass onward the logged message changes.
        /// </summary>
        private volatile int passesSinceUpdated = 0;

        /// <summary>
        /// Initialize the Panel State
        /// </summary>
        private void InitializePageState()
        {
            var clientStateData = ClientOperations.ClientStateDataInMemory;

            ClientAppLogging.Log(String.Format("MainPage page loaded. AppState: {0}", App.state.ToString()), TraceEventType.Verbose);
            // The password panel is prepared first. The chevron and panel flags then make it the
            // visible starting step.
            this.InitPasswordPanel();
            viewModel.Chevron_Mailbox_Active_Visible = true;
            viewModel.stackPanelPasswordVisible = true;
        }

        /// <summary>
        /// Load the refreshed user tracker/migration configuartion
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Only reads the two App properties and discards the values, so any refresh comes from
            // the property getters.
            var skUserData = App.RefreshUserStore;
            var skMigData = App.RefreshMigrationData;
        }

        private void Progress_Unloaded(object sender, RoutedEventArgs e)
        {
            // stop the background worker if it is busy
            if (MigrationBgWorker.IsBusy && MigrationBgWorker.WorkerSupportsCancellation)
            {
                MigrationBgWorker.CancelAsync();
            }
        }

        private void RefreshDisplay(UIElement uiElement)
        {
            // Only sleeps the calling thread for 100 ms. Most callers are inside Dispatcher
            // callbacks, so the thread that pauses is the UI thread.
            Thread.Sleep(100);
        }

        private bool AreVersionsSame(string version1, string version2)
        {
            // Empty versions become "0.0". Two missing versions therefore match, while a missing
            // version against "16.0" is compared by major number (0 against 16) and does not
            // match.
            if (string.IsNullOrEmpty(version1)) version1 = "0.0";
            if (string.IsNullOrEmpty(version2)) version2 = "0.0";
            bool match = (version1 == version2);
            try
            {
                if (!match)
                {
                    Version v1;
                    Version v2;
                    // Once the strings differ, only the major part decides. "16.0.4266.1001" and
                    // "16.0.5" match, but "15.0" and "16.0" do not. A string that Version cannot
                    // parse, such as "16" with no minor part, leaves match false against any
                    // different string.
                    if (Version.TryParse(version1, out v1) && Version.TryParse(version2, out v2))
                    {
                        match = (v1.Major == v2.Major);
                    }
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(String.Format("Exception in AreVersionsSame('{0}','{1}')", version1, version2), ex, TraceEventType.Error, 7575757);
            }
            return match;
        }

        private void StartAppWatchTimer()
        {
            // Calling this twice is harmless: under the lock, a second call while the timer is
            // active only logs. An existing timer object is reused, and AutoReset makes it fire
            // every minute until it is stopped.
            lock (_AppWatchTimerLock)
            {
                if (!_AppWatchTimerActive)
                {
                    ClientAppLogging.Log("StartAppWatchTimer starting a appWatchTimer", TraceEventType.Verbose);
                    if (appWatchTimer == null)
                    {
                        appWatchTimer = new System.Timers.Timer();
                        appWatchTimer.AutoReset = true;
                        appWatchTimer.Interval = System.TimeSpan.FromMinutes(1).TotalMilliseconds;
                        appWatchTimer.Elapsed += this.appWatch_Tick;
                    }
                    _AppWatchTimerActive = true;
                    appWatchTimer.Enabled = true;
                    // Cleared here so that a flag left set by an earlier tick cannot block the
                    // first tick of the new run.
                    AppWatchTimerHandlerInProgress = false;
                    appWatchTimer.Start();
                }
                else
                {
                    ClientAppLogging.Log("StartAppWatchTimer called while _AppWatchTimerActive true", TraceEventType.Verbose);
                }
            }
        }


        private void StopAppWatchTimer()
        {
            // Stops the timer and drops it, so no further Elapsed calls are scheduled. A call
            // while the timer is inactive, or while no timer exists, only logs a warning.
            lock (_AppWatchTimerLock)
            {
                if (_AppWatchTimerActive)
                {
                    _AppWatchTimerActive = false;
                    if (appWatchTimer != null)
                    {
                        appWatchTimer.Stop();
                        appWatchTimer.Interval = 32767;
                        appWatchTimer.Enabled = false;
                        appWatchTimer = null;
                    }
                    else
                    {
                        ClientAppLogging.Log("StopAppWatchTimer called while appWatchTimer is null", TraceEventType.Warning);
                    }
                }
                else
                {
                    ClientAppLogging.Log("StopAppWatchTimer called while _AppWatchTimerActive is false", TraceEventType.Warning);
                }
            }
        }

        private void appWatch_Tick(object sender, ElapsedEventArgs e)
        {
            // Runs on a thread-pool thread, because System.Timers.Timer without a synchronizing
            // object raises Elapsed there. The in-progress flag is checked before the lock, so a
            // tick that arrives during another tick goes to the else branch instead of waiting.
            if (!AppWatchTimerHandlerInProgress)
            {
                lock (_AppWatchTimerLock)
                {
                    try
                    {
                        AppWatchTimerHandlerInProgress = true;
                        if (_AppWatchTimerActive)
                        {
                            // Dispatcher.Invoke is synchronous. The lock and the in-progress flag
                            // therefore stay held until the UI-thread work, including any Outlook
                            // and patch checks, has finished.
                            this.Dispatcher.Invoke(new MethodInvoker(() =>
                            {
                                // Checks again only while the app state says Outlook is missing or
                                // unsupported, and while the migration date is less than seven
                                // days in the past (or still in the future). For example, a
                                // migration date 8 days ago skips the check.
                                if ((App.state == BravoTro.MigrationAssistant.Common.Constants.ApplicationConstants.SKOAStates.OutlookV2016Unsupported || App.state == BravoTro.MigrationAssistant.Common.Constants.ApplicationConstants.SKOAStates.OutlookNotFound) && (App.RefreshMigrationData.MigrationDate.AddDays(7) > DateTime.UtcNow))
                                { // if we are dealing with obsolete Outlook version while in migration period, see if it has been updated
                                    // Counts down once per tick. When it reaches zero the check
                                    // runs and the counter is reset below, giving one check every
                                    // CHECKVERSIONMINUTES ticks.
                                    if (--this.checkVersionMinutes <= 0)
                                    {
                                        ClientAppLogging.Log(String.Format("App started when Outlook was not up-to-date or not installed, check now to see if required Outlook version and patches are present."), TraceEventType.Warning);
                                        if (OfficeHelper.IsOutlookVersionUpToDate())
                                        {
                                            string patchNumber = String.Empty;
                                            bool patchIsMissing = OfficeHelper.IsPatchMissing(OfficeHelper.OutlookVersion, ref patchNumber);
                                            if (!patchIsMissing)
                                            {
                                                ClientAppLogging.Log(String.Format("All required Outlook version and patches are now present."), TraceEventType.Warning);
                                                string mailboxAddressTemp = "";
                                                var migData = App.RefreshMigrationData;
                                                if (migData != null && migData.MigrationSettings.ConfigurationSettings != null)
                                                {
                                                    var cs = migData.MigrationSettings.ConfigurationSettings;
                                                    mailboxAddressTemp = cs.SourceEmailAddress;
                                                }
                                            }
                                            else
                                            {
                                                // Only logs. The first two passes with a current
                                                // version but a missing patch log a wait message,
                                                // and the third and later passes log a stronger
                                                // warning.
                                                if (++this.passesSinceUpdated >= 3)
                                                {
                                                    ClientAppLogging.Log(String.Format("Required Outlook version is present, but patch appears to be missing even after some time has passed."), TraceEventType.Warning);
                                                }
                                                else
                                                {
                                                    ClientAppLogging.Log(String.Format("Required Outlook version is now present, but patch appears to be missing. Wait a while before telling server."), TraceEventType.Warning);
                                                }
                                            }
                                        }
                                        checkVersionMinutes = CHECKVERSIONMINUTES;
                                    }
                                }
                                else if (App.state == BravoTro.MigrationAssistant.Common.Constants.ApplicationConstants.SKOAStates.OutlookPatchUpdated)
                                { // if we are dealing with a missing patch, see if it has been installed
                                    // Uses the same shared countdown for the patch-updated state.
                                    // Here the check only logs once the patch is no longer
                                    // missing.
                                    if (--this.checkVersionMinutes <= 0)
                                    {
                                        string missingPatchDescription = String.Empty;
                                        bool patchIsMissing = OfficeHelper.IsPatchMissing(OfficeHelper.OutlookVersion, ref missingPatchDescription);
                                        if (!patchIsMissing)
                                        {
                                            ClientAppLogging.Log(String.Format("Outlook patch installation: The required Outlook patch is no longer missing."), TraceEventType.Warning);
                                        }
                                        checkVersionMinutes = CHECKVERSIONMINUTES;
                                    }
                                }
                                RefreshDisplay(this.ContentGrid);
                            }));
                        }
                        else
                        {
                            ClientAppLogging.Log("appWatch_Tick when _AppWatchTimerActive is not active", TraceEventType.Warning);
                        }
                    }
                    finally
                    {
                        AppWatchTimerHandlerInProgress = false;
                    }
                }
            }
            else
            {
                // When a tick finds the previous one still marked in progress, the flag is cleared
                // only on ticks whose UTC minute is a multiple of 60, which means minute 0. A
                // stuck flag is therefore released at most once an hour.
                if ((DateTime.UtcNow.Minute % DaysToLicenseExpriration) == 0)
                {
                    ClientAppLogging.Log(String.Format("appWatch_Tick will not check for migration when it is handling another event."), TraceEventType.Verbose);
                    AppWatchTimerHandlerInProgress = false;
                }
            }
        }

        /// <summary>
        /// Closes the UserSettings page via the <see cref="NavigationWindow"/>
        /// </summary>
        private void CancelExecuted(object sender, RoutedEventArgs e)
        {
            ClientAppLogging.Log(String.Format("Closing MainPage Password StackPanel"), TraceEventType.Verbose);
            App.CloseNavigationWindow();
        }

        // closing the Final Page after it displays
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            ClientAppLogging.Log(String.Format("Closing MainPage Final StackPanel"), TraceEventType.Verbose);
            App.CloseNavigationWindow();
        }

        private void CloseFinal_Click(object sender, RoutedEventArgs e)
        {
            ClientAppLogging.Log(String.Format("Closing MainPage Final StackPanel"), TraceEventType.Verbose);
            App.CloseNavigationWindow();
            // Either uninstall checkbox triggers removal. The window is already closed by this
            // point; then the startup entry is removed, and after that the bundle uninstall runs.
            if ((this.UninstallCheckbox.IsChecked == true) || (this.UninstallCheckbox2.IsChecked == true))
            {
                RemoveSelfFromStartup();
                ClientFramework.SharedOperations.UninstallBundle();
            }
        }

        private void OpenOWA_Click(object sender, RoutedEventArgs e)
        {
            // Shows the embedded web-mail panel and points its frame at the fixed web-mail
            // address. Called from the UI thread, Dispatcher.Invoke runs the action immediately.
            ClientAppLogging.Log("OpenOWA_Click", TraceEventType.Verbose);

            App app = (Application.Current as App);
            app.Dispatcher.Invoke(new MethodInvoker(() =>
            {
                viewModel.stackPanelOWAPanelVisible = true;
                OWAFrame.NavigationService.Navigate(new Uri("https://mail.office365.com"));
            }));
        }

        private void CloseOWA_Click(object sender, RoutedEventArgs e)
        {
            ClientAppLogging.Log("CloseOWA_Click", TraceEventType.Verbose);
            App app = (Application.Current as App);
            app.Dispatcher.Invoke(new MethodInvoker(() =>
            {
                viewModel.stackPanelOWAPanelVisible = false;
            }));
        }

        private void OutlookInstalled_Click(object sender, RoutedEventArgs e)
        {
            // Clears the Outlook step rows, leaving only the second row's alert icon, then runs
            // the setup worker again. outlookReady is still false from the failed check, so
            // SetupWorker repeats isOutlookReady with a higher pass count. RunWorkerAsync throws
            // InvalidOperationException if the worker is still busy.
            App app = (Application.Current as App);
            app.Dispatcher.Invoke(new MethodInvoker(() =>
            {
                viewModel.OutlookInstalledButton_Visible = false;
                viewModel.NoOutlookExitButton_Visible = false;
                viewModel.Outlook_Item2Temp_Visible = false;
                viewModel.Outlook_Item1_Visible = false;
                viewModel.Image_Outlook_Item1_Active_Visible = false;
                viewModel.Image_Outlook_Item1_Alert_Visible = false;
                viewModel.Image_Outlook_Item1_Question_Visible = false;
                viewModel.Image_Outlook_Item1_Tick_Visible = false;
                viewModel.Outlook_Item2_Visible = false;
                viewModel.Image_Outlook_Item2_Active_Visible = false;
                viewModel.Image_Outlook_Item2_Alert_Visible = true;
                viewModel.Image_Outlook_Item2_Question_Visible = false;
                viewModel.Image_Outlook_Item2_Tick_Visible = false;
                viewModel.Profile_Item2Temp_Visible = false;
                RefreshDisplay(this.ContentGrid);

                SetupBgWorker.RunWorkerAsync();
            }));
        }

        private void NoOutlookExit_Click(object sender, RoutedEventArgs e)
        {
            // Ends the flow by showing the final panel with fixed no-Outlook texts. This handler
            // neither removes the startup entry nor reports a result code.
            App app = (Application.Current as App);
            app.Dispatcher.Invoke(new MethodInvoker(() =>
            {
                viewModel.NoOutlookExitButton_Visible = false;
                viewModel.Outlook_Item2Temp_Visible = false;
                this.Text_FinalError_Title.Text = "Outlook not installed.";
                this.Text_FinalError_Text.Text = "Please re-run this application after you get Outlook installed if you want help getting Outlook set up.";
                viewModel.stackPanelFinalVisible = true;
                RefreshDisplay(this.ContentGrid);
            }));
        }

        private void RunDesktopSetupButton_Click(object sender, RoutedEventArgs e)
        {
            // Runs on the UI thread. It hides the profile rows, then RunDesktopSetup launches the
            // external setup and sets ranDesktopSetup. That flag releases the sleep loop in
            // isOutlookReady or createProfile on the setup thread.
            ClientAppLogging.Log("Clicking Run Desktop Setup", TraceEventType.Verbose);

            App app = (Application.Current as App);
            app.Dispatcher.Invoke(new MethodInvoker(() =>
            {
                viewModel.Image_Profile_Item1_Active_Visible = false;
                viewModel.Image_Profile_Item1_Alert_Visible = false;
                viewModel.Image_Profile_Item1_Question_Visible = false;
                viewModel.Image_Profile_Item1_Tick_Visible = false;
                viewModel.Image_Profile_Item2_Active_Visible = false;
                viewModel.Image_Profile_Item2_Alert_Visible = false;
                viewModel.Image_Profile_Item2_Question_Visible = false;
                viewModel.Image_Profile_Item2_Tick_Visible = false;

                viewModel.Profile_Item1_Visible = false;
                viewModel.Profile_Item2_Visible = false;
                viewModel.Profile_Item2Temp_Visible = false;
                RefreshDisplay(this.ContentGrid);

                RunDesktopSetup();
            }));


        }

        private void RetryProfile_Click(object sender, RoutedEventArgs e)
        {
            // Clears the profile rows and runs the setup worker again. The retry button is only
            // shown after Outlook passed its check, so outlookReady is true and the run goes
            // straight to createProfile. The pass count there is now above zero, so it shows the
            // retry message.
            ClientAppLogging.Log("Clicking Retry Profile Setup", TraceEventType.Verbose);

            App app = (Application.Current as App);
            app.Dispatcher.Invoke(new MethodInvoker(() =>
            {
                viewModel.Image_Profile_Item1_Active_Visible = false;
                viewModel.Image_Profile_Item1_Alert_Visible = false;
                viewModel.Image_Profile_Item1_Question_Visible = false;
                viewModel.Image_Profile_Item1_Tick_Visible = false;
                viewModel.Image_Profile_Item2_Active_Visible = false;
                viewModel.Image_Profile_Item2_Alert_Visible = false;
                viewModel.Image_Profile_Item2_Question_Visible = false;
                viewModel.Image_Profile_Item2_Tick_Visible = false;

                viewModel.Profile_Item1_Visible = false;
                viewModel.Profile_Item2_Visible = false;
                viewModel.Profile_Item2Temp_Visible = false;
                RefreshDisplay(this.ContentGrid);

                SetupBgWorker.RunWorkerAsync();
            }));
        }

        /// <summary>
        /// Initialize the Password StackPanel
        /// </summary>
        private void InitPasswordPanel()
        {
            // Do not show the 'Next' button before validation of the user-entered information
            NextButton.Visibility = Visibility.Hidden;
            // Show the stored password box, hide the textbox used for displaying the password in cleartext
            PasswordInput.Visibility = Visibility.Visible;
            PasswordInputClear.Visibility = Visibility.Hidden;
            ShowPassword.Visibility = Visibility.Visible;
            // Preset to a user-cancel reason. It stays the recorded reason unless the password
            // worker later stores a different one under the same key.
            DetailedResults result = (Application.Current as App).DetailedDialogActionResults;
            result.AddOrUpdate("Reason", "User cancelled before providing a valid password");

            try
            {
                // Hide error text
                InvalidLogin.Visibility = Visibility.Hidden;
                // Hide validated text
                validLogin.Visibility = Visibility.Hidden;
                // Hide spinner control
                viewModel.PasswordLoadingImage_Visible = false;
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception when loading user dest password screen", ex, TraceEventType.Error, 2600001);
                // An unserved exception which prevents us from loading the panel
                InvalidLoginText.Text = Properties.Resources.InvalidLogin_The_application_encountered_an_error_Please_contact_support_for_assistance;
                InvalidLogin.Visibility = Visibility.Visible;
                validLogin.Visibility = Visibility.Hidden;
            }
            // Focus starts in the email box and moves to the password box when a previous address
            // is restored.
            EmailAddressInput.Focus();
            if (!String.IsNullOrEmpty(_previous_emailaddressinput))
            {
                EmailAddressInput.Text = _previous_emailaddressinput;
                PasswordInput.Focus();
            }
        }

        /// <summary>
        /// Progress state kept between SetupWorker runs. Each finished step (Outlook check, profile
        /// creation, default switch) is skipped on later runs, and the pass counters tell each step
        /// whether it is being retried.
        /// </summary>
        private bool profileCreated = false;
        private int profileCreationPassCount = 0;
        private bool outlookReady = false;
        private int mailboxReadyPassCount = 0;
        private int outlookCheckPassCount = 0;
        private bool profileSwitched = false;
        private bool transferCompleted = false;

        private void SetupWorker(object sender, DoWorkEventArgs e)
        {
            // Runs on the shared setup worker's thread. Outlook readiness is checked until it
            // passes. Once Outlook is ready, profiles are loaded, a saved source selection is
            // copied into the settings, and the profile is created and made the default. The run
            // then ends in one of three ways: no old profiles, a selection prompt, or a started
            // transfer.
            viewModel.Outlook_Item2Temp_Visible = false;
            if (!profileCreated)
            {
                viewModel.Profile_Item2Temp_Visible = false;
                viewModel.Profile_Item1_Visible = false; // computer is ... checking for existing profile
                viewModel.Profile_Item2_Visible = false; // settings transferred
            }
            // Takes the migration data through its refreshing accessor on every run. The same
            // configSettings object is later saved and passed to the profile steps.
            var clientMigrationData = ClientOperations.RefreshClientMigrationDataInMemory;
            var configSettings = clientMigrationData.MigrationSettings.ConfigurationSettings;

            ClientAppLogging.Log("Do Outlook check and Profile creation", TraceEventType.Verbose);

            if (!outlookReady)
            {
                viewModel.Outlook_Item1_Visible = false;
                viewModel.Outlook_Item2_Visible = false;
                // The Outlook-updates test marker applies only to the first check; later passes
                // clear it.
                if (outlookCheckPassCount > 0)
                {
                    testOutlookUpdates = false; // don't test again
                }
                outlookReady = isOutlookReady(outlookCheckPassCount, testOutlookUpdates);
                outlookCheckPassCount++;
            }
            if (outlookReady)
            {
                viewModel.Text_Profile_Item1_Value = "Checking for existing profiles";
                viewModel.Profile_Item1_Visible = true; // checking for existing profiles
                viewModel.Image_Profile_Item1_Active_Visible = true;
                viewModel.StepsLoadingImage_Visible = true;
                RefreshDisplay(this.ContentGrid);

                ClientAppLogging.Log("SetupWorker check profile/store selections", TraceEventType.Verbose);
                ProfileSelection profileSelection = App.ProfileSelection;
                string issue = string.Empty;
                // Loads the profiles and stores available as a source. A load failure is only
                // logged, and the run carries on with whatever the selection holds.
                bool loadedProfilesAndStores = profileSelection.LoadProfilesAndStores(configSettings, true, out issue, true);
                if (!loadedProfilesAndStores)
                {
                    ClientAppLogging.Log(issue, TraceEventType.Verbose);
                }
                int nonSKProfileCount = profileSelection.profiles.Count;
                ClientAppLogging.Log(String.Format("SetupWorker found {0} non-sk profiles", nonSKProfileCount), TraceEventType.Verbose);
                if (profileSelection.AreProfileAndStoreSettingsSaved)
                {
                    var clientStateData = ClientOperations.ClientStateDataInMemory;
                    // When a saved selection exists and does not match the settings, the saved
                    // profile and store are copied into the settings and written to file, so the
                    // transfer step can read them.
                    if (!(String.IsNullOrEmpty(clientStateData.StoreToMigrate) || (configSettings.SourceStoreName == clientStateData.StoreToMigrate)) || 
                        (!String.IsNullOrEmpty(clientStateData.ProfileToMigrate) && configSettings.SourceStoreName != clientStateData.ProfileToMigrate))
                    {
                        configSettings.SourceProfileName = clientStateData.ProfileToMigrate;
                        configSettings.SourceStoreName = clientStateData.StoreToMigrate;
                        clientMigrationData.SaveDataToFile();
                        ClientAppLogging.Log(String.Format("Save selected source profile '{0}' store '{1}' to migration settings", configSettings.SourceProfileName, configSettings.SourceStoreName), TraceEventType.Verbose);
                    } 
                    else
                    {
                        ClientAppLogging.Log(String.Format("No source profile auto-selected", configSettings.SourceProfileName, configSettings.SourceStoreName), TraceEventType.Verbose);
                    }
                }
                else
                {
                    ClientAppLogging.Log(String.Format("SetupWorker was unable to auto-select source profile"), TraceEventType.Verbose);
                }


                // createProfile receives the pass counter by reference and increments it. Each
                // failed run therefore turns the next message into a retry message and counts
                // toward the log-retrieval limit further down.
                if (!profileCreated)
                {
                    viewModel.StepsLoadingImage_Visible = true;
                    profileCreated = createProfile(clientMigrationData, ref profileCreationPassCount);
                }
                if (profileCreated)
                {
                    // The default switch is tried on each run until it succeeds. Its result only
                    // affects the later result code: GN if the switch succeeded, NS if not.
                    if (!profileSwitched)
                    {
                        viewModel.StepsLoadingImage_Visible = true;
                        profileSwitched = switchProfile(configSettings);
                    }
                    viewModel.StepsLoadingImage_Visible = true;
                    string message = String.Empty;
                    int profileCount = profileSelection.profiles.Count;
                    if (testNoProfiles)
                    {
                        testNoProfiles = false;
                        nonSKProfileCount = 0;
                        ClientAppLogging.Log(String.Format("Take No Profiles Path for Testing"), TraceEventType.Verbose);
                    }
                    // With no old profiles there is nothing to transfer. The final panel is shown,
                    // FinalAction reports G0 and removes the startup entry, and Outlook is
                    // restarted on the new profile.
                    if (profileCount == 0)
                    {
                        viewModel.Text_Profile_Item3_Value = String.Format("No previous profile found. You're good to go!");
                        viewModel.Image_Profile_Item3_Tick_Visible = true;

                        // Success
                        SetFinalPanelSuccessText();
                        viewModel.stackPanelFinalVisible = true;

                        FinalAction(true, "G0");

                        // An open Outlook is closed first and given one second to exit. If it is
                        // still open afterwards it is not reopened; otherwise it is started with
                        // the /profile switch and the new profile name in quotes.
                        if (OutlookProcess.isOutlookOpen())
                        {
                            OutlookProcess.CloseOutlook(false, 35, 3);
                            Thread.Sleep(1000);
                        }
                        if (!OutlookProcess.isOutlookOpen())
                        {
                            ClientAppLogging.Log("Opening Outlook", TraceEventType.Verbose);
                            if (!OutlookProcess.openOutlook(false, String.Format("/profile \"{0}\"", configSettings.ProfileName)))
                            {
                                ClientAppLogging.Log("Unable to open Outlook", TraceEventType.Verbose);
                            }
                        }
                    }
                    else
                    {
                        // Without a saved source profile and store, the user is asked to choose
                        // them. The prompt only queues its UI work and returns true, so the "no
                        // settings transferred" branch runs only when that queuing throws.
                        if (String.IsNullOrEmpty(configSettings.SourceProfileName) || String.IsNullOrEmpty(configSettings.SourceStoreName))
                        {
                            ClientAppLogging.Log(String.Format("Offer to select profile and transfer settings"), TraceEventType.Verbose);
                            bool proceedWithSelection = PromptForSourceProfileStoreSelection(configSettings);
                            if (!proceedWithSelection)
                            {
                                message = "No settings transferred, but your new profile is ready to use.";
                                ClientAppLogging.Log(message, TraceEventType.Verbose);
                                viewModel.Text_Profile_Item3_Value = String.Format(message);
                                viewModel.Image_Profile_Item3_Tick_Visible = true;
                                viewModel.Profile_Item3_Visible = true;

                                // Success
                                SetFinalPanelSuccessText();
                                viewModel.stackPanelFinalVisible = true;

                                FinalAction(false, "GR");
                            }
                        }
                        else
                        {

                            // With a source already chosen, the transfer starts on the migration
                            // worker. If the worker is busy or fails to start, the flow ends as a
                            // success without transferring anything.
                            bool startedMigration = StartTransfer();
                            if (startedMigration)
                            {
                                message = String.Format("Transferring settings from old profile '{0}' store: '{1}'.", configSettings.SourceProfileName, configSettings.SourceStoreName);;
                                ClientAppLogging.Log(message, TraceEventType.Verbose);
                                viewModel.Text_Profile_Item3_Value = String.Format(message);
                                viewModel.Image_Profile_Item3_Active_Visible = true;
                                viewModel.StepsLoadingImage_Visible = true;
                                viewModel.stackPanelStepsVisible = true;
                            }
                            else
                            {
                                message = "Your new profile is ready to use.";
                                ClientAppLogging.Log(message, TraceEventType.Verbose);
                                viewModel.Text_Profile_Item3_Value = String.Format(message);
                                viewModel.Image_Profile_Item3_Tick_Visible = true;
                                viewModel.StepsLoadingImage_Visible = false;
                                // Success
                                SetFinalPanelSuccessText();
                                viewModel.stackPanelFinalVisible = true;
                                string logResultCode = profileSwitched ? "GN" : "NS"; // we passed
                                FinalAction(true, logResultCode); 
                            }
                        }
                    }
                    RefreshDisplay(this.ContentGrid);
                }
                else
                {
                    // Profile creation failed on this run. Log retrieval is started while fewer
                    // than three attempts have been made: after pass 1 or 2 both flags are true,
                    // and from pass 3 on they are false. The code string carries the count, for
                    // example "P2".
                    const int maxTriesForRetrievalOnFailure = 3;
                    bool initiateLogRetrieval = profileCreationPassCount < maxTriesForRetrievalOnFailure;

                    ClientOperations.CompleteLogRetrieval(App.emailAddressForLogging, String.Format("P{0}", profileCreationPassCount), initiateLogRetrieval, initiateLogRetrieval);
                }
            }
            ClientAppLogging.Log(String.Format("Exiting SetupWorker"), TraceEventType.Verbose);
        }

        private static void RunDesktopSetup()
        {
            // Starts the external desktop setup with no arguments. The flag is set whether or not
            // the process launched, so a waiting setup thread always resumes after the click.
            StringBuilder problemResults = new StringBuilder();
            bool wasRun = DesktopSetupProcess.start("", ref problemResults);
            if (!wasRun)
            {
                ClientAppLogging.Log("The Desktop Setup process didn't launch", TraceEventType.Verbose);
            }
            else
            {
                ClientAppLogging.Log("The Desktop Setup process was run and closed", TraceEventType.Verbose);
            }
            ranDesktopSetup = true;
        }

        private void SetFinalPanelSuccessText()
        {
        }

        /// <summary>
        /// Test hooks. Typing the matching marker text into the email box sets the flag (see
        /// CheckMailboxAndPassword), and the step that reads a flag clears most of them after one
        /// use.
        /// </summary>
        private bool testOutlookUpdates = false;
        private string testOutlookUpdatesString = "Test Outlook Updates";
        private bool testNoOutlook = false;
        private string testNoOutlookString = "Test No Outlook";

        private bool isOutlookReady(int passCount, bool testFailure = false)
        {
            // Runs on the setup thread. It returns true once the version checks agree, even if
            // updates still seem needed after Desktop Setup. It returns false when no supported
            // Outlook is found or when the two version sources disagree. Each outcome reports a
            // log-retrieval code: NO, MO, MV.x.y or UP.
            bool outlookIsReady = false;


            this.Dispatcher.Invoke(new MethodInvoker(() =>
            {
                viewModel.Chevron_Outlook_Active_Visible = true;
                viewModel.Text_Outlook_Item1_Value = "Checking that your Outlook is up-to-date";
                viewModel.Outlook_Item1_Visible = true;
                viewModel.Image_Outlook_Item1_Active_Visible = true;
                RefreshDisplay(this.ContentGrid);
                ClientAppLogging.Log("Mailbox and password validated and now checking Outlook", TraceEventType.Verbose);
            }));
            // Pauses so the "checking" row stays visible before the result replaces it. The same
            // 1.5-second pause comes before each later check.
            Thread.Sleep(1500);





            bool isOutlookSupported = ClientOperations.IsSupportedOutlookInstalled(false);
            if (testNoOutlook)
            {
                testNoOutlook = false;
                isOutlookSupported = false;
                ClientAppLogging.Log(String.Format("Take No Outlook Path for testing"), TraceEventType.Verbose);
            }
            if (!isOutlookSupported)
            {
                this.Dispatcher.Invoke(new MethodInvoker(() =>
                {
                    ClientAppLogging.Log("MainPage: Unsupported or no Outlook.", TraceEventType.Verbose);
                    viewModel.SettingsDialogMenuItem_Enabled = false;
                    // The state is set only when it is not already OutlookNotFound.
                    if (App.state != BravoTro.MigrationAssistant.Common.Constants.ApplicationConstants.SKOAStates.OutlookNotFound)
                    {
                        (Application.Current as App).SetAppState(BravoTro.MigrationAssistant.Common.Constants.ApplicationConstants.SKOAStates.OutlookNotFound);
                    }

                    viewModel.Outlook_Item1_Visible = false;
                    viewModel.Image_Outlook_Item1_Alert_Visible = true;
                    if (passCount == 0) // Just tell the user at first run
                    {
                        viewModel.Text_Outlook_Item1a_Value = Properties.Resources.MainPage_NoSupportedOutlook;
                    }
                    else // Don't be quite so firm with the user on subsequent runs as it may just be a perspective difference
                    {
                        viewModel.Text_Outlook_Item1a_Value = Properties.Resources.MainPage_StillNoSupportedOutlook;
                    }
                    viewModel.Text_Outlook_Item1b_Value = Properties.Resources.MainPage_ThisToolCanOnlyUpdateAVersionOfOutlook;
                    viewModel.Outlook_Item1ab_Visible = true;
                    viewModel.Text_Outlook_Item2a_Value = Properties.Resources.MainPage_WantToUseOutlookWithThisEmailAddress;
                    viewModel.Text_Outlook_Item2b_Value = Properties.Resources.MainPage_OurUpgradeSpecialistsAreHappyToHelp;
                    viewModel.Outlook_Item2ab_Visible = true;


                    viewModel.Text_Outlook_Item3a_Value = Properties.Resources.MainPage_RatherLogIntoYourEmailAccountFromTheWeb;
                    viewModel.Text_Outlook_Item3b_Value = Properties.Resources.MainPage_LogInAndBookmark;
                    string domain = DomainFromEmailAddress(_previous_emailaddressinput);
                    viewModel.Text_Outlook_Item3c_Value = String.Format("email.{0}", domain);
                    viewModel.Text_Outlook_Item3Link_Value = String.Format("https://email.{0}", domain);
                    if (!String.IsNullOrEmpty(domain))
                    {
                        viewModel.Outlook_Item3ab_Visible = true;
                    }

                    viewModel.Image_Outlook_Item2_Alert_Visible = false;
                    viewModel.Outlook_Item2Temp_Visible = false;
                    viewModel.OutlookInstalledButton_Visible = false;
                    viewModel.NoOutlookExitButton_Visible = false;
                    RefreshDisplay(this.ContentGrid);

                }));
                ClientOperations.CompleteLogRetrieval(App.emailAddressForLogging, "NO", true, true);

            }
            else
            {
                // Two sources are compared: the version reported through the Redemption library
                // and the version found in the registry. An empty Redemption result is treated as
                // a broken or duplicated installation.
                string redemptionOutlookVersion = MigrationEngineProxy.GetOutlookVersionViaRedemption();
                string registryOutlookVersion = OfficeHelper.OutlookVersion;
                if (String.IsNullOrEmpty(redemptionOutlookVersion))
                {
                    string issue = String.Format("Registry scan detected Office version: '{0}'  Outlook: '{1}' while Redemption did not detect Outlook",
                        OfficeHelper.OfficeVersion, registryOutlookVersion);
                    ClientAppLogging.Log(issue, TraceEventType.Warning);
                    this.Dispatcher.Invoke(new MethodInvoker(() =>
                    {
                        viewModel.Text_Outlook_Item1_Value = "There seems to be multiple versions of Outlook or there is a problem with the Outlook installation.";
                        viewModel.Outlook_Item1_Visible = true;
                        viewModel.Image_Outlook_Item1_Alert_Visible = true;
                        viewModel.Text_Outlook_Item2_Value = "Please uninstall any old versions of Outlook, reboot your PC, and then start Outlook before continuing setup.";
                        viewModel.Outlook_Item2_Visible = true;
                        viewModel.Image_Outlook_Item2_Alert_Visible = true;
                        viewModel.OutlookInstalledButton_Visible = true;
                        RefreshDisplay(this.ContentGrid);
                    }));
                    ClientOperations.CompleteLogRetrieval(App.emailAddressForLogging, "MO", true, true);
                }
                else if (!AreVersionsSame(redemptionOutlookVersion, registryOutlookVersion))
                {
                    // Versions that differ in their major number, as judged by AreVersionsSame,
                    // also count as a conflict. The reported code is MV followed by both major
                    // versions.
                    string issue = String.Format("Registry scan detected Office version: '{0}'  Outlook: '{1}' while Redemption detected Outlook version: '{2}'",
                        OfficeHelper.OfficeVersion, registryOutlookVersion, redemptionOutlookVersion);
                    ClientAppLogging.Log(issue, TraceEventType.Warning);
                    this.Dispatcher.Invoke(new MethodInvoker(() =>
                    {
                        viewModel.Text_Outlook_Item1_Value = "There seem to be multiple versions of Outlook or there is a problem with the Outlook installation.";
                        viewModel.Outlook_Item1_Visible = true;
                        viewModel.Image_Outlook_Item1_Alert_Visible = true;
                        viewModel.Text_Outlook_Item2_Value = "Please uninstall any old versions of Outlook, reboot your PC, and then start Outlook before continuing setup.";
                        viewModel.Outlook_Item2_Visible = true;
                        viewModel.Image_Outlook_Item2_Alert_Visible = true;
                        viewModel.OutlookInstalledButton_Visible = true;
                        RefreshDisplay(this.ContentGrid);
                    }));
                    ClientOperations.CompleteLogRetrieval(App.emailAddressForLogging, String.Format("MV.{0}.{1}", OfficeHelper.OutlookMajorVersion(redemptionOutlookVersion), OfficeHelper.OutlookMajorVersion(registryOutlookVersion)), true, true);
                }
                else
                {
                    string issue = String.Format("Registry scan verified Office version: '{0}' and Outlook: '{1}' are consistent with Redemption Outlook version: '{2}'",
                        OfficeHelper.OfficeVersion, registryOutlookVersion, redemptionOutlookVersion);
                    ClientAppLogging.Log(issue, TraceEventType.Verbose);

                    this.Dispatcher.Invoke(new MethodInvoker(() =>
                    {
                        viewModel.Text_Outlook_Item1_Value = Properties.Resources.Chev_Outlook_Version_Is_Supported; // outlook version supported
                        viewModel.Outlook_Item1_Visible = true; // Telling the user we will do another couple of things for Outlook (checking for updates, or no update required)
                        viewModel.Image_Outlook_Item1_Tick_Visible = true;

                        viewModel.Text_Outlook_Item2_Value = "Checking for any missing service packs or patches.";
                        viewModel.Outlook_Item2_Visible = true;
                        viewModel.Outlook_Item2Temp_Visible = false;
                        viewModel.OutlookInstalledButton_Visible = false;
                        viewModel.NoOutlookExitButton_Visible = false;
                        viewModel.Image_Outlook_Item2_Active_Visible = true;
                        RefreshDisplay(this.ContentGrid);
                    }));
                    Thread.Sleep(1500);

                    // Both the need for an update and any missing patch are checked against the
                    // Redemption version. The test marker can force the update path once.
                    bool updateRequired = ClientOperations.DoesOutlookNeedUpdating(redemptionOutlookVersion);
                    string missingPatchDescription = String.Empty;
                    bool patchMissing = OfficeHelper.IsPatchMissing(redemptionOutlookVersion, ref missingPatchDescription);
                    if (testOutlookUpdates)
                    {
                        updateRequired = true;
                        testOutlookUpdates = false;
                        ClientAppLogging.Log(String.Format("Take Outlook Needs Update Path for testing"), TraceEventType.Verbose);
                    }
                    if (updateRequired || patchMissing)
                    {
                        ClientAppLogging.Log(missingPatchDescription, TraceEventType.Verbose);

                        if (updateRequired)
                        {
                            // missing service pack for Outlook
                            missingPatchDescription = String.Format("Outlook version '{0} requires a service pack", redemptionOutlookVersion);
                            ClientAppLogging.Log(missingPatchDescription, TraceEventType.Verbose);
                        }
                        // Resetting the flag before showing the button makes the loop below wait
                        // for a new click, even if setup was run earlier.
                        ranDesktopSetup = false;

                        this.Dispatcher.Invoke(new MethodInvoker(() =>
                            {
                                viewModel.Outlook_Item1_Visible = true;
                                viewModel.Text_Outlook_Item1_Value = "There appears to be an update needed to connect Outlook to Office 365. " + missingPatchDescription;
                                viewModel.Image_Outlook_Item1_Alert_Visible = true;
                                viewModel.Outlook_Item2_Visible = true;
                                viewModel.Text_Outlook_Item2_Value = "Please click 'Open Office Setup' to run Office 365 Desktop Setup. After it says Outlook is ready, close the setup and we'll complete the connection to your new mailbox.";
                                viewModel.Image_Outlook_Item2_Active_Visible = false;
                                viewModel.Profile_Item2Temp_Visible = true;
                                viewModel.RunDesktopSetupButton_Visible = true;
                                RefreshDisplay(this.ContentGrid);
                            }));

                        // Blocks the setup thread, polling once a second, until
                        // RunDesktopSetupButton_Click runs. The loop has no timeout.
                        while (!ranDesktopSetup)
                        {
                            Thread.Sleep(1000);
                        }

                        // After setup the checks are repeated. Both outcomes set outlookIsReady;
                        // they differ only in the message and icon shown.
                        updateRequired = ClientOperations.DoesOutlookNeedUpdating(redemptionOutlookVersion);
                        missingPatchDescription = String.Empty;
                        patchMissing = OfficeHelper.IsPatchMissing(redemptionOutlookVersion, ref missingPatchDescription);
                        if (updateRequired || patchMissing)
                        {

                            outlookIsReady = true;

                            this.Dispatcher.Invoke(new MethodInvoker(() =>
                            {
                                viewModel.Text_Outlook_Item1_Value = String.Format("Outlook {0} appears to still need updates to work with Office 365", OfficeHelper.OutlookYearString(redemptionOutlookVersion));
                                viewModel.Image_Outlook_Item1_Question_Visible = true;
                                viewModel.OutlookInstalledButton_Visible = false;
                                viewModel.Text_Outlook_Item2_Value = "Since you have completed the Desktop Setup, we'll move ahead";
                                viewModel.Outlook_Item2_Visible = true;
                                viewModel.Image_Outlook_Item2_Tick_Visible = true;
                                RefreshDisplay(this.ContentGrid);
                            }));
                        }
                        else
                        {
                            outlookIsReady = true;
                            this.Dispatcher.Invoke(new MethodInvoker(() =>
                            {
                                viewModel.Text_Outlook_Item1_Value = Properties.Resources.Chev_Outlook_Version_Is_Supported; // outlook version supported
                                viewModel.Outlook_Item1_Visible = true; // Telling the user we will do another couple of things for Outlook (checking for updates, or no update required)
                                viewModel.Image_Outlook_Item1_Tick_Visible = true;
                                viewModel.Text_Outlook_Item2_Value = "Outlook is ready to use with Office 365";
                                viewModel.OutlookInstalledButton_Visible = false;
                                viewModel.Outlook_Item2_Visible = true;
                                viewModel.Image_Outlook_Item2_Tick_Visible = true;
                                RefreshDisplay(this.ContentGrid);
                            }));

                        }
                        ClientOperations.CompleteLogRetrieval(App.emailAddressForLogging, String.Format("UP"), true, true);
                    }
                    else
                    {
                        outlookIsReady = true;
                        this.Dispatcher.Invoke(new MethodInvoker(() =>
                        {
                            viewModel.Text_Outlook_Item2_Value = "Outlook is ready to use with Office 365";
                            viewModel.OutlookInstalledButton_Visible = false;
                            viewModel.Outlook_Item2_Visible = true;
                            viewModel.Image_Outlook_Item2_Tick_Visible = true;
                            RefreshDisplay(this.ContentGrid);
                        }));
                    }
                }
            }

            passCount++;

            return outlookIsReady;
        }

        /// <summary>
        /// Store the email address and password pair to Windows Credential Manager;
        /// </summary>
        /// <param name="emailAddress">The email address.</param>
        /// <param name="password">The new password.</param>
        /// <param name="outlookMajorVersion">The Outlook major version.</param>
        /// <param name="writeover">Whether an existing entry is overwritten.</param>
        /// <param name="reason">The reason when the password could not be set.</param>
        /// <returns>A boolean indicating success or not.</returns>
        public static bool SetPasswordForEmail(string emailAddress, string password, string outlookMajorVersion, bool writeover, ref string reason)
        {
            ClientCredManager ccm = new ClientCredManager();
            return ccm.SetPassword(emailAddress, password, outlookMajorVersion, writeover, ref reason);
        }

        bool testProfileCreationFailure = false;
        string testProfileCreationFailureString = "Test Profile Creation Failure";
        private bool testNoProfiles = false;
        private string testNoProfilesString = "Test No Profiles";

        private bool createProfile(ClientMigrationData migData, ref int passCount)
        {
            // Runs on the setup thread. passCount is the caller's counter, passed by reference and
            // incremented on every return, so the first call sees 0 and any retry sees 1 or more.
            string message = "Creating an Outlook profile for your new mailbox";
            if (passCount > 0)
            {
                message = "Trying again to create an Outlook profile";
            }
            ClientAppLogging.Log(message, TraceEventType.Verbose);

            this.Dispatcher.Invoke(new MethodInvoker(() =>
            {
                viewModel.Text_Profile_Item1_Value = message; // computer is ... checking for existing profile
                viewModel.Profile_Item1_Visible = true; // computer is ... checking for existing profile
                viewModel.Image_Profile_Item1_Active_Visible = true;
                viewModel.Chevron_Profile_Active_Visible = true;
                viewModel.StepsLoadingImage_Visible = true;
                RefreshDisplay(this.ContentGrid);
            }));
            Thread.Sleep(1500);

            bool setupProfileResult = false;
            string errorStr = string.Empty;
            ConfigurationSettings configSettings = migData.MigrationSettings.ConfigurationSettings;

            // Test Setup using ClientCredManager which will be used only for migration Profile use
            bool outlookAutomatesProfileCreation = true;
            // Writes the account password to Windows Credential Manager, overwriting any existing
            // entry, before the profile is built. A reason containing "Exists" is logged as
            // already stored; any other failure is logged, and profile creation continues anyway.
            if (outlookAutomatesProfileCreation)
            {
                string reason = string.Empty;
                ClientAppLogging.Log("Add password to credentials manager for this user prior to configuring profile", TraceEventType.Verbose);
                string outlookMajorVersion = OfficeHelper.OutlookMajorVersion();
                bool success = SetPasswordForEmail(configSettings.EmailAddress365, configSettings.Password365, outlookMajorVersion, true, ref reason);
                if (!success)
                {
                    if (reason.Contains("Exists"))
                    {
                        ClientAppLogging.Log(String.Format("Credentials manager already has password for this account {0}", configSettings.EmailAddress365), TraceEventType.Verbose);
                    }
                    else
                    {
                        ClientAppLogging.Log("Could not set the credentials manager password for this user prior to configuring profile. " + reason, TraceEventType.Verbose);
                    }
                }
            }
            // The failure test marker skips the real call and sets a network-style error string.
            // That string matches none of the specific substrings, so it falls into the generic
            // branches below.
            if (testProfileCreationFailure)
            {
                testProfileCreationFailure = false;
                ClientAppLogging.Log(String.Format("Take Profile Creation Failure Path for testing"), TraceEventType.Verbose);
                errorStr = "MAPI_E_NETWORK_ERROR";
            }
            else
            {
                // Returns true on success and fills errorStr by reference on failure. The branches
                // below classify that text.
                setupProfileResult = GarleRix.ClientActions.SetupProfile(migData, ref errorStr);
            }
            // Failures are classified by substrings of errorStr in this order: the specific
            // COMException code, any COMException, "CLS", then a repeated attempt, then a first
            // attempt. The specific-code test must stay ahead of the general COMException test,
            // which would otherwise catch it.
            if (setupProfileResult)
            {

                this.Dispatcher.Invoke(new MethodInvoker(() =>
                {
                    CommandManager.InvalidateRequerySuggested(); // Marks command sources, such as menu items or toolbar buttons, as requiring query status
                    // computer is ...
                    viewModel.Text_Profile_Item1_Value = String.Format("The new profile is ready.", configSettings.ProfileName); // new profile is setup
                    viewModel.Profile_Item1_Visible = true; 
                    viewModel.Image_Profile_Item1_Tick_Visible = true;
                    RefreshDisplay(this.ContentGrid);
                }));
            }
            else if (errorStr.Contains("COMException") && errorStr.Contains("0x800706D3"))
            {
                this.Dispatcher.Invoke(new MethodInvoker(() =>
                {
                    // computer is ...
                    viewModel.Text_Profile_Item1_Value = "Automatic profile creation encountered conflicting Outlook versions.";
                    viewModel.Profile_Item1_Visible = true;
                    viewModel.Image_Profile_Item1_Alert_Visible = true;
                    viewModel.Text_Profile_Item2_Value = "Please remove old Outlook, reboot, and try again.";
                    viewModel.Profile_Item2_Visible = true;
                    viewModel.Image_Profile_Item2_Alert_Visible = true;
                    viewModel.Profile_Item2Temp_Visible = true;
                    viewModel.RetryProfileButton_Visible = true;
                    viewModel.StepsLoadingImage_Visible = false;
                    RefreshDisplay(this.ContentGrid);
                }));
            }
            else if (errorStr.Contains("COMException"))
            {
                this.Dispatcher.Invoke(new MethodInvoker(() =>
                {
                    // computer is ...
                    viewModel.Text_Profile_Item1_Value = "Automatic profile creation failed due to a system error.";
                    viewModel.Profile_Item1_Visible = true;
                    viewModel.Image_Profile_Item1_Alert_Visible = true;
                    viewModel.Text_Profile_Item2_Value = "Please reboot and try again or follow instructions for setting up Outlook at https://support.example/help/article/8902/outlook-set-up-office-365-email";
                    viewModel.Profile_Item2_Visible = true;
                    viewModel.Image_Profile_Item2_Alert_Visible = true;
                    viewModel.Profile_Item2Temp_Visible = true;
                    viewModel.RetryProfileButton_Visible = true;
                    viewModel.StepsLoadingImage_Visible = false;
                    RefreshDisplay(this.ContentGrid);
                }));
            }
            else if (errorStr.Contains("CLS"))
            {
                this.Dispatcher.Invoke(new MethodInvoker(() =>
                {
                    // computer is ...
                    viewModel.Text_Profile_Item1_Value = "Automatic profile creation failed due to an Outlook conflict.";
                    viewModel.Profile_Item1_Visible = true;
                    viewModel.Image_Profile_Item1_Alert_Visible = true;
                    viewModel.Text_Profile_Item2_Value = "Please follow instructions for setting up Outlook at https://support.example/help/article/8902/outlook-set-up-office-365-email";
                    viewModel.Profile_Item2_Visible = true;
                    viewModel.Image_Profile_Item2_Alert_Visible = true;
                    viewModel.Profile_Item2Temp_Visible = true;
                    viewModel.RetryProfileButton_Visible = true;
                    viewModel.StepsLoadingImage_Visible = false;
                    RefreshDisplay(this.ContentGrid);
                }));
            }
            else if (passCount > 0)
            {
                // A repeated failure with no recognised text shows manual setup instructions and
                // the retry button.
                this.Dispatcher.Invoke(new MethodInvoker(() =>
                {
                    // computer is ...
                    viewModel.Text_Profile_Item1_Value = "Automatic profile creation failed.";
                    viewModel.Profile_Item1_Visible = true;
                    viewModel.Image_Profile_Item1_Alert_Visible = true;
                    viewModel.Text_Profile_Item2_Value = "Please follow instructions for setting up Outlook at https://support.example/help/article/8902/outlook-set-up-office-365-email";
                    viewModel.Profile_Item2_Visible = true;
                    viewModel.Image_Profile_Item2_Alert_Visible = true;
                    viewModel.Profile_Item2Temp_Visible = true;
                    viewModel.RetryProfileButton_Visible = true;
                    viewModel.StepsLoadingImage_Visible = false;
                    RefreshDisplay(this.ContentGrid);
                }));
            }
            else
            {
                // A first failure with no recognised text offers Desktop Setup instead and blocks
                // the setup thread until the button is clicked. The method still returns false
                // afterwards, so SetupWorker records the failed pass and ends the run.
                ranDesktopSetup = false;

                this.Dispatcher.Invoke(new MethodInvoker(() =>
                {
                    // computer is ...
                    viewModel.Text_Profile_Item1_Value = "There appears to be a problem connecting Outlook to Office 365";
                    viewModel.Profile_Item1_Visible = true;
                    viewModel.Image_Profile_Item1_Alert_Visible = true;
                    viewModel.Profile_Item2_Visible = true;
                    viewModel.Image_Profile_Item2_Active_Visible = false;
                    viewModel.Text_Profile_Item2_Value = "Please click 'Open Office Setup' to run Office 365 Desktop Setup. After it says Outlook is ready, close the setup and we'll complete the connection to your new mailbox.";
                    viewModel.Image_Profile_Item2_Alert_Visible = true;
                    viewModel.Profile_Item2Temp_Visible = true;
                    viewModel.RunDesktopSetupButton_Visible = true;
                    viewModel.StepsLoadingImage_Visible = false;

                    RefreshDisplay(this.ContentGrid);
                }));
                while (!ranDesktopSetup)
                {
                    Thread.Sleep(1000);
                }
            }
            passCount++;
            return setupProfileResult;
        }

        private bool switchProfile(ConfigurationSettings configSettings)
        {
            // Marks the second profile row as busy, then asks the proxy to make the new profile
            // the default by name. The result only chooses the message and icon, and it is
            // returned to SetupWorker.
            this.Dispatcher.Invoke(new MethodInvoker(() =>
            {
                viewModel.Text_Profile_Item2_Value = "Setting new profile as default"; // new profile is setup
                viewModel.Profile_Item2_Visible = true;
                viewModel.Image_Profile_Item2_Active_Visible = true;
                viewModel.StepsLoadingImage_Visible = true;
                RefreshDisplay(this.ContentGrid);
            }));
            Thread.Sleep(1500);

            bool wasAlreadyDefault = false;
            string msg = "";
            bool profileMadeDefault = MigrationEngineProxy.MakeProfileDefaultByName(configSettings.ProfileName, ref msg, ref wasAlreadyDefault);

            this.Dispatcher.Invoke(new MethodInvoker(() =>
            {
                if (profileMadeDefault)
                {
                    viewModel.Text_Profile_Item1_Value = String.Format("The new profile is ready", configSettings.ProfileName); // new profile is setup
                    viewModel.Text_Profile_Item2_Value = String.Format("It will be the default profile when Outlook opens"); // new profile is setup
                    viewModel.Image_Profile_Item2_Tick_Visible = true;
                }
                else
                {
                    viewModel.Text_Profile_Item2_Value = "The new profile could not be set as default"; // new profile is setup
                    viewModel.Image_Profile_Item2_Alert_Visible = true;
                }
                viewModel.Profile_Item2_Visible = true;
                viewModel.StepsLoadingImage_Visible = false;
                RefreshDisplay(this.ContentGrid);
            }));

            return profileMadeDefault;
        }

        /// <summary>
        /// Call backend worker thread to validate the o365 credentials entered by the user
        /// </summary>
        private void CheckMailboxAndPassword()
        {
            // Runs on the UI thread from the Next command. It checks the inputs, extracts test
            // markers and starts the password worker only when every check passes.
            if ((this.ShowPassword.IsChecked != null) && (bool)this.ShowPassword.IsChecked)
            {
                // the user has selected to NOT mask the password preview, the password entered by the user should be the clear one
                PasswordInput.Password = PasswordInputClear.Text;
            }
            // A blank or whitespace-only email is rejected first, then a blank password, without
            // starting the worker.
            if (String.IsNullOrEmpty(EmailAddressInput.Text) || (String.IsNullOrEmpty(EmailAddressInput.Text.Trim())))
            {
                InvalidLoginText.Text = "Please enter your email address";
                InvalidLogin.Visibility = Visibility.Visible;
            }
            else
            if (String.IsNullOrEmpty(PasswordInput.Password) || (String.IsNullOrEmpty(PasswordInput.Password.Trim())))
            {
                // the password is empty, show error validation message
                InvalidLoginText.Text = Properties.Resources.InvalidLogin_Please_enter_a_password;
                InvalidLogin.Visibility = Visibility.Visible;

            }
            else
            {
                _previous_emailaddressinput = EmailAddressInput.Text.Trim();
                if (_previous_emailaddressinput.Contains(testOutlookUpdatesString))
                {
                    _previous_emailaddressinput = _previous_emailaddressinput.Replace(testOutlookUpdatesString, "");
                    testOutlookUpdates = true;
                }
                if (_previous_emailaddressinput.Contains(testNoOutlookString))
                {
                    _previous_emailaddressinput = _previous_emailaddressinput.Replace(testNoOutlookString, "");
                    testNoOutlook = true;
                }
                if (_previous_emailaddressinput.Contains(testNoProfilesString))
                {
                    _previous_emailaddressinput = _previous_emailaddressinput.Replace(testNoProfilesString, "");
                    testNoProfiles = true;
                }
                if (_previous_emailaddressinput.Contains(testProfileCreationFailureString))
                {
                    _previous_emailaddressinput = _previous_emailaddressinput.Replace(testProfileCreationFailureString, "");
                    testProfileCreationFailure = true;
                }
                if (_previous_emailaddressinput.Contains(testTransferFailureString))
                {
                    _previous_emailaddressinput = _previous_emailaddressinput.Replace(testTransferFailureString, "");
                    testTransferFailure = true;
                }
                if (_previous_emailaddressinput.Contains(testNoAuthorizationString))
                {
                    _previous_emailaddressinput = _previous_emailaddressinput.Replace(testNoAuthorizationString, "");
                    testNoAuthorization = true;
                }
                if (_previous_emailaddressinput.Contains(testBypassAuthorizationString))
                {
                    _previous_emailaddressinput = _previous_emailaddressinput.Replace(testBypassAuthorizationString, "");
                    testBypassAuthorization = true;
                }
                if (_previous_emailaddressinput.Contains(useAltAuthorizationString))
                {
                    _previous_emailaddressinput = _previous_emailaddressinput.Replace(useAltAuthorizationString, "");
                    useAltAuthorization = true;
                }
                // The password is trimmed here and again in the worker. Apart from the marker
                // handling, the only format check on the address is that it contains "@".
                string passwordEntry = PasswordInput.Password.Trim();
                if (!_previous_emailaddressinput.Contains("@"))
                {
                    InvalidLoginText.Text = "Please enter your full email address e.g. 'john@example.com'";
                    InvalidLogin.Visibility = Visibility.Visible;
                }
                else
                {
                    try
                    {
                        // The shared password worker runs one validation at a time. While it is
                        // busy the user sees the busy message and the Next button is shown again.
                        if (!PasswordBgWorker.IsBusy)
                        {

                            viewModel.PasswordLoadingImage_Visible = true;
                            InvalidLogin.Visibility = Visibility.Hidden;
                            validLogin.Visibility = Visibility.Hidden;
                            // The address and password travel in WorkerEventArgs, so the worker
                            // reads them from e.Argument rather than from the controls.
                            MainPage.WorkerEventArgs args = new MainPage.WorkerEventArgs()
                            {
                                EmailAddress = _previous_emailaddressinput,
                                PasswordEntry = passwordEntry
                            };
                            // call the bgworker to validate and save user credentials (ansynchronously)
                            PasswordBgWorker.RunWorkerAsync(args);
                        }
                        else
                        {
                            NextButton.IsEnabled = true;
                            NextButton.Visibility = Visibility.Visible;

                            // the bgworker thread fails to start, returning error message
                            InvalidLoginText.Text = Properties.Resources.InvalidLogin_Server_is_busy_wait_a_minute_and_please_try_again;
                            InvalidLogin.Visibility = Visibility.Visible;
                            validLogin.Visibility = Visibility.Hidden;
                        }
                    }
                    catch (Exception ex)
                    {
                        ClientAppLogging.Log("Exception occurred on validating the user dest password", ex, TraceEventType.Error, 2600002);
                    }
                }
            }
        }

        /// <summary>
        /// check if the provided o365 credentials are valid
        /// </summary>
        private void bgPasswordWorker_ValidateAndSavePassword(object sender, DoWorkEventArgs e)
        {
            try
            {

                // Runs on the shared password worker's thread. Settings are created if missing,
                // then filled with the trimmed address (used as both email and user name) and the
                // password. They are checked by autodiscovery and an authorization call, and saved
                // only when both pass. Every failure path makes InvalidLogin visible, and the
                // completion handler reads that as the outcome.
                MainPage.WorkerEventArgs args = e.Argument as MainPage.WorkerEventArgs;

                var clientMigrationData = ClientOperations.ClientMigrationDataInMemory;

                if (clientMigrationData.MigrationSettings == null)
                {
                    clientMigrationData.MigrationSettings = new UserMigrationSettings();
                    clientMigrationData.MigrationSettings.ConfigurationSettings = new ConfigurationSettings();
                }


                ConfigurationSettings configSettings = clientMigrationData.MigrationSettings.ConfigurationSettings;

                configSettings.Password365 = args.PasswordEntry.Trim();
                string emailAddress = args.EmailAddress.Trim();
                configSettings.EmailAddress365 = emailAddress.Trim();
                configSettings.UserName365 = emailAddress.Trim();
                // Validate the password 
                string reason = "";
                Exception ex = new Exception();
                DetailedResults result = (Application.Current as App).DetailedDialogActionResults;

                // Test the mailbox/password
                ClientAppLogging.Log("bgPasswordWorker checking password", TraceEventType.Verbose);
                // Autodiscovery writes ServerURL and ProxyServer into the settings by reference
                // and returns a reason on failure.
                bool isVerified = ClientAutodiscover.RetrieveAutodiscovery(configSettings.UserName365, configSettings.Password365, configSettings.EmailAddress365, false, ref configSettings.ServerURL, ref configSettings.ProxyServer, out reason, out ex);
                bool authorized = false;
                if (isVerified)
                {
                    ClientAppLogging.Log("Mailbox and password good. Check authorization.", TraceEventType.Verbose);
                    // The test flags are checked in this order. Bypass forces success and is not
                    // cleared. No-authorization forces one failure. The alternate flag checks a
                    // fixed test account instead of the user's own.
                    if (testBypassAuthorization)
                    {
                        authorized = true;
                        ClientAppLogging.Log("Bypass Authorization path", TraceEventType.Verbose);
                    }
                    else if (testNoAuthorization)
                    {
                        testNoAuthorization = false;
                        authorized = false;
                        ClientAppLogging.Log("Take No Authorization path for testing", TraceEventType.Verbose);
                    }
                    else if (useAltAuthorization)
                    {
                        authorized = ClientOperations.IsAuthorizedForOutlookSetupAssistant("authtest@example.com", "PLACEHOLDER_PASSWORD", ref reason);
                    }
                    else
                    {
                        authorized = ClientOperations.IsAuthorizedForOutlookSetupAssistant(configSettings.EmailAddress365, configSettings.Password365, ref reason);
                    }
                    if (authorized)
                    {
                        // The profile name gets a random suffix from 0 to 99998, because Next's
                        // upper bound is exclusive, seeded from the current millisecond. The
                        // profile options below are fixed, and the entered address also becomes
                        // the source address.
                        int rnd = new Random(DateTime.UtcNow.Millisecond).Next(99999);
                        configSettings.ProfileName = String.Format("ZentaFen_O365_{0}", rnd);
                        configSettings.CreateProfileWithNoCacheMode = false;
                        configSettings.ExtractADPassword365 = false;
                        configSettings.UsePasswordAPI = false;
                        configSettings.UseExistingSessionOnDestination = false;
                        configSettings.SourceEmailAddress = configSettings.EmailAddress365;
                        clientMigrationData.SaveDataToFile();

                        App.emailAddressForLogging = configSettings.EmailAddress365;

                        ClientAppLogging.Log("bgPasswordWorker completed saving settings", TraceEventType.Verbose);
                    }
                    else
                    {
                        ClientAppLogging.Log("Authorization failed: " + reason, TraceEventType.Warning);
                        result.AddOrUpdate("Reason", reason);
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            validLogin.Visibility = Visibility.Hidden;
                            InvalidLoginText.Text = reason;
                            InvalidLogin.Visibility = Visibility.Visible;
                        }));
                    }
                }
                else if (reason.Contains("501") || reason.Contains("503"))
                {
                    // Reasons containing 501 or 503 get a try-again message. Any other failure
                    // tells the user the password was wrong or could not be validated.
                    ClientAppLogging.Log("Mailbox and password validation failed. " + reason, TraceEventType.Warning);
                    result.AddOrUpdate("Reason", reason);
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        validLogin.Visibility = Visibility.Hidden;
                        InvalidLoginText.Text = Properties.Resources.Password_could_not_be_validated_Please_try_again;
                        InvalidLogin.Visibility = Visibility.Visible;
                    }));
                }
                else
                {
                    ClientAppLogging.Log("Mailbox and password validation failed. " + reason, TraceEventType.Warning);
                    result.AddOrUpdate("Reason", reason);
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        validLogin.Visibility = Visibility.Hidden;
                        InvalidLoginText.Text = Properties.Resources.InvalidLogin_Password_was_incorrect_or_could_not_be_validated;
                        InvalidLogin.Visibility = Visibility.Visible;
                    }));
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception: Mailbox and password validation failed", ex , TraceEventType.Error, 7575757);
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    validLogin.Visibility = Visibility.Hidden;
                    InvalidLoginText.Text = Properties.Resources.InvalidLogin_Server_is_busy_wait_a_minute_and_please_try_again;
                    InvalidLogin.Visibility = Visibility.Visible;
                }));
            }
            // Runs on every path, including after exceptions. It hides the spinner and asks WPF to
            // re-query command states, then the pass counter is incremented.
            this.Dispatcher.Invoke(new MethodInvoker(() =>
            {
                CommandManager.InvalidateRequerySuggested();
                viewModel.PasswordLoadingImage_Visible = false;
            }));
            mailboxReadyPassCount++;
        }

        /// <summary>
        /// update the screen depends on the result returned
        /// </summary>
        private void _bgPasswordWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs on the UI thread after DoWork. The failure messages were queued with
            // BeginInvoke before this completion was posted, so a visible InvalidLogin here means
            // validation failed.
            if (InvalidLogin.Visibility != Visibility.Visible)
            {
                bool licensedUser = false;
                // Licensed if within DaysToLicenseExpriration days of the build date, or within
                // DaysToLicenseExprirationFinal days when the bypass marker is off. For example,
                // 100 days after the build counts as licensed only without the bypass marker, and
                // 400 days fails either way.
                if ((System.DateTime.UtcNow < AppSettings.AppVersionDate.Value.AddDays(DaysToLicenseExpriration)) || (!testBypassAuthorization && (System.DateTime.UtcNow < AppSettings.AppVersionDate.Value.AddDays(DaysToLicenseExprirationFinal))))
                {
                    licensedUser = true;
                    var clientMigrationData = ClientOperations.RefreshClientMigrationDataInMemory;
                    var configSettings = clientMigrationData.MigrationSettings.ConfigurationSettings;
                    ClientAppLogging.Log(String.Format("User executing Outlook Setup Assistant Version: {2} User={0} Server={1}", configSettings.EmailAddress365, configSettings.ServerURL, AppSettings.AppVersion), TraceEventType.Verbose);
                }
                else
                {
                    var clientMigrationData = ClientOperations.RefreshClientMigrationDataInMemory;
                    var configSettings = clientMigrationData.MigrationSettings.ConfigurationSettings;
                    ClientAppLogging.Log(String.Format("Do not allow app {3} to be run more than {2} days after built. User={0} Server={1}", configSettings.EmailAddress365, configSettings.ServerURL, DaysToLicenseExpriration, AppSettings.AppVersion), TraceEventType.Verbose);
                }
                // Inform the app of the completion of successful user input
                ClientAppLogging.Log("bgPasswordWorker completed with success.", TraceEventType.Verbose);
                // Queued, not run now. This update happens only after the handler returns, which
                // is after the two-second sleep on the UI thread and after the setup worker has
                // been started.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    validLogin.Visibility = Visibility.Visible;
                    InvalidLogin.Visibility = Visibility.Hidden;
                    NextButton.Visibility = Visibility.Visible;

                    viewModel.Profile_Item2_Visible = true;


                    if (licensedUser)
                    {
                        viewModel.InitializeStepPanel();
                        viewModel.Chevron_Outlook_Active_Visible = true; // move Chevron to next line
                        viewModel.stackPanelStepsVisible = true;
                        viewModel.Text_Mailbox_Item1_Value = "Mailbox discovered"; // mailbox discovered
                        viewModel.Mailbox_Item1_Visible = true; // mailbox discovered
                        viewModel.Image_Mailbox_Item1_Tick_Visible = true; // mailbox discovered
                        viewModel.Text_Mailbox_Item2_Value = "Password validated"; // password validated
                        viewModel.Mailbox_Item2_Visible = true; // password validated
                        viewModel.Image_Mailbox_Item2_Tick_Visible = true; // password validated
                    }
                    else
                    {
                        viewModel.stackPanelFinalErrorVisible = true;
                        viewModel.Text_FinalError_Value = "This is an obsolete version of Outlook Setup Assistant. Please contact the supplier of the application if you'd like a recent version.";
                        viewModel.Text_FinalError_Title_Value = "Software issue";
                    }
                    RefreshDisplay(ContentGrid);
                }));

                System.Threading.Thread.Sleep(2000);
                // Only a licensed user continues to the setup worker. An unlicensed user is left
                // on the final error panel.
                if (licensedUser) SetupBgWorker.RunWorkerAsync();
            }
            else
            {
                // Inform the app of the completion of unsuccessful user input
                ClientAppLogging.Log("bgPasswordWorker completed with failure.", TraceEventType.Verbose);

            }
        }

        private void ShowPassword_Checked(object sender, RoutedEventArgs e)
        {
            // Each toggle keeps the two inputs in sync: showing copies the masked password into
            // the clear box, and hiding copies the clear text back.
            PasswordInput.Visibility = Visibility.Hidden;
            PasswordInputClear.Visibility = Visibility.Visible;
            PasswordInputClear.Text = PasswordInput.Password;
        }

        private void ShowPassword_Unchecked(object sender, RoutedEventArgs e)
        {
            PasswordInput.Visibility = Visibility.Visible;
            PasswordInputClear.Visibility = Visibility.Hidden;
            PasswordInput.Password = PasswordInputClear.Text;
        }
        private void AdjustNextButtonState()
        {
            // Always enables and shows Next. It is called when the email text changes or the
            // password box gains focus.
            NextButton.IsEnabled = true;
            NextButton.Visibility = Visibility.Visible;
        }

        private void EmailAddressInput_TextChanged(object sender, TextChangedEventArgs e)
        {

            // Editing the address hides the last error. BeginInvoke defers the change until the
            // current input event has finished.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                InvalidLogin.Visibility = Visibility.Hidden;
                AdjustNextButtonState();
            }));
            
        }

        private void PasswordInput_GotFocus(object sender, RoutedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                InvalidLogin.Visibility = Visibility.Hidden;
                AdjustNextButtonState();
            }));
        }


        private void PasswordCheck_Next_Clicked(object sender, ExecutedRoutedEventArgs e)
        {
            // Bound to the Next command. All checks and the worker start happen in
            // CheckMailboxAndPassword.
            this.CheckMailboxAndPassword();
        }


        private bool StartTransfer()
        {
            try
            {
                // Returns true only when the migration worker was idle and has now been started. A
                // busy worker shows the server-busy text and returns false, as does an exception,
                // which is only logged.
                if (!_bgMigrationWorker.IsBusy)
                {
                    _bgMigrationWorker.RunWorkerAsync();
                    return true;
                }
                else
                {
                    // the bgworker thread fails to start, returning error message
                    ClientAppLogging.Log("Could not start bgMigrationWorker because it is busy", TraceEventType.Error, 2600002);
                    failure.Text = Properties.Resources.UserSettings_FailureServerBusy;
                    failure.Visibility = Visibility.Visible;
                    success.Visibility = Visibility.Hidden;
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception occurred on saving user details", ex, TraceEventType.Error, 2600002);
            }
            return false;
        }

        private bool PromptForSourceProfileStoreSelection(ConfigurationSettings configSettings)
        {
            try
            {
                // Queues the selection panel on the UI thread and returns true at once. Loading,
                // failure handling and LoadSelectors all run later inside the queued action, so
                // exceptions thrown there are not caught by this method's catch.
                ProfileSelection profileSelection = App.ProfileSelection;
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    viewModel.stackPanelSelectSourceVisible = true;

                    failure.Visibility = Visibility.Collapsed;
                    success.Visibility = Visibility.Collapsed;
                    ProfileSelectionSaveButton.IsEnabled = false;
                    selectionLoadingImage.Visibility = Visibility.Visible;

                    string err = "";
                    ClientMigrationData migData = App.RefreshMigrationData;
                    ConfigurationSettings storedSettings = null;
                    if (migData != null &&  migData.MigrationSettings.ConfigurationSettings != null)
                    {
                        storedSettings = migData.MigrationSettings.ConfigurationSettings;
                    }
                    // Profiles and stores are reloaded using the refreshed stored settings. A load
                    // failure, or finding no profiles, ends the flow as a success with code GP and
                    // shows the final panel.
                    bool ok = profileSelection.LoadProfilesAndStores(storedSettings, false, out err, false);

                    selectionLoadingImage.Visibility = Visibility.Collapsed;

                    if (!ok || !profileSelection.HasProfiles)
                    {
                        ClientAppLogging.Log(err, TraceEventType.Verbose);
                        ClientAppLogging.Log(String.Format("Unable to load profiles in MigrationDialog {0}", err), TraceEventType.Warning);
                        failure.Text = Properties.Resources.UserSettings_FailureUnableToLocateProfile;
                        failure.Visibility = Visibility.Visible;
                        success.Visibility = Visibility.Hidden;
                        viewModel.stackPanelFinalVisible = true; // close when not able to transfer
                        SetFinalPanelSuccessText();
                        FinalAction(true, "GP");
                    }
                    else
                    {
                        LoadSelectors();
                    }
                    migrationLoadingImage.Visibility = Visibility.Collapsed;
                    RefreshDisplay(ContentGrid);
                }));
                return true;
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception when loading profiles selections", ex, TraceEventType.Error, 2600001);
                failure.Text = Properties.Resources.UserSettings_FailureGeneric;
                failure.Visibility = Visibility.Visible;
                success.Visibility = Visibility.Hidden;
                return false;
            }
        }

        private void LoadSelectors()
        {
            ProfileSelection profileSelection = App.ProfileSelection;

            ClientAppLogging.Log(String.Format("Loading profiles and stores on MigrationDialog page. Current selectors are {0} and {1}.",
                profileSelection.profileSelectedIndex.ToString(),
                profileSelection.storeSelectedIndex.ToString()), TraceEventType.Verbose);

            // Binding the profile list and setting SelectedIndex raises
            // ProfileInput_SelectionChanged, which fills the store list. Without a saved profile,
            // the selection's result text is shown instead.
            if (profileSelection.profiles != null)
            {
                ProfileInput.ItemsSource = profileSelection.profiles;
                ClientAppLogging.Log(String.Format("Loaded {0} profile choices",
                    profileSelection.profiles.Count.ToString()), TraceEventType.Verbose);

                if (profileSelection.IsProfileSelected)
                {
                    ClientAppLogging.Log(String.Format("Attempt to select profile index {0}", profileSelection.profileSelectedIndex), TraceEventType.Verbose);
                    ProfileInput.SelectedIndex = profileSelection.profileSelectedIndex;
                }
                else
                {
                    success.Text = profileSelection.profileResultText;
                    success.Visibility = Visibility.Visible;
                    failure.Visibility = Visibility.Hidden;
                }
            }
            else
            {
                failure.Visibility = Visibility.Visible;
                success.Visibility = Visibility.Hidden;
                failure.Text = Properties.Resources.UserSettings_FailureLoadProfile;
                ClientAppLogging.Log(String.Format("Profiles were not available as expected"), TraceEventType.Warning);
            }

            // The checkboxes mirror the stored choices. Attaching PST files is the inverse of
            // doNotAttachAdditionalProfiles.
            AttachPSTFiles.IsChecked = !profileSelection.doNotAttachAdditionalProfiles;
            TransferSignatureChoices.IsChecked = profileSelection.transferSignatureSelections;
            TransferAutocompleteItems.IsChecked = profileSelection.transferAutocompleteItems;
        }

        private void ProfileSelectionCancel_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ClientAppLogging.Log("User clicked No Thanks/Cancel on ProfileSelection Page", TraceEventType.Verbose);

            ProfileSelection profileSelection = App.ProfileSelection;
            // Clearing both indexes records that no source was chosen. The settings are saved and
            // a transfer is still started, and Save is disabled if it began.
            profileSelection.profileSelectedIndex = -1;
            profileSelection.storeSelectedIndex = -1;
            profileSelection.SaveMigrationSettings();
            ClientAppLogging.Log("MigrationDialog bgWorker completed saving profile selections", TraceEventType.Verbose);
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                success.Visibility = Visibility.Visible;
                failure.Visibility = Visibility.Hidden;
                viewModel.stackPanelStepsVisible = true;
            }));

            bool startedMigration = StartTransfer();
            ProfileSelectionSaveButton.IsEnabled = !startedMigration;
        }

        private void ProfileSelectionSave_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProfileSelection profileSelection = App.ProfileSelection;

            ClientAppLogging.Log("User clicked Transfer on MigrationDialog Page", TraceEventType.Verbose);
            string profile = ProfileInput.Text;

            string store = StoreInput.Text;
            // The three options are first given defaults, then overwritten from the checkboxes. An
            // unset (null) checkbox leaves doNotAttach true and both signature and autocomplete
            // transfer true. The store index is -1 when the N/A placeholder is chosen.
            profileSelection.doNotAttachAdditionalProfiles = true;
            profileSelection.transferSignatureSelections = false;
            profileSelection.transferAutocompleteItems = false;
            // save index
            profileSelection.profileSelectedIndex = ProfileInput.SelectedIndex;
            if ((string)StoreInput.SelectedValue == Properties.Resources.Shared_NA)
            {
                profileSelection.storeSelectedIndex = -1;
            }
            else
            {
                profileSelection.storeSelectedIndex = StoreInput.SelectedIndex;
            }

            profileSelection.doNotAttachAdditionalProfiles = true;
            if (AttachPSTFiles.IsChecked != null)
            {
                profileSelection.doNotAttachAdditionalProfiles = !(bool)AttachPSTFiles.IsChecked;
            }

            profileSelection.transferSignatureSelections = true;
            if (TransferSignatureChoices.IsChecked != null)
            {
                profileSelection.transferSignatureSelections = (bool)TransferSignatureChoices.IsChecked;
            }

            profileSelection.transferAutocompleteItems = true;
            if (TransferAutocompleteItems.IsChecked != null)
            {
                profileSelection.transferAutocompleteItems = (bool)TransferAutocompleteItems.IsChecked;
            }

            // Selections are saved before StartTransfer, so the migration worker reads them
            // through App.ProfileSelection. Save stays enabled only if the transfer did not start.
            profileSelection.SaveMigrationSettings();
            ClientAppLogging.Log("MigrationDialog bgWorker completed saving profile selections", TraceEventType.Verbose);
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                success.Visibility = Visibility.Visible;
                failure.Visibility = Visibility.Hidden;
                viewModel.stackPanelStepsVisible = true;
            }));

            bool startedMigration = StartTransfer();
            ProfileSelectionSaveButton.IsEnabled = !startedMigration;
        }

        private void bgWorker_Migrate(object sender, DoWorkEventArgs e)
        {
            ProfileSelection profileSelection = App.ProfileSelection;
            try
            {
                ClientAppLogging.Log("Beginning MigrationDialog bgWorker execution", TraceEventType.Verbose);

                this.Dispatcher.Invoke(new MethodInvoker(() =>
                {
                    bool showMigrationProgress = false;
                    if (showMigrationProgress)
                    {
                        viewModel.stackPanelMigrationProgressVisible = true;
                    }
                    else
                    {
                        viewModel.Profile_Item3_Visible = true;//tranferring settings
                        viewModel.StepsLoadingImage_Visible = true;
                        viewModel.Image_Profile_Item3_Active_Visible = true;
                        viewModel.Text_Profile_Item3_Value = "Begin transfer of settings";
                        migrationLoadingImage.Visibility = Visibility.Visible;
                    }
                }));


                // The scopes define what the engine transfers: Switch Profile always, then PST
                // files, autocomplete data and signatures according to the user's choices. With
                // all three options chosen there are four scopes.
                MailboxScopeCollection scopes = new MailboxScopeCollection();
                scopes.Add("Switch Profile"); // always do this
                if (!profileSelection.doNotAttachAdditionalProfiles) scopes.Add("PST Files");
                if (profileSelection.transferAutocompleteItems) scopes.Add("AutoComplete Data");
                if (profileSelection.transferSignatureSelections) scopes.Add("Signature Settings");

                MigrationStore migrationStore = new MigrationStore();
                migrationStore.HistoricAppointmentDateThreshold = DateTime.MinValue;
                migrationStore.HistoricMailDateThreshold = DateTime.MinValue;
                migrationStore.MigratedMailSizeCutoff_KB = 0;
                migrationStore.Scopes = scopes;


                ClientMigrationData clientMigrationData = ClientOperations.RefreshClientMigrationDataInMemory;

                ConfigurationSettings configSettings = clientMigrationData.MigrationSettings.ConfigurationSettings;
                configSettings.SourceProfileName = profileSelection.selectedProfileName;
                string selectedStoreName = profileSelection.selectedStoreName;
                if (!String.IsNullOrEmpty(selectedStoreName))
                {
                    if (selectedStoreName.LastIndexOf(" [") > 0)
                    {
                        selectedStoreName = selectedStoreName.Substring(0, selectedStoreName.LastIndexOf(" ["));
                    }
                }
                configSettings.SourceStoreName = selectedStoreName;

                // A new store entry is appended to StoreSettings on each run, and the data is
                // saved to file before the engine runs, so the saved settings include it.
                configSettings.StoreSettings.Add(migrationStore);

                clientMigrationData.SaveDataToFile();

                // Runs the scopes through the proxy. The page learns the outcome through the
                // OnMigrationComplete event rather than from this call.
                DetailedResults results = MigrationEngineProxy.PerformMigrationScopes(new DetailedResults());
                ClientAppLogging.Log("bgWorker_Migrate completed migrating scopes", TraceEventType.Verbose);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception in bgWorker_Migrater", ex, TraceEventType.Error, 7575757);
                this.Dispatcher.BeginInvoke(new MethodInvoker(() =>
                {
                    App.MigrationProgress = null;
                    viewModel.Text_Profile_Item2_Value = "An error occurred in bgWorker_Migrate and we can't bring over the prior settings, but you can still open Outlook and use your new mailbox.";
                    viewModel.Image_Profile_Item2_Alert_Visible = true;
                    viewModel.stackPanelStepsVisible = true;
                    RefreshDisplay(ContentGrid);
                }));
            }
            // Runs after both success and failure. It hides the migration spinner and re-queries
            // commands.
            this.Dispatcher.Invoke(new MethodInvoker(() =>
            {
                CommandManager.InvalidateRequerySuggested();
                migrationLoadingImage.Visibility = Visibility.Collapsed;
            }));
        }

        private void _bgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            ClientAppLogging.Log("bgWorker_Migrate completed.", TraceEventType.Verbose);
        }

        private void ProfileInput_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ProfileSelection profileSelection = App.ProfileSelection;

            // Clears the messages, then takes one of three paths. No selection disables Save and
            // empties the store list. Reselecting the saved index with stores already loaded
            // reuses those stores. Any other index loads the stores for that profile.
            this.failure.Visibility = Visibility.Hidden;
            this.success.Visibility = Visibility.Visible;
            this.success.Text = "";

            if (String.IsNullOrEmpty((ProfileInput.SelectedValue ?? string.Empty).ToString()) || ProfileInput.SelectedIndex < 0)
            {
                ClientAppLogging.Log("User unselected the profile", TraceEventType.Verbose);
                failure.Text = Properties.Resources.UserSettings_FailureSelectProfile;
                failure.Visibility = Visibility.Visible;
                success.Visibility = Visibility.Hidden;

                StoreInput.ItemsSource = new List<string>();

                // Prevent user from progressing until a profile is selected in the list
                ProfileSelectionSaveButton.IsEnabled = false;
            }
            else
            {
                if ((ProfileInput.SelectedIndex == profileSelection.profileSelectedIndex) && (profileSelection.stores != null))
                {

                    // An empty store list gets the N/A placeholder so the user can still save.
                    // ProfileSelectionSave_Executed turns that choice into store index -1.
                    if (profileSelection.stores.Count == 0)
                    {
                        profileSelection.stores.Add(Properties.Resources.Shared_NA);
                    }
                    StoreInput.ItemsSource = profileSelection.stores;
                    ClientAppLogging.Log(String.Format("profile '{0}' selected", ProfileInput.SelectedValue), TraceEventType.Verbose);

                    // A saved store index takes priority; otherwise the first store is selected by
                    // default.
                    if (profileSelection.storeSelectedIndex >= 0)
                    {
                        StoreInput.SelectedIndex = profileSelection.storeSelectedIndex;
                        ClientAppLogging.Log(String.Format("store '{0}' selected from saved value", StoreInput.SelectedValue), TraceEventType.Verbose);
                    }
                    else if (profileSelection.stores.Count == 1)
                    {
                        profileSelection.storeSelectedIndex = 0;
                        StoreInput.SelectedIndex = profileSelection.storeSelectedIndex;
                        ClientAppLogging.Log(String.Format("select only store '{0}' for default", StoreInput.SelectedValue), TraceEventType.Verbose);
                    }
                    else if (profileSelection.stores.Count > 1)
                    {
                        profileSelection.storeSelectedIndex = 0;
                        StoreInput.SelectedIndex = profileSelection.storeSelectedIndex;
                        ClientAppLogging.Log(String.Format("select first store '{0}' for default", StoreInput.SelectedValue), TraceEventType.Verbose);
                    }
                    else // (profileSelection.stores.Count == 0)
                    {
                        profileSelection.storeSelectedIndex = -1;
                        ClientAppLogging.Log(String.Format("There are no stores for the selected profile"), TraceEventType.Verbose);
                        success.Text = Properties.Resources.UserSettings_SuccessNoStore;
                        success.Visibility = Visibility.Visible;
                        failure.Visibility = Visibility.Collapsed;
                    }
                    ProfileSelectionSaveButton.IsEnabled = true;
                }
                else
                {
                    // The new index is recorded before loading. The store lookup uses the source
                    // address, the mailbox and the aliases from the settings when present;
                    // otherwise it uses the signed-in user name for both address and mailbox.
                    profileSelection.profileSelectedIndex = ProfileInput.SelectedIndex;

                    string selectedProfile = profileSelection.profiles[profileSelection.profileSelectedIndex];
                    ClientAppLogging.Log(String.Format("profile selection changed to '{0}'. Will now load stores for this selection.", selectedProfile), TraceEventType.Verbose);
                    string userPrincipalName = App.RefreshUserStore.BravoTroUserName;
                    string mailbox = userPrincipalName;
                    string aliases = "";
                    ClientMigrationData migData = App.RefreshMigrationData;
                    if (migData.MigrationSettings != null && (migData.MigrationSettings.ConfigurationSettings != null))
                    {
                        ConfigurationSettings configSettings = migData.MigrationSettings.ConfigurationSettings;
                        userPrincipalName = configSettings.SourceEmailAddress;
                        mailbox = configSettings.EmailAddress365;
                        aliases = configSettings.Aliases;
                    }
                    string defaultStoreName;
                    string matchedStoreName;
                    int emailMatchedCount = 0;
                    // The literal N/A profile skips loading stores and leaves the Save button as
                    // it was.
                    if (selectedProfile == "N/A")
                    {
                    }
                    else if (!profileSelection.LoadStores(selectedProfile, userPrincipalName, mailbox, aliases, out defaultStoreName, out emailMatchedCount, out matchedStoreName))
                    {
                        failure.Text = Properties.Resources.UserSettings_FailureGeneric;
                        failure.Visibility = Visibility.Visible;
                        success.Visibility = Visibility.Hidden;
                        ProfileSelectionSaveButton.IsEnabled = false;
                    }
                    else
                    {
                        if (profileSelection.stores.Count == 0)
                        {
                            profileSelection.stores.Add(Properties.Resources.Shared_NA);
                        }
                        List<string> stores = profileSelection.stores;
                        StoreInput.ItemsSource = stores;
                        if (profileSelection.storeSelectedIndex >= 0)
                        {
                            StoreInput.SelectedIndex = profileSelection.storeSelectedIndex;
                            ClientAppLogging.Log(String.Format("store '{0}' selected from saved value", StoreInput.SelectedValue), TraceEventType.Verbose);
                        }
                        else if (stores.Count > 0)
                        {
                            profileSelection.storeSelectedIndex = 0;
                            StoreInput.SelectedIndex = profileSelection.storeSelectedIndex;
                            ClientAppLogging.Log(String.Format("store '{0}' selected '{1}' by default", StoreInput.SelectedValue, profileSelection.stores[profileSelection.storeSelectedIndex]), TraceEventType.Verbose);
                        }
                        else // (profileSelection.stores.Count == 0)
                        {
                            profileSelection.storeSelectedIndex = -1;
                            ClientAppLogging.Log(String.Format("There are no stores for the selected profile"), TraceEventType.Verbose);
                            success.Text = Properties.Resources.UserSettings_FailureSelectDataStore;
                            success.Visibility = Visibility.Visible;
                            failure.Visibility = Visibility.Collapsed;
                        }
                        ProfileSelectionSaveButton.IsEnabled = true;
                    }
                }
            }

            ProfileInput.IsEnabled = true;
            StoreInput.IsEnabled = true;
        }

        private void StoreInput_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ProfileSelection profileSelection = App.ProfileSelection;
            // Clearing the store resets the index to -1 and disables Save. A real choice records
            // its index and enables Save.
            if (String.IsNullOrEmpty((StoreInput.SelectedValue ?? string.Empty).ToString()))
            {
                ClientAppLogging.Log("Store unselected", TraceEventType.Verbose);
                profileSelection.storeSelectedIndex = -1;
                failure.Text = Properties.Resources.UserSettings_SelectTheDataStore;
                failure.Visibility = Visibility.Visible;
                success.Visibility = Visibility.Hidden;
                ProfileSelectionSaveButton.IsEnabled = false;
            }
            else
            {
                profileSelection.storeSelectedIndex = StoreInput.SelectedIndex;
                failure.Visibility = Visibility.Hidden;
                success.Visibility = Visibility.Visible;
                success.Text = "";
                ProfileSelectionSaveButton.IsEnabled = true;
                ClientAppLogging.Log(String.Format("store {0} selected {1}", StoreInput.SelectedValue, profileSelection.stores[profileSelection.storeSelectedIndex]), TraceEventType.Verbose);
            }
            // With one entry or none there is nothing to choose, so the combo box is disabled.
            if (StoreInput.Items.Count <= 1)
            {
                StoreInput.IsEnabled = false;
            }
        }

        private void _migrationEngine_OnUpdate(object sender, EventArgs e)
        {
            // The cast expects the proxy to send UpdateArgs. The progress text and
            // App.MigrationProgress are updated synchronously on the UI thread, and the window is
            // brought to the front if the arguments ask for it.
            MigrationEngine.UpdateArgs args = (MigrationEngine.UpdateArgs)e;
            this.Dispatcher.Invoke(new MethodInvoker(() =>
            {
                SetCurrentProgressText(args.CurrentTask);
                App.MigrationProgress = args;
                if (args.BringToFront == true)
                {
                    App.ShowAndFocusMainWindow(true);
                }
            }));
        }

        private double PercentComplete(MigrationEngine.UpdateArgs eventArgs, double progressBarMax)
        {
            // Returns the bar width to fill, not a fraction. An infinite width, a missing
            // argument, or a zero task count or task number all give 0.
            if (double.IsInfinity(progressBarMax))
            {
                return 0;   // when the main page loads, the progress bar requests a positive infinity width
            }
            else if (eventArgs != null && eventArgs.TotalNumberOfTasks > 0 && eventArgs.CurrentTaskNumber > 0)
            {
                double taskPercentage = progressBarMax / eventArgs.TotalNumberOfTasks;
                // Each task gets an equal share of the bar; finished tasks fill whole shares and
                // the current task fills a fraction of its share. For example, width 300 with 4
                // tasks and task 2 at 0.5 gives a share of 75, and 75×1 + 0.5×75 = 112.5.
                double percentComplete = taskPercentage * (eventArgs.CurrentTaskNumber - 1) + (eventArgs.PercentComplete * taskPercentage);
                if (double.IsNaN(percentComplete))
                {
                    ClientAppLogging.Log(String.Format("Error: Percentage came out as NaN for width = {0} task count = {1} current = {2} pc = {3}", progressBarMax, eventArgs.TotalNumberOfTasks, eventArgs.CurrentTaskNumber, eventArgs.PercentComplete), TraceEventType.Verbose);
                    percentComplete = 0;
                }
                if (double.IsInfinity(percentComplete))
                {
                    ClientAppLogging.Log(String.Format("Error: Percentage came out as Infinity for width = {0} task count = {1} current = {2} pc = {3}", progressBarMax, eventArgs.TotalNumberOfTasks, eventArgs.CurrentTaskNumber, eventArgs.PercentComplete), TraceEventType.Verbose);
                    percentComplete = 1;
                }
                return percentComplete;
            }
            else
            {
                return 0;
            }
        }

        private void _migrationEngine_OnMilestone(object sender, EventArgs e)
        {
            // Shows the milestone on the UI thread, then stores it in App.CurrentMilestoneText,
            // which the completion handler displays later.
            MilestoneArgs args = (MilestoneArgs)e;

            this.Dispatcher.Invoke(new MethodInvoker(() =>
            {

                SetCurrentMilestoneText(args.Message);
                if (args.BringToFront == true)
                {
                    App.ShowAndFocusMainWindow(true);
                }
            }));
            App.CurrentMilestoneText = args.Message;
        }
        private bool testTransferFailure = false;
        private string testTransferFailureString = "Test Transfer Failure";
        private bool testNoAuthorization = false;
        private string testNoAuthorizationString = "Test No Authorization";
        private bool testBypassAuthorization = false;
        private string testBypassAuthorizationString = "Bypass Authorization";
        private bool useAltAuthorization = false;
        private string useAltAuthorizationString = "Test Authorization";

        private void _migrationEngine_OnMigrationComplete(object sender, EventArgs e)
        {

            // Arrives from the proxy when the engine finishes. The app state and MigrationEnded
            // use the engine's real result. The transfer-failure test flag is applied afterwards,
            // so it changes only the display and the result code.
            MigrationEngine.CompletedArgs args = (MigrationEngine.CompletedArgs)e;
            DetailedResults detailedResults = args.DetailedResults;

            transferCompleted = args.Success;
            if (transferCompleted)
            {
                (Application.Current as App).SetAppState(BravoTro.MigrationAssistant.Common.Constants.ApplicationConstants.SKOAStates.MigrationSuccess);
            }
            else
            {
                (Application.Current as App).SetAppState(BravoTro.MigrationAssistant.Common.Constants.ApplicationConstants.SKOAStates.MigrationFailure);
            }

            MigrationEnded(args.Success, detailedResults);
            if (testTransferFailure)
            {
                testTransferFailure = false;
                transferCompleted = false;
                ClientAppLogging.Log(String.Format("Take Transfer Failure Path for testing"), TraceEventType.Verbose);
            }

            ClientAppLogging.Log("Update display with migration complete status: " + App.CurrentMilestoneText, TraceEventType.Verbose);
            // Queued UI update. transferCompleted is read when the action runs, not when it is
            // queued.
            this.Dispatcher.BeginInvoke(new MethodInvoker(() =>
            {
                App.MigrationProgress = null;
                CurrentMilestone.Text = App.CurrentMilestoneText;
                migrationLoadingImage.Visibility = Visibility.Collapsed;
                if (transferCompleted)
                {
                    viewModel.Text_Profile_Item3_Value = "Settings transferred";
                    viewModel.Image_Profile_Item3_Tick_Visible = true;
                    viewModel.stackPanelFinalVisible = true;
                    SetFinalPanelSuccessText();
                }
                else
                {
                    viewModel.Text_Profile_Item3_Value = "Settings transfer encountered problems.";
                    viewModel.Image_Profile_Item3_Alert_Visible = true;

                }
                RefreshDisplay(this.ContentGrid);
                if (args.BringToFront == true)
                {
                    App.ShowAndFocusMainWindow(true);
                }
            }));
            // GD for a successful transfer, GE otherwise. FinalAction removes the startup entry
            // only on success.
            string logResultCode = transferCompleted ? "GD" : "GE"; // assumes we got to this point in good shape
            FinalAction(transferCompleted, logResultCode);
        }

        private void MigrationEnded(bool completionStatus, DetailedResults updatedDetailedResults)
        {
            // Records the result on the App, signals the shared wait handle so anything waiting on
            // the action can resume, and deletes sensitive data from the stored settings.
            DetailedResults detailedMigrationResults = (Application.Current as App).DetailedMigrationResults;
            if ((updatedDetailedResults != null) && (updatedDetailedResults != detailedMigrationResults))
            {
                ClientAppLogging.Log("For some reason the detailedMigrationResults object is not the same one passed in", TraceEventType.Warning);
                detailedMigrationResults = updatedDetailedResults;
            }
            (Application.Current as App).MigrationSuccess = completionStatus;
            ProcessHelper.actionWaitHandle.Set();
            ClientOperations.DeleteSensitiveDataFromStoredSettings();
        }

        /// <summary>
        /// Display milestone text on UI
        /// </summary>
        /// <param name="milestoneText">Text to show on UI</param>
        private void SetCurrentMilestoneText(string milestoneText)
        {
            CurrentMilestone.Text = milestoneText;
            viewModel.Text_Profile_Item3_Value = milestoneText;
            RefreshCurrentStatusAndMilestoneDisplay();
        }

        /// <summary>
        /// Display current status text on UI
        /// </summary>
        /// <param name="taskText">Text to show on UI</param>
        private void SetCurrentProgressText(string taskText)
        {
            // Keeps a rolling list of at most ten progress lines. Before a new line is added, the
            // last line is dropped when the new one replaces it: a countdown line with "..." and
            // "seconds", "Begin Adding" followed by "Added", "Added" followed by "Saved", repeated
            // "(re)opened" or "autocomplete names read" lines, and any "Added Autocomplete" line.
            bool suppressDisplay = false;
            // The collapse rules apply only once at least two lines are stored. With a single
            // stored line, the new text is always appended.
            if (_ProgressMessages.Count > 1)
            {
                int last = _ProgressMessages.Count - 1;
                if (_ProgressMessages[last].Contains("...") && _ProgressMessages[last].Contains("seconds"))
                {
                    _ProgressMessages.RemoveAt(last); // don't show a terminal one second message... too informal for aged
                }
                else if (_ProgressMessages[last].Contains("Begin Adding") && taskText.Contains("Added"))
                {
                    _ProgressMessages.RemoveAt(last);
                }
                else if (_ProgressMessages[last].Contains("Added") && taskText.Contains("Saved"))
                {
                    _ProgressMessages.RemoveAt(last);
                }
                else if (_ProgressMessages[last].Contains("(re)opened") && taskText.Contains("(re)opened"))
                {
                    _ProgressMessages.RemoveAt(last);
                }
                else if (_ProgressMessages[last].Contains("Added Autocomplete"))
                {
                    _ProgressMessages.RemoveAt(last);
                }
                else if (_ProgressMessages[last].Contains("autocomplete names read") && taskText.Contains("autocomplete names read"))
                {
                    _ProgressMessages.RemoveAt(last);
                }

            }
            if (!suppressDisplay)
            {
                _ProgressMessages.Add(taskText);
            }
            if (_ProgressMessages.Count > 10)
            {
                _ProgressMessages.RemoveAt(0);
            }
            CurrentProgress.Text = string.Join("\r\n", _ProgressMessages);
            // The profile row shows the current milestone text followed directly by the task text,
            // with no separator.
            viewModel.Text_Profile_Item3_Value = this.CurrentMilestone.Text + taskText;
            RefreshDisplay(ContentGrid);
        }

        private List<string> _ProgressMessages = new List<string>();

        private void RefreshCurrentStatusAndMilestoneDisplay()
        {
            // Invoking an empty action at Background priority from the UI thread lets queued work
            // of higher priority, such as layout and rendering, run first, so the new text is
            // drawn before the sleep.
            this.StackPanel_MigrationProgress.Dispatcher.Invoke(DispatcherPriority.Background, (Action)(() => { }));
            System.Threading.Thread.Sleep(100);

        }

        // Open urls
        private void NoOutlookHyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Uri uri = e.Uri;
            ClientAppLogging.Log(String.Format("No Outlook Hyperlink clicked {0}", uri), TraceEventType.Verbose);

            // Opens the link with the shell's default handler; a missing URI falls back to the
            // fixed Office 365 address. Setting Handled stops WPF's own navigation for the link.
            if (uri != null)
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri));
            }
            else
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(new Uri("https://office365.com").AbsoluteUri));
            }
            e.Handled = true;
        }
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Uri uri = e.Uri;
            ClientAppLogging.Log(String.Format("Hyperlink clicked {0}", uri), TraceEventType.Verbose);

            if (uri != null)
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri));
            }
            else
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(new Uri("https://office365.com").AbsoluteUri));
            }
            e.Handled = true;
        }
        private string appName = "Outlook Setup Assistant";
        private void AddSelfToStartup()
        {
            // Registers the current executable under appName through RegistryHelper.
            // RemoveSelfFromStartup removes the entry with the same name.
            RegistryHelper.SetStartup(appName, System.Windows.Forms.Application.ExecutablePath.ToString());
        }
        private void RemoveSelfFromStartup()
        {
            RegistryHelper.RemoveStartup(appName);
        }

        /// <summary>
        /// Complete the log retrieval and optionally remove the app from startup
        /// </summary>
        private void FinalAction(bool removeFromStartup, string resultCode)
        {
            try
            {
                // Completes log retrieval with the given code and both flags false, then removes
                // the startup entry if asked. Exceptions are logged and swallowed, so the calling
                // flow continues. Codes sent from this page include G0, GR, GN, NS, GP, GD and GE.
                ClientOperations.CompleteLogRetrieval(App.emailAddressForLogging, resultCode, false, false);
                if (removeFromStartup) RemoveSelfFromStartup();
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception retrieving logfiles", ex, TraceEventType.Error, 7575757);
            }
        }

        private void OpenPasswordResetPage_Click(object sender, RoutedEventArgs e)
        {
            ClientAppLogging.Log("OpenPasswordResetPage_Click", TraceEventType.Verbose);

            string emailAddress = EmailAddressInput.Text;
            // Only a non-empty, valid address opens the page. The default URL template gets the
            // address as {0}, and a non-empty app setting replaces that template.
            if (!String.IsNullOrEmpty(emailAddress) && GALLANIX.Common.Types.EmailAddress.IsValid(emailAddress))
            {
                string urlString = String.Format(ApplicationConstants.ZentaFenPasswordUrl, emailAddress);
                var configString = System.Configuration.ConfigurationManager.AppSettings["ZentaFenResetURL"];

                if (configString != null && !string.IsNullOrEmpty(configString))
                {
                    urlString = String.Format(configString, emailAddress);
                }
                ClientAppLogging.Log(string.Format("OpenPasswordResetPage_Click - {0}", urlString), TraceEventType.Verbose);
                DefaultBrowser.OpenURL(urlString);
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    InvalidLogin.Visibility = Visibility.Hidden;
                    validLogin.Visibility = Visibility.Hidden;
                    CommandManager.InvalidateRequerySuggested();
                }));
            }
            else
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    InvalidLoginText.Text = "You must enter a valid email address before clicking the link to reset your password";
                    InvalidLogin.Visibility = Visibility.Visible;
                    validLogin.Visibility = Visibility.Hidden;
                    CommandManager.InvalidateRequerySuggested();
                }));
            }
        }

        private string DomainFromEmailAddress(string email)
        {
            string domain;
            if (String.IsNullOrEmpty(email) || !email.Contains("@"))
            {
                domain = email;
            }
            else
            {
                try
                {
                    EmailAddress addy = new EmailAddress(email);
                    domain = addy.Domain;
                }
                catch
                {
                    domain = email.Substring(email.IndexOf("@") + 1);
                }
            }
            return domain; 
        }

        private class WorkerEventArgs
        {
            /// <summary>
            /// Carries the trimmed address and the trimmed password from CheckMailboxAndPassword to
            /// the password worker.
            /// </summary>
            public string EmailAddress;
            public string PasswordEntry;
        }

    }

}
