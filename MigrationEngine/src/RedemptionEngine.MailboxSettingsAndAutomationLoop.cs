/*
 * Copies per-mailbox settings from a source store to an Exchange destination store through
 * Redemption RDO objects: calendar options, junk-mail options and lists, custom quick steps for
 * PST sources, and out-of-office state. Each area is first recorded in the detailed results as
 * Failed and is raised to Completed (or Ignored) only once something has actually been written.
 * Alongside this, a thread-pool loop drives Windows UI Automation to enter credentials and close
 * pop-up dialogs. StartWindowsAutomationLoop and StopWindowsAutomationLoop share a lock, a run
 * flag and a start-tick stamp, and the loop watches these to know when to quit. The file also
 * deletes mail profiles by name, counts folders and items recursively, sizes a named store while
 * counting its rules and extra connections, and forwards progress to OnUpdate subscribers and the
 * log.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using GALLANIX.Common.Types;
using Redemption;
using BravoTro.MigrationAssistant.ClientFramework;
using static BravoTro.MigrationAssistant.ClientFramework.ClientOperations;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Automation;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.WebServiceObjects;
using ActionStatus = BravoTro.MigrationAssistant.Common.Constants.WebServiceConstants.Actions.ActionStatus;

namespace MigrationEngine
{
    /// <summary>
    /// redemption data recovery layer
    /// </summary>
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        /// <summary>
        /// Returns null instead of throwing when the destination store cannot supply the requested
        /// default folder, so every caller has to check the result for null before using it.
        /// </summary>
        private static RDOFolder SafeGetDefaultFolderOfType(RDOExchangeMailboxStore destStore, rdoDefaultFolders defaultFolderType)
        {
            try
            {
                return destStore.GetDefaultFolder(defaultFolderType);
            }
            catch (Exception getDefaultFolderException)
            {
                // The failure is logged only as a warning and is swallowed, so one missing default
                // folder does not stop the rest of the migration.
                ClientAppLogging.Log($"Unable to get default Calendar folder.", getDefaultFolderException, TraceEventType.Warning);
                return null;
            }
        }

        /// <summary>
        /// This is the code needed to:
        /// 1. copy calendar options.
        /// </summary>
        /// <param name="sourceStore"></param>
        /// <param name="destStore"></param>
        private static void CopyExchangeCalendarOptions(RDOExchangeMailboxStore sourceStore, RDOExchangeMailboxStore destStore, DetailedResults detailedMigrationResults)
        {
            // The status is marked Failed up front, so any early exit or a null destination
            // options object leaves the result as Failed; only the success path at the end
            // overwrites it.
            UpdateStatusInDetailedResults(detailedMigrationResults, "Calendar Options", ActionStatus.Failed);

            // Set by any one successful block below, so a partial copy still reports Completed;
            // for example, if AutoAccept copies but the other two blocks throw, the final status
            // is Completed.
            var calendarOptionsCopied = false;

            var calendarOptions = destStore.CalendarOptions;
            // A destination store without calendar options skips all three copies, and the status
            // stays Failed.
            if (calendarOptions != null)
            {
                // Each option group sits in its own try block, so an exception reading or writing
                // one property does not keep the later groups from being attempted.
                try
                {
                    // Reads the source value and writes it straight into the destination's
                    // calendar options; SafeBool just passes the value through, so an exception
                    // here comes from the RDO property access itself.
                    destStore.CalendarOptions.AutoAccept = SafeBool(sourceStore.CalendarOptions.AutoAccept);
                    calendarOptionsCopied = true;
                }
                catch (Exception ext)
                {
                    ClientAppLogging.Log("Unable to copy calendar option autoaccept.", ext, TraceEventType.Error, 2000455);
                }

                try
                {
                    calendarOptions.AutoDeclineConflict = SafeBool(sourceStore.CalendarOptions.AutoDeclineConflict);
                    // The flag is set after the first assignment, so if AutoDeclineConflict
                    // succeeds but AutoDeclineRecurring throws, the area still counts as copied.
                    calendarOptionsCopied = true;

                    calendarOptions.AutoDeclineRecurring = SafeBool(sourceStore.CalendarOptions.AutoDeclineRecurring);
                }
                catch (Exception ext)
                {
                    ClientAppLogging.Log($"Unable to copy calendar options for AutoDecline.", ext, TraceEventType.Error, 2000456);
                }

                try
                {
                    //skip if getting these causes an error. may have differnet meaning
                    calendarOptions.PublishMonths = sourceStore.CalendarOptions.PublishMonths;
                    calendarOptionsCopied = true;
                }
                catch (Exception ext)
                {
                    // Publish months are copied as the raw value, without conversion; a read or
                    // write failure is logged under its own error code and the method moves on.
                    ClientAppLogging.Log($"Unable to copy calendar options for publish months.", ext, TraceEventType.Error, 2000457);
                }
            }

            // No success in any block leaves the Failed status set at the top of the method.
            if (calendarOptionsCopied)
            {
                UpdateStatusInDetailedResults(detailedMigrationResults, "Calendar Options", ActionStatus.Completed);
            }
        }

        /// <summary>
        /// This is the code needed to:
        /// 1. copy junkMail options.
        /// </summary>
        /// <param name="sourceStore"></param>
        /// <param name="destStore"></param>
        private static void CopyExchangeJunkMailOptions(RDOExchangeMailboxStore sourceStore, RDOExchangeMailboxStore destStore, DetailedResults detailedMigrationResults)
        {
            // Starts as Failed so that every return path below that does not explicitly update the
            // status reports a failure.
            UpdateStatusInDetailedResults(detailedMigrationResults, "Junk-Mail Options", ActionStatus.Failed);
            var junkmailOptionsCopied = false;
            try
            {
                
                // A source with no junk-mail options counts as nothing to migrate, so the status
                // is replaced with Ignored rather than Failed.
                if (sourceStore.JunkEmailOptions == null)
                {
                    UpdateStatusInDetailedResults(detailedMigrationResults, "Junk-Mail Options", ActionStatus.Ignored);
                    ClientAppLogging.Log("Source store has no Junk Email options.", TraceEventType.Verbose);
                    return;
                }

                // The destination options are reached through the destination store's session
                // rather than through the store, so a store without a session cannot be written
                // to.
                var destSession = destStore.Session;
                if (destSession == null)
                {
                    UpdateStatusInDetailedResults(detailedMigrationResults, "Junk-Mail Options", ActionStatus.Failed);
                    ClientAppLogging.Log("Destination store is null in CopyExchangeJunkMailOptions.", TraceEventType.Verbose);
                    return;
                }

                // This options object is written by every block below and is saved once at the
                // end, so all changes stay pending until that Save call.
                var junkMailOptions = destSession.JunkEmailOptions;
                if (junkMailOptions == null)
                {
                    UpdateStatusInDetailedResults(detailedMigrationResults, "Junk-Mail Options", ActionStatus.Failed);
                    ClientAppLogging.Log("JunkEmailOptions is null in CopyExchangeJunkMailOptions.", TraceEventType.Verbose);
                    return;
                }

                //The below call to RDO fails so do it to setup the key that isn't there.
                try
                {
                    // Assigning the property its own current value is a deliberate first write;
                    // any exception from it is logged and ignored so that the real copy in the
                    // next block can proceed.
                    junkMailOptions.AddRecipientsToSafeSendersList = junkMailOptions.AddRecipientsToSafeSendersList;
                }
                catch (Exception ext)
                {
                    ClientAppLogging.Log("Ignore the first error in setting JunkEmailOptions.", ext, TraceEventType.Error, 2000458);
                }

                try
                {
                    // Copying succeeds if this single property is written, and that alone is
                    // enough to trigger the Save at the end.
                    junkMailOptions.AddRecipientsToSafeSendersList = sourceStore.JunkEmailOptions.AddRecipientsToSafeSendersList;
                    junkmailOptionsCopied = true;
                }
                catch (Exception ext)
                {
                    ClientAppLogging.Log("Unable to set Junk Email option AddRecipientsToSafeSendersList.", ext, TraceEventType.Error, 2000458);
                }

                try
                {
                    // The remaining boolean options and the filtering level share one try block,
                    // so an exception on any of them skips the ones after it, while
                    // IncludeContacts, if written, has already marked the copy as done.
                    junkMailOptions.IncludeContacts = sourceStore.JunkEmailOptions.IncludeContacts;
                    junkmailOptionsCopied = true;

                    junkMailOptions.PermanentlyDelete = sourceStore.JunkEmailOptions.PermanentlyDelete;
                    junkMailOptions.PhishingEnableLinks = sourceStore.JunkEmailOptions.PhishingEnableLinks;
                    junkMailOptions.PostmarkOutgoingMail = sourceStore.JunkEmailOptions.PostmarkOutgoingMail;
                    junkMailOptions.FilteringLevel = sourceStore.JunkEmailOptions.FilteringLevel;
                }
                catch (Exception ext)
                {
                    ClientAppLogging.Log("Unable to copy Junk Email options including PostmarkOutgoingMail.", ext, TraceEventType.Error, 2000458);
                }

                //Note, IncludeContacts is also involved.
                try
                {
                    // The RDO Strings collections are 1-based, so the loops run from 1 to Count
                    // inclusive; an empty source list simply runs zero times.
                    Strings rdosendersList = sourceStore.JunkEmailOptions.BlockedSenders;
                    for (var index = 1; index <= rdosendersList.Count; index++)
                    {
                        var senderEmail = rdosendersList.Item(index);
                        // Entries are appended to the destination's existing list rather than
                        // replacing it, so senders already blocked on the destination are kept
                        // alongside the copied ones.
                        junkMailOptions.BlockedSenders.Add(senderEmail);
                    }
                    // Marked as copied once blocked senders are in, even if the domain or encoding
                    // loops that follow throw.
                    junkmailOptionsCopied = true;

                    Strings rdodomainsList = sourceStore.JunkEmailOptions.BlockedDomains;
                    for (var index = 1; index <= rdodomainsList.Count; index++)
                    {
                        var domain = rdodomainsList.Item(index);
                        // Blocked domains are appended the same way as senders, with the existing
                        // destination entries left in place.
                        junkMailOptions.BlockedDomains.Add(domain);
                    }

                    Strings rdoencodingsList = sourceStore.JunkEmailOptions.BlockedEncodings;
                    for (var index = 1; index <= rdoencodingsList.Count; index++)
                    {
                        var blockedEncoding = rdoencodingsList.Item(index);
                        // Blocked encodings are copied by value from the source list into the
                        // destination list.
                        junkMailOptions.BlockedEncodings.Add(blockedEncoding);
                    }
                }
                catch (Exception ext)
                {
                    ClientAppLogging.Log("Unable to copy Junk Email blocked domains senders and encodings.", ext, TraceEventType.Error, 2000458);
                }

                //Note, IncludeContacts is also involved.
                try
                {
                    // Trusted senders, contacts and recipients follow the same 1-based append
                    // pattern as the blocked lists, and this group has its own try block so a
                    // failure here does not undo the blocked-list copy.
                    Strings rdo_TrustedSenders = sourceStore.JunkEmailOptions.TrustedSenders;
                    for (var index = 1; index <= rdo_TrustedSenders.Count; index++)
                    {
                        var trustedSender = rdo_TrustedSenders.Item(index);
                        junkMailOptions.TrustedSenders.Add(trustedSender);
                    }
                    // A successful trusted-senders copy alone is enough to save and report
                    // Completed.
                    junkmailOptionsCopied = true;

                    Strings rdo_TrustedContacts = sourceStore.JunkEmailOptions.TrustedContacts;
                    for (var index = 1; index <= rdo_TrustedContacts.Count; index++)
                    {
                        var trustedContact = rdo_TrustedContacts.Item(index);
                        junkMailOptions.TrustedContacts.Add(trustedContact);
                    }

                    Strings rdo_TrustedRecipients = sourceStore.JunkEmailOptions.TrustedRecipients;
                    for (var index = 1; index <= rdo_TrustedRecipients.Count; index++)
                    {
                        var trustedRecipient = rdo_TrustedRecipients.Item(index);
                        // Trusted recipients are added last; an exception partway through leaves
                        // earlier entries in the pending options, and they are still saved if any
                        // flag was set.
                        junkMailOptions.TrustedRecipients.Add(trustedRecipient);
                    }
                }
                catch (Exception ext)
                {
                    ClientAppLogging.Log("Unable to copy trusted senders, contacts and recipients", ext, TraceEventType.Error, 2000458);
                }
 
                // Save runs only when at least one block succeeded; if Save itself throws, the
                // outer catch logs it and the status stays Failed.
                if (junkmailOptionsCopied)
                {
                    junkMailOptions.Save();
                    UpdateStatusInDetailedResults(detailedMigrationResults, "Junk-Mail Options", ActionStatus.Completed);
                }

            }
            catch (Exception ext)
            {
                // Any unexpected failure, including one from Save, is logged and swallowed so the
                // migration keeps going with the next settings area.
                ClientAppLogging.Log("Unable to copy Junk Email options.", ext, TraceEventType.Error, 2000458);
                //continue with migration
            }
        }

        /// <summary>
        /// Returns its argument unchanged; the value is evaluated by the caller before the call, so
        /// the try block wraps no work and the method always returns the value it was given.
        /// </summary>
        private static bool SafeBool(bool value)
        {
            try
            {
                return value;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Copying searches is not implemented.
        /// </summary>
        /// <param name="sourceStore"></param>
        /// <param name="destStore"></param>
        private static void CopySearches(RDOStore sourceStore, RDOExchangeMailboxStore destStore, DetailedResults detailedMigrationResults)
        {
            // Only writes a verbose log entry; the status for searches in the detailed results is
            // never touched.
            ClientAppLogging.Log($"Copy searches not implemented.", TraceEventType.Verbose);
        }

        /// <summary>
        /// This is the code needed to:
        /// 1. copy custom quick steps.
        /// </summary>
        /// <param name="sourceStore"></param>
        /// <param name="destStore"></param>
        private static void CopyCustomQuickSteps(RDOStore sourceStore, RDOExchangeMailboxStore destStore, DetailedResults detailedMigrationResults)
        {
            // Starts as Failed; a null source store or any exception leaves it that way, and only
            // a finished loop sets Completed.
            UpdateStatusInDetailedResults(detailedMigrationResults, "Quick Steps", ActionStatus.Failed);

            try
            {
                if (sourceStore != null)
                {
                    RDOQuickSteps srcRdoQuickSteps = null;

                    // SafeGetStoreNameAndKind fills the kind through the ref argument; the
                    // returned name is not used here, only the kind, which selects the RDO store
                    // type to cast to.
                    TxStoreKind sourceStoreKind = TxStoreKind.skUnknown;
                    var sourceStoreName = SafeGetStoreNameAndKind(sourceStore, ref sourceStoreKind);

                    switch (sourceStoreKind)
                    {
                        // PST, IMAP, Hotmail-type stores expose quick steps through RDOPstStore,
                        // while primary Exchange and EAS stores go through
                        // RDOExchangeMailboxStore; any other kind leaves the collection null.
                        case TxStoreKind.skPstAnsi:
                        case TxStoreKind.skPstUnicode:
                        case TxStoreKind.skIMAP4:
                        case TxStoreKind.skHotmail:
                            var srcStore = sourceStore as RDOPstStore;
                            srcRdoQuickSteps = srcStore.QuickSteps;
                            break;
                        case TxStoreKind.skPrimaryExchangeMailbox:
                        case TxStoreKind.skEAS:
                            var srcStore2 = sourceStore as RDOExchangeMailboxStore;
                            srcRdoQuickSteps = srcStore2.QuickSteps;
                            break;
                    }


                    bool performedCopy = false;
                    // Built-in quick steps are skipped; only user-created ones are considered for
                    // copying.
                    foreach (RDOQuickStep srcQuickStep in srcRdoQuickSteps)
                    {
                        if (!srcQuickStep.Builtin)
                        {
                            // Set as soon as any custom step is seen, even if it turns out to
                            // exist already on the destination, so the 'nothing to copy' message
                            // appears only when the source has no custom steps at all.
                            performedCopy = true;
                            var foundDestination = false;

                            // A destination step counts as equivalent when its name matches
                            // exactly (case-sensitive string equality); the first match ends the
                            // search, and nothing else is compared.
                            foreach (RDOQuickStep dstQuickStep in destStore.QuickSteps)
                            {
                                if (dstQuickStep.Name == srcQuickStep.Name)
                                {
                                    foundDestination = true;
                                    break;
                                }
                            }

                            if (!foundDestination)
                            {
                                //no equivalent destStep, create one
                                RDOQuickStep destQuickStep = destStore.QuickSteps.Add(srcQuickStep.Name);
                                // The name is given when the step is added, then the icon,
                                // ordinal, tooltip and XML definition are copied before a single
                                // Save that commits the new step.
                                destQuickStep.Icon = srcQuickStep.Icon;
                                destQuickStep.Ordinal = srcQuickStep.Ordinal;
                                destQuickStep.Tooltip = srcQuickStep.Tooltip;
                                destQuickStep.AsXML = srcQuickStep.AsXML;
                                destQuickStep.Save();

                                ClientAppLogging.Log(string.Format("Added quick step {0}: {1}.", destQuickStep.Ordinal, destQuickStep.Name, destQuickStep.AsXML),
                                     TraceEventType.Verbose);
                            }
                            else
                            {
                                // An existing step with the same name is left untouched, so
                                // running the copy twice does not create duplicates or overwrite
                                // the destination's version.
                                ClientAppLogging.Log(string.Format("Quick step {0}: {1} already exists in destination store.", srcQuickStep.Ordinal, srcQuickStep.Name, srcQuickStep.AsXML),
                                    TraceEventType.Verbose);
                            }
                        }
                    }

                    if (!performedCopy)
                    {
                        ClientAppLogging.Log("No custom quick steps to copy", TraceEventType.Verbose);
                    }

                    // Reached even when no custom steps existed, so an empty source still reports
                    // Completed.
                    UpdateStatusInDetailedResults(detailedMigrationResults, "Quick Steps", ActionStatus.Completed);
                }
                else
                {
                    ClientAppLogging.Log("Unable to copy quick steps since sourcestore is null.", TraceEventType.Error, 2000460);
                }

            }
            catch (Exception ext)
            {
                // Exceptions from any store access or from Save end the whole copy at that point;
                // steps saved before the failure stay on the destination.
                ClientAppLogging.Log("Unable to copy quick steps.", ext, TraceEventType.Error, 2000460);
            }
        }


        /// <summary>
        /// Handles additoanl stuff possible with pst store.
        /// </summary>
        /// <param name="sourceStore"></param>
        /// <param name="destStore"></param>
        private void CopyPstStuff(RDOStore sourceStore, RDOExchangeMailboxStore destStore, ClientMigrationStatistics statistics, DetailedResults detailedMigrationResults)
        {
            // Only PST-backed sources get the extra copies; any other source type does nothing
            // here, and its detailed results get no Quick Steps entry.
            if (sourceStore is RDOPstStore)
            {
                //Copy the PST stuff Here.
                CopySearches(sourceStore, destStore, detailedMigrationResults);
                // Passes the same source store on, and CopyCustomQuickSteps then chooses the PST
                // branch from the store's kind.
                CopyCustomQuickSteps(sourceStore, destStore, detailedMigrationResults);
            }
        }

        /// <summary>
        /// Copy oofassistant settings.
        /// </summary>
        /// <param name="MigrateFromExchange"></param>
        /// <param name="MigrateToExchange"></param>
        private static void CopyOutOfOfficeAssistantSettings(RDOExchangeMailboxStore MigrateFromExchange, RDOExchangeMailboxStore MigrateToExchange, ClientMigrationStatistics statistics, DetailedResults detailedMigrationResults)
        {
            // Stays Failed unless both the flag and the text are copied without an exception.
            UpdateStatusInDetailedResults(detailedMigrationResults, "Out Of Office Settings", ActionStatus.Failed);
            try
            {
                var sourceOofAssistant = MigrateFromExchange.OutOfOfficeAssistant;
                var destinationOofAssistant = MigrateToExchange.OutOfOfficeAssistant;
                // The on/off state is copied before the reply text, so if the text write throws
                // the destination may already carry the source's out-of-office state while the
                // status still reads Failed.
                destinationOofAssistant.OutOfOffice = sourceOofAssistant.OutOfOffice;
                destinationOofAssistant.OutOfOfficeText = sourceOofAssistant.OutOfOfficeText;
                // The statistics flag and the Completed status are set only after both assignments
                // succeed, so they always agree with each other.
                statistics.OofAssistantSettingsWereCopied = true;
                UpdateStatusInDetailedResults(detailedMigrationResults, "Out Of Office Settings", ActionStatus.Completed);
            }
            catch (Exception exception)
            {
                ClientAppLogging.Log($"Exception while attempting to copy the oofAssistant settings", exception, TraceEventType.Error, 2000461);
            }
        }

        /// <summary>
        /// The following two functions control the automation loop to set the password
        /// after pressing the Add Account button. The autmation was the first proof of concept
        /// that we could control a restricted UI using the windows automation library.
        /// 
        /// The Automation is not reporting back the removal of the credentials dialog after a retry.
        /// </summary>
        /// <param name="catalogDisplay"></param>
        private void StartWindowsAutomationLoop(bool catalogDisplay = false)
        {
            // When requested, the current set of on-screen automation elements is recorded before
            // the loop starts, which gives the helper a baseline against which it can later list
            // new elements.
            if (catalogDisplay)
            {
                BravoTro.MigrationAssistant.Helpers.Automation.AutomationHelper.InitializeCurrentCollectionOfElements();
                ClientAppLogging.Log("Initialized SCREEN ELEMENTS BEFORE ACTION", TraceEventType.Verbose);
            }

            // The lock keeps start and stop from interleaving, so the flag and the start-tick
            // stamp are always changed together.
            lock (_objAutomationLock)
            {
                if (!_bRunAutomation)
                {
                    // The stamp is read by the worker at startup and compared on every pass; a
                    // later stop or restart changes it, which ends any worker that was started
                    // under the old value.
                    _runAutomationStartTicks = DateTime.UtcNow.Ticks;
                    _bRunAutomation = true;
                    ClientAppLogging.Log($"Start Automation Loop thread.", TraceEventType.Information);
                    // The loop runs on a thread-pool thread, so this method returns without
                    // waiting for the loop to finish.
                    System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(WindowsAutomationLoop));
                    // The five-second pause happens while the lock is still held, so a concurrent
                    // StopWindowsAutomationLoop call blocks until it ends, and the caller returns
                    // only after the worker has had time to start.
                    System.Threading.Thread.Sleep(5000);
                }
                else
                {
                    // A second start while running is only logged; the running loop keeps its
                    // original start stamp.
                    ClientAppLogging.Log($"Attempt to StartWindowsAutomationLoop when it is already running", TraceEventType.Warning);
                }
            }
        }

        private void StopWindowsAutomationLoop(bool logIfNotRunning = true)
        {
            lock (_objAutomationLock)
            {
                if (_bRunAutomation)
                {
                    _runAutomationStartTicks = 0; //Reset this whenever we manually stop the automation so that the next time it starts, the startTime is guaranteed to differ.
                    // The worker reads this flag without the lock at the top of each pass, so it
                    // exits on its next check, after any dialog call in progress and the
                    // one-second sleep that ends the pass.
                    _bRunAutomation = false;
                    ClientAppLogging.Log($"Stopping Automation Loop thread.", TraceEventType.Information);
                }
                else
                {
                    // Callers that stop defensively can pass false to suppress the warning when no
                    // loop is running.
                    if (logIfNotRunning)
                    {
                        ClientAppLogging.Log($"Attempted to StopWindowsAutomationLoop when it is not running", TraceEventType.Warning);
                    }
                }
            }
        }

        /// <summary>
        /// Each pass of the loop sleeps one second, so the pass counters work as rough seconds. Two
        /// budgets control the work. Password attempts are allowed while the retry budget (3)
        /// lasts; after that, passes only try to close dialogs. The dialog budget (10) stops all
        /// clearing once it reaches zero, until the periodic reset restores it.
        /// </summary>
        private void WindowsAutomationLoop(Object o)
        {
            ClientAppLogging.Log("Begin automation effort to set password programmatically and close other dialogs.", TraceEventType.Verbose);

            var configurationSettings = ClientMigrationDataInMemory.MigrationSettings.ConfigurationSettings;

            // Cleared at the start of each run; it is set only when a dialog is closed in cancel
            // mode, so other code can tell that credentials were dismissed during this run.
            _bAutomationCancelled = false;

            // True until the first successful password entry, so that first entry gets its own log
            // message and later ones show the remaining retry count.
            bool retryLogged = true; //set to true until first retry.
            int maxPasswordAutomationRetries = 3;
            int maxTotalDialogsBeforeHanging = 10;

            //set the local variable to this one launch's start time. If this changes we should stop because we have been interrupted.
            long startTick = _runAutomationStartTicks;

            // The loop stops when the run flag is cleared or when the shared stamp no longer
            // equals the value captured at start, for example after a stop sets it to 0 or a
            // restart writes a new tick count.
            ClientAppLogging.Log("Starting automation loop...", TraceEventType.Verbose);
            // Counts passes since the last periodic reset; at 600 passes (about ten minutes at
            // one-second sleeps) it goes back to zero.
            int dialogCountTotal = 0;
            // Never reset, so it gives total passes since this run began and is divided by 60 to
            // log minutes.
            var unrelatedRuntime = 0;
            int resetTimerTotal = 600;

            while (_bRunAutomation && (startTick == _runAutomationStartTicks))
            {
                dialogCountTotal++;
                unrelatedRuntime++; //used for logging minutes

                // A reset pass does no dialog work at all; it only logs the runtime and new screen
                // elements, and may restore exhausted budgets. For example, at pass 600 the log
                // shows 600 / 60 = 10 minutes.
                if (dialogCountTotal >= resetTimerTotal)
                {
                    dialogCountTotal = 0;
                    ClientAppLogging.Log($"Windows automation now running for {unrelatedRuntime / 60} minutes. maxTotalDialogsBeforeHanging: {maxTotalDialogsBeforeHanging}", TraceEventType.Verbose);

                    var elementsAfterTenMinutes = BravoTro.MigrationAssistant.Helpers.Automation.AutomationHelper.GetListOfNewElements();
                    ClientAppLogging.Log(BravoTro.MigrationAssistant.Helpers.Automation.AutomationHelper.ElementsListToString(elementsAfterTenMinutes, "ELEMENTS AFTER 10 MINUTES"), TraceEventType.Verbose);

                    //Set to 1 to force at least one more iteration. Try closing a dialog turning over intermittent outages 
                    //on the client that may require a few minutes or automation restarts.
                    if (maxTotalDialogsBeforeHanging <= 0)
                    {
                        // Both budgets are set to 1, which allows exactly one more password
                        // attempt and one more dialog before the loop goes idle again until the
                        // next reset.
                        ClientAppLogging.Log($"Reset to clear one more dialog.", TraceEventType.Verbose);
                        maxTotalDialogsBeforeHanging = 1;
                        maxPasswordAutomationRetries = 1;
                    }
                }
                else if (maxTotalDialogsBeforeHanging > 0)
                {
                    // A fixed placeholder store name is passed to the helper for every call in
                    // this loop.
                    var storeName = "N/A";
                    try
                    {
                        if (maxPasswordAutomationRetries > 0)
                        {
                            //Ignore result of calling the function here. Only perform another password sent on the second pass.
                            bool dialogCleared = false, credentialsWereCancelled = false;
                            // The fourth argument false asks the helper to enter the configured
                            // credentials rather than cancel; a true result counts against the
                            // dialog budget whether or not a password was entered.
                            if (BravoTro.MigrationAssistant.Helpers.Automation.AutomationHelper.ClearPopupDialogs(
                                configurationSettings.UserName365, configurationSettings.Password365, storeName, false, ref dialogCleared, ref credentialsWereCancelled, true))
                            {
                                maxTotalDialogsBeforeHanging--;

                                // A password entry counts only when a dialog was cleared and the
                                // credentials were not cancelled; only that case uses up one of
                                // the password retries.
                                if (dialogCleared && !credentialsWereCancelled)
                                {
                                    if (retryLogged)
                                    {
                                        ClientAppLogging.Log($"Password set by windows automation. (First time.)", TraceEventType.Verbose);
                                        retryLogged = false; //Don't log again.
                                    }
                                    else
                                    {
                                        ClientAppLogging.Log($"Password set by windows automation. Retries remaining: {maxPasswordAutomationRetries}", TraceEventType.Verbose);
                                    }

                                    maxPasswordAutomationRetries--;

                                    // After a successful password entry the dialog budget is kept
                                    // at least at 1, so the loop can still handle one more dialog
                                    // even if this one used up the last slot. For example, with a
                                    // budget of 1 the decrement gives 0 and this puts it back to
                                    // 1.
                                    if (maxTotalDialogsBeforeHanging == 0)
                                    {
                                        maxTotalDialogsBeforeHanging = 1;
                                    }
                                }
                            }
                        }
                        else
                        {
                            //Try to close any dialogs if a password is not being programmatically set.
                            bool dialogClearing = false, credentialsCancelled = false;
                            // With the password retries used up, the fourth argument true makes
                            // the helper cancel the dialog instead of entering credentials; any
                            // true result resets the dialog budget to 5, so this mode can keep
                            // running indefinitely.
                            if (BravoTro.MigrationAssistant.Helpers.Automation.AutomationHelper.ClearPopupDialogs(configurationSettings.UserName365, configurationSettings.Password365, storeName, true, ref dialogClearing, ref credentialsCancelled, true))
                            {
                                //Reset so we can retry forever, or if there is a network connection, it can lock up the dialog.
                                maxTotalDialogsBeforeHanging = 5;

                                //Do not reset dialog count so we can let the attempt finish. After it gets cleared, the timer will reset itself. (Should be after the password
                                //attempt happens (maxPasswordAutomationRetries).
                                if (dialogClearing)
                                {
                                    // Marks that a credentials dialog was dismissed in cancel
                                    // mode; the flag stays set for the rest of this run.
                                    _bAutomationCancelled = true;

                                    if (credentialsCancelled)
                                    {
                                        // Reflects the helper's report that the credentials were
                                        // marked as cancelled; the wording is kept as the log
                                        // text.
                                        ClientAppLogging.Log($"Failed to cancel credentials dialog in windows automation.", TraceEventType.Verbose);
                                    }
                                    else
                                    {
                                        ClientAppLogging.Log($"Canceled credentials dialog in windows automation.", TraceEventType.Verbose);
                                    }
                                }
                                else
                                {
                                    ClientAppLogging.Log($"Could not find credentials dialog to cancel in windows automation. Try again.", TraceEventType.Verbose);
                                }
                            }
                        }
                    }
                    catch (Exception excep)
                    {
                        //Do not log if the exception is not available because messing with programatic Microsoft OpenDialog crashes.
                        if (!excep.ToString().TrimStart().StartsWith("System.Windows.Automation.ElementNotAvailableException"))
                        {
                            // The element-not-available exception is recognised by the start of
                            // its string form and left unlogged; every exception, logged or not,
                            // still costs one unit of the dialog budget, so repeated failures
                            // eventually stop the clearing until the next reset.
                            ClientAppLogging.Log($"Exception occurred trying to set password programmatically.", excep, TraceEventType.Error, 2000466);
                        }

                        maxTotalDialogsBeforeHanging--;
                    }
                }

                // Progress is logged only for passes 10, 20, and so on up to 110, which covers
                // roughly the first two minutes without flooding the log afterwards.
                if (unrelatedRuntime < 120 && unrelatedRuntime % 10 == 0)
                {
                    ClientAppLogging.Log($"Windows automation completed pass# {unrelatedRuntime}", TraceEventType.Verbose);
                }

                // The one-second sleep paces each pass and sets the time scale that the 600-pass
                // reset and the minute count depend on.
                System.Threading.Thread.Sleep(1000);
            }
            //Get the dialog information for logging.
            BravoTro.MigrationAssistant.Helpers.Automation.AutomationHelper.GetListOfNewElements();

            // Reached only after the run flag is cleared or the start stamp changes; the element
            // list fetched just before is for logging and its result is discarded.
            ClientAppLogging.Log($"Exited automation loop.", TraceEventType.Verbose);
        }

        #region ProfileMan functions.

        /// <summary>
        /// Returns true only when a profile with this name is found and DeleteExistingProfile
        /// reports success; reason always describes the last step reached, including the not-found
        /// and exception cases.
        /// </summary>
        public bool DeleteExistingProfileByName(string deleteProfileName, out string reason)
        {
            // Default reason for the not-found case; FindProfileByName then overwrites it through
            // its out parameter.
            reason = string.Format("Profile named '{0}' was not found", deleteProfileName);

            try
            {
                ClientAppLogging.Log($"Delete mail profile: {deleteProfileName}", TraceEventType.Information);
                ProfMan.Profile deleteProfile = FindProfileByName(GetProfManProfiles(), deleteProfileName, out reason);

                if (deleteProfile != null)
                {
                    reason = string.Format("Profile named '{0}' found, calling delete.", deleteProfileName);
                    ClientAppLogging.Log(reason, TraceEventType.Information);
                    // The returned bool comes from DeleteExistingProfile, which catches its own
                    // exceptions and returns false, so a failed delete is reported through the
                    // return value rather than the catch below.
                    bool returnResult = DeleteExistingProfile(deleteProfile);
                    // The COM profile object is released whether or not the delete succeeded,
                    // before the method returns.
                    SafeReleaseComObject(deleteProfile);

                    reason = string.Format("Profile named '{0}' found and deleted.", deleteProfileName);
                    return returnResult;
                }
                else
                {
                    ClientAppLogging.Log(reason, TraceEventType.Warning);
                }

            }
            catch (Exception ext)
            {
                reason = "Exception while deleting profile.";
                ClientAppLogging.Log(reason, ext, TraceEventType.Error, 2000468);
            }

            // Both the not-found path and the exception path end here with false.
            return false;
        }

        /// <summary>
        /// Returns true when Delete returns without throwing; any exception is logged and turned
        /// into false, so callers never see it.
        /// </summary>
        public bool DeleteExistingProfile(ProfMan.Profile profileToDelete)
        {
            try
            {
                ClientAppLogging.Log("Deleting profile", TraceEventType.Information);
                profileToDelete.Delete();
                return true;
            }
            catch (Exception ext)
            {
                ClientAppLogging.Log($"Exception while deleting profile.", ext, TraceEventType.Error, 2000468);
            }

            return false;
        }

        #endregion


        /// <summary>
        /// Get the folder and item counts recursively.
        /// </summary>
        /// <param name="rdoFolder"></param>
        /// <param name="folderCount"></param>
        /// <param name="itemCount"></param>
        /// <returns></returns>
        private bool GetFolderCounts(RDOFolder rdoFolder, ref int folderCount, ref int itemCount)
        {
            // Adds this folder's item count and direct subfolder count to the running totals, then
            // recurses. The starting folder adds to the item total but is not itself counted as a
            // folder. For example, a root with 5 items and two leaf subfolders holding 3 and 4
            // items adds 2 to folderCount and 12 to itemCount.
            try
            {
                var items = rdoFolder.Items;
                itemCount += items.Count;

                var folders = rdoFolder.Folders;
                folderCount += folders.Count;

                foreach (RDOFolder iFolder in folders)
                {
                    // The child's return value is ignored, so a failure deep in the tree is logged
                    // there but does not make this level return false; counts added before the
                    // failure stay in the totals.
                    GetFolderCounts(iFolder, ref folderCount, ref itemCount);
                    // Each subfolder COM object is released after its subtree has been counted.
                    SafeReleaseComObject(iFolder);
                }
            }
            catch (Exception ext)
            {
                // Returns false only for a failure at this level; totals already added, such as
                // this folder's item count, are not rolled back.
                ClientAppLogging.Log($"Error counting items in sourceFolder {rdoFolder.Name}. Continuing.", ext, TraceEventType.Error, 2000471);
                return false;
            }

            return true;
        }

        /// <summary>
        /// For each file store found, for each exchange store found, add the values to calucaulte an estimated migration time.
        /// </summary>
        /// <param name="profile"></param>
        /// <param name="storeName"></param>
        /// <param name="rulesCount"></param>
        /// <param name="additionalConnectionsCount"></param>
        /// <returns></returns>
        public double CalculateStoreSize(string profile, string storeName, out int? rulesCount, out int? additionalConnectionsCount)
        {
            // Both outputs stay null unless a matching store or extra connection is found, so
            // callers can tell 'not counted' apart from zero.
            rulesCount = null;
            additionalConnectionsCount = null;

            var storeSize = 0d;

            // A separate Redemption session is created and logged on just for this measurement,
            // and it is logged off and released at the end of the method.
            var profileSession = RedemptionLoader.new_RDOSession();
            bool bInLogin = false;
            try
            {
                ClientAppLogging.Log("Logon to session", TraceEventType.Verbose);

                bInLogin = true;
                //Try and eliminate intermittent crashes with below call.
                //Also couldn't hurt to change timeout since address book is not used.
                profileSession.MAPITimeoutShort = false;

                // On a logon failure the method returns 1 and the outputs stay null.
                profileSession.Logon(profile);
            }
            catch (Exception excep)
            {
                ClientAppLogging.Log($"Exception when attempting to logon to profile session for CalculateStoreSize.", excep, TraceEventType.Error, 2000480);
                return 1; //Just return a 1 size if we had problems finding the store size.
            }

            ClientAppLogging.Log(string.Format("Calculate Store Size for Store '{0}' on profile '{1}'", storeName,
                                profile), TraceEventType.Verbose);

            var stores = profileSession.Stores;

            // Stores are walked 1-based across the whole profile; stores other than the named one
            // can still add to additionalConnectionsCount.
            if (stores.Count >= 1)
            {
                for (var storeIndex = 1; storeIndex <= stores.Count; storeIndex++)
                {
                    try
                    {
                        var store = stores.Item(storeIndex);

                        TxStoreKind sourceStoreKind = TxStoreKind.skUnknown;
                        // The store name is read through a helper that returns the
                        // ExceptionInStore value when the name cannot be read; such stores are
                        // skipped by every branch below.
                        var sourceName = SafeGetStoreNameAndKind(store, ref sourceStoreKind);

                        ClientAppLogging.Log(string.Format("Store[{0}] {1} is of type :{2}", storeIndex, sourceName, sourceStoreKind.ToString()), TraceEventType.Verbose);

                        if (sourceName != ExceptionInStore)
                        {
                            // For the named store, primary Exchange and EAS kinds report only
                            // rules and leave the size at 0, IMAP4 and delegate kinds report
                            // nothing, and every other kind reports both rules and size. Each of
                            // these early cases ends the whole store loop with break.
                            if (sourceName == storeName)
                            {
                                //Pst stores do not need the comping from an exchange connection. (Save some time.

                                if (sourceStoreKind == TxStoreKind.skPrimaryExchangeMailbox)
                                {
                                    //Do not calculate migration time from a primary exchange. No determination has been made on what should happen here.
                                    rulesCount = CountRulesInStore(store);

                                    break;
                                }

                                if (sourceStoreKind == TxStoreKind.skEAS)
                                {
                                    rulesCount = CountRulesInStore(store);

                                    break;
                                }

                                //Skip archive stores for now.
                                //It has something to do with the time assoicated to the migration. The time is already included in the inbox data.
                                if (sourceStoreKind == TxStoreKind.skIMAP4)
                                {
                                    break;
                                }

                                if (sourceStoreKind == TxStoreKind.skDelegateExchangeMailbox)
                                {
                                    break;
                                }

                                rulesCount = CountRulesInStore(store);

                                // The size comes from the single-store overload; there is no break
                                // here, so the loop continues over the remaining stores and can
                                // still count their extra connections.
                                storeSize = CalculateStoreSize(store);
                            }
                            else if (IsIMAPStore(store, sourceStoreKind, storeName))
                            {
                                ClientAppLogging.Log($"Do not count IMAP store: \"{sourceName}\"", TraceEventType.Verbose);
                            }
                            else if (IsMAPIStore(store))
                            {
                                ClientAppLogging.Log($"Do not count MAPI store: \"{sourceName}\"", TraceEventType.Verbose);
                            }
                            else if (sourceStoreKind == TxStoreKind.skDelegateExchangeMailbox)
                            {
                                //continue
                            }
                            else if (IsExchangeStore(store))
                            {
                                //Exchange stores unable to access by store open call (depending on server configuration)
                                //are always migrated last by count them so their time is not exlucded.

                                //Be sure not to increment at the statement if it is null because that will set the value to non-zero.
                                //Do not move this. CalculateMigrationTime is dependant on the value. This mad the time so much larger
                                //that emails migrate first because it is no longer assumed.
                                if (additionalConnectionsCount != null)
                                {
                                    // The counter starts at 0 for the first Exchange store and
                                    // goes up by one per store after that; for example, two extra
                                    // Exchange stores give null, then 0, then 1.
                                    additionalConnectionsCount++;
                                }
                                else
                                {
                                    additionalConnectionsCount = 0;
                                }

                                ClientAppLogging.Log($"Count Exchange store as an additional connection: \"{sourceName}\"", TraceEventType.Verbose);
                            }
                            else if (!IsStorePst(store))
                            {
                                //pop stores are not in the postbox
                                ClientAppLogging.Log($"Do not count non-pst store: \"{sourceName}\"", TraceEventType.Verbose);
                            }
                            else if (IsStoreAssociatedWithPOPAccount(profileSession, store.EntryID))
                            {
                                // Unlike the Exchange branch, the first POP-associated PST starts
                                // the count at 1; for example, one such PST alone yields 1, and a
                                // second PST makes it 2.
                                if (additionalConnectionsCount != null)
                                {
                                    additionalConnectionsCount++;
                                }
                                else
                                {
                                    additionalConnectionsCount = 1;
                                }
                            }

                        } //is not exception

                        // Released only when the branch chain finishes normally; a store that ends
                        // the loop with break, or whose work throws into the catch below, skips
                        // this call.
                        SafeReleaseComObject(store);
                    }
                    catch (Exception excep)
                    {
                        // A failure on one store is logged with its index and the loop goes on to
                        // the next store.
                        ClientAppLogging.Log(string.Format("Exception when attempting to calculate store size for store [{0}]", storeIndex), excep, TraceEventType.Error, 2000480);
                    }
                } //For loop
            } //More than one store. 

            // bInLogin is always true once this point is reached, because a logon failure returns
            // earlier; the session is logged off and released here.
            if (profileSession != null && bInLogin)
            {
                profileSession = SafeLogOffAndReleaseSession(profileSession, "CalculateStoreSize");
            }

            // Returns 0 when the named store is not found or is one of the kinds that skip sizing.
            return storeSize;
        }

        /// <summary>
        /// Used by winform clients to set progress bar text.
        /// </summary>
        /// <param name="currentTaskNumber"></param>
        /// <param name="totalNumberOfTasks"></param>
        /// <param name="currentTask"></param>
        /// <param name="currentPercent"></param>
        /// <param name="needsAttention">Callers mark the steps that need the user; no listener reads it.</param>
        /// <param name="apply2012Fix">Callers' flag; no listener reads it.</param>
        /// <param name="hasError">Callers' flag; no listener reads it.</param>
        /// <param name="force">Callers' flag; no listener reads it.</param>
        private void UpdateProgress(string currentTask, double currentPercent = 0, int currentTaskNumber = 1, int totalNumberOfTasks = 8, bool bringToFront = false, bool nolog = false,
            bool needsAttention = false, bool apply2012Fix = false, bool hasError = false, bool force = false)
        {
            // Progress is raised only when at least one subscriber is attached. needsAttention,
            // apply2012Fix, hasError and force are not copied into UpdateArgs, so subscribers
            // never see them. By default a call reports task 1 of 8 at 0 percent.
            if (OnUpdate != null)
            {
                OnUpdate(this, new UpdateArgs
                {
                    CurrentTask = currentTask,
                    PercentComplete = currentPercent,
                    CurrentTaskNumber = currentTaskNumber,
                    TotalNumberOfTasks = totalNumberOfTasks,
                    BringToFront = bringToFront,
                    NoLog = nolog,
                    LastUpdate = DateTime.UtcNow
                });
            }

            // The nolog flag controls both this log line and the NoLog value sent to subscribers,
            // so one flag silences progress in both places.
            if (!nolog)
            {
                ClientAppLogging.Log($"RedemptionEngine Progress: {currentTask}", TraceEventType.Information);
            }
        }
    }
}
