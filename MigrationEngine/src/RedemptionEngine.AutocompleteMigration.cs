/*
 * Copies the autocomplete (nickname) entries captured in the persisted EmailData into the
 * destination Outlook profile through Redemption RDO objects, and records counts and a status for
 * the "AutoComplete Data" step. CopyAutoCompleteItemsFromEmailDataWithRetry runs
 * CopyAutoCompleteItemsFromEmailData, which can first check the address book and the existing
 * nicknames for legacy Exchange DN entries. It then adds each source item: EX items are resolved
 * through the GAL or address book, or added as an SMTP string and checked, while SMTP and ITEM
 * items are added as strings. Finally it saves the collection. The RDONicknames collection from
 * GetNickNamesForProfile is the shared state that is changed, saved and counted, and its indices
 * run from 1 to Count. Other helpers remove legacy DN nicknames, log the current nicknames, and
 * ask for an offline address book cache update.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Redemption;
using GALLANIX.Common.Types;
using MigrationEngine.Properties;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Common;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.WebServiceObjects;

namespace MigrationEngine
{
    /// <summary> Engine to Migrate Mail for Desktop Application. </summary>
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        /// <summary>
        /// Removes from the given collection every nickname whose address entry has type "EX" and
        /// whose address lacks "o=exchangelabs". The check lowercases the address first, so any
        /// casing of that marker keeps the entry. Returns true if at least one entry was removed.
        /// No Save is called here, so the removals stay in the in-memory collection until a caller
        /// saves it.
        /// </summary>
        private Boolean CleanLegacyDNEntriesFromAutocomplete(RDONicknames nickNames, RDOSession session)
        {
            Boolean foundDNAddress = false;
            try
            {
                // Delete Exchange entries that are not Office 365 addresses
                for (int i = nickNames.Count; i > 0; i--)
                {
                    // The loop walks backwards from Count down to 1 because indices are 1-based
                    // and Remove(i) shifts later items down. Going backwards means no entry still
                    // to be visited is skipped. For example, with 3 items, removing item 2 leaves
                    // item 1 at the same index for the next pass.
                    RDONickName nickName = nickNames.Item(i);

                    RDOAddressEntry entry = SafeGetAddressEntry(nickName);
                    // The address entry can be null, for example for a plain SMTP nickname. Those
                    // nicknames are never removed.
                    if (entry != null && entry.Type == "EX" && !entry.Address.ToLower().Contains("o=exchangelabs"))
                    {
                        ClientAppLogging.Log(String.Format("CleanLegacyDNEntriesFromAutocomplete found a non-Office 365 Exchange Address entry for Name: '{0}' Entry Address: '{1}' Alias: '{2}' SMTPAddress: '{3}' Type: {4} ({5})",
                                                entry.Name, entry.Address, entry.Alias, entry.SMTPAddress, entry.Type, nickName.AddressType), TraceEventType.Verbose);

                        // Re-reads the entry by EntryID with MAPI_NO_CACHE added to
                        // MAPI_BEST_ACCESS, to see whether the uncached address differs. The
                        // result only affects logging, because the entry is removed whether this
                        // lookup finds it or not.
                        RDOAddressEntry testEntry = session.GetAddressEntryFromID(entry.EntryID, Common.Constants.ADDRESS_ENTRY.MAPI_BEST_ACCESS + Common.Constants.ADDRESS_ENTRY.MAPI_NO_CACHE);
                        if (testEntry != null)
                        {
                            if (!String.Equals(testEntry.Address, entry.Address, StringComparison.InvariantCultureIgnoreCase))
                            {
                                ClientAppLogging.Log(String.Format("A different address was found via MAPI_NO_CACHE for Name: '{0}' Entry Address: '{1}' Alias: '{2}' SMTPAddress: '{3}' Type: {4}",
                                                    testEntry.Name, testEntry.Address, testEntry.Alias, testEntry.SMTPAddress, testEntry.Type), TraceEventType.Verbose);
                            }
                        }
                        else
                        {
                            ClientAppLogging.Log(String.Format("Address entry was not found via MAPI_NO_CACHE."), TraceEventType.Verbose);
                        }

                        // The index i is still valid here because only this item and items above
                        // it have been touched.
                        nickNames.Remove(i);
                        foundDNAddress = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the loop early. Entries already removed stay removed, and the
                // flag reports whether any were removed before the failure.
                ClientAppLogging.Log("Exception in CleanExchangeEntriesFromAutocomplete", ex, TraceEventType.Error, 7575757);
            }

            return foundDNAddress;
        }


        /// <summary>
        /// Loads the profile's nicknames and hands them to the static overload. A failure while
        /// loading or logging is logged and swallowed, so it never interrupts the migration.
        /// </summary>
        private void LogCurrentAutocompleteItems(RDOSession session)
        {
            try
            {
                LogCurrentAutocompleteItems(GetNickNamesForProfile(session), session.ProfileName);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception in LogCurrentAutocompleteItems", ex, TraceEventType.Error, 7575757);
            }


        }

        /// <summary>
        /// Logs one verbose line per nickname between begin and end markers. Runs of consecutive
        /// identical lines are collapsed into a single "Skipped N repeats" line. Only neighbouring
        /// duplicates are collapsed; equal entries that are separated by another entry are logged
        /// again.
        /// </summary>
        private static void LogCurrentAutocompleteItems(RDONicknames targetNickNames, string profileName)
        {
            ClientAppLogging.Log(String.Format("Beginning of List of current autocompletes in profile '{0}'", profileName), TraceEventType.Verbose);
            string prevLogEntry = "";
            int repeats = 0;

            foreach (RDONickName nickEntry in targetNickNames)
            {

                // "N/A" stands in when SafeGetAddressEntry returns null, so entries without an
                // address entry still produce a line.
                string nameOnEntry = "N/A";
                RDOAddressEntry entry = SafeGetAddressEntry(nickEntry);
                if (entry != null)
                {
                    nameOnEntry = String.Format("'{0}' ({1}):'{2}'", entry.Name, entry.Type, entry.Address);
                }

                string logentry = String.Format("'{0}' Type: {1} Address: '{2}' SMTP: '{3}' AddressEntry: '{4}'",
                    nickEntry.DisplayAs,
                    nickEntry.AddressType,
                    nickEntry.Address,
                    nickEntry.SMTPAddress,
                    nameOnEntry);

                // For entries A, A, A, B: A is logged, the next two A's raise repeats to 2, then B
                // logs "Skipped 2 repeats of last entry", resets the counter and logs B.
                if (prevLogEntry == logentry)
                {
                    repeats++;
                }
                else
                {
                    if (repeats > 0)
                    {
                        ClientAppLogging.Log(String.Format("Skipped {0} repeats of last entry", repeats), TraceEventType.Verbose);
                    }
                    repeats = 0;
                    ClientAppLogging.Log(logentry, TraceEventType.Verbose);
                    prevLogEntry = logentry;
                }
            }

            ClientAppLogging.Log(String.Format("End of List of current autocompletes in profile '{0}'", profileName), TraceEventType.Verbose);
        }


        /// <summary>
        /// Forces an update of the offline address book cache.
        /// </summary>
        /// <returns>Always FALSE</returns>
        private Boolean ClearOfflineAddressBook()
        {
            // Stays false on both the success path and the exception path. The return value
            // therefore says nothing about whether the cache update happened.
            Boolean addrBookChanged = false;

            try
            {
                // A failure of the cache update is only logged and is not passed on to the caller.
                OfficeHelper.ForceOfflineAddressBookCacheUpdate();
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception in ClearOfflineAddressBook", ex, TraceEventType.Error, 7575757);
            }

            return addrBookChanged;
        }

        /// <summary>
        /// Runs the copy once with the caller's legacy-check options and without incremental
        /// saving. A second try is made only when the first one failed while saving the final
        /// collection.
        /// </summary>
        private Boolean CopyAutoCompleteItemsFromEmailDataWithRetry(
            RDOSession destinationSession,
            ClientMigrationStatistics statistics,
            DetailedResults detailedMigrationResults,
            bool withGAL = false,
            bool checkAddressBookForLegacyEntries = false,
            bool checkDestinationForLegacyEntries = false)
        {

            string failureReason = "";
            bool incrementalSave = false;
            // The first try always uses incrementalSave = false, which saves the whole collection
            // once at the end.
            bool success = CopyAutoCompleteItemsFromEmailData(destinationSession, statistics, detailedMigrationResults, out failureReason, withGAL, incrementalSave, checkAddressBookForLegacyEntries, checkDestinationForLegacyEntries);

            // This exact string is set only by the catch around the final save in
            // CopyAutoCompleteItemsFromEmailData. Other failures, such as a capture error or an
            // exception that sets failureReason to the full exception text, are not retried.
            if ((!success) && (failureReason == "Exception saving nicknames"))
            {
                // Try once more with incremental save since it has a lower failure rate
                incrementalSave = true;
                // The retry passes only withGAL and incrementalSave. Both legacy-check flags
                // therefore take their default of false on this pass, so no address book or
                // destination check and no clearing happen again.
                success = CopyAutoCompleteItemsFromEmailData(destinationSession, statistics, detailedMigrationResults, out failureReason, withGAL, incrementalSave);
            }

            return success;
        }

        /// <summary>
        /// Copies the nicknames captured in EmailData into the destination profile and returns true
        /// only when the result is treated as complete. That covers an empty capture, a successful
        /// final save, a failed save where the target then holds more entries than the source, and
        /// a successful save after closing Outlook. failureReason carries a message for the caller.
        /// The exact "Exception saving nicknames" value is what triggers the retry wrapper.
        /// </summary>
        private Boolean CopyAutoCompleteItemsFromEmailData(
            RDOSession destinationSession,
            ClientMigrationStatistics statistics,
            DetailedResults detailedMigrationResults,
            out String failureReason,
            bool withGAL = false,
            bool incrementalSave = false,
            bool checkAddressBookForLegacyEntries = false,
            bool checkDestinationForLegacyEntries = false)
        {
            // The status is set to Failed before any work, so every early exit or exception leaves
            // it as Failed. Only the paths that explicitly set Completed or Ignored change it.
            UpdateStatusInDetailedResults(detailedMigrationResults, "AutoComplete Data", WebServiceConstants.Actions.ActionStatus.Failed);

            bool success = false; // did the copy of data succeed
            bool aborted = false;
            // skipAutocomplete starts true and is set to false only when the address book holds
            // legacy Exchange entries. Later, the existing destination nicknames are cleared only
            // while it is still true. So legacy entries in the address book prevent that clearing.
            bool skipAutocomplete = true;
            if (checkAddressBookForLegacyEntries)
            {
                UpdateProgress(String.Format(Resources.UpdateProgress_Checking_addressbook_for_legacy_exchange_addresses), 0.1, 6, TOTAL_NUMBER_OF_MIGRATION_TASKS);

                if (AreThereLegacyExchangeEntriesInAddressBook(destinationSession))
                {
                    failureReason = String.Format("Current Default Address Book contains Legacy Exchange Entries");
                    ClientAppLogging.Log(failureReason, TraceEventType.Verbose);
                    skipAutocomplete = false;
                }

            }
            else
            {
                ClientAppLogging.Log(String.Format("Skipping Check for legacy exchange addresses in addressbook"), TraceEventType.Verbose);
            }

            // failureReason is reset here, so the message from the address-book check above is
            // logged but not returned to the caller.
            failureReason = "";
            List<string> successfulWrites = new List<string>();
            List<string> failedWrites = new List<string>();
            List<string> skippedWrites = new List<string>();
            try
            {

                var addressBook = destinationSession.AddressBook;

                // Without a GAL, withGAL is forced off. EX items then skip the name and
                // address-book lookups and go straight to the SMTP-string fallback.
                var gal = destinationSession.AddressBook.GAL;
                if (gal == null)
                {
                    withGAL = false;
                }
                ClientAppLogging.Log("Begin Autocomplete item migration from emailData " + (withGAL ? "with GAL" : "without GAL"), TraceEventType.Verbose);

                // EmailData holds what was captured from the source earlier. Its AutocompleteItems
                // list is the only source of the items added below.
                EmailData emailData = PersistedClientData.GetEmailData();

                ClientAppLogging.Log(String.Format("Load source and destination nicknames"), TraceEventType.Verbose);

                var sourceItems = emailData.AutocompleteItems;
                ClientAppLogging.Log(String.Format("Found '{0}' nicknames in emailData", sourceItems.Count), TraceEventType.Verbose);
                // This is set to true before the error check so that it stays true for every path
                // except a recorded capture error.
                statistics.AutocompleteItemsCaptured = true;
                int sourceItemsCount = sourceItems.Count;

                // The capture error is checked before the item count. A failed capture therefore
                // reports Failed with zero counts, even though items could still be listed.
                if (!string.IsNullOrEmpty(emailData.AutocompleteErrorReason))
                {
                    failureReason = String.Format("No nicknames captured in emailData. Reason: {0}", emailData.AutocompleteErrorReason);
                    statistics.AutocompleteItemsCaptured = false;
                    ClientAppLogging.Log(failureReason, TraceEventType.Verbose);
                    success = false;
                    statistics.NumberOfAutocompleteItemsInSource = 0;
                    statistics.NumberOfAutocompleteItemsCopied = 0;
                    UpdateStatusInDetailedResults(detailedMigrationResults, "AutoComplete Data", WebServiceConstants.Actions.ActionStatus.Failed);
                }
                else if (sourceItemsCount == 0)
                {
                    // An error-free but empty capture counts as success with status Completed.
                    // failureReason still carries an informational message in this case.
                    failureReason = String.Format("No nicknames in emailData");
                    ClientAppLogging.Log(failureReason, TraceEventType.Verbose);
                    success = true;
                    statistics.NumberOfAutocompleteItemsInSource = 0;
                    statistics.NumberOfAutocompleteItemsCopied = 0;
                    UpdateStatusInDetailedResults(detailedMigrationResults, "AutoComplete Data", WebServiceConstants.Actions.ActionStatus.Completed);
                }
                else if (aborted)
                {
                    failureReason = String.Format("Current Default Address Book contains Legacy Exchange Entries and will be ignored");
                    ClientAppLogging.Log(failureReason, TraceEventType.Verbose);
                    statistics.NumberOfAutocompleteItemsInSource = sourceItemsCount;
                    statistics.NumberOfAutocompleteItemsCopied = 0;
                    UpdateStatusInDetailedResults(detailedMigrationResults, "AutoComplete Data", WebServiceConstants.Actions.ActionStatus.Ignored);
                }
                else
                {
                    // This collection is the one that is checked, optionally cleared, added to and
                    // finally saved. Its Count includes entries that were already in the profile.
                    RDONicknames targetNickNames = GetNickNamesForProfile(destinationSession);

                    // The comparison only chooses which message is logged. It does not change the
                    // flow.
                    if (targetNickNames.Count >= sourceItemsCount)
                    {
                        ClientAppLogging.Log(String.Format("Found '{0}' nicknames in target. At least as many as in source.", targetNickNames.Count), TraceEventType.Verbose);
                    }
                    else
                    {
                        ClientAppLogging.Log(String.Format("Found '{0}' nicknames in target", targetNickNames.Count), TraceEventType.Verbose);
                    }

                    if (checkDestinationForLegacyEntries)
                    {
                        UpdateProgress(String.Format(Resources.UpdateProgress_Checking_existing_autocomplete_items_for_legacy_exchange_addresses), 0.1, 6, TOTAL_NUMBER_OF_MIGRATION_TASKS);

                        // The check always runs when requested, but its result clears the target
                        // only together with skipAutocomplete, as explained above.
                        Boolean hasLegacyAutocompleteEntries = AreThereLegacyDNEntriesInAutocomplete(targetNickNames, destinationSession);
                        if (skipAutocomplete && hasLegacyAutocompleteEntries)
                        {
                            UpdateProgress(String.Format(Resources.UpdateProgress_Erasing_existing_autocomplete_items_because_of_legacy_exchange_addresses), 0.1, 6, TOTAL_NUMBER_OF_MIGRATION_TASKS);

                            // Clearing happens before any source item is added, so the adds below
                            // go into the collection after the legacy entries are gone.
                            ClearAutocompleteItems(targetNickNames, destinationSession.ProfileName);
                        }
                        else
                        {
                            ClientAppLogging.Log(String.Format("No legacy addresses were found in target", targetNickNames.Count), TraceEventType.Verbose);
                            LogCurrentAutocompleteItems(targetNickNames, destinationSession.ProfileName);
                        }
                    }
                    else
                    {
                        ClientAppLogging.Log(String.Format("Skipping Check for LegacyDNEntriesInAutocomplete in destination", targetNickNames.Count), TraceEventType.Verbose);
                    }

                    // The copied count starts at 0 and is set to nicknamesWritten once the loop
                    // ends, before the final save.
                    statistics.NumberOfAutocompleteItemsInSource = sourceItemsCount;
                    statistics.NumberOfAutocompleteItemsCopied = 0;

                    UpdateProgress(String.Format(Resources.UpdateProgress_Begin_Adding_0_Autocomplete_Items_from_source, sourceItemsCount), 0.2, 6, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                    // subtotalBeforeSave counts adds since the last subtotal log line and is reset
                    // after it is logged. nicknamesWritten is the running total used for progress
                    // and statistics.
                    int subtotalBeforeSave = 0;
                    int nicknamesWritten = 0;
                    bool inserted = false;


                    Stopwatch stopWatch = new Stopwatch();
                    stopWatch.Start();


                    foreach (AutocompleteItem sourceItem in sourceItems)
                    {
                        // smtpEntry serves two purposes: it is the string added for SMTP, ITEM and
                        // fallback EX items, and it is the key recorded in successfulWrites and
                        // failedWrites for this source item.
                        String smtpEntry = sourceItem.nicknameEntry();
                        try
                        {
                            // EX items try the directory lookups first. SMTP and ITEM items are
                            // added as strings. Any other type is only logged, and is counted
                            // neither as written nor as failed.
                            switch (sourceItem.Type)
                            {
                                case "EX":

                                    // inserted is reset for each EX item. It decides whether the
                                    // SMTP-string fallback below still has to run.
                                    inserted = false;

                                    // Check the GAL for the name, then the address book for the SMTP address
                                    if (withGAL)
                                    {
                                        // Get an address entry for the name
                                        if (!String.IsNullOrEmpty(sourceItem.Name))
                                        {
                                            // Every entry returned for the name is added, not only
                                            // the first. One source item can therefore add several
                                            // nicknames, raise nicknamesWritten by that many, and
                                            // put smtpEntry into successfulWrites once per match.
                                            var entriesForName = SafeResolveNameExInGAL(gal, sourceItem.Name);
                                            if (entriesForName != null)
                                            {
                                                var rdoAddEntry = entriesForName.GetFirst();
                                                while (rdoAddEntry != null)
                                                {
                                                    // A name that differs from the source name, ignoring
                                                    // case, only produces a warning; the entry is still
                                                    // added.
                                                    if (!rdoAddEntry.Name.Equals(sourceItem.Name, StringComparison.InvariantCultureIgnoreCase))
                                                    {
                                                        ClientAppLogging.Log(String.Format(
                                                            "Warning matched GAL Exchange entry Name: {0} with Source Name: {1}", rdoAddEntry.Name, sourceItem.Name), TraceEventType.Verbose);
                                                    }
                                                    try
                                                    {
                                                        // A failed Add is logged and the loop moves on to
                                                        // the next match. inserted stays false unless some
                                                        // other match succeeds.
                                                        targetNickNames.Add(rdoAddEntry);
                                                        nicknamesWritten++;
                                                        subtotalBeforeSave++;
                                                        inserted = true;
                                                        successfulWrites.Add(smtpEntry);
                                                        ClientAppLogging.Log(String.Format(
                                                            "Added GAL Exchange entry (Name) for Name: {0} Entry Address: {1} Alias: {2} SMTPAddress: {3} Type: {4}",
                                                            rdoAddEntry.Name, rdoAddEntry.Address, rdoAddEntry.Alias, rdoAddEntry.SMTPAddress, rdoAddEntry.Type), TraceEventType.Verbose);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        ClientAppLogging.Log(String.Format(
                                                             "Exception adding matching GAL Exchange entry (Name) for Name: {0} Entry Address: {1} Alias: {2} SMTPAddress: {3} Type: {4}",
                                                             rdoAddEntry.Name, rdoAddEntry.Address, rdoAddEntry.Alias, rdoAddEntry.SMTPAddress, rdoAddEntry.Type), ex, TraceEventType.Error);
                                                    }
                                                    rdoAddEntry = entriesForName.GetNext();
                                                }
                                            }
                                        }

                                        // Try the address book with the provided email address
                                        if (!inserted && addressBook != null && !String.IsNullOrEmpty(sourceItem.SMTPAddress))
                                        {
                                            // This lookup runs only when the name lookup inserted
                                            // nothing. It resolves with both the source name and
                                            // the SMTP address, and all returned entries are
                                            // added.
                                            var addressEntries = SafeResolveNameExInAddressBook(addressBook, sourceItem.Name, sourceItem.SMTPAddress);
                                            if (addressEntries != null)
                                            {
                                                var rdoAddEntry = addressEntries.GetFirst();
                                                while (rdoAddEntry != null)
                                                {

                                                    // A name mismatch is reported only when the source
                                                    // has a name; the entry is added either way.
                                                    if (!String.IsNullOrEmpty(sourceItem.Name) && !SafeNamesMatch(sourceItem.Name, rdoAddEntry.Name))
                                                    {
                                                        ClientAppLogging.Log(String.Format(
                                                            "Warning: Inserting Exchange AddressBook entry Name: '{0}' in place of Source Name: '{1}' with same SMTP Address'{2}'",
                                                            rdoAddEntry.Name, sourceItem.Name, sourceItem.SMTPAddress), TraceEventType.Verbose);
                                                    }
                                                    try
                                                    {
                                                        targetNickNames.Add(rdoAddEntry);
                                                        nicknamesWritten++;
                                                        subtotalBeforeSave++;
                                                        inserted = true;
                                                        successfulWrites.Add(smtpEntry);
                                                        ClientAppLogging.Log(String.Format(
                                                            "Add GAL address for '{0}' Entry Address: '{1}' Alias: {2} Type: '{3}'",
                                                            rdoAddEntry.Name, rdoAddEntry.Address, rdoAddEntry.Alias, rdoAddEntry.Type), TraceEventType.Verbose);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        ClientAppLogging.Log(String.Format(
                                                            "Exception 0 adding GAL address for '{0}' Entry Address: {1} Alias: {2} Type: {3}",
                                                            rdoAddEntry.Name, rdoAddEntry.Address, rdoAddEntry.Alias, rdoAddEntry.Type), ex, TraceEventType.Error);
                                                    }
                                                    // Each entry is released after use and the
                                                    // collection is released after the loop, because
                                                    // these are COM objects obtained inside the loop.
                                                    SafeReleaseComObject(rdoAddEntry);
                                                    rdoAddEntry = addressEntries.GetNext();

                                                }
                                                SafeReleaseComObject(addressEntries);
                                            }
                                        }
                                    }

                                    // If a directory lookup inserted at least one entry, this item
                                    // is finished. Otherwise it falls through to adding smtpEntry
                                    // as a string.
                                    if (inserted)
                                    {
                                        break;
                                    }

                                    if (!aborted)
                                    {
                                        try
                                        {
                                            bool wroteItem = false;
                                            ClientAppLogging.Log(String.Format("Add entry for '{0}' Name: '{1}' SMTP Address: '{2}' as SMTP '{3}'",
                                                sourceItem.Type, sourceItem.Name, sourceItem.SMTPAddress, smtpEntry), TraceEventType.Verbose);

                                            // Add(string) returns the new nickname. Its resolved
                                            // address entry is then checked, so that a string
                                            // which resolved to a non-ExchangeLabs X.500 address
                                            // can be taken out again.
                                            RDONickName addedNickname = targetNickNames.Add(smtpEntry);
                                            wroteItem = true;
                                            inserted = true;
                                            RDOAddressEntry addedNicknameEntry = SafeGetAddressEntry(addedNickname);

                                            if (addedNicknameEntry != null)
                                            {
                                                // An address with "o=" is treated as X.500. It is
                                                // kept only if it contains "o=ExchangeLabs", and
                                                // that check is case-sensitive, unlike the lowercase
                                                // check in CleanLegacyDNEntriesFromAutocomplete. An
                                                // address without "o=", or a null address entry, is
                                                // kept and counted as written.
                                                if (addedNicknameEntry.Address.Contains("o="))
                                                {
                                                    if (addedNicknameEntry.Address.Contains("o=ExchangeLabs"))
                                                    {
                                                        ClientAppLogging.Log(String.Format(
                                                            "Verified that added entry for '{0}' Name: '{1}' SMTP Address: '{2}' has ExchangeLabs AddressEntry: '{3}'"
                                                            ,
                                                            addedNicknameEntry.Type, addedNickname.Name,
                                                            addedNickname.SMTPAddress, addedNicknameEntry.Address), TraceEventType.Verbose);
                                                    }
                                                    else
                                                    {
                                                        ClientAppLogging.Log(String.Format(
                                                            "Removing added entry for '{0}' Name: '{1}' SMTP Address: '{2}' because it may have resolved to a legacy AddressEntry: '{3}'"
                                                            ,
                                                            addedNicknameEntry.Type, addedNickname.Name,
                                                            addedNickname.SMTPAddress, addedNicknameEntry.Address),
                                                            TraceEventType.Verbose);
                                                        // This relies on Add having appended the new
                                                        // nickname at index Count, so removing the last
                                                        // entry removes the one just added.
                                                        RemoveLastNickname(targetNickNames);
                                                        failedWrites.Add(smtpEntry);
                                                        wroteItem = false;
                                                    }
                                                }
                                                else
                                                {
                                                    ClientAppLogging.Log(String.Format(
                                                        "Verified that added entry for '{0}' Name: '{1}' SMTP Address: '{2}' has Non-X.500 AddressEntry: '{3}'"
                                                        ,
                                                        addedNicknameEntry.Type, addedNickname.Name,
                                                        addedNickname.SMTPAddress, addedNicknameEntry.Address), TraceEventType.Verbose);

                                                }
                                            }
                                            else
                                            {
                                                ClientAppLogging.Log(String.Format("Added entry for '{0}' Name: '{1}' SMTP Address: '{2}' has no address entry",
                                                    addedNickname.AddressType, addedNickname.Name, addedNickname.SMTPAddress), TraceEventType.Verbose);

                                            }
                                            // The counters and successfulWrites change only for an
                                            // entry that was kept. A removed entry is recorded in
                                            // failedWrites instead.
                                            if (wroteItem)
                                            {
                                                nicknamesWritten++;
                                                subtotalBeforeSave++;
                                                successfulWrites.Add(smtpEntry);
                                            }

                                        }
                                        catch (Exception ex)
                                        {
                                            // An exception here is only logged. The item is not
                                            // added to failedWrites.
                                            ClientAppLogging.Log(String.Format("Exception 5 adding EX Entry as SMTP {0}", smtpEntry), ex, TraceEventType.Error);
                                        }
                                        break;
                                    }
                                    else
                                    {
                                        ClientAppLogging.Log(String.Format("Skipping entry of '{0}' Name: '{1}' SMTP Address: '{2}' as SMTP '{3}' because of possible legacy resolution",
                                            sourceItem.Type, sourceItem.Name, sourceItem.SMTPAddress, smtpEntry), TraceEventType.Verbose);
                                        // Items skipped this way are recorded as failed writes,
                                        // which feed the "all failed" comparison after the loop.
                                        failedWrites.Add(smtpEntry);
                                        break;

                                    }
                                case "SMTP":
                                case "ITEM":
                                    try
                                    {
                                        ClientAppLogging.Log(String.Format("Add entry for '{0}' Name: '{1}' SMTP Address: '{2}' as SMTP '{3}'",
                                                sourceItem.Type, sourceItem.Name, sourceItem.SMTPAddress, smtpEntry), TraceEventType.Verbose);
                                        // SMTP and ITEM strings are added without checking what
                                        // they resolve to. An exception is logged without adding
                                        // the item to failedWrites.
                                        targetNickNames.Add(smtpEntry);
                                        nicknamesWritten++;
                                        subtotalBeforeSave++;
                                        successfulWrites.Add(smtpEntry);

                                    }
                                    catch (Exception ex)
                                    {
                                        ClientAppLogging.Log(String.Format("Exception 5 adding SMTP String Entry {0}", smtpEntry), ex, TraceEventType.Error, 0);
                                    }
                                    break;
                                default:
                                    ClientAppLogging.Log(String.Format("Email data autocomplete item {0} has unknown type {1}", smtpEntry, sourceItem.Type), TraceEventType.Error);
                                    break;
                            }

                            // Periodically log the subtotals
                            if (subtotalBeforeSave >= 50)
                            {
                                // The threshold is checked after each item. Because an EX item can
                                // add several entries, the subtotal can pass 50 before it is
                                // logged. For example, 49 plus 3 GAL matches gives 52, which is
                                // logged and then reset to 0.
                                ClientAppLogging.Log(String.Format("Subtotal nicknames = {0}", nicknamesWritten), TraceEventType.Verbose);
                                subtotalBeforeSave = 0;
                            }
                            // Progress is reported after every source item, with the running total
                            // against the source count.
                            UpdateProgress(String.Format("Added {0} of {1} Autocomplete Addresses", nicknamesWritten, sourceItemsCount, smtpEntry), 0.4, 6, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                        }
                        catch (Exception ex)
                        {
                            // An exception that escapes the switch marks this item as failed, and
                            // the loop continues with the next source item.
                            failedWrites.Add(smtpEntry);
                            ClientAppLogging.Log(String.Format("Exception 4 Adding '{0}' DisplayAs: '{1}' Description: '{2}'", sourceItem.Name,
                                sourceItem.SMTPAddress, smtpEntry), ex, TraceEventType.Error, 2000446);
                        }

                        // Optional save after each write to make sure the previous ones were ok.
                        if (incrementalSave)
                        {
                            try
                            {
                                // With incremental saving, the collection is saved after every
                                // item. A successful save logs the entry at index Count, which is
                                // the last one because indices start at 1.
                                targetNickNames.Save();
                                int countAfterSave = targetNickNames.Count;
                                RDONickName lastEntry = targetNickNames.Item(countAfterSave);
                                ClientAppLogging.Log(String.Format("Saved '{0}' items. Last one with values '{1}':'{2}'", countAfterSave, lastEntry.Name, lastEntry.SMTPAddress), TraceEventType.Verbose);
                            }
                            catch (Exception)
                            {
                                // After a failed save, the last entry is removed, which assumes it
                                // is the item that caused the failure. The removal is not saved
                                // here; it takes effect with a later save.
                                int countBeforeSave = targetNickNames.Count;
                                ClientAppLogging.Log(String.Format("Save items failed after item# {0} was added", countBeforeSave), TraceEventType.Verbose);

                                try
                                {
                                    RDONickName lastEntry = targetNickNames.Item(countBeforeSave);
                                    ClientAppLogging.Log(String.Format("Remove item# '{0}' with values '{1}':'{2}'", countBeforeSave, lastEntry.Name, lastEntry.SMTPAddress), TraceEventType.Verbose);
                                    targetNickNames.Remove(targetNickNames.Count);
                                    ClientAppLogging.Log(String.Format("Removed item# '{0}'", countBeforeSave), TraceEventType.Verbose);
                                }
                                catch (Exception)
                                {
                                    ClientAppLogging.Log(String.Format("Failed to remove item# '{0}'", countBeforeSave), TraceEventType.Verbose);
                                }
                            }
                        }
                        // end of incremental save

                        SafeReleaseComObject(sourceItem);
                    }

                    // Recorded before the final save, so the statistic reflects the adds even if
                    // saving fails below.
                    statistics.NumberOfAutocompleteItemsCopied = nicknamesWritten;
                    try
                    {
                        // The save is attempted whenever the collection has any entries, including
                        // entries that were there before the loop. Success here means only that
                        // Save did not throw.
                        if (targetNickNames.Count > 0)
                        {
                            UpdateProgress(String.Format("Completed adding {0} Autocomplete Addresses", nicknamesWritten), 0.6, 6, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                            ClientAppLogging.Log(String.Format("Saving {0} nicknames. ({1} nicknames captured from source).", targetNickNames.Count, sourceItems.Count), TraceEventType.Verbose);
                            targetNickNames.Save();
                            success = true;
                            UpdateStatusInDetailedResults(detailedMigrationResults, "AutoComplete Data", WebServiceConstants.Actions.ActionStatus.Completed);
                            try
                            {
                                UpdateProgress(String.Format(Resources.UpdateProgress_Saved_0_Autocomplete_Items, targetNickNames.Count), 0.7, 6, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                                // Reloads the nicknames from the profile to log the count that was
                                // actually stored. This sits in its own try, so a failure here
                                // does not undo the success already recorded.
                                int saveCount = GetNickNamesForProfile(destinationSession).Count;
                                ClientAppLogging.Log(String.Format("There are now {0} nicknames in the target account", saveCount), TraceEventType.Verbose);
                            }
                            catch (Exception ex)
                            {
                                ClientAppLogging.Log(String.Format("Exception in GetNicknames().Count"), ex, TraceEventType.Error, 7575757);
                            }
                        }
                        else if (failedWrites.Count == sourceItems.Count)
                        {
                            // Every source item ended up in failedWrites and nothing is left to
                            // save, so the status stays Failed.
                            ClientAppLogging.Log(String.Format("All {0} nicknames in emailData failed to add", sourceItems.Count), TraceEventType.Verbose);
                            UpdateStatusInDetailedResults(detailedMigrationResults, "AutoComplete Data", WebServiceConstants.Actions.ActionStatus.Failed);
                        }
                        else
                        {
                            ClientAppLogging.Log(String.Format("Of the {0} nicknames in emailData. {1} were skipped and {2} failed to add", sourceItems.Count, skippedWrites.Count, failedWrites.Count), TraceEventType.Verbose);
                            UpdateStatusInDetailedResults(detailedMigrationResults, "AutoComplete Data", WebServiceConstants.Actions.ActionStatus.Failed);
                        }
                    }
                    catch (Exception ex)
                    {
                        // This exact string is what CopyAutoCompleteItemsFromEmailDataWithRetry
                        // compares against to decide on a second, incremental pass.
                        failureReason = "Exception saving nicknames";
                        ClientAppLogging.Log(String.Format("Saving {0} Nicknames from emailData failed with exception", targetNickNames.Count), ex, TraceEventType.Error);

                        // The comparison is strictly greater. For example, 120 nicknames in the
                        // target against 100 source items is treated as completed even though Save
                        // threw.
                        if (targetNickNames.Count > sourceItemsCount)
                        {
                            ClientAppLogging.Log(String.Format("Declare success since the number of autocompletes in the target are at least as many as in the destination."), TraceEventType.Verbose);
                            success = true;
                            UpdateStatusInDetailedResults(detailedMigrationResults, "AutoComplete Data", WebServiceConstants.Actions.ActionStatus.Completed);
                        }
                        else if (ex.Message.Contains("process cannot access the file because it is being used"))
                        {
                            try
                            {
                                // Only a save blocked by a file-in-use error gets this path:
                                // Outlook is closed, the code waits 10 seconds and saves again.
                                // Outlook is reopened only after that save succeeds; if it throws,
                                // control goes straight to the log below.
                                ClientAppLogging.Log(String.Format("Closing Outlook to see if we can save the items from emailData"), TraceEventType.Verbose);

                                OutlookProcess.CloseOutlook(false, 35, 3);
                                System.Threading.Thread.Sleep(10000);
                                targetNickNames.Save();
                                success = true;
                                UpdateStatusInDetailedResults(detailedMigrationResults, "AutoComplete Data", WebServiceConstants.Actions.ActionStatus.Completed);

                                ClientAppLogging.Log(String.Format("Reopening Outlook after saving the items from emailData"), TraceEventType.Verbose);

                                OutlookProcess.openOutlook(true, "");
                            }
                            catch (Exception ex2)
                            {
                                ClientAppLogging.Log(String.Format("Saving all {0} Nicknames failed after closing outlook", nicknamesWritten), ex2, TraceEventType.Error);
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // The full exception text is returned as the reason. It never equals the retry
                // trigger string, so failures caught here are not retried.
                failureReason = ex.ToString();
                ClientAppLogging.Log("Unable to copy nicknames", ex, TraceEventType.Error, 2000446);
            }

            return success;
        }

        /// <summary>
        /// Logs the milliseconds elapsed since lastMS, tagged with locationId, and returns the
        /// current elapsed time so the caller can pass it as lastMS next time. For example, lastMS
        /// = 100 with 350 ms elapsed logs 250 and returns 350.
        /// </summary>
        private static long LogElapsedTimeDifference(Stopwatch stopWatch, long lastMS, int locationId)
        {
            ClientAppLogging.Log(String.Format("Location: {0} MS: {1}", locationId, stopWatch.ElapsedMilliseconds - lastMS), TraceEventType.Verbose);
            return stopWatch.ElapsedMilliseconds;
        }

        /// <summary>
        /// Removes the last entry from the nicknames
        /// </summary>
        /// <param name="targetNickNames">The nicknames to remove the last entry from</param>
        private static void RemoveLastNickname(RDONicknames targetNickNames)
        {
            // Indices run from 1 to Count, so the last entry sits at index Count.
            var count = targetNickNames.Count;

            // Remove the last entry
            targetNickNames.Remove(count);
        }
    }
}
