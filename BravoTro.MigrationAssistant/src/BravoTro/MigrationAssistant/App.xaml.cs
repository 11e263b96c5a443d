using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Navigation;
using GALLANIX.Common.Types;
using MigrationEngine;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using EngineProxy = GarleRix.ClientActions.MigrationEngineProxy;

namespace BravoTro.MigrationAssistant
{
    /// <summary>
    /// The assistant program. App.xaml makes this class the application, so the Main that the
    /// build generates creates it and runs it. OnStartup sets up logging and the culture, creates
    /// the one engine proxy and shows MainPage in a NavigationWindow; closing that window ends the
    /// program.
    /// </summary>
    public partial class App
    {
        public static NavigationWindow NavWindow = null;
        public static CultureInfo appCulture;
        public static ApplicationConstants.SKOAStates state = ApplicationConstants.SKOAStates.None;
        public static string emailAddressForLogging = "";
        public static UpdateArgs MigrationProgress;
        public static string CurrentMilestoneText;
        public static volatile bool MigrationInProgress = false;
        public bool MigrationSuccess = false;

        private static ProfileSelection _profileSelection;
        private DetailedResults _detailedDialogActionResults;
        private DetailedResults _detailedMigrationResults;

        /// <summary>
        /// The user's data, read again from its file.
        /// </summary>
        public static SKUserData RefreshUserStore
        {
            get { return PersistedClientData.GetUserData(); }
        }

        /// <summary>
        /// The migration data, read again from its file.
        /// </summary>
        public static ClientMigrationData RefreshMigrationData
        {
            get { return ClientOperations.RefreshClientMigrationDataInMemory; }
        }

        /// <summary>
        /// One selection for the whole run: the profile and store chosen in one handler are read
        /// in the next.
        /// </summary>
        public static ProfileSelection ProfileSelection
        {
            get
            {
                if (_profileSelection == null)
                    _profileSelection = new ProfileSelection();
                return _profileSelection;
            }
        }

        public DetailedResults DetailedDialogActionResults
        {
            get
            {
                if (_detailedDialogActionResults == null)
                    _detailedDialogActionResults = new DetailedResults();
                return _detailedDialogActionResults;
            }
        }

        public DetailedResults DetailedMigrationResults
        {
            get
            {
                if (_detailedMigrationResults == null)
                    _detailedMigrationResults = new DetailedResults();
                return _detailedMigrationResults;
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            LoggingHelper.SetupLogging(ApplicationConstants.LocalFiles.LogFiles.ForApp);
            ClientAppLogging.Log(string.Format("Starting Outlook Setup Assistant Version: {0} Dated: {1:yyyy.MM.dd hh:mm}", AppSettings.AppVersion, AppSettings.AppVersionDate), TraceEventType.Information, 0);

            // The thread's UI culture, unless the "Culture" setting names another one.
            appCulture = Thread.CurrentThread.CurrentUICulture;
            string cultureName = ConfigurationManager.AppSettings["Culture"];
            CultureInfo configuredCulture = cultureName == null ? null : GlobalizationHelper.TryCreateCultureFromName(cultureName);
            if (configuredCulture != null)
                appCulture = configuredCulture;
            ClientAppLogging.Log(string.Format("Culture {0}", appCulture.Name), TraceEventType.Information, 0);
            BravoTro.MigrationAssistant.Properties.Resources.Culture = appCulture;

            // The state the last run left.
            state = ClientOperations.ClientStateDataInMemory.LastSKOAState;

            // MainPage's constructor subscribes to the proxy's events, so the proxy comes first.
            EngineProxy.Instance = new GarleRix.MigrationEngineProxy(appCulture);
            SessionEnding += (sender, args) => EngineProxy.Instance.StopMigrationEngineActivity();
            Exit += (sender, args) =>
            {
                if (EngineProxy.Instance.IsMAPIHelperRunning())
                    EngineProxy.Instance.StopMAPIHelper();
            };

            NavWindow = new NavigationWindow { ShowsNavigationUI = false, Title = BravoTro.MigrationAssistant.Properties.Resources.App_Title };
            NavWindow.Navigate(new MainPage());
            NavWindow.Show();
            base.OnStartup(e);
        }

        /// <summary>
        /// Sets the state and keeps it in the client state file.
        /// </summary>
        public void SetAppState(ApplicationConstants.SKOAStates newState)
        {
            ClientAppLogging.Log(string.Format("App state {0} changes to {1}", state, newState), TraceEventType.Verbose);
            state = newState;
            ClientStateData clientState = ClientOperations.ClientStateDataInMemory;
            clientState.LastSKOAState = newState;
            clientState.LastSetTime = DateTime.UtcNow;
            clientState.SaveDataToFile();
        }

        public static void ShowAndFocusMainWindow(bool bringToFront)
        {
            if (bringToFront)
                NavWindowHelper.ShowAndFocusMainWindow(NavWindow);
        }

        /// <summary>
        /// Closes the window and returns; the program ends when the caller's handler is done.
        /// </summary>
        public static void CloseNavigationWindow()
        {
            NavWindow.Close();
        }
    }
}
