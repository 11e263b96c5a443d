/*
 * Collects the counters, flags and errors of one client migration run and turns them into plain
 * text. Migration code sets the public properties and fields and calls RecordError as failures
 * happen, and the print methods only read that state. ToString joins PrintStatistics,
 * PrintErrorSummary and the numbers from the attached MigrationReport. PrintStatistics picks which
 * sections to write by substring tests on the MigrationScope string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GALLANIX.Common.Types;
using Redemption;

namespace MigrationEngine
{
    public class ClientMigrationStatistics
    {
        public bool StoreMigrationCompleted { get; set; }
        /// <summary>
        /// Null leaves the matching threshold line out of PrintStatistics; when set, only the date
        /// part is printed, as month/day/year.
        /// </summary>
        public DateTime? HistoricMailDateThreshold;
        public DateTime? HistoricAppointmentDateThreshold;

        public int? MigratedMailSizeCutoff_KB;

        /// <summary>
        /// Free text that PrintStatistics searches for section words such as "Mail", "Calendar" or
        /// "Rules"; null suppresses every scope-dependent section.
        /// </summary>
        public string MigrationScope { get; set; }
        public string DestinationProfileName { get; set; }
        public string SourceProfileName { get; set; }
        public string SourceStoreName { get; set; }
        public string SourceMailboxType { get; set; }
        /// <summary>
        /// True only when SourceMailboxType holds the exact ToString() name of one of three
        /// TxStoreKind members; null or any other text gives false. It gates the shared-mailbox and
        /// out-of-office lines in PrintStatistics.
        /// </summary>
        public bool SourceMailboxIsExchange { get { return SourceMailboxType == TxStoreKind.skPrimaryExchangeMailbox.ToString() || 
            SourceMailboxType == TxStoreKind.skDelegateExchangeMailbox.ToString() || SourceMailboxType == TxStoreKind.skEAS.ToString() ; } }
        /// <summary>
        /// Supplies the source folder count behind NumberOfFoldersInSource and the extra numbers
        /// ToString appends through PrintNumbers; if it is set to null, those reads fail.
        /// </summary>
        public MigrationReport MR = new MigrationReport();
        /// <summary>
        /// Keyed by exception message; each list holds one {message, item} pair per occurrence in
        /// recording order, so the message is repeated in every entry.
        /// </summary>
        private Dictionary<string, List<string[]>> _Errors = new Dictionary<string, List<string[]>>();
        public Dictionary<string, List<string[]>> Errors { get { return _Errors; } }
        /// <summary>
        /// Matched exactly and case-sensitively against the dictionary keys when errors are split
        /// into expected and unexpected.
        /// </summary>
        public static readonly string[] ExpectedErrors = new[] { "TBD" };
        /// <summary>
        /// Column titles written as the first line of PrintErrorReport.
        /// </summary>
        private static readonly string[] _ReportHeader = new[] { "Error", "Name", "CreatedDate", "Guid", "Retrieved" };

        /// <summary>
        /// Groups failures by exact message text: the first occurrence creates the list and later
        /// ones append to it. A null exMessage throws from the dictionary lookup, while a null
        /// itemString is stored as is.
        /// </summary>
        public void RecordError(string exMessage, string itemString)
        {
            var errorEntry = new string[] { exMessage, itemString };
            if (Errors.ContainsKey(exMessage))
            {
                Errors[exMessage].Add(errorEntry);
            }
            else
            {
                Errors.Add(exMessage, new List<string[]>() { errorEntry });
            }
        }

        /// <summary>
        /// Counts distinct messages, not occurrences: five failures sharing one message give 1.
        /// </summary>
        public int NumErrorTypes
        {
            get { return Errors.Count; }
        }

        /// <summary>
        /// Counts occurrences whose message is listed in ExpectedErrors. Together with
        /// NumUnexpectedErrors this covers every recorded error. For example, 2 entries under "TBD"
        /// and 3 under another message give 2 expected and 3 unexpected.
        /// </summary>
        public int NumExpectedErrors
        {
            get
            {
                var n = 0;
                foreach (var err in Errors)
                {
                    if (ExpectedErrors.Contains(err.Key))
                    {
                        n += err.Value.Count;
                    }
                }
                return n;
            }
        }

        /// <summary>
        /// Sums the list sizes of every key that is not in ExpectedErrors, the mirror of
        /// NumExpectedErrors.
        /// </summary>
        public int NumUnexpectedErrors
        {
            get
            {
                var n = 0;
                foreach (var err in Errors)
                {
                    if (!ExpectedErrors.Contains(err.Key))
                    {
                        n += err.Value.Count;
                    }
                }
                return n;
            }
        }

        /// <summary>
        /// Writes one line per distinct message: the key, a colon, then each stored entry with its
        /// parts joined by ", " and the entries joined by "; ". Two failures "X" on items A and B
        /// give "X: X, A; X, B". With no errors the result is empty.
        /// </summary>
        public string PrintErrorSummary()
        {
            var stringBuilder = new StringBuilder();
            foreach (var err in Errors)
            {
                stringBuilder.AppendLine(String.Format("{0}: {1}", err.Key, string.Join("; ", err.Value.Select(e => string.Join(", ", e)))));
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Tab-separated text: the header line, then one line per recorded occurrence, grouped by
        /// message in dictionary enumeration order, each made of the stored entry's fields. With no
        /// errors only the header is returned.
        /// </summary>
        public string PrintErrorReport()
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendLine(String.Join("\t", _ReportHeader));
            foreach (var err in Errors)
            {
                foreach (var e in err.Value)
                {
                    stringBuilder.AppendLine(String.Join("\t", e));
                }
            }
            return stringBuilder.ToString();
        }



        public int NumberOfCategoriesInSource { get; set; }
        public int NumberOfCategoriesCreated { get; set; }

        /// <summary>
        /// Not stored here; it is read from MR on every access.
        /// </summary>
        public int NumberOfFoldersInSource { get { return MR.NEW_NumSourceFolders; } }
        public int NumberOfFoldersExisting { get; set; }
        public int NumberOfFoldersCreated { get; set; }

        public int NumberOfFolderTreesCopied { get; set; }
        public int UnfilteredItemsInSource { get; set; }     // No filter, all items
        public int UnfilteredMessagesInSource { get; set; }     // No filter, all items
        public int NumberOfMessagesInSource { get; set; }     // Filtered, all types

        /// <summary>
        /// Items already present in the target and not copied; PrintStatistics shows this as
        /// "Target Existing" and adds it to the created count for "Total". Contacts, tasks, notes
        /// and appointments follow the same pattern.
        /// </summary>
        public int NumberOfDuplicateMessagesSkipped { get; set; }

        public int NumberOfMessagesCreated { get; set; }

        public int UnfilteredContactsInSource { get; set; }     // No filter, all items
        public int NumberOfContactsInSource { get; set; }     // Filtered, all types
        public int NumberOfDuplicateContactsSkipped { get; set; }

        public int NumberOfContactsCreated { get; set; }

        public int UnfilteredTasksInSource { get; set; }     // No filter, all items
        public int NumberOfTasksInSource { get; set; }     // Filtered, all types
        public int NumberOfDuplicateTasksSkipped { get; set; }

        public int NumberOfTasksCreated { get; set; }

        public int UnfilteredNotesInSource { get; set; }     // No filter, all items
        public int NumberOfNotesInSource { get; set; }     // Filtered, all types
        public int NumberOfDuplicateNotesSkipped { get; set; }

        public int NumberOfNotesCreated { get; set; }

        public int UnfilteredAppointmentsInSource { get; set; }     // No filter, all items
        public int NumberOfAppointmentsInSource { get; set; }     // Filtered, all types
        public int NumberOfDuplicateAppointmentsSkipped { get; set; }

        public int NumberOfAppointmentsCreated { get; set; }

        public int NumberOfRulesInSource { get; set; }
        public int NumberOfRulesCreated { get; set; }

        public bool AutocompleteItemsCaptured { get; set; }
        public int NumberOfAutocompleteItemsInSource { get; set; }  
        public int NumberOfAutocompleteItemsCopied { get; set; }

        /// <summary>
        /// Read only under the "Signature Settings" scope, and the four signature flags below are
        /// consulted only when this one is true.
        /// </summary>
        public bool DefaultSignaturesCaptured { get; set; }
        public bool DefaultSignatureSuccessful { get; set; }
        public bool ReplySignatureSuccessful { get; set; }
        public bool DefaultSignatureWasSet { get; set; }
        public bool ReplySignatureWasSet { get; set; }
        public bool DestinationProfileSetAsDefault { get; set; }

        public bool OofAssistantSettingsWereCopied { get; set; }

        /// <summary>
        /// Printed only when above zero and the scope contains "PST Files".
        /// </summary>
        public int NumberOfPSTStoresAttached { get; set; }
        public int NumberOfShareMailboxesAttached { get; set; }
        public int NumberOfAdditionalAccountsSkipped { get; set; }

        /// <summary>
        /// An unset MigrationEndTime keeps DateTime.MinValue, which PrintStatistics takes as not
        /// finished, so it skips the end time and duration.
        /// </summary>
        public DateTime MigrationStartTime { get; set; }
        public DateTime MigrationEndTime { get; set; }

        /// <summary>
        /// Joins the statistics block, the per-message error summary and MR's numbers, each
        /// followed by a line break. When a scope is set and errors exist, the error details appear
        /// both in the report inside the statistics and in the summary.
        /// </summary>
        public override string ToString()
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendLine(PrintStatistics());
            stringBuilder.AppendLine(PrintErrorSummary());
            stringBuilder.AppendLine(MR.PrintNumbers());
            return stringBuilder.ToString();
        }


        public string PrintStatistics()
        {
            var stringBuilder = new StringBuilder();
            // Any exception while building the text is added as a line instead of thrown, so the
            // lines written before it are kept and callers always get a string.
            try
            {
                stringBuilder.AppendLine("");
                stringBuilder.AppendLine(String.Format("Statistics for migration from: {0}:{1}", SourceProfileName, SourceStoreName));

                // ToUniversalTime treats a value of unspecified kind as local time before
                // converting it.
                stringBuilder.AppendLine(String.Format("Migration Start Time: {0}", this.MigrationStartTime.ToUniversalTime()));
                if (MigrationEndTime != DateTime.MinValue)
                {
                    stringBuilder.AppendLine(String.Format("Migration End Time: {0}", this.MigrationEndTime.ToUniversalTime()));
                    // Duration() makes the span non-negative, so an end before the start still
                    // prints a positive length. The argument is already a string, so the text is
                    // TimeSpan's default form: 1 day 2 h 3 min 4 s prints 1.02:03:04.
                    stringBuilder.AppendLine(String.Format("Migration Duration: {0:[d:]h:mm:ss}", this.MigrationEndTime.Subtract(this.MigrationStartTime).Duration().ToString()));
                }

                // With no scope only the header and times are printed; the error count and every
                // section below are skipped.
                if (MigrationScope == null)
                {
                    stringBuilder.AppendLine(String.Format("Scopes is null"));
                }
                else
                {
                    // Scope tests are case-sensitive substring checks on this one string, so a
                    // scope such as "Shared Mailboxes" also passes the "Mail" test.
                    stringBuilder.AppendLine(String.Format("Scopes: {0} ", MigrationScope));
                    // The switch line needs all three: the scope word, a non-empty destination
                    // name and DestinationProfileSetAsDefault.
                    if (MigrationScope.Contains("Switch Profile") && !string.IsNullOrEmpty(this.DestinationProfileName) && DestinationProfileSetAsDefault)
                        stringBuilder.AppendLine(string.Format("Profile was switched to: {0} ", this.DestinationProfileName));

                    // The "/" in the format is replaced by the current culture's date separator.
                    if (HistoricAppointmentDateThreshold != null && MigrationScope.Contains("Calendar"))
                    {
                        stringBuilder.AppendLine(String.Format("HistoricAppointmentDateThreshold: {0:MM/dd/yyyy} ", HistoricAppointmentDateThreshold.Value));
                    }

                    if (HistoricMailDateThreshold != null && MigrationScope.Contains("Mail"))
                    {
                        stringBuilder.AppendLine(String.Format("HistoricMailDateThreshold: {0:MM/dd/yyyy} ", HistoricMailDateThreshold.Value));
                    }

                    // A null cutoff prints nothing; a set value is shown as stored, with no unit
                    // conversion.
                    if (MigratedMailSizeCutoff_KB != null && MigrationScope.Contains("Mail"))
                    {
                        stringBuilder.AppendLine(String.Format("MigratedMailSizeCutoff_KB: {0} ", MigratedMailSizeCutoff_KB.Value));
                    }

                    // Errors.Count counts distinct messages, so three failures with one message
                    // print 1; the full list of occurrences follows when there is at least one.
                    stringBuilder.AppendLine(String.Format("NumberOfErrors: {0} ", Errors.Count));
                    if (Errors.Count > 0)
                    {
                        stringBuilder.AppendLine(this.PrintErrorReport());
                    }
                    stringBuilder.AppendLine();
                    
                    stringBuilder.AppendLine("Additional Breakdown:");
                    if (MigrationScope.Contains("Mail"))
                    {
                        stringBuilder.AppendLine(String.Format("Folders copied as a whole: {0} ", NumberOfFolderTreesCopied));
                        stringBuilder.AppendLine(String.Format("Total unfiltered items in source: {0} ", UnfilteredItemsInSource));
                        stringBuilder.AppendLine(String.Format("Unfiltered items in source by type: {0} msgs, {1}, contacts, {2} tasks, {3} notes, {4} appts ", 
                            UnfilteredMessagesInSource, UnfilteredContactsInSource, UnfilteredTasksInSource, UnfilteredNotesInSource, UnfilteredAppointmentsInSource));

                        // Total adds existing and created, not the source count: 3 existing and 5
                        // created print Total 8 even if the source holds 10.
                        stringBuilder.AppendLine(String.Format("Folders in Source: {0} -> Target Existing: {1} Added: {2} Total: {3}",
                            NumberOfFoldersInSource, NumberOfFoldersExisting, NumberOfFoldersCreated, NumberOfFoldersExisting + NumberOfFoldersCreated));
                        // "Target Existing" here is the duplicate-skipped count: with 10 in the
                        // source, 4 skipped and 6 created, the line ends "Existing: 4 Added: 6
                        // Total: 10".
                        stringBuilder.AppendLine(String.Format("Message Items in Source: {0} -> Target Existing: {1} Added: {2} Total: {3}",
                            NumberOfMessagesInSource, NumberOfDuplicateMessagesSkipped, NumberOfMessagesCreated, NumberOfDuplicateMessagesSkipped + NumberOfMessagesCreated));
                    }

                    if (MigrationScope.Contains("Contacts"))
                    {
                        stringBuilder.AppendLine(String.Format("Contact Items in Source: {0} -> Target Existing: {1} Added: {2} Total: {3}",
                            NumberOfContactsInSource, NumberOfDuplicateContactsSkipped, NumberOfContactsCreated, NumberOfDuplicateContactsSkipped + NumberOfContactsCreated));
                    }

                    if (MigrationScope.Contains("Tasks"))
                    {
                        stringBuilder.AppendLine(String.Format("Task Items in Source: {0} -> Target Existing: {1} Added: {2} Total: {3}",
                            NumberOfTasksInSource, NumberOfDuplicateTasksSkipped, NumberOfTasksCreated, NumberOfDuplicateTasksSkipped + NumberOfTasksCreated));
                    }

                    if (MigrationScope.Contains("Notes"))
                    {
                        stringBuilder.AppendLine(String.Format("Note Items in Source: {0} -> Target Existing: {1} Added: {2} Total: {3}",
                            NumberOfNotesInSource, NumberOfDuplicateNotesSkipped, NumberOfNotesCreated, NumberOfDuplicateNotesSkipped + NumberOfNotesCreated));
                    }

                    if (MigrationScope.Contains("Calendar"))
                    {
                        stringBuilder.AppendLine(String.Format("Appointments in Source: {0} -> Target Existing: {1} Added: {2} Total: {3}",
                            NumberOfAppointmentsInSource, NumberOfDuplicateAppointmentsSkipped, NumberOfAppointmentsCreated, NumberOfDuplicateAppointmentsSkipped + NumberOfAppointmentsCreated));
                    }

                    if (MigrationScope.Contains("Categories"))
                    {
                        stringBuilder.AppendLine(String.Format("Categories in Source: {0} -> Target Created: {1}", NumberOfCategoriesInSource, NumberOfCategoriesCreated));
                    }

                    if (MigrationScope.Contains("Rules"))
                    {
                        stringBuilder.AppendLine(String.Format("NumberOfRules in Source: {0} -> Target Created: {1}", NumberOfRulesInSource, NumberOfRulesCreated));
                    }
                    if (MigrationScope.Contains("AutoComplete Data"))
                    {
                        // The not-captured notice only comes before the counts; the counts line is
                        // written either way.
                        if (!AutocompleteItemsCaptured)
                            stringBuilder.AppendLine(String.Format("Autocomplete Addresses were not captured from source"));
                        stringBuilder.AppendLine(String.Format("Autocomplete Addresses in Source: {0} Target Created: {1}", NumberOfAutocompleteItemsInSource, NumberOfAutocompleteItemsCopied));
                    }

                    if (MigrationScope.Contains("Signature Settings"))
                    {
                        if (!DefaultSignaturesCaptured)
                        {
                            stringBuilder.AppendLine(String.Format("{0}", "Default Signatures Were Not Captured"));
                        }
                        else
                        {
                            // Each signature is reported in two steps: whether one was selected in
                            // the source (WasSet), then whether re-selecting it worked. The
                            // Successful flag is ignored when WasSet is false.
                            if (DefaultSignatureWasSet)
                            {
                                if (DefaultSignatureSuccessful)
                                {
                                    stringBuilder.AppendLine(String.Format("{0}", "Default New Signature Was Successfully Re-selected"));
                                }
                                else
                                {
                                    stringBuilder.AppendLine(String.Format("{0}", "Default New Signature Could Not Be Re-selected"));
                                }
                            }
                            else
                            {
                                stringBuilder.AppendLine(String.Format("{0}", "A Default New Signature Was Not Previously Selected"));
                            }
                            if (ReplySignatureWasSet)
                            {
                                if (ReplySignatureSuccessful)
                                {
                                    stringBuilder.AppendLine(String.Format("{0}", "Default Reply Signature Was Successfully Re-selected"));
                                }
                                else
                                {
                                    stringBuilder.AppendLine(String.Format("{0}", "Default Reply Signature Could Not Be Re-selected"));
                                }
                            }
                            else
                            {
                                stringBuilder.AppendLine(String.Format("{0}", "A Default Reply Signature Was Not Previously Selected"));
                            }
                        }
                    }

                    if (MigrationScope.Contains("PST Files"))
                    {
                        // Each line prints only for a count above zero, so a PST scope with
                        // nothing attached and nothing skipped adds no lines.
                        if (NumberOfPSTStoresAttached > 0)
                            stringBuilder.AppendLine(String.Format("PST Stores Attached: {0}", NumberOfPSTStoresAttached));
                        if (NumberOfAdditionalAccountsSkipped > 0)
                            stringBuilder.AppendLine(String.Format("NumberOfAdditionalAccountsSkipped: {0} ", NumberOfAdditionalAccountsSkipped));
                    }

                    // The shared-mailbox and out-of-office lines need both the scope word and an
                    // Exchange-type source as defined by SourceMailboxIsExchange; otherwise they
                    // are left out.
                    if (MigrationScope.Contains("Shared Mailboxes") && SourceMailboxIsExchange)
                    {
                        stringBuilder.AppendLine(String.Format("NumberOfShareMailboxesAttached: {0} ", NumberOfShareMailboxesAttached));
                    }

                    if (MigrationScope.Contains("Out Of Office Settings") && SourceMailboxIsExchange)
                    {
                        stringBuilder.AppendLine(String.Format("OofAssistantSettingsWereCopied: {0} ", OofAssistantSettingsWereCopied ? "Yes" : "No"));
                    }
                }
            }
            catch (Exception oops)
            {
                stringBuilder.AppendLine("Migration statistics exception: " + oops.ToString());
            }
            return stringBuilder.ToString();
        }
    }
}
