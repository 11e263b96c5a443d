/*
 * Copies non-data Outlook settings from a source profile to the destination Exchange mailbox store
 * through Redemption RDO sessions, then attaches shared (delegate) mailboxes and PST files from
 * the source profile to the destination profile, and finally copies autocomplete data.
 * MigrateNonDataScopesPriorToReopeningOutlook drives these three phases in order. Each in-scope
 * item gets a status of Ignored, Failed or Completed in the detailed results. The destination
 * session is shared by all phases and is released at the end only when GetOffice365ProfileSession
 * reported that it should be closed. The helpers switch cache mode and log the session off and
 * back on, or clear the offline address book when it holds legacy Exchange entries.
 */
using System;
using System.Diagnostics;
using GALLANIX.Common.Types;
using Domain.Model;
using Microsoft.Win32;
using Redemption;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.WebServiceObjects;
using MigrationEngine.Properties;
using System.Security;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using ActionStatus = BravoTro.MigrationAssistant.Common.Constants.WebServiceConstants.Actions.ActionStatus;

namespace MigrationEngine
{
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        #region If we are doing exchange to exchange migration with outlook cached, switch to uncached and then back to cached.

        /// <summary>
        /// Opens the destination profile session without reusing a running Outlook session, takes
        /// its Exchange mailbox store and sets its cache mode to finalCacheModeOn. If no session
        /// comes back, only the first log line is written. Any exception is logged and swallowed,
        /// so callers never see a failure here. The session is released only when
        /// GetOffice365ProfileSession set closeSessionOnCompletion, so a session this call did not
        /// open stays logged on.
        /// </summary>
        private void SetCacheModeToFinalValue(Configuration configuration, string userName, string password, bool finalCacheModeOn)
        {
            ClientAppLogging.Log($"Set cache mode on profile '{configuration.DestinationProfile}' to '{(finalCacheModeOn ? "On" : "Off")}'.", TraceEventType.Verbose);

            try
            {
                bool closeSessionOnCompletion;
                // False goes in the same argument position where the main migration passes
                // tryToUseExistingOutlookSessionForDestinationSession, so a separate session is
                // requested here.
                RDOSession session = GetOffice365ProfileSession(configuration, false, userName, password, out closeSessionOnCompletion);

                if (session != null)
                {
                    SetCacheModeOnProfile(GetExchangeMailboxStoreFromSession(session), finalCacheModeOn, session, configuration.DestinationProfile, false);

                    ClientAppLogging.Log($"Completed setting cache mode on profile '{configuration.DestinationProfile}' to '{(finalCacheModeOn ? "On" : "Off")}'.", TraceEventType.Verbose);

                    if (closeSessionOnCompletion)
                    {
                        // The value returned by SafeLogOffAndReleaseSession replaces the local
                        // reference, in the same way as every other release call in this file.
                        session = SafeLogOffAndReleaseSession(session, "SetCacheModeToFinalValue");
                    }
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log($"Exception while setting cache mode on profile '{configuration.DestinationProfile}' to '{(finalCacheModeOn ? "On" : "Off")}'.", ex, TraceEventType.Error, 7575757);
            }
        }

        #endregion If we are doing exchange to exchange migration with outlook cached, switch to uncached and then back to cached.

        /// <summary>
        /// Builds a fresh RDO session for the named destination profile, checks whether its address
        /// book holds legacy Exchange entries, and if so calls ClearOfflineAddressBook. Every
        /// exception is logged, not rethrown. The finally block releases the session whenever it
        /// was created, including when Logon or the address-book check throws.
        /// </summary>
        private void ClearOABIfItContainsLegacyAddresses(string userName, string password, string destinationProfileName)
        {
            RDOSession destinationProfileSession = null;

            try
            {
                destinationProfileSession = RedemptionLoader.new_RDOSession();
                // The same user name and password are registered for server names matching either
                // wildcard host pattern, before Logon is called.
                destinationProfileSession.Credentials.Add("*.onmicrosoft.com", userName, password);
                destinationProfileSession.Credentials.Add("*.outlook.com", userName, password);
                
                ClientAppLogging.Log($"Signing in to new profile named '{destinationProfileName}' for OAB check.", TraceEventType.Verbose);

                destinationProfileSession.MAPITimeoutShort = false;
                destinationProfileSession.Logon(destinationProfileName);

                if (destinationProfileSession != null)
                {
                    // This check runs against the freshly logged-on session. Only a positive
                    // result triggers the clear, and nothing is cleared when the check throws.
                    if (AreThereLegacyExchangeEntriesInAddressBook(destinationProfileSession))
                    {
                        ClientAppLogging.Log("Clear the Default Address Book prior to Copying Autocomplete because it contains Legacy Exchange Entries.", TraceEventType.Verbose);
                        ClearOfflineAddressBook();
                    }
                }
                else
                {
                    ClientAppLogging.Log("Unable to logon to destination profile to check the OAB", TraceEventType.Error, 7575757);
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception while checking the OAB or deleting it", ex, TraceEventType.Error, 7575757);
            }
            finally
            {
                if (destinationProfileSession != null)
                {
                    destinationProfileSession = SafeLogOffAndReleaseSession(destinationProfileSession, "ClearOABIfItContainsLegacyAddresses");
                }
            }
        }

        /// <summary>
        /// Runs three phases in a fixed order. First it copies setting scopes from a named source
        /// store, or else from the source default store. Then it attaches delegate stores and PST
        /// files from the source profile to the destination profile. Last it copies autocomplete
        /// data. A throw in an earlier phase jumps to the outer catch and skips every later phase,
        /// but the destination session is still released afterwards.
        /// </summary>
        void MigrateNonDataScopesPriorToReopeningOutlook(ConfigurationSettings configurationSettings, Configuration configuration, bool tryToUseExistingOutlookSessionForSourceSession, bool tryToUseExistingOutlookSessionForDestinationSession, string sourceProfileName, string storeToMigrate, string userName, string password, DetailedResults detailedMigrationResults, bool doNotAttachAdditionalStores, ClientMigrationStatistics statistics, IssueReport issueReport, System.Text.StringBuilder sb, EmailData emailData)
        {
            bool sourceIsExchange = false;
            // sourceIsExchange is filled in by reference. Along with the store type checks below,
            // it decides whether the Exchange-only options are copied or marked Ignored. The
            // returned session can be null, and later code tests for that.
            RDOSession sourceProfileSession = GetSourceProfileSession(sourceProfileName, statistics, ref sourceIsExchange, sb);

            bool closeDestinationSessionOnCompletion;
            // closeDestinationSessionOnCompletion records whether this method owns the destination
            // session. It controls the release at the end and is passed into
            // TurnOffCachingIfOnAndReopenSession as permission to log the session off and on.
            RDOSession destinationProfileSession = GetOffice365ProfileSession(configuration, tryToUseExistingOutlookSessionForDestinationSession, userName, password, out closeDestinationSessionOnCompletion);

            try
            {
                RDOExchangeMailboxStore DestinationExchangeStore = GetExchangeMailboxStoreFromSession(destinationProfileSession);

                #region Figure out which store to copy from. Handle empty string case.

                try
                {
                    // Reading Name on the store is wrapped in its own try, so a failure here is
                    // only logged and the migration goes on with the same store object.
                    ClientAppLogging.Log("Migrating to store named: \"" + DestinationExchangeStore.Name + "\"", TraceEventType.Information);
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log("Error accessing DestinationExchangeStore.Name.", ex, TraceEventType.Error, 2000386);
                }

                // This stays null unless a specific store is named and GetSourceStoreForMigration
                // finds it. Null selects the fallback branch that uses the source default store.
                RDOStore MigrateFromStore = null;

                #endregion Figure out which store to copy from. Handle empty string case.

                // The settings phase runs only if at least one of these seven scopes is listed.
                // Categories and Rules are then tested again through AreCategoriesInScope and
                // AreRulesInScope, which may check more than these literal names.
                if (configuration.Scopes.Contains("Calendar Options") || configuration.Scopes.Contains("Categories") || configuration.Scopes.Contains("Junk-Mail Options") || configuration.Scopes.Contains("Out Of Office Settings") || configuration.Scopes.Contains("Quick Steps") || configuration.Scopes.Contains("Rules") || configuration.Scopes.Contains("Searches"))
                {
                    bool hasExchangeStore = false;
                    bool hasIMAP4Store = false;

                    #region determine the source store

                    if (sourceProfileSession != null)
                    {
                        // An empty value and the literal "N/A" both mean no particular store, so
                        // the default store path below is used.
                        if (!String.IsNullOrEmpty(storeToMigrate) && storeToMigrate != "N/A")
                        {
                            ClientAppLogging.Log($"Look for store to migrate '{storeToMigrate}' on profile '{sourceProfileName}' for non-data.", TraceEventType.Verbose);
                            // Throughout this method, the second argument of UpdateProgress is a
                            // fraction between 0 and 1 within a step, and the third argument
                            // groups calls that belong to the same step.
                            UpdateProgress(Resources.UpdateProgress_Checking_for_source_data_store, 0, 2, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);
                            MigrateFromStore = GetSourceStoreForMigration(storeToMigrate, sourceProfileSession, false, false, ref hasExchangeStore, ref hasIMAP4Store);
                        }
                        else
                        {
                            ClientAppLogging.Log($"No store to migrate '{storeToMigrate}' on profile '{sourceProfileName}' for non-data.", TraceEventType.Verbose);
                        }
                    }

                    #endregion determine the source store

                    // Fallback path. An intermediate update is sent to the service first, and then
                    // the source profile's default store is used as the source for each setting.
                    if (MigrateFromStore == null)
                    {
                        MigrationUpdate migrationUpdate = new MigrationUpdate("Intermediate Migration Update - null source", BravoTro.MigrationAssistant.WebServiceObjects.migrationUpdateMarkEnum.normal, statistics.MR);
                        ClientOperations.SendMigrationUpdate(migrationUpdate);

                        RDOStore sourceDefaultStore = null;

                        if (sourceProfileSession != null)
                        {
                            // sourceDefaultStore stays null when there is no source session. In
                            // that case Categories and Quick Steps are marked Ignored, while
                            // Searches is skipped without any status being written.
                            sourceDefaultStore = SafeGetDefaultStore(sourceProfileSession.Stores);
                        }

                        if (AreCategoriesInScope(configuration))
                        {
                            if (sourceDefaultStore != null)
                            {
                                UpdateProgress(Resources.UpdateProgress_Copying_Categories, 0, 3, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);
                                CopyCategories(sourceDefaultStore, DestinationExchangeStore, statistics, detailedMigrationResults);
                            }
                            else
                            {
                                UpdateStatusInDetailedResults(detailedMigrationResults, "Categories", ActionStatus.Ignored);
                            }
                        }

                        if (configuration.Scopes.Contains("Searches") && sourceDefaultStore != null)
                        {
                            UpdateProgress(Resources.UpdateProgress_Copying_Searches, .2, 3, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);
                            CopySearches(sourceDefaultStore, DestinationExchangeStore, detailedMigrationResults);
                        }

                        if (configuration.Scopes.Contains("Quick Steps"))
                        {
                            if (sourceDefaultStore != null)
                            {
                                UpdateProgress(Resources.UpdateProgress_Copying_QuickSteps, .4, 3, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);
                                CopyCustomQuickSteps(sourceDefaultStore, DestinationExchangeStore, detailedMigrationResults);
                            }
                            else
                            {
                                UpdateStatusInDetailedResults(detailedMigrationResults, "Quick Steps", ActionStatus.Ignored);
                            }
                        }

                        // Exchange-only options are copied only when the source is Exchange;
                        // otherwise they are marked Ignored.
                        if (sourceIsExchange)
                        {
                            // The Exchange-only options need the default store to be an
                            // RDOExchangeMailboxStore. Otherwise this variable stays null.
                            RDOExchangeMailboxStore sourceDefaultExchangeStore = null;

                            if (sourceDefaultStore != null && sourceDefaultStore is RDOExchangeMailboxStore)
                            {
                                sourceDefaultExchangeStore = (RDOExchangeMailboxStore)sourceDefaultStore;
                            }

                            if (configuration.Scopes.Contains("Calendar Options"))
                            {
                                if (sourceDefaultExchangeStore != null)
                                {
                                    CopyExchangeCalendarOptions(sourceDefaultExchangeStore, DestinationExchangeStore, detailedMigrationResults);
                                }
                                else
                                {
                                    // Calendar Options are marked Failed here, not Ignored,
                                    // because the source is Exchange but its default store could
                                    // not be used as an Exchange mailbox store.
                                    UpdateStatusInDetailedResults(detailedMigrationResults, "Calendar Options", ActionStatus.Failed);
                                }
                            }

                            if (configuration.Scopes.Contains("Junk-Mail Options"))
                            {
                                UpdateProgress(Resources.UpdateProgress_Copying_Junk_Email_Options, .6, 3, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);
                                // The Junk-Mail and Out Of Office copies are called even when
                                // sourceDefaultExchangeStore is null, so in that case those
                                // methods receive null as their source.
                                CopyExchangeJunkMailOptions(sourceDefaultExchangeStore, DestinationExchangeStore, detailedMigrationResults);
                            }

                            if (configuration.Scopes.Contains("Out Of Office Settings"))
                            {
                                UpdateProgress(Resources.UpdateProgress_Copying_Out_of_Office_settings, .8, 3, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);
                                CopyOutOfOfficeAssistantSettings(sourceDefaultExchangeStore, DestinationExchangeStore, statistics, detailedMigrationResults);
                            }

                            if (AreRulesInScope(configuration))
                            {
                                // In every branch of this method, a Rules scope is only recorded
                                // as Ignored. No rules are copied here.
                                UpdateStatusInDetailedResults(detailedMigrationResults, "Rules", ActionStatus.Ignored);
                            }
                        }
                        else
                        {
                            // For a non-Exchange source without a named store, Calendar, Junk-Mail
                            // and Rules are marked Ignored, and Out Of Office Settings gets no
                            // status in this branch.
                            if (configuration.Scopes.Contains("Calendar Options"))
                            {
                                UpdateStatusInDetailedResults(detailedMigrationResults, "Calendar Options", ActionStatus.Ignored);
                            }

                            if (configuration.Scopes.Contains("Junk-Mail Options"))
                            {
                                UpdateStatusInDetailedResults(detailedMigrationResults, "Junk-Mail Options", ActionStatus.Ignored);
                            }

                            if (AreRulesInScope(configuration))
                            {
                                UpdateStatusInDetailedResults(detailedMigrationResults, "Rules", ActionStatus.Ignored);
                            }
                        }
                    }
                    else
                    {
                        // Named-store path. Unlike the destination name check above, a failure to
                        // read the source store's name is rethrown. That ends the whole method
                        // through the outer catch, so attachments and autocomplete are skipped
                        // too.
                        try
                        {
                            ClientAppLogging.Log("Migrate from \"" + MigrateFromStore.Name + "\"", TraceEventType.Information);
                        }
                        catch (Exception ex)
                        {
                            ClientAppLogging.Log("Error accessing MigrateFrom.Name.", ex, TraceEventType.Error, 2000385);
                            throw new Exception("Error opening the source store.", ex);
                        }

                        // Categories, Searches and Quick Steps are copied from the named store
                        // whatever its type. Only the three options below need an Exchange source.
                        if (AreCategoriesInScope(configuration))
                        {
                            UpdateProgress(Resources.UpdateProgress_Copying_Categories, .2, 3, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);
                            CopyCategories(MigrateFromStore, DestinationExchangeStore, statistics, detailedMigrationResults);
                        }

                        if (configuration.Scopes.Contains("Searches"))
                        {
                            UpdateProgress(Resources.UpdateProgress_Copying_Searches, .4, 3, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);
                            CopySearches(MigrateFromStore, DestinationExchangeStore, detailedMigrationResults);
                        }

                        if (configuration.Scopes.Contains("Quick Steps"))
                        {
                            UpdateProgress(Resources.UpdateProgress_Copying_QuickSteps, .5, 3, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);
                            CopyCustomQuickSteps(MigrateFromStore, DestinationExchangeStore, detailedMigrationResults);
                        }

                        if (AreRulesInScope(configuration))
                        {
                            UpdateStatusInDetailedResults(detailedMigrationResults, "Rules", ActionStatus.Ignored);
                        }

                        if (sourceIsExchange)
                        {
                            // The as cast gives null for a store that isn't an Exchange mailbox
                            // store. When the source profile is Exchange but this store is not,
                            // the three Exchange options are neither copied nor given a status.
                            RDOExchangeMailboxStore migrateFrom = MigrateFromStore as RDOExchangeMailboxStore;

                            if (migrateFrom != null)
                            {
                                if (configuration.Scopes.Contains("Calendar Options"))
                                {
                                    UpdateProgress(Resources.UpdateProgress_Copying_Exchange_Calendar_Options, .7, 3, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);
                                    CopyExchangeCalendarOptions(migrateFrom, DestinationExchangeStore, detailedMigrationResults);
                                }

                                if (configuration.Scopes.Contains("Junk-Mail Options"))
                                {
                                    UpdateProgress(Resources.UpdateProgress_Copying_Exchange_Junk_Email_Options, .8, 3, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);
                                    CopyExchangeJunkMailOptions(migrateFrom, DestinationExchangeStore, detailedMigrationResults);
                                }

                                if (configuration.Scopes.Contains("Out Of Office Settings"))
                                {
                                    UpdateProgress(Resources.UpdateProgress_Copying_Out_of_Office_settings, .9, 3, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);
                                    CopyOutOfOfficeAssistantSettings(migrateFrom, DestinationExchangeStore, statistics, detailedMigrationResults);
                                }
                            }
                        }
                        else
                        {
                            // For a non-Exchange named source, all three Exchange-only options are
                            // marked Ignored, including Out Of Office Settings.
                            if (configuration.Scopes.Contains("Calendar Options"))
                            {
                                UpdateStatusInDetailedResults(detailedMigrationResults, "Calendar Options", ActionStatus.Ignored);
                            }

                            if (configuration.Scopes.Contains("Junk-Mail Options"))
                            {
                                UpdateStatusInDetailedResults(detailedMigrationResults, "Junk-Mail Options", ActionStatus.Ignored);
                            }

                            if (configuration.Scopes.Contains("Out Of Office Settings"))
                            {
                                UpdateStatusInDetailedResults(detailedMigrationResults, "Out Of Office Settings", ActionStatus.Ignored);
                            }
                        }
                    }
                }

                // The attachment phase works on every store in the source profile, not just the
                // store chosen above.
                bool sharedMailboxInScope = configuration.Scopes.Contains("Shared Mailboxes");
                bool pstFilesInScope = configuration.Scopes.Contains("PST Files");

                if (!sharedMailboxInScope && !pstFilesInScope)
                {
                    ClientAppLogging.Log("Skipping shared mailbox and PST data file attachment.", TraceEventType.Verbose);
                    UpdateStatusInDetailedResults(detailedMigrationResults, "PST Files", ActionStatus.Ignored);
                    UpdateStatusInDetailedResults(detailedMigrationResults, "Shared Mailboxes", ActionStatus.Ignored);
                }
                else
                {
                    UpdateProgress(Resources.UpdateProgress_Checking_for_additional_data_files_to_attach, 0, 4, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);
                    // An in-scope item starts as Failed and is raised to Completed only after the
                    // whole store loop ends with its success flag still true. For example, a
                    // profile with no stores, or an exception before the loop finishes, leaves it
                    // Failed.
                    UpdateStatusInDetailedResults(detailedMigrationResults, "PST Files", pstFilesInScope ? ActionStatus.Failed : ActionStatus.Ignored);
                    UpdateStatusInDetailedResults(detailedMigrationResults, "Shared Mailboxes", sharedMailboxInScope ? ActionStatus.Failed : ActionStatus.Ignored);

                    // attach all PSTs on the profile except the one previously attached

                    try
                    {
                        bool sharedMailboxesAttachedSuccessfully = true;
                        bool pstFilesAttachedSuccessfully = true;

                        // When sourceProfileSession is null this line throws. The catch below logs
                        // it at Verbose level and both attachment items keep the Failed status set
                        // above.
                        RDOStores profileStores = sourceProfileSession.Stores;

                        if (null != profileStores && profileStores.Count > 0)
                        {
                            // RDO collections are indexed from 1, so the loop runs from 1 up to
                            // and including Count.
                            for (int indexableStoreIterator = 1; indexableStoreIterator <= profileStores.Count; indexableStoreIterator++)
                            {
                                // The index is used as the name until the real name is read, so
                                // the catch below can still name the store if Item or the name
                                // lookup fails.
                                string currentStoreName = indexableStoreIterator.ToString();

                                try
                                {
                                    RDOStore currentStore = profileStores.Item(indexableStoreIterator);

                                    currentStoreName = SafeGetStoreName(currentStore);

                                    // A store whose name comes back as the ExceptionInStore marker
                                    // counts as a PST attachment failure, whatever kind of store
                                    // it is, and nothing else is done with it.
                                    if (currentStoreName == ExceptionInStore)
                                    {
                                        pstFilesAttachedSuccessfully = false;
                                    }
                                    else if (IsDelegateStore(currentStore))
                                    {
                                        // Delegate stores are handled only in this branch, so they
                                        // are never attached as PST files, even when shared
                                        // mailboxes are out of scope.
                                        if (sharedMailboxInScope)
                                        {
                                            if (String.IsNullOrEmpty(currentStoreName))
                                            {
                                                ClientAppLogging.Log("Skip attaching SharedMailbox with empty name", TraceEventType.Warning);
                                            }
                                            else
                                            {
                                                // turn off caching before attaching the first additional store

                                                TurnOffCachingIfOnAndReopenSession(configuration, closeDestinationSessionOnCompletion, destinationProfileSession, DestinationExchangeStore);

                                                // This call runs for each delegate store. After the
                                                // first call has switched the store to uncached,
                                                // later calls only see the store as uncached. The
                                                // fraction is the share of stores already passed:
                                                // with 4 stores, the third gives (3 - 1) / 4 = 0.5.
                                                UpdateProgress(Resources.UpdateProgress_Attaching_Shared_Data_File, (((double)indexableStoreIterator) - 1) / profileStores.Count, 4, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);

                                                string sharedMailboxName = currentStoreName;

                                                ClientAppLogging.Log($"Attach Shared Mailbox (Delegate) Exchange store: \"{sharedMailboxName}\"", TraceEventType.Information);

                                                try
                                                {
                                                    bool sharedMailboxFoundInGAL = false;
                                                    // The shared mailbox is found by resolving its
                                                    // source display name against the destination GAL,
                                                    // so a mailbox with a different display name there
                                                    // is not found.
                                                    RDOAddressEntries foundEntries = SafeResolveNameExInGAL(destinationProfileSession.AddressBook.GAL, sharedMailboxName);

                                                    if (foundEntries != null)
                                                    {
                                                        // match exact name if more than 1 found:

                                                        RDOAddressEntry currentAddressEntry = foundEntries.GetFirst();

                                                        while (currentAddressEntry != null)
                                                        {
                                                            // Only an entry whose name matches exactly and
                                                            // case-sensitively is used, and the scan stops at
                                                            // the first match. The mailbox is attached by that
                                                            // entry's SMTP address.
                                                            if (currentAddressEntry.Name == sharedMailboxName)
                                                            {
                                                                sharedMailboxFoundInGAL = true;
                                                                string exchangeAddress = currentAddressEntry.SMTPAddress;
                                                                destinationProfileSession.Stores.AddDelegateExchangeMailBoxStore(exchangeAddress);

                                                                statistics.NumberOfShareMailboxesAttached++;

                                                                ClientAppLogging.Log($"Attached shared mailbox with address '{exchangeAddress}'", TraceEventType.Information);

                                                                break;
                                                            }

                                                            currentAddressEntry = foundEntries.GetNext();
                                                        }
                                                    }

                                                    // A mailbox missing from the GAL is only logged as a
                                                    // warning. It does not clear
                                                    // sharedMailboxesAttachedSuccessfully, so Shared
                                                    // Mailboxes can still end as Completed.
                                                    if (!sharedMailboxFoundInGAL)
                                                    {
                                                        ClientAppLogging.Log($"Could not find shared mailbox '{sharedMailboxName}' in GAL", TraceEventType.Warning);
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    ClientAppLogging.Log($"Exception when attempting to attach shared mailbox '{sharedMailboxName}'", ex, TraceEventType.Error, 2000395);
                                                    // Only an exception while resolving or attaching
                                                    // marks Shared Mailboxes as not completed. The loop
                                                    // then goes on with the next store.
                                                    sharedMailboxesAttachedSuccessfully = false;
                                                }
                                            }
                                        }
                                    }
                                    else if (pstFilesInScope)
                                    {
                                        // When data scopes are also migrated, the store named in
                                        // storeToMigrate is skipped so that it is not attached a
                                        // second time. The name match ignores case. After that,
                                        // IMAP, MAPI, Exchange and non-PST stores are each
                                        // excluded in turn.
                                        if (IsAnyDataInScope(configuration) && !String.IsNullOrEmpty(storeToMigrate) && storeToMigrate.Equals(currentStoreName, StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            ClientAppLogging.Log($"Do not doubly attach source store: \"{currentStoreName}\"", TraceEventType.Information);
                                        }
                                        else if (IsIMAPStore(currentStore))
                                        {
                                            ClientAppLogging.Log($"Do not attach IMAP store: \"{currentStoreName}\"", TraceEventType.Information);
                                        }
                                        else if (IsMAPIStore(currentStore))
                                        {
                                            ClientAppLogging.Log($"Do not attach MAPI store: \"{currentStoreName}\"", TraceEventType.Information);
                                        }
                                        else if (IsExchangeStore(currentStore))
                                        {
                                            ClientAppLogging.Log($"Do not attach Exchange store: \"{currentStoreName}\"", TraceEventType.Information);
                                        }
                                        else
                                        {
                                            if (!IsStorePst(currentStore))
                                            {
                                                ClientAppLogging.Log($"Do not attach non-pst store: \"{currentStoreName}\"", TraceEventType.Information);
                                            }
                                            else
                                            {
                                                // add this PST file

                                                RDOPstStore pstStore = (RDOPstStore)currentStore;
                                                // Reached only after IsStorePst, which is what the
                                                // cast to RDOPstStore above relies on.
                                                string pstPath = pstStore.PstPath;

                                                // Lower-casing makes the test ignore case, so a path
                                                // such as "Archive.OST" is logged and not attached.
                                                if (pstPath.ToLower().EndsWith(".ost"))
                                                {
                                                    LogStoreIssue(currentStore, "Store incongruity. Is it a PST or an OST? ", TraceEventType.Verbose);
                                                }
                                                else if (IsStoreAssociatedWithPOPAccount(sourceProfileSession, currentStore.EntryID))
                                                {
                                                    statistics.NumberOfAdditionalAccountsSkipped++;
                                                    ClientAppLogging.Log($"PST store: \"{currentStoreName}\" will not be attached because it is associated with a POP connection.", TraceEventType.Information);
                                                }
                                                else
                                                {
                                                    LogStoreIssue(currentStore, "Attaching PST during migration: ", TraceEventType.Verbose);

                                                    string updateText = string.Format(Resources.UpdateProgress_Attaching_PST_File_to_new_profile_0_at_1, currentStoreName, pstPath);

                                                    UpdateProgress(updateText, (((double)indexableStoreIterator) - 1) / profileStores.Count, 5, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);

                                                    // The PST is added by its path under its source
                                                    // display name, and the attached count goes up only
                                                    // after AddPSTStore returns without throwing.
                                                    destinationProfileSession.Stores.AddPSTStore(pstPath, 1, pstStore.Name);

                                                    statistics.NumberOfPSTStoresAttached++;
                                                }
                                            }
                                        }
                                    }

                                    // The store's COM wrapper is released once it has been
                                    // handled. This happens on each path that reaches the end of
                                    // the try block.
                                    SafeReleaseComObject(currentStore);
                                }
                                catch (Exception ex)
                                {
                                    // A failure on one store is logged twice with different codes
                                    // and reported to the issue report at partner level. It marks
                                    // PST Files as not completed even when the store was a
                                    // delegate store, and the loop goes on.
                                    ClientAppLogging.Log($"Exception when attempting to attach store \"{currentStoreName}\"", ex, TraceEventType.Error, 2000396);
                                    string message = String.Format("Exception when attempting to attach store \"{0}\" during migration. Inform Partner/POC.", currentStoreName);
                                    ClientAppLogging.Log(message, ex, TraceEventType.Error, 2100396);
                                    issueReport.AddIssue(message, InterventionLevelEnum.PartnerLevel);
                                    pstFilesAttachedSuccessfully = false;
                                }
                            }

                            // Items that were out of scope keep their Ignored status, because a
                            // true flag for them only overwrites an entry that was set to Ignored
                            // above.
                            if (pstFilesAttachedSuccessfully)
                            {
                                UpdateStatusInDetailedResults(detailedMigrationResults, "PST Files", ActionStatus.Completed);
                            }

                            if (sharedMailboxesAttachedSuccessfully)
                            {
                                UpdateStatusInDetailedResults(detailedMigrationResults, "Shared Mailboxes", ActionStatus.Completed);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // This catch logs at Verbose level, and the statuses set to Failed above
                        // stay as they are.
                        ClientAppLogging.Log("Exception while checking for stores to attach", ex, TraceEventType.Verbose, 7575757);
                    }
                }

                #region Copy Autocomplete Settings last because logging into new Outlook profile is not as crash inducing as it so often can be. Oh, the Inception!

                if (configuration.Scopes.Contains("AutoComplete Data"))
                {
                    // The GAL check stays on only if caching is already off, or is turned off and
                    // the session reopened, or there is no destination store. If caching cannot be
                    // turned off, the autocomplete copy runs without GAL checks.
                    bool shouldAutocompleteCheckGalAddresses = configurationSettings.CheckAutocompleteItemsInGAL;

                    // Turn off caching before getting the autocomplete settings, if we need to.

                    if (shouldAutocompleteCheckGalAddresses)
                    {
                        // For example, if the destination store is cached and
                        // closeDestinationSessionOnCompletion is false, caching is switched off
                        // but the session is not reopened. The call returns false, so GAL
                        // addresses are not checked.
                        shouldAutocompleteCheckGalAddresses = TurnOffCachingIfOnAndReopenSession(configuration, closeDestinationSessionOnCompletion, destinationProfileSession, DestinationExchangeStore);
                    }

                    bool shouldCheckLegacyInAddressBookA = configurationSettings.CheckAddressBookAForLegacyAddressesPriorToAutocomplete;
                    bool shouldCheckLegacyInDestinationProfile = configurationSettings.CheckDestinationAutocompleteItemsForLegacyAddresses;

                    // The two legacy-address checks come straight from the configuration settings
                    // and do not depend on the cache mode.
                    CopyAutoCompleteItemsFromEmailDataWithRetry(destinationProfileSession, statistics, detailedMigrationResults, shouldAutocompleteCheckGalAddresses, shouldCheckLegacyInAddressBookA, shouldCheckLegacyInDestinationProfile);
                }
                else
                {
                    ClientAppLogging.Log("Skip copying autocomplete", TraceEventType.Verbose);
                    UpdateStatusInDetailedResults(detailedMigrationResults, "AutoComplete Data", ActionStatus.Ignored);
                }

                #endregion Copy Autocomplete Settings last because logging into new Outlook profile is not as crash inducing as it so often can be. Oh, the Inception!
            }
            catch (Exception ex)
            {
                // Catches anything thrown by the three phases, including the deliberate rethrow
                // for an unreadable source store name. It logs the error and falls through to the
                // release below.
                ClientAppLogging.Log("Exception in MigrateNonDataScopes", ex, TraceEventType.Error, 7575757);
            }

            #region release RDO objects to clean up locks

            // The destination session is released only when this method opened it. A reused
            // session is left logged on.
            if ((destinationProfileSession != null) && closeDestinationSessionOnCompletion)
            {
                destinationProfileSession = SafeLogOffAndReleaseSession(destinationProfileSession, "MigrateNonDataScopes");
            }

            #endregion release RDO objects to clean up locks

            ClientAppLogging.Log("Finished migrating non-data scopes", TraceEventType.Verbose);
        }

        /// <summary>
        /// Returns whether autocomplete should check addresses against the GAL. It returns true
        /// when there is no destination store, when the store is already uncached, or when a cached
        /// store was switched off and the session logged off and back on. It returns false when
        /// that reopen is not allowed or fails, or when any exception occurs. The session is
        /// reopened on the same RDOSession object under the configured destination profile name.
        /// </summary>
        bool TurnOffCachingIfOnAndReopenSession(Configuration configuration, bool releaseDestinationProfileSession, RDOSession destinationProfileSession, RDOExchangeMailboxStore DestinationExchangeStore)
        {
            bool shouldCheckGalAddressesInAutocompleteMigration = false;

            try
            {
                if (DestinationExchangeStore == null)
                {
                    ClientAppLogging.Log("Cache mode cannot be checked when there is no destination store.", TraceEventType.Verbose);
                    shouldCheckGalAddressesInAutocompleteMigration = true;
                }
                else if (DestinationExchangeStore.IsCached == true)
                {
                    // IsCached is changed whether or not the session may be reopened. When
                    // releaseDestinationProfileSession is false, the store is left with caching
                    // off, the session is not reopened, and false is returned.
                    DestinationExchangeStore.IsCached = false;

                    if (releaseDestinationProfileSession)
                    {
                        try
                        {
                            ClientAppLogging.Log("Logoff destination session to switch cache mode", TraceEventType.Verbose);
                            destinationProfileSession.Logoff();
                            // If the logoff or logon throws, the error is logged and the method
                            // returns false, which leaves IsCached set to false on the store.
                            destinationProfileSession.Logon(configuration.DestinationProfile);
                            ClientAppLogging.Log("Destination store switched to uncached mode during Exchange to Exchange migration.", TraceEventType.Verbose);
                            shouldCheckGalAddressesInAutocompleteMigration = true;
                        }
                        catch (Exception ex)
                        {
                            ClientAppLogging.Log("Exception while logging off and back on", ex, TraceEventType.Error, 2000371);
                        }
                    }
                }
                else
                {
                    shouldCheckGalAddressesInAutocompleteMigration = true;
                    ClientAppLogging.Log("Cache mode already appears to be off for destination store.", TraceEventType.Verbose);
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception while turning off caching mode", ex, TraceEventType.Error, 2000371);
            }

            return shouldCheckGalAddressesInAutocompleteMigration;
        }
    }
}
