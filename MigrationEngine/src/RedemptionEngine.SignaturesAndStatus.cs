using System;
using GALLANIX.Common.Types;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Common;
using Redemption;
using Domain;
using EventLogging;
using System.Diagnostics;
using System.Security.AccessControl;
using GALLANIX.Common;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace MigrationEngine
{
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        bool CaptureSignatureSettingsFromMatchingStoreAccount(Redemption.RDOSession profileSession, EmailData emailData, bool releaseObjects)
        {
            bool ok = false;
            // Starts as "Unknown" so that a failure path that never sets a reason still leaves a
            // readable value.
            emailData.SignatureErrorReason = "Unknown";

            try
            {
                Redemption.RDOAccounts accounts = profileSession.Accounts;
                if (accounts == null || accounts.Count == 0)
                {
                    emailData.SignatureErrorReason = "No Source Accounts";
                }
                else
                {
                    if (accounts.Count > 0)
                    {
                        // RDOAccounts is a COM collection indexed from 1 to Count, not from 0.
                        for (int i = 1; i <= accounts.Count; i++)
                        {
                            Redemption.RDOAccount profileAccount = accounts.Item(i);
                            // The first account whose settings are captured wins; later accounts
                            // are not read.
                            if (CaptureSignatureSettings(profileAccount, emailData)) ok = true;
                            // The account is released before the break so the COM object is freed
                            // whether or not the loop continues.
                            if (releaseObjects) SafeReleaseComObject(profileAccount);
                            if (ok) break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Error capturing signature settings - ignore", ex, TraceEventType.Error, ClientLogging.CLIENT_REDEMPTION_ENGINE + 392);
                emailData.SignatureErrorReason = "Unable to capture signature settings due to " + ex.Message;
            }

            return ok;
        }

        /// <summary>
        /// Add or update the value for the key in the detailed migration results
        /// </summary>
        /// <param name="detailedMigrationResults">e.g. migrationResults.Tag</param>
        /// <param name="key">e.g. DetailedResults.Tags.DestinationMid</param>
        /// <param name="value">the value to set</param>
        static void AddStatusInDetailedResultsIfKeyNotPresent(DetailedResults detailedMigrationResults, string key, string value)
        {
            // Any failure to write the status is swallowed here; the caller never sees it.
            try
            {
                detailedMigrationResults.AddOrUpdate(key, value);
            }
            catch(Exception ex)
            {
                // Note: not really a problem...
                // This will happen a lot when Destination MID found (sometimes) here then we get access denied and email object released before we can update it / or trying to update when we should not -- as migration has "failed" with failure to access destination mailbox
                // Log first time it occurs only (to avoid filling system log)

                if (!loggedUpdateStatusExceptionOnce)
                {
                    ClientAppLogging.Log(string.Format("Exception in SetStatusInDetailedResultsIfKeyNotPresent {0} => {1} (update failed)", key, value), ex, TraceEventType.Error, 7575757);
                    loggedUpdateStatusExceptionOnce = true;
                }
                else
                {
                    // Later failures log only the key and value as a warning, to keep the log from
                    // filling with repeated stack traces.
                    ClientAppLogging.Log(string.Format("Exception in SetStatusInDetailedResultsIfKeyNotPresent {0} => {1} (update failed)", key, value), TraceEventType.Warning, 0); // once logged don't need exception output, just an FYI,
                }
            }
        }

        /// <summary>
        /// Add or update the value for the key in the detailed migration results
        /// </summary>
        /// <param name="detailedMigrationResults">e.g. migrationResults.Tag</param>
        static void UpdateStatusInDetailedResults(DetailedResults detailedMigrationResults, string key, string value)
        {
            try
            {
                // Unlike the method above, the warning logged on repeat failures does not start
                // with "Exception in".
                detailedMigrationResults.AddOrUpdate(key, value);
            }
            catch (Exception ex)
            {
                // Note: not really a problem...
                // This will happen a lot when Destination MID found (sometimes) here then we get access denied and email object released before we can update it / or trying to update when we should not -- as migration has "failed" with failure to access destination mailbox
                // Log first time it occurs only (to avoid filling system log)
                //
                // see AddStatusInDetailedResultsIfKeyNotPresent for similiar login

                if (!loggedUpdateStatusExceptionOnce)
                {
                    ClientAppLogging.Log(string.Format("Exception in UpdateStatusInDetailedResults {0} => {1} (update failed)", key, value), ex, TraceEventType.Error, 7575757);
                    loggedUpdateStatusExceptionOnce = true;
                }
                else
                {
                    ClientAppLogging.Log(string.Format("UpdateStatusInDetailedResults {0} => {1} (update failed)", key, value), TraceEventType.Warning, 0); // once logged don't need exception output, just an FYI,
                }
            }
        }

        /// <summary>
        /// Copy the default and reply/forward signatures to the account.
        /// </summary>
        /// <param name="destAccount">Modified by this method</param>
        static bool CopySignatureSettingsFromEmailData(Redemption.RDOExchangeMailboxStore MigrateToExchange, string defaultSignature, string replySignature, ClientMigrationStatistics statistics, DetailedResults detailedMigrationResults, Redemption.RDOAccount destAccount)
        {
            bool ok = false;

            try
            {
                // The property tags are MAPI string properties of the account; the low word 0x001F
                // marks a Unicode string value, so the value assigned must be a string.
                const int PR_SIGNATURE_PLAIN = 0x0016001F;
                const int PR_REPLY_FORWARD_SIGNATURE = 0x0017001F;
                const int PR_ACCOUNT_NAME = 0x0002001F;

                // An empty or null signature is skipped rather than written, so an existing
                // default signature on the destination account is left unchanged.
                if (!string.IsNullOrEmpty(defaultSignature))
                {
                    // default signature
                    statistics.DefaultSignatureWasSet = true;
                    destAccount[PR_SIGNATURE_PLAIN] = defaultSignature;
                    ClientAppLogging.Log(string.Format("Set Default Signature to '{0}'", defaultSignature), TraceEventType.Verbose, 0);
                    destAccount.Save();
                    ClientAppLogging.Log(string.Format("Signature settings (Account) saved"), TraceEventType.Verbose, 0);
                    // The value is read back after Save so that success means the account actually
                    // holds the new signature, not just that the assignment did not throw.
                    var def = destAccount[PR_SIGNATURE_PLAIN];
                    if (!string.IsNullOrEmpty(def) && (def == defaultSignature))
                    {
                        ok = true;
                        statistics.DefaultSignatureSuccessful = true;
                    }
                    else
                    {
                        // Only used to name the account in the log line when the read-back differs
                        // from what was written.
                        var destPropValue = (string)destAccount[PR_ACCOUNT_NAME];
                        ClientAppLogging.Log(string.Format("Default signature {0} on account {1} did not save as expected. {2}", defaultSignature, destPropValue, def), TraceEventType.Verbose);
                    }
                }
                else
                {
                    ClientAppLogging.Log(string.Format("Default New Signature is empty or null"), TraceEventType.Verbose, 0);
                }

                // reply/forward
                if (!string.IsNullOrEmpty(replySignature))
                {
                    statistics.ReplySignatureWasSet = true;
                    destAccount[PR_REPLY_FORWARD_SIGNATURE] = replySignature;
                    ClientAppLogging.Log(string.Format("Set Reply/Forward Signature to '{0}'", replySignature), TraceEventType.Verbose, 0);
                    destAccount.Save();
                    ClientAppLogging.Log(string.Format("Signature settings (Account) saved"), TraceEventType.Verbose, 0);
                    var rf = destAccount[PR_REPLY_FORWARD_SIGNATURE];
                    if (!string.IsNullOrEmpty(rf) && rf == replySignature)
                    {
                        ok = true;
                        statistics.ReplySignatureSuccessful = true;
                    }
                    else
                    {
                        var accountName = (string)destAccount[PR_ACCOUNT_NAME];
                        ClientAppLogging.Log(string.Format("Reply signature {0} on account {1} did not save as expected {2}.", replySignature, accountName, rf), TraceEventType.Verbose);
                    }
                }
                else
                {
                    ClientAppLogging.Log(string.Format("Reply/Forward Signature is empty or null"), TraceEventType.Verbose, 0);
                }

                return ok;
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(string.Format("Error copying the signature settings"), ex, TraceEventType.Error, ClientLogging.CLIENT_REDEMPTION_ENGINE + 401);
            }

            return false;
        }
    }
}
