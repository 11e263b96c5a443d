/*
 * Reads the source Exchange profile's global address list to collect distribution group
 * memberships and SMTP aliases, and posts them to the service. It also copies server-side Inbox
 * rule messages from one mailbox store to another, and inspects or clears a profile's autocomplete
 * (nickname) list. GetBusinessRules either reuses the session of a running Outlook for the source
 * profile or logs on by itself, and it logs off only the session it logged on. The autocomplete
 * helpers share GetNickNamesForProfile. The two legacy-entry checks use one filter: type "EX" and
 * an address that, in lower case, contains neither "o=exchangelabs" nor "cn=mail public folder".
 * Most methods catch and log exceptions and return a status instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.WebServiceObjects;
using BravoTro.MigrationAssistant.Helpers.Logging;
using CVWebServiceObjects = GALLANIX.Common.Types;
using BravoTro.MigrationAssistant.Helpers;
using System.Threading;
using Common;
using System.Runtime.InteropServices;
using Microsoft.CSharp.RuntimeBinder;

namespace MigrationEngine
{
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        #region IMigrationEngine Members

        /// <summary>
        /// Returns true only when ClientOperations.SendBusinessRules accepts the collected rules;
        /// on the failure paths it returns false and usually leaves a description in reason. The
        /// outermost try/catch also catches exceptions that escape the inner handlers, including
        /// any from the logoff in the finally block.
        /// </summary>
        public bool GetBusinessRules(string sourceProfileName, ref string reason)
        {
            // Stays false unless the send at the end is reached and succeeds.
            bool success = false;
            reason = "";
            try
            {
                Redemption.RDOSession sourceSession = null;
                bool doLogout = false;
                try
                {
                    // "N/A" is handled like an empty profile name; both end with false and a
                    // reason.
                    if (!String.IsNullOrEmpty(sourceProfileName) && sourceProfileName != "N/A")
                    {
                        // A fresh session has no MAPI object until it is either attached to
                        // Outlook's session below or logged on.
                        sourceSession = Redemption.RedemptionLoader.new_RDOSession();
                        // When Outlook is running, the code first tries to share its session so
                        // that no second logon is needed.
                        if (OutlookProcess.isOutlookOpen())
                        {
                            try
                            {
                                ClientAppLogging.Log(String.Format("Attempt to use existing session for GetBusinessRules", ""), TraceEventType.Verbose);
                                // An Outlook Application object is created from its COM class ID,
                                // and its session's MAPI object is handed to the Redemption
                                // session, which then shares Outlook's logon.
                                Microsoft.Office.Interop.Outlook.Application oApp = (Microsoft.Office.Interop.Outlook.Application)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("0006F03A-0000-0000-C000-000000000046")));
                                sourceSession.MAPIOBJECT = oApp.Session.MAPIOBJECT;
                                // A shared session for a different profile can't be used, so it is
                                // replaced with a fresh session that has no MAPI object; the
                                // MAPIOBJECT check below then logs that session on.
                                if (sourceSession.ProfileName != sourceProfileName)
                                {
                                    ClientAppLogging.Log(String.Format("Existing session for GetBusinessRules is with profile '{0}' - which is not the source profile '{1}'", sourceSession.ProfileName, sourceProfileName), TraceEventType.Verbose);
                                    sourceSession = Redemption.RedemptionLoader.new_RDOSession();
                                }
                            }
                            catch (Exception exceptionOnAttachSession)
                            {
                                ClientAppLogging.Log(String.Format("Attempt to use existing session for GetBusinessRules failed for profile '{0}'", sourceProfileName), exceptionOnAttachSession, TraceEventType.Error);
                                // Any failure while attaching discards the session the same way,
                                // so the code falls back to an explicit logon.
                                sourceSession = Redemption.RedemptionLoader.new_RDOSession();
                            }
                        }
                        // A null MAPI object means the session is not shared with Outlook, so this
                        // method owns the logon and the finally block must log it off.
                        if (sourceSession.MAPIOBJECT == null)
                        {
                            // Set before logging on so that even a failed logon is cleaned up by
                            // the finally block.
                            doLogout = true;
                            try
                            {
                                // Log in to old server profile here
                                ClientAppLogging.Log("Signing in to old profile during GetBusinessRules.", TraceEventType.Verbose);
                                sourceSession.MAPITimeoutShort = false;
                                RedemptionExtensions.Logon(sourceSession,sourceProfileName, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing);
                                if (sourceSession == null)
                                {
                                    ClientAppLogging.Log("GetBusinessRules attempted and Source Profile could not be logged into", TraceEventType.Warning);
                                    reason = "GetBusinessRules cannot be processed since Source Profile is empty or N/A";
                                    return false;
                                }
                            }
                            catch (Exception ex)
                            {
                                ClientAppLogging.Log("Error while signing in to old Outlook profile during GetBusinessRules.", ex, TraceEventType.Error);
                                reason = "Encountered an error signing in old profile during GetBusinessRules. " + ex.ToString();
                                return false;
                            }
                        }
                        else
                        {
                            // A session shared with Outlook is left running: doLogout stays false,
                            // so the finally block does not log it off.
                            ClientAppLogging.Log(String.Format("Using existing session for GetBusinessRules for profile '{0}'", sourceSession.ProfileName), TraceEventType.Verbose);
                        }
                    }
                    else
                    {
                        ClientAppLogging.Log("GetBusinessRules attempted and Source Profile is empty or N/A", TraceEventType.Warning);
                        reason = "GetBusinessRules cannot be processed since Source Profile is empty or N/A";
                        return false;
                    }
                    BusinessRules businessRules = new BusinessRules();
                    

                    // Stays null if every attempt fails before AddressEntries is read; the entry
                    // loop below is then skipped.
                    Redemption.RDOAddressEntries items = null;
                    // Access first address book item; this intentionally expects to fail at least once because the first call does not 
                    // appear to succeed when getting the first item - but will succeed on retry. A change to the old Outlook profile would
                    // immediately resolve this, but the prior profile design has had a number of iterations and if it is changed it must be
                    // fixed because something worked.
                    // Note that when this code does successfully get the first item on the first call, it may not get a full list of items, and
                    // once the check below is satisfied that at least one item is in the list, then this call may lock up on the new profile
                    // for a long time - so we should avoid a check here that when the call is successful that it has more than one item.
                    int attempts = 5;
                    // Each of the up to five attempts waits two seconds first, so even a first-try
                    // success costs two seconds and five failures cost about ten seconds plus
                    // relogon time. If all five attempts fail, the loop just ends and processing
                    // goes on with whatever items holds.
                    while (attempts > 0)
                    {
                        attempts--;
                        Thread.Sleep(2000);
                        try
                        {
                            // A null address book, GAL or entry list ends the method at once with
                            // false; only exceptions are retried.
                            var addressBook = sourceSession.AddressBook;
                            if (addressBook == null)
                            {
                                ClientAppLogging.Log("GetBusinessRules attempted and address book is null", TraceEventType.Warning);
                                reason = "GetBusinessRules cannot be processed since address book on profile " + sourceProfileName + " is null";
                                return false;
                            }
                            var addressList = addressBook.GAL;
                            if (addressList == null)
                            {
                                ClientAppLogging.Log("GetBusinessRules attempted and GAL is null", TraceEventType.Warning);
                                reason = "GetBusinessRules cannot be processed since GAL on profile " + sourceProfileName +" is null";
                                return false;
                            }
                            items = addressList.AddressEntries;
                            if (items == null)
                            {
                                ClientAppLogging.Log("GetBusinessRules attempted and AddressEntries is null on profile " + sourceProfileName, TraceEventType.Warning);
                                reason = "GetBusinessRules cannot be processed since AddressEntries on profile " + sourceProfileName + " is null";
                                return false;
                            }
                            // Reaching the first entry without an exception counts as success; the
                            // returned entry itself is not used.
                            items.GetFirst();
                            break;
                        }
                        catch (Exception exCheckFirstEntryOnSource)
                        {
                            // reason holds the latest attempt's error, and a later successful
                            // attempt does not clear it.
                            reason = "Encountered error accessing first entry. " + exCheckFirstEntryOnSource.ToString();
                            // Only a session this method logged on is recycled with Logoff and
                            // Logon. A failure on a session shared with Outlook ends the method
                            // with false.
                            if (doLogout)
                            {
                                ClientAppLogging.Log("GetBusinessRules failed to GetFirst entry on " + sourceProfileName + ". Restart session", TraceEventType.Warning);
                                try
                                {
                                    // Log out and then back in again to the old environment. Failure to do this can cause the browse in dialog
                                    // to fail with the exception "The connection to the Microsoft Exchange Server is unavailable. 
                                    // Outlook must be online or connected to complete this action."
                                    ClientAppLogging.Log("Logoff source session", TraceEventType.Verbose);
                                    sourceSession.Logoff();
                                    // Log in to old server profile here
                                    ClientAppLogging.Log("Re-logon to source session during GetBusinessRules.", TraceEventType.Error, 2000344);
                                    // If the relogon fails, its error is appended to reason, so
                                    // the message keeps the original access error too.
                                    RedemptionExtensions.Logon(sourceSession, sourceProfileName, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing);
                                    
                                    ClientAppLogging.Log("Re-logon to source session completed during GetBusinessRules.", TraceEventType.Error, 2000344);
                                }
                                catch (Exception ex)
                                {
                                    ClientAppLogging.Log("Error while re-signing in to old Outlook profile during GetBusinessRules.", ex, TraceEventType.Error);
                                    reason += "Encountered an error re-signing in old profile during GetBusinessRules. " + ex.ToString();
                                    return false;
                                }
                            }
                            else
                            {
                                ClientAppLogging.Log("GetBusinessRules failed to GetFirst entry on " + sourceProfileName + ".", TraceEventType.Warning);
                                return false;
                            }
                        }
                    }
                    // Counts the indexes that get processed, for the progress log; null entries
                    // skipped by continue are not counted.
                    int entryCount = 0;
                    
                    if (items != null && items.Count > 0)
                    {
                        ClientAppLogging.Log(String.Format("GetBusinessRules starting to go through {0} AddressEntries",
                            items.Count), TraceEventType.Verbose);
                        // Address entries are 1-based, and items.Count is read again on every pass
                        // of the loop.
                        for (int i = 1; i <= items.Count; i++)
                        {
                           try
                            {
                                // Each entry is fetched by index through the session's address
                                // book and GAL again, not from items.
                                Redemption.RDOAddressEntry entry = sourceSession.AddressBook.GAL.AddressEntries.Item(i);
                                if (entry == null)
                                {
                                    ClientAppLogging.Log(String.Format("Skipping null entry #{0}", i), TraceEventType.Warning);
                                    continue;
                                }
                                // for some reason, dynamic wasn't working in enclosed scope (in a retry attempt)
                                dynamic getmembers = SafeGetMembers(entry);

                                // A non-null member list marks a distribution group. A null one,
                                // from an entry that is not a group or from a failed read, sends
                                // the entry to the alias branch below.
                                if (getmembers != null)
                                {
                                    try
                                    {
                                        // A group with no SMTP address or with zero members adds
                                        // nothing.
                                        if (string.IsNullOrEmpty(entry.SMTPAddress))
                                        {
                                            ClientAppLogging.Log(String.Format("Skipping dg #{0} with empty SMTP Address address: {1} name: {2}", i, entry.Address, entry.Name), TraceEventType.Warning);
                                        }
                                        else if (getmembers.Count==0)
                                        {
                                            ClientAppLogging.Log(String.Format("Skipping dg #{0} with no members address: '{1}' name: {2}", i, entry.Address, entry.Name), TraceEventType.Warning);
                                        }
                                        else
                                        {
                                            ClientAppLogging.Log(String.Format("Examining dg #{0} with {3} members address: {1} name: {2} SMTPAddress:{4}", i, entry.Address, entry.Name, getmembers.Count, entry.SMTPAddress), TraceEventType.Warning);
                                            // Group and member addresses are both stored in lower
                                            // case, so pairs that differ only in case produce the
                                            // same strings.
                                            string dgsmtp = entry.SMTPAddress.ToLower();
                                            Redemption.RDOAddressEntry newmember = getmembers.GetFirst();
                                            // The member cursor is advanced by GetNext inside the
                                            // try, and again in the catch, so a member that throws
                                            // is skipped rather than re-read on the next pass.
                                            for (int memberIndex = 1; memberIndex <= getmembers.Count; memberIndex++)
                                            {
                                                try
                                                {
                                                    // A null member, or one without an SMTP address, is
                                                    // logged and skipped; the cursor still advances at
                                                    // the end of the try.
                                                    if (newmember == null)
                                                    {
                                                        ClientAppLogging.Log(String.Format("Skipping missing member on dg entry #{0} dg: {1} item #{2}/{3}", i, dgsmtp, memberIndex, getmembers.Count), TraceEventType.Warning);
                                                    }
                                                    else if (string.IsNullOrEmpty(newmember.SMTPAddress))
                                                    {
                                                        ClientAppLogging.Log(String.Format("Skipping empty address on dg entry #{0} dg: {1} item #{2}/{3} Name:{4} Address: {5}", i, dgsmtp, memberIndex, getmembers.Count, newmember.Name, newmember.Address), TraceEventType.Warning);
                                                    }
                                                    else
                                                    {
                                                        // Records one pair, with the group address first and
                                                        // the member address second.
                                                        businessRules.AddMembership(dgsmtp, newmember.SMTPAddress.ToLower());
                                                    }
                                                    newmember = getmembers.GetNext();
                                                }
                                                catch (Exception exsubmember)
                                                {
                                                    ClientAppLogging.Log(String.Format("Skipping error on dg #{0} '{2}' item {3} with exception: {1}", i, exsubmember.ToString(), dgsmtp, memberIndex), TraceEventType.Warning);
                                                    try
                                                    {
                                                        newmember = getmembers.GetNext();
                                                    }
                                                    catch (Exception)
                                                    {
                                                        // If GetNext itself fails, the cursor becomes null,
                                                        // so each remaining index logs a missing member
                                                        // instead of ending the loop.
                                                        newmember = null;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception exoninternal)
                                    {
                                        ClientAppLogging.Log(String.Format("Skipping error on dg entry #{0} with exception: {1}", i, exoninternal.ToString()), TraceEventType.Warning);
                                    }
                                }
                                else
                                {
                                    // skip the aliases, which we read using a key and a GET call, which also fails metimes too
                                    try
                                    {
                                        // The property is read twice by its proptag URL: once as
                                        // an object array for the loop, and once as dynamic for
                                        // the null check. Both must be non-null before any value
                                        // is examined.
                                        object[] entryAliases = entry["http://schemas.microsoft.com/mapi/proptag/0x800F101E"];
                                        dynamic checkAlias = entry["http://schemas.microsoft.com/mapi/proptag/0x800F101E"];
                                        if (checkAlias != null)
                                        {
                                            if (entryAliases != null)
                                            {
                                                // foreach casts each value to string; a failure on
                                                // one value is logged and the next value is tried.
                                                foreach (string strAlias in entryAliases)
                                                {
                                                    try
                                                    {
                                                        // Only values with an "smtp:" prefix, in any case,
                                                        // are used, and a value equal to the entry's own
                                                        // SMTP address is skipped. For example, on an entry
                                                        // whose SMTPAddress is "Main", the value
                                                        // "SMTP:Other" adds the alias pair ("other",
                                                        // "main"), while "smtp:main" adds nothing.
                                                        // Substring(5) drops exactly the five prefix
                                                        // characters.
                                                        if (!String.IsNullOrEmpty(strAlias) && !String.IsNullOrEmpty(entry.SMTPAddress) && strAlias.ToLower().StartsWith("smtp:") && strAlias.ToLower().Substring(5) != entry.SMTPAddress.ToLower())
                                                        {
                                                            // The alias comes first and the primary address
                                                            // second, both in lower case.
                                                            businessRules.AddAlias(strAlias.ToLower().Substring(5), entry.SMTPAddress.ToLower());
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        ClientAppLogging.Log(String.Format("Skipping error on alias entry #{0} for SMTP Address:{2} with exception: {1}", i, ex.ToString(), entry.SMTPAddress), TraceEventType.Warning);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        ClientAppLogging.Log(String.Format("Skipping error on alias entry #{0} with exception: {1}", i, ex.ToString()), TraceEventType.Warning);
                                    }
                                }
                            }
                            catch (Exception eximport)
                            {
                                // A failure on one entry is logged, and the loop moves on to the
                                // next index.
                                ClientAppLogging.Log(String.Format("Skipping error entry #{0} with exception: {1}", i, eximport.ToString()), TraceEventType.Warning);
                            }
                            entryCount++;
                            // Logs progress each time the count reaches a multiple of 50: at 50,
                            // 100, 150 and so on.
                            if (entryCount % 50 == 0)
                            {
                                ClientAppLogging.Log(String.Format("GetBusinessRules has processed {0} of {3} items resulting in {1} aliases and {2} members",
                                    entryCount, businessRules.AliasList.Count, businessRules.MembershipList.Count, items.Count), TraceEventType.Verbose);
                            }
                        }
                        ClientAppLogging.Log(String.Format("GetBusinessRules completed processing {0} of {3} items resulting in {1} aliases and {2} members",
                            entryCount, businessRules.AliasList.Count, businessRules.MembershipList.Count, items.Count), TraceEventType.Verbose);
                    }
                    else
                    {
                        ClientAppLogging.Log(String.Format("GetBusinessRules found no items to process"), TraceEventType.Verbose);
                    }
                    // The rules are sent even when no entries were processed, so an empty
                    // BusinessRules object can be posted; the result of the send becomes the
                    // return value.
                    success = ClientOperations.SendBusinessRules(businessRules);
                }
                catch (Exception exOuter)
                {
                    ClientAppLogging.Log("Exception while attempting to GetBusinessRules.", exOuter, TraceEventType.Error);
                    reason = "GetBusinessRules encountered an exception " + exOuter.ToString();
                }
                finally
                {
                    // Only a session logged on by this method is logged off; the returned value
                    // replaces the local reference.
                    if (sourceSession != null && doLogout)
                    {
                        sourceSession = SafeLogOffAndReleaseSession(sourceSession, "GetBusinessRules");
                    }
                }
            }
            catch (Exception exOutermost)
            {
                reason = "Exception in GetBusinessRules. " + exOutermost.ToString();
            }
            return success;
        }
        #endregion

        #region CopyOutlookRulesFromExchange

        /// <summary>
        /// Copies each hidden Inbox message whose class is exactly "IPM.Rule.Message" from the
        /// source store into the destination store's Inbox, and counts the rules found and created
        /// in statistics.
        /// </summary>
        private void CopyOutlookRulesFromExchange(Redemption.RDOExchangeMailboxStore sourceStore, Redemption.RDOExchangeMailboxStore destStore, ClientMigrationStatistics statistics, CVWebServiceObjects.DetailedResults detailedMigrationResults)
        {
            // The Rules status starts as Failed, so an early exit leaves it that way. Only a run
            // with no failures sets it to Completed at the end, and this includes a source with no
            // rules at all.
            UpdateStatusInDetailedResults(detailedMigrationResults, "Rules", WebServiceConstants.Actions.ActionStatus.Failed);

            bool anyFailed = false;
            try
            {
                Redemption.RDOFolder sourceFolder = sourceStore.GetDefaultFolder(Redemption.rdoDefaultFolders.olFolderInbox);
                Redemption.RDOFolder destFolder = destStore.GetDefaultFolder(Redemption.rdoDefaultFolders.olFolderInbox);
                foreach (Redemption.RDOMail mailItem in sourceFolder.HiddenItems)
                {
                    string messageClass = mailItem.MessageClass;
                    // The comparison is ordinal and case-sensitive, so other message classes, or
                    // the same class in a different case, are not copied.
                    if (messageClass.Equals("IPM.Rule.Message"))
                    {
                        statistics.NumberOfRulesInSource++;
                        // The rule name is used only in log messages; Subject is the fallback when
                        // GetRuleMessageName gives nothing.
                        String ruleName = GetRuleMessageName(mailItem);
                        if (String.IsNullOrEmpty(ruleName))
                        {
                            ruleName = mailItem.Subject;
                        }
                        mailItem.ToString();
                        try
                        {
                            // A new hidden item of the same class is created in the destination,
                            // the source's properties are copied into it, and it is saved.
                            // NumberOfRulesCreated rises only after Save returns.
                            Redemption.RDOMail newMail = destFolder.HiddenItems.Add("IPM.Rule.Message");
                            mailItem.CopyTo(newMail);
                            newMail.Save();
                            statistics.NumberOfRulesCreated++;
                            ClientAppLogging.Log(String.Format("Add hidden message {0} {1}", messageClass, ruleName), TraceEventType.Verbose);
                        }
                        catch (Exception)
                        {
                            // A failed rule does not stop the loop; the remaining rules are still
                            // tried.
                            anyFailed = true;
                            UpdateStatusInDetailedResults(detailedMigrationResults, "Rules", WebServiceConstants.Actions.ActionStatus.Failed);
                            ClientAppLogging.Log(String.Format("Failed to migrate hidden message {0} {1}", messageClass, ruleName), TraceEventType.Error, 2000444);
                        }
                    }
                }
            }
            catch (Exception exOuter)
            {
                // An error while opening either Inbox or enumerating the hidden items ends the
                // copy and leaves the status Failed.
                anyFailed = true;
                ClientAppLogging.Log("Unable to copy rules", exOuter, TraceEventType.Error, 2000445);
            }
            if (!anyFailed)
            {
                UpdateStatusInDetailedResults(detailedMigrationResults, "Rules", WebServiceConstants.Actions.ActionStatus.Completed);
            }
        }

        #endregion

        #region AutoComplete

        /// <summary>
        /// Clears the entire autocomplete list of the session's profile and reports it; returns
        /// false on any exception.
        /// </summary>
        private bool ClearAutocompleteItems(Redemption.RDOSession session)
        {
            try
            {
                var targetNickNames = GetNickNamesForProfile(session);
                return ClearAutocompleteItems(targetNickNames, session.ProfileName);
            }
            catch (Exception exc)
            {
                ClientAppLogging.Log("Exception clearing all autocompletes in destination profile", exc, TraceEventType.Error, 7575757);
            }
            return false;
        }

        private bool ClearAutocompleteItems(Redemption.RDONicknames targetNickNames, string profileName)
        {
            try
            {
                // The count is read before Clear, so the log and the report state how many entries
                // were removed, for example "Erased 12 items". The report and the true result come
                // only after the emptied list has been saved.
                int count = targetNickNames.Count;
                ClientAppLogging.Log(String.Format("Clearing all {0} autocompletes in profile '{1}'", count, profileName), TraceEventType.Verbose);
                targetNickNames.Clear();
                targetNickNames.Save();
                string message = String.Format("Cleared all {0} autocompletes in profile '{1}'", count, profileName);
                ClientAppLogging.Log(message, TraceEventType.Verbose);
                // An informational IssueReport with intervention level None is posted as a record
                // of the clear.
                IssueReport issueReport = new IssueReport(message);
                issueReport.AddIssue(String.Format("Erased {0} items", count), InterventionLevelEnum.None);
                issueReport.interventionLevel = InterventionLevelEnum.None;
                ClientOperations.SendIssueReport(issueReport);
                return true;
            }
            catch (Exception exc)
            {
                ClientAppLogging.Log("Exception clearing all autocompletes in destination profile", exc, TraceEventType.Error, 7575757);
            }
            return false;
        }

        /// <summary>
        /// Tries the session's default nickname list first, and if that is null or empty asks for
        /// the list named after the profile. If the second call throws, the first result is kept,
        /// even when it is null or empty; an exception from the first call is not caught here.
        /// </summary>
        private Redemption.RDONicknames GetNickNamesForProfile(Redemption.RDOSession session)
        {
            Redemption.RDONicknames targetNickNames = session.GetNicknames();
            try
            {
                if (targetNickNames == null || targetNickNames.Count == 0)
                {
                    targetNickNames = session.GetNicknames(session.ProfileName);
                }
            }
            catch (Exception)
            {
            }
            return targetNickNames;
        }
        /// <summary>
        /// Builds a display string of the form "name &lt;smtp&gt;". Name is preferred over
        /// DisplayName. With neither, the bare SMTP address is returned; with no SMTP address, just
        /// the name.
        /// </summary>
        private static string GetSMTPEntryToAdd(string Name,string DisplayName, string SMTPAddress)
        {
            string result = "";
            try
            {
                result = Name;
                if (string.IsNullOrEmpty(result)) result = DisplayName;
                if (string.IsNullOrEmpty(result))
                {
                    return SMTPAddress;
                }
                if (string.IsNullOrEmpty(SMTPAddress))
                {
                    return result;
                }
                string lowsmtp = SMTPAddress.ToLower();
                // Removes a parenthesised copy of the SMTP address from the name, matched
                // case-insensitively. For Name "Sales (ADDR)" with SMTPAddress ADDR, parenInd is 6
                // and the result becomes "Sales". Everything from the first "(" on comes back in
                // lower case.
                if (result.Contains("(") && result.ToLower().Contains(lowsmtp))
                {
                    int parenInd = result.IndexOf('(');
                    result = result.Substring(0, parenInd) + result.Substring(parenInd).ToLower().Replace(string.Format("({0})", lowsmtp), "");
                    result = result.Trim();
                }
                // A name that is just the SMTP address, in any case, returns the address alone, so
                // the result is never "addr <addr>".
                if (result.ToLower() == lowsmtp)
                {
                    return SMTPAddress;
                }
                // Any "@" left in the name becomes " at ", so the name part is not mistaken for an
                // address.
                if (result.Contains("@"))
                {
                    result = result.Replace("@", " at ");
                }
                if (!string.IsNullOrEmpty(SMTPAddress))
                {
                    return String.Format("{0} <{1}>", result, SMTPAddress);
                }
                return result;
            }
            catch (Exception)
            {
                return String.Format("{0} <{1}>", Name, SMTPAddress);
            }
        }

        /// <summary>
        /// Adds its own exception logging around the address-book check; returns false if reading
        /// AddressBook fails.
        /// </summary>
        private bool AreThereLegacyExchangeEntriesInAddressBook(Redemption.RDOSession session)
        {
            bool found = false;
            try
            {
                ClientAppLogging.Log("Begin check for AreThereLegacyExchangeEntriesInAddressBook", TraceEventType.Verbose);
                var addressBook = session.AddressBook;
                found = AreThereLegacyExchangeEntriesInAddressBook(addressBook);
            }
            catch (Exception exc)
            {
                ClientAppLogging.Log("Exception in AreThereLegacyExchangeEntriesInAddressBook", exc, TraceEventType.Error, 7575757);
            }
            return found;
        }

        /// <summary>
        /// Scans the default address list and stops at the first legacy entry that passes the
        /// shared filter. Because found is set just before the break, an exception during the scan
        /// makes the method return false.
        /// </summary>
        private bool AreThereLegacyExchangeEntriesInAddressBook(Redemption.RDOAddressBook addressBook)
        {
            bool found = false;
            try
            {
                var gal = addressBook.DefaultAddressList;
                foreach (Redemption.RDOAddressEntry entry in gal.AddressEntries)
                {
                    if (entry != null && entry.Type == "EX" && !entry.Address.ToLower().Contains("o=exchangelabs") && !entry.Address.ToLower().Contains("cn=mail public folder"))
                    {
                        ClientAppLogging.Log(String.Format("AreThereLegacyExchangeEntriesInAddressBook found an Exchange Address entry for Name: '{0}' Entry Address: '{1}' Alias: '{2}' SMTPAddress: '{3}' Type: {4}", entry.Name, entry.Address, entry.Alias, entry.SMTPAddress, entry.Type), TraceEventType.Verbose);
                        found = true;
                        break;
                    }
                }
            }
            catch (Exception exc)
            {
                ClientAppLogging.Log("Exception in AreThereLegacyExchangeEntriesInAddressBook", exc, TraceEventType.Error, 7575757);
            }
            // The not-found message is also logged after an exception.
            if (!found)
            {
                ClientAppLogging.Log(String.Format("AreThereLegacyExchangeEntriesInAddressBook did not find any Exchange Address entries.", TraceEventType.Verbose), TraceEventType.Verbose);
            }
            return found;
        }

        /// <summary>
        /// Loads the profile's nickname list through GetNickNamesForProfile and runs the
        /// autocomplete check on it; returns false on an exception.
        /// </summary>
        private bool AreThereLegacyDNEntriesInAutocomplete(Redemption.RDOSession session)
        {
            bool found = false;
            try
            {
                var nickNames = GetNickNamesForProfile(session);
                found = AreThereLegacyDNEntriesInAutocomplete(nickNames, session);
            }
            catch (Exception exc)
            {
                ClientAppLogging.Log("Exception in AreThereLegacyDNEntriesInAutocomplete", exc, TraceEventType.Error, 7575757);
            }
            return found;
        }

        /// <summary>
        /// Unlike the address-book check, this one does not stop at the first match. Every
        /// autocomplete entry that passes the shared filter is logged and added to one IssueReport,
        /// which is sent once at the end, and only if something was found. Nicknames for which
        /// SafeGetAddressEntry yields null are skipped.
        /// </summary>
        private bool AreThereLegacyDNEntriesInAutocomplete(Redemption.RDONicknames nickNames, Redemption.RDOSession session)
        {
            bool found = false;
            IssueReport issueReport = new IssueReport("LegacyDNEntries found InAutocomplete");
            try
            {
                foreach (Redemption.RDONickName item in nickNames)
                {
                    Redemption.RDOAddressEntry autocompleteAddressEntry = SafeGetAddressEntry(item);
                    if (autocompleteAddressEntry != null && autocompleteAddressEntry.Type == "EX" && !autocompleteAddressEntry.Address.ToLower().Contains("o=exchangelabs") && !autocompleteAddressEntry.Address.ToLower().Contains("cn=mail public folder"))
                    {
                        found = true;
                        string msg = String.Format("LegacyDN entry was found for Name: '{0}' Entry Address: '{1}' Alias: '{2}' SMTPAddress: '{3}' Type: {4}", autocompleteAddressEntry.Name, autocompleteAddressEntry.Address, autocompleteAddressEntry.Alias, autocompleteAddressEntry.SMTPAddress, autocompleteAddressEntry.Type);
                        ClientAppLogging.Log(msg, TraceEventType.Verbose);
                        issueReport.AddIssue(msg, InterventionLevelEnum.None);

                        // Each matching entry is read again by EntryID, with the MAPI_BEST_ACCESS
                        // and MAPI_NO_CACHE flags added together, so the stored address can be
                        // compared with a fresh lookup. The result is only logged and does not
                        // change found.
                        Redemption.RDOAddressEntry uncachedEntry = session.GetAddressEntryFromID(autocompleteAddressEntry.EntryID, Common.Constants.ADDRESS_ENTRY.MAPI_BEST_ACCESS + Common.Constants.ADDRESS_ENTRY.MAPI_NO_CACHE);
                        if (uncachedEntry != null)
                        {
                            // The addresses are compared case-insensitively, and only a difference
                            // is logged.
                            if (!String.Equals(uncachedEntry.Address, autocompleteAddressEntry.Address, StringComparison.InvariantCultureIgnoreCase))
                            {
                                ClientAppLogging.Log(String.Format("A different address was found via MAPI_NO_CACHE for Name: '{0}' Entry Address: '{1}' Alias: '{2}' SMTPAddress: '{3}' Type: {4}", uncachedEntry.Name, uncachedEntry.Address, uncachedEntry.Alias, uncachedEntry.SMTPAddress, uncachedEntry.Type), TraceEventType.Verbose);
                            }
                        }
                        else
                        {
                            ClientAppLogging.Log(String.Format("Address entry was not found via MAPI_NO_CACHE." , ""), TraceEventType.Verbose);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // found keeps any match made before the exception, so a report with the issues
                // gathered so far is still sent.
                ClientAppLogging.Log("Exception in AreThereExchangeEntriesInAutocomplete", exc, TraceEventType.Error, 7575757);
            }
            if (found)
            {
                ClientOperations.SendIssueReport(issueReport);
            }
            return found;
        }

        /// <summary>
        /// Loads the profile's nickname list and passes it, with the session, to the overload that
        /// takes both; returns false if that throws.
        /// </summary>
        private bool CleanLegacyDNEntriesFromAutocomplete(Redemption.RDOSession session)
        {
            bool success = false;
            try
            {
                var nickNames = GetNickNamesForProfile(session);
                success = CleanLegacyDNEntriesFromAutocomplete(nickNames, session);
            }
            catch (Exception exc)
            {
                ClientAppLogging.Log("Exception in CleanLegacyDNEntriesFromAutocomplete", exc, TraceEventType.Error, 7575757);
            }
            return success;
        }
		#endregion

        /// <summary>
        /// Returns null when reading the members throws, like the other SafeGet methods; an entry
        /// that is not a group has no members either.
        /// </summary>
        private static Redemption.RDOAddressEntries SafeGetMembers(Redemption.RDOAddressEntry entry)
        {
            try
            {
                return entry.Members;
            }
            catch (Exception ex)
            {
                // A failed read is logged at Verbose level only; the caller's null check then
                // treats the entry as not being a group.
                ClientAppLogging.Log(String.Format("Can't read the members of address entry '{0}'", entry.Name), ex, TraceEventType.Verbose);
            }
            return null;
        }
    }
}
