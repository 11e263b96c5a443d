/*
 * Runs one full client-side migration pass on the calling thread. It sets the UI culture, builds a
 * Configuration and a statistics record from the stored settings, and may capture signature and
 * autocomplete data from the source profile. It then migrates non-data settings, closes Outlook
 * and reopens it in the destination profile, migrates the data scopes and sends a final update.
 * Progress and milestone calls keep the UI informed, while ClientOperations carries updates and
 * issue reports outward. Failures are caught at two levels: the inner handler marks unfinished
 * scopes failed and picks a final outcome from how far the profile switch got, and its finally
 * block stops the automation loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Security.Principal;
using System.Threading;
using System.Text.RegularExpressions;
using GALLANIX.Common.Types;
using Domain.Model;
using ProfMan;
using Logger = BravoTro.MigrationAssistant.Helpers.Logging.ClientAppLogging;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.WebServiceObjects;

namespace MigrationEngine
{
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {

        /// <summary>
        /// PerformMigrationScopes will run the entire migration process as defined in ClientMigrationData (from Browser).
        /// </summary>
        /// <param name="detailedMigrationResults">Provides the status for each scope as defined or modified on this pass</param>
        /// <returns>The status for each of the possible scopes are returned in the DetailedResults object</returns>
        public DetailedResults PerformMigrationScopes(DetailedResults detailedMigrationResults)
        {
            // The culture setup has its own try block, so an unknown culture only logs an error
            // and the run continues in whatever UI culture the thread already has.
            try
            {
                if (migrationCulture != null)
                {
                    //https://msdn.microsoft.com/en-us/library/system.threading.thread.currentculture(v=vs.110).aspx
                    Thread.CurrentThread.CurrentUICulture = migrationCulture;

                    // The resource class culture is set as well as the thread culture. Every
                    // Properties.Resources string used later for progress and milestone text is
                    // then looked up in the migration culture.
                    Properties.Resources.Culture = migrationCulture;

                    Logger.Log($"MigrationEngine Culture set to {Thread.CurrentThread.CurrentUICulture.Name}", TraceEventType.Information, 0);

                }
                else
                    Logger.Log($"MigrationEngine Culture defaulting to {Thread.CurrentThread.CurrentUICulture.Name}", TraceEventType.Information, 0);

                // This first milestone is shown only when the culture step does not throw; a
                // CultureNotFoundException skips it and goes straight to the catch below.
                UpdateMilestones("Proceeding ... ", false, true);
            }
            catch (CultureNotFoundException cne)
            {
                // CultureNotFoundException carries the rejected name in InvalidCultureName, so the
                // log shows which culture failed before it records the fallback culture actually
                // in use.
                Logger.Log(string.Format("MigrationEngine Unable to instantiate culture {0}", cne.InvalidCultureName), cne, TraceEventType.Error, 7575757);

                Logger.Log(string.Format("MigrationEngine Culture defaulting to {0}", Thread.CurrentThread.CurrentUICulture.Name), TraceEventType.Information, 0);
            }

            // These locals are declared outside the outer try so that the outer catch can still
            // read configuration (possibly null, hence the null-conditional there), stats.MR and
            // destinationSetAsDefault after an early failure.
            global::Domain.Model.Configuration configuration = null;
            ClientMigrationStatistics stats = new ClientMigrationStatistics();
            stats.MigrationStartTime = DateTime.UtcNow;
            stats.MigrationScope = "";
            // The flags below record how far the run got. The inner catch reads didSwitchProfile,
            // outlookSetAsDefault and wasOutlookOpenedPostProfileSwitch to choose the final
            // message, success flag and issue level. openOutlookMinimized is passed to every
            // openOutlook call.
            bool outlookSetAsDefault = false;
            bool destinationSetAsDefault = false;
            bool didSwitchProfile = false;
            bool startedWindowsAutomation = false;
            bool openOutlookMinimized = true;
            bool wasProfileSwitched = false;
            bool wasOutlookOpenedPostProfileSwitch = false;
            try
            {
                // defaultIssues collects informational and warning items during the run. It is
                // sent only at the end of a pass that reaches the normal completion path and only
                // when it holds at least one issue; the catch paths never send it.
                IssueReport defaultIssues = new IssueReport("Review Migration Issue(s)");
                UpdateProgress("Loading configuration", 0.0, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                // All settings used below are read from this one ClientMigrationData object.
                ClientMigrationData data = ClientOperations.RefreshClientMigrationDataInMemory;

                // Only the first StoreSettings entry is ever used. A null or empty list throws
                // here, before the inner try, so the outer catch reports the run as failed with no
                // profile switch.
                if ((data.MigrationSettings.ConfigurationSettings.StoreSettings == null) || (data.MigrationSettings.ConfigurationSettings.StoreSettings.Count < 1))
                    throw new Exception("Migration can not be completed due to a missing configuration setting.");

                ConfigurationSettings cs = data.MigrationSettings.ConfigurationSettings;
                MigrationStore migrationStore = cs.StoreSettings[0];
                String username365 = cs.UserName365;
                String password365 = cs.Password365;
                String sourceProfile = cs.SourceProfileName;
                String sourceStore = cs.SourceStoreName;
                // "N/A" is treated the same as an empty name. When there is no source profile,
                // email data capture, non-data scopes and data scopes are all skipped; only
                // profile handling, cache mode and reopening Outlook remain.
                bool sourceProfileNotSpecified = string.IsNullOrEmpty(sourceProfile) || sourceProfile == "N/A";

                stats.SourceProfileName = sourceProfile;
                stats.SourceStoreName = sourceStore;

                // The scope list is copied into a new List, so the Contains checks below read this
                // configuration's own copy. The date thresholds and size cutoff are nullable and
                // are logged only when they have values.
                configuration = new global::Domain.Model.Configuration()
                {
                    DestinationProfile = cs.ProfileName,
                    MaxStoreSize = (data.MigrationSettings.PreReqs.MaxMailBoxSize),
                    Scopes = new List<string>(migrationStore.Scopes),
                    HistoricAppointmentDateThreshold = migrationStore.HistoricAppointmentDateThreshold,
                    HistoricMailDateThreshold = migrationStore.HistoricMailDateThreshold,
                    MigratedMailSizeCutoff_KB = migrationStore.MigratedMailSizeCutoff_KB,
                    SourceStoreId = migrationStore.StoreID
                };

                if (configuration == null)
                {
                    Logger.Log("Configuration could not be constructed as defined during migration.", TraceEventType.Error, (int)BravoTroErrorCodes.ConfigurationCreationFailure);
                    throw new Exception("Migration can not be completed due to an invalid configuration parameter.");
                }

                //Configuration
                destinationSetAsDefault = configuration.Scopes.Contains("Switch Profile");
                // CacheModeOff is inverted once here. The result goes to profile configuration and
                // to SetCacheModeToFinalValue after the non-data scopes.
                bool cacheModeOn = !cs.CacheModeOff;

                //Beginning - Preserve the following statistics for the finally clause
                stats.HistoricAppointmentDateThreshold = configuration.HistoricAppointmentDateThreshold;
                // Statistics are filled before the inner try, so the stats logged in finally and
                // sent in any final update carry the thresholds even when a later step throws.
                stats.HistoricMailDateThreshold = configuration.HistoricMailDateThreshold;
                stats.MigratedMailSizeCutoff_KB = configuration.MigratedMailSizeCutoff_KB;
                // For example, scopes "Switch Profile" and "Signature Settings" are stored as
                // "Switch Profile,Signature Settings".
                stats.MigrationScope = string.Join(",", configuration.Scopes);

                try

                {
                    // didSwitchProfile has the same value as destinationSetAsDefault. It gates
                    // closing Outlook, decides whether a single-scope run skips all migration
                    // work, and selects the branch in the inner catch.
                    didSwitchProfile = configuration.Scopes.Contains("Switch Profile");

                    // The initial update is sent before any Outlook or profile work, carrying the
                    // migration record held in stats.MR.
                    ClientOperations.SendMigrationUpdate(new MigrationUpdate("Initial Migration Update", migrationUpdateMarkEnum.RedemptionInitial, stats.MR));

                    // The flag is set before the loop is started, so finally calls
                    // StopWindowsAutomationLoop even if starting the loop throws part way through.
                    startedWindowsAutomation = true;

                    StartWindowsAutomationLoop(false);

                    // traceBldr is logged here and is also handed to both scope-migration helpers
                    // further down.
                    StringBuilder traceBldr = new StringBuilder();
                    traceBldr.AppendLine("Starting Migration");
                    if (configuration.HistoricAppointmentDateThreshold.HasValue)
                        traceBldr.AppendLine($"HistoricAppointmentDateThreshold = {configuration.HistoricAppointmentDateThreshold}");
                    if (configuration.HistoricMailDateThreshold.HasValue)
                        traceBldr.AppendLine($"HistoricMailDateThreshold = {configuration.HistoricMailDateThreshold}");
                    if (configuration.MigratedMailSizeCutoff_KB.HasValue)
                        traceBldr.AppendLine($"MigratedMailSizeCutoff_KB = {configuration.MigratedMailSizeCutoff_KB}");
                    traceBldr.AppendLine($"Scope = {string.Join(",", configuration.Scopes)}");
                    Logger.Log(traceBldr.ToString(), TraceEventType.Verbose, 0);

                    //Validate profiles and/or create profiles
                    ProfMan.Profiles profManProfiles = GetProfManProfiles();
                    StringBuilder profmanProfilesBuilder = new StringBuilder();
                    // AppendListOfProfiles writes into the builder and returns whether
                    // sourceProfile was found. When it is missing, both the warning and the
                    // builder text are added as post-migration issues, so the report carries the
                    // profile list alongside the warning.
                    bool profileWasFound = AppendListOfProfiles(profManProfiles, profmanProfilesBuilder, true, sourceProfile, null);
                    if (!profileWasFound)
                    {
                        var val = $"Warning: The source profile '{sourceProfile}' is missing.";
                        Logger.Log(val, TraceEventType.Warning, 0);

                        defaultIssues.AddIssue(val, InterventionLevelEnum.IssuePostRedemption);
                        defaultIssues.AddIssue(profmanProfilesBuilder.ToString(), InterventionLevelEnum.IssuePostRedemption);
                    }
                    Logger.Log(profmanProfilesBuilder.ToString(), TraceEventType.Verbose, 0);

                    // The persisted email data is loaded once. The capture block below may update
                    // and save it, and the same object is passed to both scope-migration helpers.
                    EmailData accountEmailInformation = PersistedClientData.GetEmailData();

                    //If signature and autocomplete needs to be captured, do so now before outlook switch.
                    if (configuration.Scopes.Contains("AutoComplete Data") ||
                          configuration.Scopes.Contains("Signature Settings"))
                    {
                        //Skip this if the work was done in the past 24 hours and the existing autocomplete was captured without error.
                        if ((accountEmailInformation.EmailDataCapturedAt > DateTime.UtcNow.AddHours(-24)
                           && string.IsNullOrEmpty(accountEmailInformation.AutocompleteErrorReason)
                           && string.IsNullOrEmpty(accountEmailInformation.SignatureErrorReason)
                           && accountEmailInformation.AutocompleteItems.Count > 0))
                        {
                            // Reuse needs every condition together: a capture within 24 hours, no
                            // autocomplete or signature error, and at least one autocomplete item.
                            // For example, data captured at 09:00 UTC is reused by a run at 08:00
                            // the next day, but a run at 10:00 captures again.
                            var val = $"Signature and autocomplete were captured within past 24 hours at {accountEmailInformation.EmailDataCapturedAt:yyyyMMddHHmm} UTC.";
                            Logger.Log(val, TraceEventType.Information, 0);
                            defaultIssues.AddIssue(val);
                        }
                        //Skip this if no outlook profile was specified, because existing data will always stand.
                        else if (sourceProfileNotSpecified)
                        {
                            // An unspecified source profile is only informational, because nothing
                            // can be captured and the stored data is kept as it is.
                            var val = $"No need to capture signature or autocomplete without source profile.";
                            Logger.Log(val, TraceEventType.Information, 0);
                            defaultIssues.AddIssue(val);
                        }
                        else if (!profileWasFound)
                        {                            
                            // Unlike the unspecified case, a named profile that could not be found
                            // is logged as a warning.
                            var val = $"Cannot capture signature or autocomplete without source profile.";
                            Logger.Log(val, TraceEventType.Warning, 0);
                            defaultIssues.AddIssue(val);
                        }

                        else
                        {
                            Logger.Log($"Signature and autocomplete will be captured prior to migration.", TraceEventType.Warning, 0);

                            try
                            {


                                // Fresh values go into newData first and are merged into
                                // accountEmailInformation field by field, so a failed or poorer
                                // capture does not overwrite good data captured earlier.
                                EmailData newData = new EmailData();

                                // Any merge below that changes accountEmailInformation sets this
                                // flag. The timestamp and the file save happen only when it is
                                // set.
                                bool saveDataInFile = false;

                                bool captureSignatureOnSource = configuration.Scopes.Contains("Signature Settings");

                                bool captureAutocompleteOnSource = configuration.Scopes.Contains("AutoComplete Data");

                                string exceptionMsg = "";
                                // The boolean result is consulted only for autocomplete. Signature
                                // success is judged from newData.SignatureErrorReason, and any
                                // exception text comes back through exceptionMsg.
                                var result = CaptureEmailData(sourceProfile, newData,
                                    ref exceptionMsg, captureAutocompleteOnSource, captureSignatureOnSource);

                                if (captureSignatureOnSource)
                                {
                                    if (!string.IsNullOrEmpty(newData.SignatureErrorReason))
                                    {
                                        // A signature error is stored only when nothing good
                                        // exists: no default signatures captured now, no stored
                                        // new or reply signature, and no earlier error. If a
                                        // DefaultSignatureNew is already stored, the new error is
                                        // dropped and the stored signature is kept.
                                        if (newData.DefaultSignaturesCaptured != true
                                            && string.IsNullOrEmpty(accountEmailInformation.DefaultSignatureNew)
                                            && string.IsNullOrEmpty(accountEmailInformation.DefaultSignatureReply)
                                            && string.IsNullOrEmpty(accountEmailInformation.SignatureErrorReason))

                                        {
                                            accountEmailInformation.SignatureErrorReason = newData.SignatureErrorReason;
                                            accountEmailInformation.DefaultSignaturesCaptured = false;
                                            saveDataInFile = true;
                                        }

                                    }
                                    else
                                    {
                                        // On success the error is cleared and
                                        // DefaultSignaturesCaptured becomes true even if both
                                        // signatures come back empty. Stored signatures are
                                        // replaced only by non-empty captured ones.
                                        accountEmailInformation.SignatureErrorReason = string.Empty;
                                        accountEmailInformation.DefaultSignaturesCaptured = true;
                                        saveDataInFile = true;

                                        if (!string.IsNullOrEmpty(newData.DefaultSignatureNew))
                                        {
                                            accountEmailInformation.DefaultSignatureNew = newData.DefaultSignatureNew;
                                            Logger.Log($@"Capture of DefaultSignatureNew prior to outlook switch succeeded", TraceEventType.Verbose, 0);
                                        }
                                        if (!string.IsNullOrEmpty(newData.DefaultSignatureReply))
                                        {
                                            accountEmailInformation.DefaultSignatureReply = newData.DefaultSignatureReply;
                                            Logger.Log($@"Capture of DefaultSignatureReply prior to outlook switch succeeded", TraceEventType.Verbose, 0);
                                        }

                                    }
                                }

                                if (captureAutocompleteOnSource)
                                {
                                    if (result)
                                    {
                                        // Captured autocomplete replaces the stored list only when
                                        // it has at least as many items. For example, 120 stored
                                        // and 80 captured keeps the stored list, while 120
                                        // captured replaces it because a tie counts.
                                        if (newData.AutocompleteItems.Count >= accountEmailInformation.AutocompleteItems.Count)
                                        {
                                            accountEmailInformation.AutocompleteItems = newData.AutocompleteItems;
                                            accountEmailInformation.AutocompleteErrorReason = newData.AutocompleteErrorReason;
                                            saveDataInFile = true;
                                            Logger.Log($"Capture of autocomplete data succeeded and has {newData.AutocompleteItems.Count} items (previously: {accountEmailInformation.AutocompleteItems.Count}).", TraceEventType.Verbose, 0);
                                        }
                                        else Logger.Log($@"Capture of autocomplete data succeeded and but doesn't have any more items: {newData.AutocompleteItems.Count} than were previously captured: {accountEmailInformation.AutocompleteItems.Count}).", TraceEventType.Verbose, 0);
                                    }
                                    else
                                    {
                                        Logger.Log($"Capture of autocomplete data prior to outlook switch failed: {exceptionMsg}", TraceEventType.Verbose, 0);
                                        // A failed capture records its reason only when there are
                                        // no stored items, no earlier reason, and the new reason
                                        // is non-empty, so an existing list or reason is never
                                        // overwritten by this failure.
                                        if (accountEmailInformation.AutocompleteItems.Count == 0 && string.IsNullOrEmpty(accountEmailInformation.AutocompleteErrorReason) &&
                                            !string.IsNullOrEmpty(newData.AutocompleteErrorReason))
                                        {
                                            accountEmailInformation.AutocompleteErrorReason = newData.AutocompleteErrorReason;
                                            saveDataInFile = true;

                                        }
                                    }
                                }

                                if (saveDataInFile)
                                {
                                    // This timestamp is what the 24-hour reuse check reads on
                                    // later runs, so it is set only when something was actually
                                    // saved.
                                    accountEmailInformation.EmailDataCapturedAt = DateTime.UtcNow;
                                    accountEmailInformation.SaveDataToFile();
                                    Logger.Log($@"Completed saving email data prior to outlook switch.", TraceEventType.Verbose, 0);
                                }
                            }
                            catch (Exception e)
                            {
                                // Any exception from capture or saving is logged and swallowed;
                                // the migration continues with whatever accountEmailInformation
                                // already held.
                                Logger.Log($@"Capture of email data prior to outlook switch failed with exception.", e, TraceEventType.Error, 7575757);
                            }
                        }
                    }

                    bool profileSwitchAlreadyDone = true;

                    if (didSwitchProfile && !profileSwitchAlreadyDone)
                    {
                        string exceptionMessage = "";

                        // This value is passed to ConfigureProfile whenever a profile is created
                        // or replaced below.
                        bool serverIsConnectionPoint = true;

                        UpdateProgress(Properties.Resources.UpdateProgress_Verifying_Office_365_Configuration, 0.1, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                        if (!ClientOperations.ValidateCredentialsByAutodiscovery(cs, ref exceptionMessage, false, ""))
                        {
                            Logger.Log("Failed to ValidateCredentialsByAutodiscovery during pre-migration due to: " + exceptionMessage, TraceEventType.Warning, 0);

                            // Only a message starting with the different-settings text leads to
                            // adopting the new autodiscover values. Any other validation failure
                            // is sent as an issue report, and the run continues with the current
                            // values.
                            if (exceptionMessage.StartsWith("Autodiscover returned a different"))
                            {
                                ClientOperations.AdoptNewAutodiscoverSettings(data, cs, ref exceptionMessage);
                            }
                            else
                            {
                                IssueReport autodiscoverIssue = new IssueReport("Autodiscover failed to validate prior to migration");
                                autodiscoverIssue.AddIssue(exceptionMessage, InterventionLevelEnum.IssuePostRedemption);
                                autodiscoverIssue.AddIssue("Continuing as if the current values are correct", InterventionLevelEnum.IssuePostRedemption);
                                ClientOperations.SendIssueReport(autodiscoverIssue);
                            }

                        }
                        else
                        {
                            Logger.Log("ValidateCredentialsByAutodiscovery immediately prior to migration succeeded", TraceEventType.Warning, 0);
                        }

                        string profileName = cs.ProfileName;
                        // FindProfileByName returns null when the profile is absent and reports
                        // lookup errors through exceptionMessage. The text "Exception" in that
                        // message is what the checks below use to tell a lookup error from a plain
                        // miss.
                        var destinationProfile = FindProfileByName(profManProfiles, profileName, out exceptionMessage);
                        // A profile not generated by BravoTro is never created or replaced here.
                        // If it is missing, the migration stops.
                        if (!IsProfileNameBravoTroGenerated(profileName))
                        {
                            if (destinationProfile == null)
                            {
                                exceptionMessage = $"Profile '{cs.ProfileName}' to migrate to cannot be found";
                                Logger.Log(exceptionMessage, TraceEventType.Error, 0);
                                var issue = new IssueReport("Profile was not found at migration and is not created by BravoTro");
                                issue.AddIssue(exceptionMessage, InterventionLevelEnum.IssuePostRedemption);
                                ClientOperations.SendIssueReport(issue);
                                throw new Exception(exceptionMessage);
                            }
                            else
                                Logger.Log($"Skip pre-migration validation for user created profile '{cs.ProfileName}'", TraceEventType.Warning, 0);
                        }
                        else if (destinationProfile == null)
                        {
                            // A lookup error waits 8 seconds and retries once. The run throws only
                            // if the retry also returns null with "Exception" in its message.
                            if (exceptionMessage.Contains("Exception"))
                            {
                                UpdateProgress(string.Format(MigrationEngine.Properties.Resources.UpdateProgress_Having_trouble_finding_new_profile_0_Retrying, profileName), 0.1, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS);

                                System.Threading.Thread.Sleep(8000);
                                destinationProfile = FindProfileByName(profManProfiles, profileName, out exceptionMessage);

                                if ((destinationProfile == null) && (exceptionMessage.Contains("Exception")))
                                {
                                    throw new Exception(exceptionMessage);
                                }

                                UpdateProgress(string.Format(MigrationEngine.Properties.Resources.UpdateProgress_Profile_found_on_retry_0, profileName), 0.15, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                            }
                            else
                            {
                                UpdateProgress(string.Format(MigrationEngine.Properties.Resources.UpdateProgress_Profile_not_found_Creating_new_profile_0, profileName), 0.1, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                                // A plain miss on a generated name creates the profile and
                                // configures it with the Office 365 user, address, server and
                                // proxy from the settings, then reports the re-creation.
                                destinationProfile = profManProfiles.Add(profileName);
                                ConfigureProfile(destinationProfile,
                                    profileName, username365, cs.EmailAddress365, cs.ServerURL, cs.ProxyServer, serverIsConnectionPoint, cacheModeOn, false);

                                UpdateProgress(Properties.Resources.UpdateProgress_Completed_profile_and_connection_setup_for_Office_365_O365,
                                    0.15, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                                var issue = new IssueReport("Profile was not found at Migration and had to be (re)created");
                                issue.AddIssue($"Profile '{profileName}' was created with Server: '{cs.ServerURL}' Proxy: '{cs.ProxyServer}' and User name: '{username365}'");
                                ClientOperations.SendIssueReport(issue);
                            }
                        }
                        else
                        {
                            // When an existing profile validates, it is used unchanged. On
                            // failure, an exception message ends the run; any other mismatch leads
                            // to creating a replacement profile under a derived name.
                            if (ValidateDestinationProfileIsCorrect(destinationProfile, cs, ref exceptionMessage))
                            {
                                Logger.Log("ValidateDestinationProfileIsCorrect during pre-migration succeeded. " + exceptionMessage, TraceEventType.Warning, 0);
                            }
                            else
                            {
                                Logger.Log("ValidateDestinationProfileIsCorrect during pre-migration failed. " + exceptionMessage, TraceEventType.Warning, 0);

                                if (exceptionMessage.Contains("Exception"))
                                {
                                    throw new Exception(exceptionMessage);
                                }

                                //Most normal condition, this was required for external customers with tons of existing profiles.
                                if (IsProfileNameBravoTroGenerated(profileName))
                                {
                                    // Replacement names are derived from the current name. For
                                    // example, "user_sk" becomes "userc_sk", while a name not
                                    // generated by BravoTro gains "_r_sk", as in "Mail" becoming
                                    // "Mail_r_sk".
                                    profileName = profileName.Replace("_sk", "c_sk");
                                }
                                else profileName += "_r_sk";

                                // From here on profileName holds the replacement name and is the
                                // name passed to MakeProfileDefault, while cs.ProfileName and
                                // configuration.DestinationProfile still hold the configured name
                                // used in the reports and stats.
                                UpdateProgress(string.Format(MigrationEngine.Properties.Resources.UpdateProgress_Creating_replacement_profile_0_for_new_mailbox, profileName), 0.15, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                                destinationProfile = profManProfiles.Add(profileName);
                                ConfigureProfile(destinationProfile,
                                    profileName, username365, cs.EmailAddress365, cs.ServerURL, cs.ProxyServer, serverIsConnectionPoint, cacheModeOn, false);
                                UpdateProgress(Properties.Resources.UpdateProgress_Completed_profile_and_connection_setup_for_Office_365_O365,
                                    0.17, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS);

                                var issue = new IssueReport("Replacement profile created at migration time");
                                issue.AddIssue($"Change Destination Profile Name to: {cs.ProfileName}");
                                issue.AddIssue($"Profile '{cs.ProfileName}' was configured with Server: '{cs.ServerURL}' Proxy: '{cs.ProxyServer}' and User name: '{username365}'");
                                ClientOperations.SendIssueReport(issue);
                            }
                        }

                        //Clicking the button in the browser should have closed outlook already.  
                        UpdateProgress(Properties.Resources.UpdateProgress_About_to_switch_Outlook_default_to_new_Office_365_Profile,
                            0.3, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                        // The pause comes after the progress text about switching the default
                        // profile and before the switch itself.
                        System.Threading.Thread.Sleep(2000);

                        // The scope is marked Failed before the switch, so an exception from
                        // MakeProfileDefault leaves it Failed. It is raised to Completed only on
                        // the two success paths below.
                        UpdateStatusInDetailedResults(detailedMigrationResults,
                        "Switch Profile",
                        BravoTro.MigrationAssistant.Common.Constants.WebServiceConstants.Actions.ActionStatus.Failed);

                        string switchMessage = "";

                        // Both earlier profile names are read before the default changes, because
                        // afterwards the current default would already be the destination profile.
                        string priorOutlookProfileName = ClientOperations.GetPreviousProfileName();
                        String priorDefaultProfileName = SafeGetDefaultProfileName(profManProfiles);

                        bool wasAlreadyDefault = false;

                        // MakeProfileDefault returns whether the switch succeeded and sets
                        // wasAlreadyDefault. The already-default case counts as success but never
                        // saves a previous profile name.
                        outlookSetAsDefault = MakeProfileDefault(destinationProfile, profileName, ref switchMessage, ref wasAlreadyDefault);

                        if (wasAlreadyDefault)
                        {
                            stats.DestinationProfileSetAsDefault = true;
                            stats.DestinationProfileName = configuration.DestinationProfile;
                            UpdateStatusInDetailedResults(detailedMigrationResults,
                        "Switch Profile",
                        BravoTro.MigrationAssistant.Common.Constants.WebServiceConstants.Actions.ActionStatus.Completed);
                            switchMessage = $"New profile was already the default {configuration.DestinationProfile}.";
                            ClientOperations.SendIssueReport(new IssueReport(switchMessage));
                            Logger.Log(switchMessage, TraceEventType.Warning, 0);
                        }
                        else if (outlookSetAsDefault)
                        {
                            stats.DestinationProfileSetAsDefault = true;
                            stats.DestinationProfileName = configuration.DestinationProfile;
                            // The prior default is saved only when no previous name was stored
                            // yet, so a repeated run does not replace the first remembered profile
                            // with a later one.
                            if (string.IsNullOrEmpty(priorOutlookProfileName) && !string.IsNullOrEmpty(priorDefaultProfileName))
                            {
                                ClientOperations.SavePreviousProfileName(priorDefaultProfileName);
                            }

                            Logger.Log($"Successful profile switch. '{configuration.DestinationProfile}' is now the default Outlook profile.", TraceEventType.Verbose, 0);
                            UpdateStatusInDetailedResults(detailedMigrationResults,
                        "Switch Profile",
                        BravoTro.MigrationAssistant.Common.Constants.WebServiceConstants.Actions.ActionStatus.Completed);

                            switchMessage = $"New profile is now the default {configuration.DestinationProfile}.";

                            ClientOperations.SendIssueReport(new IssueReport(switchMessage));
                            Logger.Log(switchMessage, TraceEventType.Warning, 0);
                        }
                        else
                        {
                            // Both branches mark the scope failed and throw the same message. The
                            // switchMessage text from MakeProfileDefault becomes the exception
                            // message.
                            if (switchMessage.Contains("COMException"))
                            {
                                UpdateStatusInDetailedResults(detailedMigrationResults,
                        "Switch Profile",
                        BravoTro.MigrationAssistant.Common.Constants.WebServiceConstants.Actions.ActionStatus.Failed);

                                throw new Exception(switchMessage);
                            }
                            UpdateStatusInDetailedResults(detailedMigrationResults,
                        "Switch Profile",
                        BravoTro.MigrationAssistant.Common.Constants.WebServiceConstants.Actions.ActionStatus.Failed);

                            throw new Exception(switchMessage);
                        }
                    }

                    //end of first phase scope
                    if (didSwitchProfile && configuration.Scopes.Count == 1)
                    {
                        // A run whose only scope is "Switch Profile" skips both the non-data and
                        // the data scopes. For example, scopes ["Switch Profile"] give Count 1 and
                        // reach this branch.
                        Logger.Log("SwitchProfile only - no non-data scopes", TraceEventType.Verbose, 0);
                    }
                    else if (sourceProfileNotSpecified)
                    {
                        Logger.Log("No source profile; skip non-data scopes.", TraceEventType.Verbose, 0);
                    }
                    else
                    {
                        UpdateMilestones("Transferring settings ... ", false, true);


                        Logger.Log($"Begin non-data scopes.", TraceEventType.Verbose, 0);

                        // Non-data scopes run before Outlook is closed and reopened. The helper
                        // receives the same stats, issue list, trace builder and email data, and
                        // it writes scope statuses into detailedMigrationResults.
                        MigrateNonDataScopesPriorToReopeningOutlook(data.MigrationSettings.ConfigurationSettings, configuration, true, false,
                            sourceProfile, sourceStore, username365, password365, detailedMigrationResults, wasProfileSwitched, stats, defaultIssues, traceBldr, accountEmailInformation);

                        Logger.Log($"Completed non-data scopes.", TraceEventType.Verbose, 0);
                    }

                    // Cache mode is set to its final value after the non-data scopes and before
                    // Outlook is reopened. This happens on every path, including runs with no
                    // source profile.
                    SetCacheModeToFinalValue(configuration, username365, password365, cacheModeOn);

                    // Outlook is closed only when the switch scope is selected and Outlook is
                    // running, so that it can later be reopened in the destination profile.
                    if (didSwitchProfile && BravoTro.MigrationAssistant.Helpers.OutlookProcess.isOutlookOpen())
                    {
                        UpdateMilestones("Close old mailbox ... ", false, true);
                        UpdateProgress(Properties.Resources.UpdateProgress_Closing_Outlook_now, 0.0, 6, TOTAL_NUMBER_OF_MIGRATION_TASKS, needsAttention: true);
                        //have to check to see if the outlook is already closed before trying to close outlook
                        if (BravoTro.MigrationAssistant.Helpers.OutlookProcess.CloseOutlook(cs.KillOutlookIfItDoesNotClose, 60, 3))
                        {
                            //Pause to allow for proper timing during migration because verification is not possible
                            System.Threading.Thread.Sleep(3000);
                            // After a reported close there is a 3-second pause and then a recheck.
                            // If Outlook is still open, the user is asked to close it and gets 60
                            // seconds; otherwise the run waits 20 seconds, for 23 seconds in total
                            // on the normal path.
                            if (BravoTro.MigrationAssistant.Helpers.OutlookProcess.isOutlookOpen())
                            {
                                UpdateMilestones(Properties.Resources.UpdateProgress_Please_close_Outlook_so_that_it_can_be_reopened_in_the_new_profile, false, true);
                                System.Threading.Thread.Sleep(60000);  // Give them 1 minute to close the old Outlook
                                UpdateMilestones(Properties.Resources.UpdateProgress_Proceding_, false, true);
                            }
                            else
                            {
                                System.Threading.Thread.Sleep(20000);
                            }
                        }
                    }

                    string destinationProfileName = configuration.DestinationProfile;
                    // The offline address book check runs only when its setting is on and Outlook
                    // is closed at this moment, which is why it sits between closing and reopening
                    // Outlook.
                    if (data.MigrationSettings.ConfigurationSettings.CheckAddressBookForLegacyAddressesDuringOutlookClosed
                        && !BravoTro.MigrationAssistant.Helpers.OutlookProcess.isOutlookOpen())
                    {
                        UpdateProgress(Properties.Resources.UpdateProgress_Checking_Offline_Address_Book_for_Legacy_Addresses, 0.25, 6, TOTAL_NUMBER_OF_MIGRATION_TASKS, needsAttention: true);
                        ClearOABIfItContainsLegacyAddresses(username365, password365, destinationProfileName);
                    }

                    // currentMode starts as disconnected and is updated through the ref argument
                    // of IsProfileOpenInOutlook; it is only used in the log message.
                    Redemption.rdoExchangeConnectionMode currentMode = Redemption.rdoExchangeConnectionMode.olDisconnected;

                    UpdateMilestones("Opening new mailbox ... ", false, true);

                    if (!BravoTro.MigrationAssistant.Helpers.OutlookProcess.isOutlookOpen())
                    {
                        UpdateProgress(Properties.Resources.UpdateProgress_Opening_Outlook_with_new_default_profile, 0.5, 6, TOTAL_NUMBER_OF_MIGRATION_TASKS, needsAttention: true);

                        Logger.Log("Opening Outlook - minimized", TraceEventType.Verbose, 0);
                        // Outlook is started with a /profile argument naming the configured
                        // destination profile. A failed start only changes the progress text; the
                        // run goes on without Outlook.
                        if (!BravoTro.MigrationAssistant.Helpers.OutlookProcess.openOutlook(openOutlookMinimized, $"/profile \"{cs.ProfileName}\""))
                        {
                            UpdateProgress(Properties.Resources.UpdateProgress_Continuing_without_Outlook, 0.64, 6, TOTAL_NUMBER_OF_MIGRATION_TASKS, needsAttention: true);
                            //Continue without outlook being open, as it doesn't need to be open the whole time.
                        }
                        else
                        {
                            UpdateMilestones("Please wait ... ", false, true);
                            System.Threading.Thread.Sleep(1000);
                            // The countdown shows 10 one-second steps after an initial 1-second
                            // pause, so about 11 seconds pass before the reopened status is shown.
                            for (int count = 10; count > 0; count--)
                            {
                                UpdateProgress(string.Format("{0} seconds while Outlook connects", count), 0.64, 6, TOTAL_NUMBER_OF_MIGRATION_TASKS, true, (count < 60));
                                System.Threading.Thread.Sleep(1000);
                            }
                            UpdateProgress(Properties.Resources.UpdateProgress_Outlook_reopened, 0.65, 6, TOTAL_NUMBER_OF_MIGRATION_TASKS, needsAttention: true);
                        }
                    }

                    string activeProfile = string.Empty;
                    // Profile verification is skipped when the version string returned through
                    // Redemption begins with "16". Otherwise the run checks whether Outlook has
                    // the configured profile open.
                    if (!GetOutlookVersionThroughRedemption().StartsWith("16"))
                    {
                        if (IsProfileOpenInOutlook(cs.ProfileName, ref currentMode))
                        {
                            wasOutlookOpenedPostProfileSwitch = true;
                            UpdateProgress(Properties.Resources.UpdateProgress_Outlook_reopened_in_new_profile, 0.66, 6, TOTAL_NUMBER_OF_MIGRATION_TASKS, needsAttention: true);
                            Logger.Log($"Verified that Outlook is open in new profile '{data.MigrationSettings.ConfigurationSettings.ProfileName}'. Mode is {currentMode.ToString()}", TraceEventType.Verbose, 0);
                        }
                        else if (GetActiveProfileFromOutlookSession(out activeProfile))
                        {
                            // When Outlook is open in some other profile and the switch scope is
                            // selected, Outlook is closed, so the data scopes run without it
                            // instead of inside the wrong profile.
                            UpdateProgress(Properties.Resources.UpdateProgress_Outlook_reopened_in_wrong_profile, 0.66, 6, TOTAL_NUMBER_OF_MIGRATION_TASKS, needsAttention: true);
                            Logger.Log($"Determined that Outlook is open in wrong profile '{activeProfile}'", TraceEventType.Verbose, 0);

                            if (configuration.Scopes.Contains("Switch Profile")
                                && BravoTro.MigrationAssistant.Helpers.OutlookProcess.CloseOutlook(cs.KillOutlookIfItDoesNotClose, 60, 3))
                            {
                                UpdateProgress(Properties.Resources.UpdateProgress_Continuing_migration_without_Outlook_open, 0.66, 6, TOTAL_NUMBER_OF_MIGRATION_TASKS, needsAttention: true);
                            }
                        }
                    }

                    // This flag only chooses the final progress text. It turns false when data
                    // scopes were in scope and the helper left stats.StoreMigrationCompleted
                    // false.
                    bool continuingScopesAfterOutlookReopening = true;

                    if (didSwitchProfile && configuration.Scopes.Count == 1)
                    {
                        Logger.Log("SwitchProfile only - skip data scopes", TraceEventType.Verbose, 0);
                    }
                    else if (sourceProfileNotSpecified)
                    {
                        // A run without a source profile records "N/A" as the source mailbox type
                        // in the statistics.
                        stats.SourceMailboxType = "N/A";
                        Logger.Log("No source profile; skip data scopes and signature.", TraceEventType.Verbose, 0);
                    }
                    else if (IsAnyDataInScope(configuration) || configuration.Scopes.Contains("Signature Settings"))
                    {
                        // This branch also runs when "Signature Settings" is the only relevant
                        // scope, because the signature is applied after Outlook reopens.
                        UpdateMilestones("Completing settings ... ", false, true);

                        Logger.Log($"Begin data scopes.", TraceEventType.Verbose, 0);

                        MigratePostOutlookReopened(data.MigrationSettings.ConfigurationSettings, configuration,
                           false, 
                           data.MigrationSettings.ConfigurationSettings.UseExistingSessionOnDestination,
                           sourceProfile, sourceStore, username365, password365, detailedMigrationResults, wasProfileSwitched, stats, defaultIssues, traceBldr, accountEmailInformation);

                        if (IsAnyDataInScope(configuration))
                        {
                            // Completion is read from stats after the helper returns. A
                            // signature-only run never clears the flag.
                            if (!stats.StoreMigrationCompleted)
                                continuingScopesAfterOutlookReopening = false;                            
                        }

                        Logger.Log($"Completed post outlook reopened.", TraceEventType.Verbose, 0);
                    }
                    else
                    {
                        Logger.Log("No data scopes or signature settings.", TraceEventType.Verbose, 0);
                    }

                    // The statistics printout is placed before the existing trace text, and the
                    // result is cut to AppSettings.MaxSOAPStringBytes characters from the start.
                    // For example, with a limit of 1000 and 1500 characters combined, the last 500
                    // characters of the trace are dropped.
                    var traceBldrStrBuilder = new StringBuilder(stats.MR.TRACE_Migration);
                    // The end time is set before PrintStatistics is called.
                    stats.MigrationEndTime = DateTime.UtcNow;
                    traceBldrStrBuilder.Insert(0, stats.PrintStatistics());
                    stats.MR.TRACE_Migration = traceBldrStrBuilder.ToString(0, Math.Min(traceBldrStrBuilder.Length, AppSettings.MaxSOAPStringBytes));



                    // The final update carries both the trimmed migration record and the per-scope
                    // results.
                    ClientOperations.SendMigrationUpdate(new MigrationUpdate("Final Migration Update", migrationUpdateMarkEnum.RedemptionFinal,
                        stats.MR, detailedMigrationResults));

                    // Both branches pass true to TriggerMigrationComplete with the full stats;
                    // they differ only in the progress text, which reports errors when the store
                    // migration did not complete.
                    if (continuingScopesAfterOutlookReopening)
                    {
                        UpdateProgress(Properties.Resources.UpdateProgress_Migration_Completed, 1.0, 8, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                        UpdateMilestones(Properties.Resources.UpdateProgress_Outlook_has_now_been_configured_to_work_with_Office_365__Welcome_to_the_cloud, true, destinationSetAsDefault);

                        TriggerMigrationComplete(true, detailedMigrationResults, destinationSetAsDefault, stats);
                    }
                    else
                    {
                        UpdateProgress(Properties.Resources.UpdateProgress_Migration_Completed_With_Errors, 1.0, 8, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                        UpdateMilestones(Properties.Resources.UpdateProgress_Outlook_has_now_been_configured_to_work_with_Office_365__Welcome_to_the_cloud, true, destinationSetAsDefault);
                        TriggerMigrationComplete(true, detailedMigrationResults, destinationSetAsDefault, stats);
                    }

                    // The collected issues are sent last, and only when there is at least one.
                    if (defaultIssues.HasIssues())
                    {
                        ClientOperations.SendIssueReport(defaultIssues);
                    }
                }

                catch (Exception ex)
                {
                    // ex.ToString() includes the exception type, message and stack trace, so the
                    // logged and reported text carries the full detail.
                    string errorMessage = "Exception while attempting to migrate to new profile. " + ex.ToString();
                    Logger.Log(errorMessage, ex, TraceEventType.Error, 2000399);

                    try
                    {
                        // With no configuration or scope list every scope is marked failed;
                        // otherwise only the scopes not yet completed are. A failure while doing
                        // this is logged and does not stop the reporting below.
                        if (configuration == null || configuration.Scopes == null)
                            AddFailedResultForAllScopes(detailedMigrationResults);
                        else
                            AddFailedResultForItemsInScopeNotCompleted(configuration, detailedMigrationResults);
                    }
                    catch (Exception exc2)
                    {
                        Logger.Log($"Exception while adding exception to detailed migration results", exc2, TraceEventType.Error, 2000399);
                    }

                    // If the switch scope is selected and Outlook is closed but was never
                    // confirmed open in the new profile, Outlook is reopened so the user is not
                    // left without it. This path counts down 60 seconds instead of 10.
                    if (configuration.Scopes.Contains("Switch Profile") && !wasOutlookOpenedPostProfileSwitch
                        && !BravoTro.MigrationAssistant.Helpers.OutlookProcess.isOutlookOpen())
                    {
                        UpdateProgress(Properties.Resources.UpdateProgress_Opening_Outlook_with_new_default_profile, 0.5, 6, TOTAL_NUMBER_OF_MIGRATION_TASKS, needsAttention: true);
                        Logger.Log("Opening Outlook - minimized", TraceEventType.Verbose, 0);
                        if (!BravoTro.MigrationAssistant.Helpers.OutlookProcess.openOutlook(openOutlookMinimized, $"/profile \"{cs.ProfileName}\""))
                        {
                            UpdateProgress(Properties.Resources.UpdateProgress_Continuing_without_Outlook, 0.64, 6, TOTAL_NUMBER_OF_MIGRATION_TASKS, needsAttention: true);
                            //Continue without outlook being open, as it doesn't need to be open the whole time.
                        }
                        else
                        {
                            UpdateMilestones("Please wait ... ", false, true);
                            System.Threading.Thread.Sleep(1000);
                            for (int count = 60; count > 0; count--)
                            {
                                UpdateProgress(string.Format("{0} seconds while Outlook connects", count), 0.64, 6, TOTAL_NUMBER_OF_MIGRATION_TASKS, true, (count < 60));
                                System.Threading.Thread.Sleep(1000);
                            }
                            UpdateProgress(Properties.Resources.UpdateProgress_Outlook_reopened, 0.65, 6, TOTAL_NUMBER_OF_MIGRATION_TASKS, needsAttention: true);
                        }
                    }

                    // Four outcomes, tested in order: the profile was switched and made the
                    // default, so success is reported with stats; no configuration; no switch
                    // scope, also reported as success; or a switch that did not finish, reported
                    // as failed at the urgent level.
                    if (didSwitchProfile && outlookSetAsDefault)
                    {
                        UpdateProgress(Properties.Resources.UpdateProgress_Complete, 1.0, 8, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                        UpdateMilestones(Properties.Resources.UpdateProgress_Outlook_has_been_reconfigured_to_work_with_Office_365__Welcome_to_the_cloud, true, destinationSetAsDefault);
                        // The message says the customer was told the migration completed, which
                        // matches the success milestone and the true flag passed to
                        // TriggerMigrationComplete below.
                        errorMessage = string.Format("Exception while attempting to migrate to new profile. Profile switched to {0} and customer told that the migration was complete, but some scopes may not have been attempted due to an exception. {1}", configuration.DestinationProfile, ex.ToString());

                        UpdateStatusInDetailedResults(detailedMigrationResults,
                            "Exception", errorMessage);

                        ClientOperations.SendMigrationUpdate(new MigrationUpdate("Final Migration Update - Exception after switch", migrationUpdateMarkEnum.RedemptionFinal,
                            stats.MR, detailedMigrationResults));

                        TriggerMigrationComplete(true, detailedMigrationResults, destinationSetAsDefault, stats);

                        IssueReport issue = new IssueReport("Migration Issue Report: Profile Switched, but did not complete.");
                        issue.AddIssue(errorMessage, InterventionLevelEnum.IssuePostRedemptionCritical);
                        ClientOperations.SendIssueReport(issue);
                    }
                    else if (configuration == null || configuration.Scopes == null)
                    {
                        UpdateProgress(Properties.Resources.UpdateProgress_Complete, 1.0, 8, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                        UpdateMilestones(Properties.Resources.UpdateProgress_Your_migration_encountered_errors_in_loading_the_migration_configuration_data_, false, destinationSetAsDefault);

                        UpdateStatusInDetailedResults(detailedMigrationResults,
                            "Exception", errorMessage);

                        ClientOperations.SendMigrationUpdate(new MigrationUpdate("Final Migration Update - No Configuration", migrationUpdateMarkEnum.RedemptionFinal,
                            stats.MR, detailedMigrationResults));

                        // Failure paths pass null instead of stats to TriggerMigrationComplete,
                        // together with a false success flag.
                        TriggerMigrationComplete(false, detailedMigrationResults, destinationSetAsDefault, null);

                        IssueReport issue = new IssueReport("Migration Issue Report - missing configuration");
                        issue.AddIssue(errorMessage, InterventionLevelEnum.IssuePostRedemptionCritical);
                        ClientOperations.SendIssueReport(issue);
                    }
                    else if (!didSwitchProfile)
                    {
                        UpdateProgress(Properties.Resources.UpdateProgress_Complete, 1.0, 8, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                        UpdateMilestones(Properties.Resources.UpdateProgress_Outlook_has_been_reconfigured_to_work_with_Office_365__Welcome_to_the_cloud, true, destinationSetAsDefault);
                        // Without the switch scope the Outlook profile was never changed, so the
                        // user still gets the reconfigured milestone and a success flag, while the
                        // issue report records which scopes were not completed.
                        errorMessage = string.Format("Exception while attempting to migrate to new profile. This inhibited the completion of the selected scopes for migration to {0}. {1}", configuration.DestinationProfile, ex.ToString());

                        UpdateStatusInDetailedResults(detailedMigrationResults,
                            "Exception", errorMessage);

                        ClientOperations.SendMigrationUpdate(new MigrationUpdate("Final Migration Update - Exception without switch scope", migrationUpdateMarkEnum.RedemptionFinal,
                            stats.MR, detailedMigrationResults));

                        TriggerMigrationComplete(true, detailedMigrationResults, destinationSetAsDefault, stats);

                        IssueReport issue = new IssueReport("Migration Issue Report for non-switch scopes not completed");
                        issue.AddIssue(errorMessage, InterventionLevelEnum.IssuePostRedemptionCritical);
                        ClientOperations.SendIssueReport(issue);
                    }
                    else
                    {
                        UpdateProgress(Properties.Resources.UpdateProgress_Complete, 1.0, 8, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                        UpdateMilestones(Properties.Resources.UpdateProgress_Your_migration_encountered_errors_, false, destinationSetAsDefault);
                        // This branch covers a selected switch that never made the destination
                        // profile the default, so the milestone reports errors and the success
                        // flag is false.
                        errorMessage = string.Format("Exception while attempting to migrate to new profile. This inhibited the completion of the migration to {0}. {1}", configuration.DestinationProfile, ex.ToString());

                        UpdateStatusInDetailedResults(detailedMigrationResults,
                            "Exception", errorMessage);

                        ClientOperations.SendMigrationUpdate(new MigrationUpdate("Final Migration Update - Exception prior to switch", migrationUpdateMarkEnum.RedemptionFinal,
                            stats.MR, detailedMigrationResults));

                        TriggerMigrationComplete(false, detailedMigrationResults, destinationSetAsDefault, null);

                        IssueReport issue = new IssueReport("Migration Issue Report for migration/switch not completed");
                        issue.AddIssue(errorMessage, InterventionLevelEnum.IssuePostRedemptionUrgent);
                        ClientOperations.SendIssueReport(issue);
                    }
                }

                finally
                {
                    // The automation loop is stopped only when it was started, and the statistics
                    // are logged on every exit from the inner try, whether it succeeded or threw.
                    if (startedWindowsAutomation)
                    {
                        StopWindowsAutomationLoop(true);
                    }

                    Logger.Log(stats.ToString(), TraceEventType.Information, 0);
                }
            }
            catch (Exception ex)
            {
                // The outer catch handles failures before the inner try, such as missing store
                // settings, and anything thrown by the inner catch or finally. configuration may
                // still be null here, so it is read with the null-conditional operator.
                UpdateProgress(Properties.Resources.UpdateProgress_Complete, 1.0, 8, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                UpdateMilestones(Properties.Resources.UpdateProgress_Your_migration_encountered_errors_, false, destinationSetAsDefault);
                string errorMessage = string.Format("Exception while attempting to migrate to new profile. This inhibited the completion of the migration to {0}. {1}", configuration?.DestinationProfile, ex.ToString());


                UpdateStatusInDetailedResults(detailedMigrationResults,
                            "Exception", errorMessage);

                ClientOperations.SendMigrationUpdate(new MigrationUpdate("Final Migration Update - Exception prior to switch", migrationUpdateMarkEnum.RedemptionFinal,
                    stats.MR, detailedMigrationResults));

                // Like the other failure paths, this one reports success false with null stats,
                // and it files a critical issue report.
                TriggerMigrationComplete(false, detailedMigrationResults, destinationSetAsDefault, null);

                IssueReport issue = new IssueReport("Migration Issue Report for migration/switch not completed");
                issue.AddIssue(errorMessage, InterventionLevelEnum.IssuePostRedemptionCritical);
                ClientOperations.SendIssueReport(issue);
            }

            // The caller gets back the same DetailedResults instance it passed in, with the
            // per-scope statuses and any exception entry updated in place.
            return detailedMigrationResults;
        }

    }
}
