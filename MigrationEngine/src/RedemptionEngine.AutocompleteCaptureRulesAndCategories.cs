/*
 * Captures a source profile's autocomplete nicknames into EmailData, and copies Outlook rules and
 * categories from a source store to an Exchange mailbox store, all through Redemption RDO COM
 * objects. Nicknames come from the first of three sources that has any. Each one is resolved to a
 * name and an address through a chain of fallbacks, duplicates are dropped, and the result
 * replaces the stored items only when it is non-empty. Rules are copied as hidden IPM.Rule.Message
 * inbox items, and categories are added before the default is set, with each status starting as
 * Failed. COM objects are released through SafeReleaseComObject, which shares a static counter
 * across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;
using GALLANIX.Common.Types;
using Redemption;
using BravoTro.MigrationAssistant.WebServiceObjects;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using System.Security.Cryptography;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Common.Constants;
using CV.GLL.Common;
using Domain;

namespace MigrationEngine
{
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        /// <summary>
        /// Reads the source nicknames, turns each into an AutocompleteItem of type, name and SMTP
        /// address, and replaces emailData.AutocompleteItems only when at least one item was
        /// captured. Returns true in that case, when the source has no nicknames, or when the count
        /// equals the number already stored. Returns false when nothing usable was found or an
        /// exception reached the outer catch; then AutocompleteErrorReason keeps a message and, on
        /// exception, an issue report is sent.
        /// </summary>
        private bool CaptureAutocompleteItems(Redemption.RDOSession sourceSession, EmailData emailData)
        {
            bool Result = false;

            // Stays at this value on every path that returns false without an exception; each
            // success path clears it to an empty string.
            emailData.AutocompleteErrorReason = "Unknown";

            // Built separately so a partial or empty capture never replaces items captured
            // earlier; it is assigned only when it holds at least one entry.
            AutocompleteItemCollection newACCollection = new AutocompleteItemCollection();

            try
            {
                // Three sources are tried in turn, each only when the previous one returned no
                // nicknames: the session itself, the session's profile by name, then the default
                // store.
                RDONicknames Nicknames = sourceSession.GetNicknames();
                if (Nicknames.Count == 0)
                {
                    ClientAppLogging.Log(String.Format("No nicknames present on source session"), TraceEventType.Warning);
                    Nicknames = sourceSession.GetNicknames(sourceSession.ProfileName);
                    if (Nicknames.Count == 0)
                    {
                        ClientAppLogging.Log(String.Format("No nicknames present on source profile '{0}'", sourceSession.ProfileName), TraceEventType.Warning);
                        Nicknames = sourceSession.GetNicknames(sourceSession.Stores.DefaultStore);
                        if (Nicknames.Count == 0)
                        {
                            ClientAppLogging.Log(String.Format("No nicknames present on source profile '{0}' default store", sourceSession.ProfileName), TraceEventType.Warning);
                        }
                    }
                }
                if (Nicknames == null)
                {
                    ClientAppLogging.Log(String.Format("Source nicknames returned null"), TraceEventType.Warning);
                }
                else if (Nicknames.Count == 0)
                {
                    // An empty source counts as success rather than an error, so the error reason
                    // is cleared and the existing items are left untouched.
                    ClientAppLogging.Log(String.Format("No nicknames present on source profile '{0}'", sourceSession.ProfileName), TraceEventType.Warning);
                    Result = true;
                    emailData.AutocompleteErrorReason = "";
                }
                else if (Nicknames.Count == emailData.AutocompleteItems.Count)
                {
                    // Equal counts are taken to mean there is nothing new to capture, so the
                    // earlier collection is kept and the call still succeeds; for example, 120
                    // nicknames now and 120 stored items means no rescan.
                    // emailData.AutocompleteItems must not be null here, since its Count is read.
                    ClientAppLogging.Log(String.Format("No change in number of captured autocomplete items. {0} nicknames were previously captured from profile '{1}'.", Nicknames.Count, sourceSession.ProfileName), TraceEventType.Warning);
                    Result = true;
                    emailData.AutocompleteErrorReason = "";
                }
                else
                {
                    // The count is cached for the loop bound and the log, while the progress
                    // message below reads Nicknames.Count on each pass.
                    int numNicknames = Nicknames.Count;
                    ClientAppLogging.Log(String.Format("Begin capture of {0} nicknames on source profile '{1}'", numNicknames, sourceSession.ProfileName), TraceEventType.Verbose);

                    Stopwatch sw = new Stopwatch();
                    sw.Start();
                    int numRead = 0;
                    int numSkipped = 0;
                    // Nicknames are indexed from 1 to Count inclusive, so a source with 3
                    // nicknames reads items 1, 2 and 3.
                    for (int i = 1; i <= numNicknames; i++)
                    {
                        RDONickName item = Nicknames[i];
                        string addrType = item.AddressType;
                        string entrySMTPAddress = "";
                        try
                        {
                            // Distribution-list nicknames of type MAPIPDL are counted as skipped
                            // and never added to the collection.
                            if (addrType == "MAPIPDL")
                            {
                                //A patch added a style of nickname that is resolved using SendRichMail instead of Send.
                                //The address entries for this item are distro groups stored on exchange.
                                ClientAppLogging.Log(String.Format("Skipping MAPIPDL '{0}' '{1}'", item.Name, item.Address), TraceEventType.Verbose);
                                numSkipped++;
                            }
                            else
                            {
                                string name = "";
                                string addressFromName = "";

                                // The display name is cleaned first: text from the first '<'
                                // onward is dropped, and if what remains still holds an '@' it is
                                // passed to the extractor, whose result serves only as a fallback
                                // address.
                                if (!String.IsNullOrEmpty(item.Name))
                                {
                                    name = item.Name;
                                    if (name.Contains("<"))
                                    {
                                        name = RemoveAngleBracketPortionFromName(name);
                                    }

                                    if (name.Contains("@"))
                                    {
                                        addressFromName = ExtractEmailAddressFromString(name);
                                    }
                                }

                                // The address comes from a chain of fallbacks, each used only
                                // while the current value is empty or lacks an '@': the nickname's
                                // SMTPAddress, then the address taken from the name, then the raw
                                // Address property, then the address entry's SMTPAddress for
                                // non-EX items. Values that pass a check are trimmed.
                                string smtpAddress = item.SMTPAddress;
                                if (String.IsNullOrEmpty(smtpAddress) || !(smtpAddress.Contains("@")))
                                {
                                    if (!String.IsNullOrEmpty(addressFromName))
                                    {
                                        smtpAddress = addressFromName;
                                    }
                                }
                                else
                                {
                                    smtpAddress = smtpAddress.Trim();
                                }
                                // item.Address is taken without checking for '@', so it can hold a
                                // value that fails the next test and is still kept if non-empty.
                                if (String.IsNullOrEmpty(smtpAddress) || !(smtpAddress.Contains("@")))
                                {
                                    if (!String.IsNullOrEmpty(item.Address))
                                    {
                                        smtpAddress = item.Address;
                                    }
                                }
                                else
                                {
                                    smtpAddress = smtpAddress.Trim();
                                }

                                // EX items also enter this block but only have their address entry
                                // looked up; smtpAddress is replaced only for other types, so an
                                // EX item keeps whatever item.Address gave it.
                                if (String.IsNullOrEmpty(smtpAddress) || !(smtpAddress.Contains("@")))
                                {
                                    //Hotmail items often lack an SMTP address

                                    if (addrType != "EX")
                                    {
                                        ClientAppLogging.Log(String.Format("This {3} item did not have an SMTPAddress '{0}' in the Name '{1}' or in the Address: {2}'", item.SMTPAddress, item.Name, item.Address, addrType), TraceEventType.Verbose);
                                    }
                                    // A failure here is logged and swallowed so that one
                                    // unresolvable entry does not fall into the per-item catch;
                                    // smtpAddress keeps its earlier value.
                                    try
                                    {
                                        RDOAddressEntry itemAddressEntry = SafeGetAddressEntry(item);
                                        if (itemAddressEntry == null)
                                        {
                                            ClientAppLogging.Log(String.Format("This {2} item does not have an address entry '{0}' '{1}'", item.Name, item.Address, addrType), TraceEventType.Verbose);
                                        }
                                        else
                                        {
                                            if (addrType != "EX")
                                            {
                                                // entrySMTPAddress is kept separately so the skip
                                                // and exception logs can show what the address entry
                                                // returned.
                                                smtpAddress = entrySMTPAddress = itemAddressEntry.SMTPAddress;
                                                ClientAppLogging.Log(String.Format("This {2} item has an address entry '{0}' '{1}'", entrySMTPAddress, item.Name, addrType), TraceEventType.Verbose);
                                            }
                                        }
                                    }
                                    catch
                                    {
                                        ClientAppLogging.Log(String.Format("Exception checking for EX item address entry '{0}' '{1}'", item.Name, item.Address), TraceEventType.Verbose);
                                    }
                                }
                                else
                                {
                                    smtpAddress = smtpAddress.Trim();
                                }

                                // Only emptiness is checked at this point, so a non-empty value
                                // without an '@' is still captured.
                                if (String.IsNullOrEmpty(smtpAddress))
                                {
                                    ClientAppLogging.Log(String.Format("Skipping '{0}' '{1}'- with no address or SMTPAddress {2} {3}", addrType, name, item.SMTPAddress, entrySMTPAddress), TraceEventType.Verbose);
                                    numSkipped++;
                                }
                                else if (isAddressPresentInCollection(newACCollection, name, smtpAddress))
                                {
                                    // Name and address are compared case-insensitively against
                                    // entries gathered in this run only, not against items from an
                                    // earlier capture.
                                    ClientAppLogging.Log(String.Format("Skipping '{0}' '{1}'- redundant entry {2}", addrType, name, smtpAddress), TraceEventType.Verbose);
                                    numSkipped++;
                                }
                                else
                                {
                                    // Every nickname that reaches the inner try is counted once,
                                    // either in numRead here or in numSkipped.
                                    newACCollection.Add(new AutocompleteItem() { Type = addrType, Name = name, SMTPAddress = smtpAddress });

                                    numRead++;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception while handling one nickname skips only that nickname,
                            // and the loop goes on with the next.
                            ClientAppLogging.Log(String.Format("Exception: Skipping '{0}' name: {1} SMTPAddress : {2} entrySMTPAddress: {3}", addrType, item.Name, item.SMTPAddress, entrySMTPAddress), ex, TraceEventType.Error);
                            numSkipped++;
                        }
                        // Released after each item, whether it was added, skipped or failed, so
                        // COM references do not build up over large nickname lists.
                        SafeReleaseComObject(item);
                        // Progress reports items added so far against the total, so skipped
                        // nicknames keep the first number below the second; for 10 nicknames with
                        // 2 skipped it ends at '8 of 10'.
                        UpdateProgress(String.Format("{0} of {1} autocomplete names read from source profile", numRead, Nicknames.Count), 0);
                    }
                    ClientAppLogging.Log(String.Format("Skipping {0} nicknames", numSkipped), TraceEventType.Verbose);
                    // An empty result is not a success: Result stays false, the error reason stays
                    // 'Unknown', and the earlier items are kept.
                    if (newACCollection.Count > 0)
                    {
                        ClientAppLogging.Log(String.Format("Captured {0} nicknames", newACCollection.Count), TraceEventType.Verbose);
                        emailData.AutocompleteItems = newACCollection;
                        Result = true;
                        emailData.AutocompleteErrorReason = "";
                    }
                    else
                    {
                        ClientAppLogging.Log(String.Format("Ended capture of names with none in collection"), TraceEventType.Warning);
                    }
                }
                SafeReleaseComObject(Nicknames);
            }
            catch (Exception ex)
            {
                // Reached for failures outside the per-item handling, such as reading the nickname
                // list itself; Result stays false.
                ClientAppLogging.Log("Unable to capture nicknames: ", ex, TraceEventType.Error, 2000446);
                emailData.AutocompleteErrorReason = "Unable to capture nicknames due to " + ex.Message;
                IssueReport autoReport = new IssueReport("Autocomplete items could not be captured.");

                // Either way a Required issue naming the profile and the exception message is
                // added; each AddIssue is wrapped so that a failure while building it still lets
                // the report below be sent.
                if (ex.Message.ToLower().Contains("invalid file signature"))
                {
                    try
                    {
                        autoReport.AddIssue(string.Format("Profile {0}. {1}", sourceSession.ProfileName, ex.Message), InterventionLevelEnum.Required);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    try
                    {
                        autoReport.AddIssue(string.Format("Profile {0}. {1}", sourceSession.ProfileName, ex.Message), InterventionLevelEnum.Required);
                    }
                    catch
                    {
                    }
                }

                ClientOperations.SendIssueReport(autoReport);
            }
            return Result;
        }

        private static string RemoveAngleBracketPortionFromName(string name)
        {
            return name.Substring(0, name.IndexOf("<")).Trim();
        }

        /// <summary>
        /// Returns the trimmed text between the first '&lt;' and the first '&gt;', or else between
        /// the first '(' and the first ')', when the matching checks pass. Returns an empty string
        /// when neither form matches or an exception is logged.
        /// </summary>
        private static string ExtractEmailAddressFromString(string name)
        {
            try
            {
                //Check for exemplar structure like:    Name <someone@somewhere.com>
                if (
                    name.Contains("<") && name.Contains("@") && name.Contains(".") && name.Contains(">")
                    && name.IndexOf(">") > name.IndexOf(("@")+6) //+6 to allow for at least 1 character for local name, domain and 3 more for domain label
                    && name.IndexOf(".") > name.IndexOf(("@")+2)//+2 to see we can see the "<" and one before "@"
                    )
                {
                    int startPos = name.IndexOf("<") + 1;
                    int numChars = name.IndexOf(">") - startPos;
                    return name.Substring(name.IndexOf("<") + 1, numChars).Trim();
                }
                //Check for exemplar structure like:     someone@somewhere.com (Name)
                else if (
                    name.Contains("(") && name.Contains("@") && name.Contains(".") && name.Contains(")")
                    && name.IndexOf(")") > name.IndexOf(("@") + 6) //+6 to allow for at least 1 character for local name, domain and 3 more for domain label
                    && name.IndexOf(".") > name.IndexOf(("@") + 2)//+2 to see we can see the "<" and one before "@"
                    )
                {
                    int startPos = name.IndexOf("(") + 1;
                    int numChars = name.IndexOf(")") - startPos;
                    return name.Substring(name.IndexOf("(") + 1, numChars).Trim();
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(String.Format("Exception in ExtractEmailAddressFromString on name '{0}'",name), ex, TraceEventType.Error, 7575757);
            }
            return String.Empty;
        }

        private static bool isAddressPresentInCollection(AutocompleteItemCollection collection, string name, string smtpAddress)
        {
            foreach (var item in collection)
            {
                if (item.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (item.SMTPAddress.Equals(smtpAddress, StringComparison.InvariantCultureIgnoreCase))
                    {
                        //This entry should not produce a different result than the previous one
                        ClientAppLogging.Log(String.Format("Autocomplete collection already contains '{0}' with the address '{1}'", name, item.SMTPAddress, smtpAddress), TraceEventType.Warning);
                        return true;
                    }
                    ClientAppLogging.Log(String.Format("Autocomplete collection already contains '{0}' with a different address '{1}' than '{2}'", name, item.SMTPAddress, smtpAddress), TraceEventType.Warning);
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Releases a COM reference and swallows any failure so that cleanup never stops the
        /// migration; null is ignored. The release and the static _CountObjectsReleased counter are
        /// updated under _LockCount. On the 200th release since the last reset, a full GC.Collect
        /// runs and the counter returns to 0.
        /// </summary>
        private static void SafeReleaseComObject(Object item)
        {
            //We hardly want the engine to stutter to a halt because it can't release an object
            if (item == null)
            {
                return;
            }
            try
            {
                lock (_LockCount)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
                    _CountObjectsReleased++;
                    if (_CountObjectsReleased >= (200))
                    {
                        GC.Collect();
                        _CountObjectsReleased = 0;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true when reading the entry's Members property throws and false when it can be
        /// read; the value itself is not used.
        /// </summary>
        private static bool EntryNotVerifiable(Redemption.RDOAddressEntry addressEntry)
        {
            //Observed condition - the addressEntry essentially fails to write a name to the trace
            bool entryVerifiable = false;
            try
            {
                var members = addressEntry.Members;
                entryVerifiable = true;
            }
            catch (Exception)
            {
                ClientAppLogging.Log(String.Format("Unable to verify members element on address entry: {0}.",addressEntry.Name), TraceEventType.Error, 2000449);
            }
            return !entryVerifiable;
        }

        /// <summary>
        /// Case-insensitive comparison that never throws: two nulls match, a null first name never
        /// matches, and a non-null first name against a null second name gives false from Equals.
        /// </summary>
        private static bool SafeNamesMatch(String Name1, String Name2)
        {
            //This test is processed so much we don't want to be encumbered with throwing exceptions
            if ((null == Name1) && (null == Name2))
            {
                return true;
            }
            if (null == Name1)
            {
                return false;
            }           
            return (Name1.Equals(Name2, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Resolves the entry's SMTP address in the address book. Any exception is logged at
        /// Verbose and turned into null, so callers test the result for null instead of catching.
        /// </summary>
        private static RDOAddressEntries SafeResolveNameExInAddressBook(RDOAddressBook addressBook, RDOAddressEntry addressEntry)
        {
            //Min amount of levels of exception to avoid going one-by-one through the 48,000 autocomplete items
            try
            {
                return addressBook.ResolveNameEx(addressEntry.SMTPAddress);
            }
            catch (Exception)
            {
                ClientAppLogging.Log(String.Format("SMTP Address '{0}' not found in AddressBook for '{1}'", addressEntry.SMTPAddress, addressEntry.Name), TraceEventType.Verbose);
            }
            return null;
        }
        /// <summary>
        /// Same as the overload above but takes the name and address as strings; the name is used
        /// only in the log.
        /// </summary>
        private static RDOAddressEntries SafeResolveNameExInAddressBook(RDOAddressBook addressBook, String name, String SMTPAddress)
        {
            //Min amount of levels of exception to avoid going one-by-one through the 48,000 autocomplete items
            try
            {
                return addressBook.ResolveNameEx(SMTPAddress);
            }
            catch (Exception)
            {
                ClientAppLogging.Log(String.Format("SMTP Address '{0}' not found in AddressBook for '{1}'", SMTPAddress, name), TraceEventType.Verbose);
            }
            return null;
        }

        /// <summary>
        /// Resolves by the entry's display name, not its SMTP address, in the given address list;
        /// returns null on any exception.
        /// </summary>
        private static RDOAddressEntries SafeResolveNameExInGAL(RDOAddressList gal, RDOAddressEntry addressEntry)
        {
            //Min amount of levels of exception to avoid going one-by-one through the 48,000 autocomplete items
            try
            {
                return gal.ResolveNameEx(addressEntry.Name);
            }
            catch (Exception)
            {
                ClientAppLogging.Log(String.Format("AddressEntry Name '{0}' not found in GAL", addressEntry.Name), TraceEventType.Verbose);
            }
            return null;
        }

        /// <summary>
        /// String form of the GAL lookup; returns null when the name cannot be resolved.
        /// </summary>
        private static RDOAddressEntries SafeResolveNameExInGAL(RDOAddressList gal, String name)
        {
            //Min amount of levels of exception to avoid going one-by-one through the 48,000 autocomplete items
            try
            {
                return gal.ResolveNameEx(name);
            }
            catch (Exception)
            {
                ClientAppLogging.Log(String.Format("Name '{0}' not found in GAL", name), TraceEventType.Verbose);
            }
            return null;
        }

        /// <summary>
        /// Returns null instead of throwing when the nickname has no usable address entry;
        /// CaptureAutocompleteItems treats null as no entry and keeps the address it already had.
        /// </summary>
        private static RDOAddressEntry SafeGetAddressEntry(RDONickName item)
        {
            try
            {
                //Min amount of levels of exception to avoid going one-by-one through the 48,000 autocomplete items
                return item.GetAddressEntry();
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(String.Format("Can't perform GetAddressEntry on item '{0}' type '{1}' Exception: {2}", item.DisplayAs, item.AddressType, ex.ToString()), TraceEventType.Verbose);
            }
            return null;
        }

        /// <summary>
        /// Counts rule messages among the inbox's hidden items. As a side effect it logs them and
        /// sends an informational issue report when any are found.
        /// </summary>
        private static int CountRulesInStore(RDOStore store)
        {
            return CountItemsOfMessageClass(store, "IPM.Rule.Message");
        }

        /// <summary>
        /// Walks the hidden items of the store's inbox and counts those whose message class equals
        /// the given name exactly (ordinal, case-sensitive). Details of the first 50 matches go
        /// into one log text, and later matches are only counted. On an exception, the count
        /// reached so far is returned.
        /// </summary>
        private static int CountItemsOfMessageClass(RDOStore store, string messageClassName)
        {
            int matchingItemCount = 0;
            try
            {
                StringBuilder sb = new StringBuilder();
                // The leading blank line separates the summary, inserted at position 0 later, from
                // the per-item lines.
                sb.AppendLine();

                RDOFolder inbox = store.GetDefaultFolder(rdoDefaultFolders.olFolderInbox);
                foreach (RDOMail item in inbox.HiddenItems)
                {
                    if (item.MessageClass.Equals(messageClassName))
                    {
                        matchingItemCount++;
                        // The count is raised before this test, so matches 1 to 50 are listed and
                        // the 51st onward are not.
                        if (matchingItemCount < 51)
                        {
                            if (messageClassName == "IPM.Rule.Message")
                            {
                                string name = GetRuleMessageName(item);
                                int state = GetRuleMessageState(item);
                                // Each rule line holds the subject, the state in hexadecimal and
                                // the rule name; a state of 255 prints as FF.
                                sb.AppendLine(String.Format("'{0}':{1:X}:'{2}'", item.Subject, state, name));
                            }
                            else
                            {
                                sb.AppendLine(item.Subject);
                            }
                        }
                    }
                    // Every hidden item is released, whether it matched or not.
                    SafeReleaseComObject(item);
                }
                SafeReleaseComObject(inbox);
                if (matchingItemCount > 0)
                {
                    // The summary is put in front only now, because the total is known only after
                    // the loop.
                    sb.Insert(0, String.Format("{0} hiddenMessages of type {1} found in store {2}. ", matchingItemCount, messageClassName, store.Name));
                    ClientAppLogging.Log(sb.ToString(), TraceEventType.Verbose);
                    if (messageClassName == "IPM.Rule.Message")
                    {
                        // Rule counts are reported with intervention level None, as information
                        // rather than a required action.
                        IssueReport sr = new IssueReport(String.Format("{0} rules found in store {1}. ", matchingItemCount, store.Name));
                        sr.AddIssue(sb.ToString(), InterventionLevelEnum.None);
                       ClientOperations.SendIssueReport(sr);
                    }
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(String.Format("Unable to count rules in store {0}. ", store.Name), ex, TraceEventType.Error, 2000447);
            }
            return matchingItemCount;
        }

        /// <summary>
        /// Reads element 1 of the array GetProps returns for PR_RULE_MSG_NAME. Any failure is
        /// logged and an empty string is returned, which CopyOutlookRules replaces with the
        /// subject.
        /// </summary>
        private static string GetRuleMessageName(RDOMail item)
        {
            string ruleName = string.Empty;
            try
            {
                ruleName = (string)item.GetProps("PR_RULE_MSG_NAME").GetValue(1);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(String.Format("GetRuleMessageName unable to get PR_RULE_MSG_NAME."), ex, TraceEventType.Error, 2000447);
            }
            return ruleName;
        }

        /// <summary>
        /// Same pattern for PR_RULE_STATE; 0 is returned when the property cannot be read or cast
        /// to int.
        /// </summary>
        private static int GetRuleMessageState(RDOMail item)
        {
            int state = 0;
            try
            {
                state = (int)item.GetProps("PR_RULE_STATE").GetValue(1);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(String.Format("GetRuleMessageState unable to get PR_RULE_STATE."), ex, TraceEventType.Error, 2000447);
            }
            return state;
        }

        /// <summary>
        /// Copies each IPM.Rule.Message hidden item from the source inbox into a new hidden item of
        /// the same class in the destination inbox. The Rules status is set to Failed first and
        /// raised to Completed only when no copy and no outer step failed. Source and created
        /// counts go into statistics.
        /// </summary>
        private void CopyOutlookRules(RDOStore sourceStore, RDOExchangeMailboxStore destStore, ClientMigrationStatistics statistics, DetailedResults detailedMigrationResults)
        {
            UpdateStatusInDetailedResults(detailedMigrationResults, "Rules", WebServiceConstants.Actions.ActionStatus.Failed);

            bool anyFailed = false;
            try
            {
                RDOFolder sourceInbox = sourceStore.GetDefaultFolder(rdoDefaultFolders.olFolderInbox);
                RDOFolder destInbox = destStore.GetDefaultFolder(rdoDefaultFolders.olFolderInbox);

                foreach (RDOMail item in sourceInbox.HiddenItems)
                {
                    string itemType = item.MessageClass;
                    if (itemType.Equals("IPM.Rule.Message"))
                    {
                        statistics.NumberOfRulesInSource += 1;
                        string name = GetRuleMessageName(item);
                        // The name is used only in the log lines; an empty rule name falls back to
                        // the subject.
                        if (String.IsNullOrEmpty(name))
                        {
                            name = item.Subject;
                        }
                        ;
                        String debugItem = item.ToString();
                        try
                        {
                            // The new item is created with the rule message class, filled by
                            // CopyTo and then saved; NumberOfRulesCreated rises only after Save
                            // returns.
                            RDOMail copiedRuleItem = destInbox.HiddenItems.Add("IPM.Rule.Message");
                            item.CopyTo(copiedRuleItem);
                            copiedRuleItem.Save();

                            statistics.NumberOfRulesCreated += 1;
                            ClientAppLogging.Log(string.Format("Add hidden message {0} {1}", itemType, name), TraceEventType.Verbose);                         
                        }
                        catch (Exception ex)
                        {
                            // One failed rule is enough to keep the Rules status from being set to Completed.
                            anyFailed = true;
                            ClientAppLogging.Log(string.Format("Failed to migrate hidden message {0} {1}", itemType, name), ex, TraceEventType.Error, 2000448);
                        }
                    }
                    // Released for every hidden item, rule or not, after its copy attempt.
                    SafeReleaseComObject(item);
                }

                SafeReleaseComObject(sourceInbox);
                SafeReleaseComObject(destInbox);
            }
            catch (Exception ex)
            {
                // A failure opening either inbox or enumerating hidden items ends the copy; rules
                // already copied stay in the destination.
                ClientAppLogging.Log("Unable to copy rules", ex, TraceEventType.Error, 2000449);
                anyFailed = true;
            }
            if (!anyFailed)
            {
                UpdateStatusInDetailedResults(detailedMigrationResults, "Rules", WebServiceConstants.Actions.ActionStatus.Completed);
            }
        }

        /// <summary>
        /// Copies every category with its name, color and shortcut key to the destination mailbox,
        /// sets the destination default to the category named like the source default, then saves
        /// the store. The Categories status is Failed first, Ignored when the source exposes no
        /// categories, and Completed only when the whole copy and save succeed.
        /// </summary>
        private void CopyCategories(RDOStore sourceStore, RDOExchangeMailboxStore destStore, ClientMigrationStatistics statistics, DetailedResults detailedMigrationResults)
        {
            UpdateStatusInDetailedResults(detailedMigrationResults, "Categories", WebServiceConstants.Actions.ActionStatus.Failed);

            bool Result = false;
            RDOCategories sourceCategories = null;

            // SafeGetStoreNameAndKind fills kind through ref; the returned store name is used only
            // in log messages.
            Redemption.TxStoreKind kind = Redemption.TxStoreKind.skUnknown;
            string storeName = SafeGetStoreNameAndKind(sourceStore, ref kind);
            try
            {
                // The store kind decides which RDO store type is asked for categories: PST, IMAP4
                // and Hotmail stores are cast to RDOPstStore, and Exchange primary, delegate and
                // EAS stores to RDOExchangeMailboxStore. A failed cast or any other kind leaves
                // sourceCategories null.
                switch (kind)
                {
                    case TxStoreKind.skPstAnsi:
                    case TxStoreKind.skPstUnicode:
                    case TxStoreKind.skIMAP4:
                    case TxStoreKind.skHotmail:
                        {
                            RDOPstStore sourcePstStore = sourceStore as RDOPstStore;
                            if (sourcePstStore != null)
                            {
                                sourceCategories = sourcePstStore.Categories;
                            }
                            else
                            {
                                ClientAppLogging.Log(string.Format("Cannot access source {0} store kind: {1} as a RDOPstStore", storeName, kind.ToString()), TraceEventType.Warning);
                            }
                            break;
                        }
                    case TxStoreKind.skPrimaryExchangeMailbox:
                    case TxStoreKind.skDelegateExchangeMailbox:
                    case TxStoreKind.skEAS:
                        {
                            RDOExchangeMailboxStore sourceMailboxStore = sourceStore as RDOExchangeMailboxStore;
                            if (sourceMailboxStore != null)
                            {
                                sourceCategories = sourceMailboxStore.Categories;
                            }
                            else
                            {
                                ClientAppLogging.Log(string.Format("Cannot access source {0} store kind: {1} as a RDOExchangeMailboxStore", storeName, kind.ToString()), TraceEventType.Warning);
                            }
                            break;
                        }
                    default:
                        {
                            ClientAppLogging.Log(string.Format("Cannot access source categories in store {0} store kind: {1}", storeName, kind.ToString()), TraceEventType.Warning);
                            break;
                        }
                }
            }
            catch (Exception)
            {
                ClientAppLogging.Log(string.Format("Cannot determine source categories in store {0} store kind: {1}", storeName, kind.ToString()), TraceEventType.Warning);

            }

            // A null here, from an unsupported kind, a failed cast or an exception, sets the
            // status to Ignored rather than Failed.
            if (sourceCategories != null)
            {
                try
                {
                    RDOCategories destCategories = destStore.Categories;
                    foreach (RDOCategory sourceCategory in sourceCategories)
                    {
                        statistics.NumberOfCategoriesInSource += 1;
                        try
                        {
                            // A failure adding one category rethrows after releasing the two
                            // objects, so the outer catch ends the copy. Later categories are not
                            // added, the default is not set, the store is not saved and the status
                            // stays Failed.
                            destCategories.Add(sourceCategory.Name, sourceCategory.Color, sourceCategory.ShortcutKey);
                            statistics.NumberOfCategoriesCreated += 1;
                            ClientAppLogging.Log(string.Format("Add category {0} with color {1} and shortcut {2}", sourceCategory.Name, sourceCategory.Color.ToString().Replace("olCategoryColor", ""), sourceCategory.ShortcutKey.ToString().Replace("olCategoryShortcutKey", "")), TraceEventType.Verbose);
                        }
                        catch (System.Exception ex)
                        {
                            UpdateStatusInDetailedResults(detailedMigrationResults, "Categories", WebServiceConstants.Actions.ActionStatus.Failed);
                            ClientAppLogging.Log(string.Format("Unable to migrate category '{0}'.", sourceCategory.Name), ex, TraceEventType.Error, 2000451);
                            SafeReleaseComObject(sourceCategory);
                            SafeReleaseComObject(destCategories);
                            throw ex;
                        }
                        SafeReleaseComObject(sourceCategory);
                    }

                    // The default is set only after all categories are added, by finding the
                    // destination category with exactly the same name (case-sensitive); if none
                    // matches, the destination default is left as it was.
                    RDOCategory sourceDefaultCategory = sourceCategories.DefaultCategory;
                    if (sourceDefaultCategory != null)
                    {
                        string sourceDefaultCategoryName = sourceDefaultCategory.Name;
                        foreach (RDOCategory destCategory in destStore.Categories)
                        {
                            if (destCategory.Name == sourceDefaultCategoryName)
                            {
                                destStore.Categories.DefaultCategory = destCategory;
                                ClientAppLogging.Log(string.Format("Set category {0} as default", destCategory.Name), TraceEventType.Verbose);
                                break;
                            }
                            SafeReleaseComObject(destCategory);
                        }
                        SafeReleaseComObject(sourceDefaultCategory);
                    }
                    else
                    {
                        ClientAppLogging.Log(string.Format("Source store had no default category"), TraceEventType.Verbose);
                    }

                    // Save commits the added categories and the default choice; Result becomes
                    // true only after it returns.
                    destStore.Save();
                    Result = true;

                    SafeReleaseComObject(destCategories);
                }
                catch (Exception ex)
                {
                    // This log text is used for any failure in the block, including category adds
                    // and Save.
                    ClientAppLogging.Log(string.Format("Unable to set default category."), ex, TraceEventType.Error, 2000453);
                }
                SafeReleaseComObject(sourceCategories);
            }
            else
            {
                UpdateStatusInDetailedResults(detailedMigrationResults, "Categories", WebServiceConstants.Actions.ActionStatus.Ignored);
            }

            // Completed replaces the earlier Failed status only when the copy and the save both
            // succeeded.
            if (Result)
            {
                UpdateStatusInDetailedResults(detailedMigrationResults, "Categories", WebServiceConstants.Actions.ActionStatus.Completed);
            }
        }
    }
}
