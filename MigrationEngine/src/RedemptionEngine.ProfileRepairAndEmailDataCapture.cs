/*
 * Repairs an Outlook profile and pre-captures autocomplete and signature data from a source
 * profile, reporting problems as a bool plus a reason string. RepairProfile closes Outlook if it
 * is open, runs ConfigureProfile inside the Windows automation loop, and can reopen Outlook
 * afterwards. CaptureEmailData logs a Redemption RDO session on to the source profile and fills
 * the caller's EmailData through CaptureAutocompleteItems and
 * CaptureSignatureSettingsFromMatchingStoreAccount. It then releases the session and always sends
 * an IssueReport. Calls to StartWindowsAutomationLoop and StopWindowsAutomationLoop must be
 * paired, so each method stops only a loop it started itself.
 */
using System;
using System.Linq;
using System.Text;
using Redemption;
using ProfMan;
using BravoTro.MigrationAssistant.Helpers;
using System.Threading;
using System.Diagnostics;
using BravoTro.MigrationAssistant.WebServiceObjects;
using System.Reflection;
using System.ServiceProcess;
using System.Security.Principal;
using Microsoft.Win32;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Common;
using System.Security.Cryptography;
using BravoTro.MigrationAssistant.Helpers.Logging;

namespace MigrationEngine
{
	/// <summary>
	/// Class that implements the migration engine.  This class aggregates helpers classes to implement the engin methods.
	/// </summary>
	public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
	{
		/// <summary>
		/// Repairs a profile.
		/// </summary>
		/// <param name="profileToRepair">profile to repair</param>
		/// <param name="repairingProfileName">name of the profile to repair</param>
		/// <param name="userName">user name</param>
		/// <param name="password">password</param>
		/// <param name="emailAddress">email address</param>
		/// <param name="server">server</param>
		/// <param name="proxy">proxy server</param>
		/// <param name="serverIsConnectionPoint">server is connection point</param>
		/// <param name="cacheModeOn">cached mode on</param>
		/// <param name="reason">reason for repair failure; empty if repair succeeds</param>
		/// <param name="automationIsAlreadyStarted">automation loop is already started</param>
		/// <param name="reopenOutlook">reopen Outlook after the repair if it was open</param>
		/// <returns>bool indicating case of success</returns>
		public bool RepairProfile(Profile profileToRepair, string repairingProfileName, string userName, string password, string emailAddress, string server, string proxy, bool serverIsConnectionPoint, bool cacheModeOn, out string reason, bool automationIsAlreadyStarted = false, bool reopenOutlook = true)
		{


			// Set to true only after ConfigureProfile returns; an exception thrown while reopening
			// Outlook still reaches the catch and turns it back to false.
			bool success = false;
			// Marks whether this call owns the automation loop; a caller passing
			// automationIsAlreadyStarted true keeps ownership and must stop the loop itself.
			bool startedAutomationInMethod = false;

			// Empty means success; the catch and the early return overwrite it.
			reason = "";

			// The password is never written to the log, only user, server, proxy and address.
			ClientAppLogging.Log("Profile repair data. User: " +  userName + " Server: " + server + " Proxy: " + proxy + " Email AddresS: " + emailAddress, System.Diagnostics.TraceEventType.Verbose);

			try
			{

				// Outlook has to be closed before the profile is reconfigured.
				if (OutlookProcess.isOutlookOpen())
				{
					ClientAppLogging.Log("Close Outlook so that profile can be repaired.", System.Diagnostics.TraceEventType.Verbose);

					// close Outlook after 120 seconds of trying to close, and checking every 3 seconds for an ideal Outlook state to close it in.
					if (OutlookProcess.CloseOutlook(false, 120, 3))
					{
						// give up on closing Outlook
						if (OutlookProcess.isOutlookOpen())
						{
							ClientAppLogging.Log("Outlook still didn't close after 120 seconds.", System.Diagnostics.TraceEventType.Verbose);

							// This early return happens before the automation loop starts, so the
							// finally has nothing to stop.
							reason = "Could not repair profile since Outlook did not close";
							return false;
						}
					}

				ClientAppLogging.Log("Outlook has been closed. Now going forward with profile repair.", System.Diagnostics.TraceEventType.Verbose);
				}
				else
				{
					// reopening Outlook only if Outlook was previously open
					reopenOutlook = false;

				// reopenOutlook has just been cleared, so the reopen block below is skipped even
				// if the caller asked for it.
				ClientAppLogging.Log("Outlook was not open. Now going forward with profile repair.", System.Diagnostics.TraceEventType.Verbose);

				}

				// start the automation loop
				if (!automationIsAlreadyStarted)
				{
					// The flag is set before the start call, so the finally still stops the loop
					// if StartWindowsAutomationLoop throws.
					startedAutomationInMethod = true;
					StartWindowsAutomationLoop(true);
				}

				// ConfigureProfile does the actual repair; any exception from it skips the reopen
				// step and goes to the catch.
				ConfigureProfile(profileToRepair, repairingProfileName, userName, emailAddress, server, proxy, serverIsConnectionPoint, cacheModeOn, true);

				success = true;

				if(reopenOutlook)
				{

					// reopen outlook
					ClientAppLogging.Log("Re-Open Outlook after repairing profile", System.Diagnostics.TraceEventType.Verbose);
					// Outlook may already be running again if the user reopened it during the
					// repair, and then it is left alone.
					if (!OutlookProcess.isOutlookOpen())
					{

						System.Threading.Thread.Sleep(3000);//don't hit that we were told to close outlook right away

						ClientAppLogging.Log("Opening Outlook - normal", System.Diagnostics.TraceEventType.Verbose);
						// A failed open is only logged and does not change the result.
						if (!OutlookProcess.openOutlook())
						{
							ClientAppLogging.Log("Continuing without Outlook", System.Diagnostics.TraceEventType.Error, 7575757);
						}

						// The wait runs whether or not openOutlook succeeded, so this path blocks
						// for at least 123 seconds (3000 ms + 120000 ms).
						System.Threading.Thread.Sleep(120000);//Wait for profile to load in

						ClientAppLogging.Log("Outlook (re)opened", System.Diagnostics.TraceEventType.Verbose);
					}
					else
					{
						ClientAppLogging.Log("Outlook apparently remained open or they reopened it while we repaired it", System.Diagnostics.TraceEventType.Verbose);
					}

					ClientAppLogging.Log("Office 365 Outlook profile '" + repairingProfileName + "' is" + (success ? "" : " not") + " repaired and ready", System.Diagnostics.TraceEventType.Verbose);
				}
			}
			catch (Exception ex)
			{
				success = false;

				// The message plus inner exception is logged when one exists; otherwise the whole
				// exception is logged.
				if (ex.InnerException != null)
				{
					ClientAppLogging.Log("Error while repairing the Office 365 profile " + repairingProfileName + " for " + userName + " (" + emailAddress + "). " + ex.Message + ". ", ex.InnerException, System.Diagnostics.TraceEventType.Error, 2000441);
				}
				else
				{
					ClientAppLogging.Log("Error while repairing the Office 365 profile " + repairingProfileName + " for " + userName + " (" + emailAddress + ").", ex, System.Diagnostics.TraceEventType.Error, 2000442);
				}

				// The reason includes the full exception text, which already contains any inner
				// exception; when an inner exception exists that full text is appended a second
				// time.
				reason = "Failure to repair profile due to exception: " + ex;

				if(ex.InnerException != null)
				{
					reason += ex;
				}

				// These specific messages replace the generic reason. A message containing
				// "cancelled" wins even if the inner exception also reports MAPI_E_NETWORK_ERROR.
				if (ex.Message.Contains("cancelled"))
				{
					reason = "Failure to repair profile due to repeated credentials dialogs which were cancelled resulting in MAPI_E_NETWORK_ERROR. This can be caused by invalid Office 365 credentials, missing Office patches, or network issues.";
				}
				else if (ex.InnerException != null && ex.InnerException.Message.Contains("MAPI_E_NETWORK_ERROR"))
				{
					reason = "Failure to repair profile due to exception MAPI_E_NETWORK_ERROR. This can be caused by missing Office patches or network issues.";
				}
			}
			finally
			{

				// This runs on every exit, including the early return when Outlook would not
				// close.
				if (startedAutomationInMethod)//if we started it here, we need to stop it here
				{
					StopWindowsAutomationLoop(true);
				}

			}

			return success;
		}

		/// <summary>
		/// Captures autocomplete and signature data - pre-capture.
		/// </summary>
		/// <param name="sourceProfileName">source profile name</param>
		/// <param name="emailData">email data</param>
		/// <param name="reason">failure reason (if any)</param>
		/// <param name="includeAutocompleteItems">include autocomplete items (defaults to true)</param>
		/// <param name="includeSignatures">include signatures (defaults to true)</param>
		/// <returns>bool indicating case of success</returns>
		public bool CaptureEmailData(string sourceProfileName, EmailData emailData, ref string reason, bool includeAutocompleteItems = true, bool includeSignatures = true)
		{
			// The EmailData passed in is filled in place; the return value and reason only report
			// the outcome.
			ClientAppLogging.Log("Capture autocomplete and signature settings from source profile '" + sourceProfileName + "'.", System.Diagnostics.TraceEventType.Verbose);

			// Only a failed autocomplete capture or an exception sets this. A signature failure
			// alone leaves it false and is reported only through SignatureErrorReason.
			bool failed = false;

			try
			{
				RDOSession sourceSession = null;
				// logon is set before Logon is attempted, so the finally releases the session even
				// when every logon attempt throws.
				bool logon = false;

				//if there is no profile, there is nothing to capture
				bool noProfileForCapture = (String.IsNullOrEmpty(sourceProfileName) || sourceProfileName == "N/A");

				try
				{
					// An empty name or "N/A" skips capture entirely. failed stays false, so the
					// method returns true and the report shows the current autocomplete item
					// count.
					if (!noProfileForCapture)
					{
						sourceSession = RedemptionLoader.new_RDOSession();
						logon = true;
						try
						{
							ClientAppLogging.Log("Logon to source session on profile '" + sourceProfileName + "' for pre-capture.", System.Diagnostics.TraceEventType.Verbose);
							sourceSession.MAPITimeoutShort = false;
							// Missing.Value fills the optional COM arguments, leaving only the
							// profile name specified.
							sourceSession.Logon(sourceProfileName, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
						}
						catch (Exception ex)
						{
							// The error is matched against the full exception text, inner
							// exceptions included. A timeout gets one retry after 5 seconds, and a
							// second failure rethrows wrapping the first exception.
							if (ex.ToString().Contains("MAPI_E_TIMEOUT"))
							{
								reason = "MAPI_E_TIMEOUT";
								ClientAppLogging.Log("Timeout exception while signing in to source profile '" + sourceProfileName + "' for pre-capture.", System.Diagnostics.TraceEventType.Error, 2100341);
								System.Threading.Thread.Sleep(5000);

								try
								{
									ClientAppLogging.Log("Logon to source session on profile '" + sourceProfileName + "' for pre-capture after initial timeout.", System.Diagnostics.TraceEventType.Error, 2100342);
									sourceSession.Logon(sourceProfileName, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
								}
								catch (Exception ex2)
								{
									ClientAppLogging.Log("Exception while signing into source profile '" + sourceProfileName + "' for pre-capture.", ex2, System.Diagnostics.TraceEventType.Error, 2100343);
									// The first exception is wrapped and ex2 is only logged, so
									// the outer handlers see the original logon error.
									throw new Exception("Encountered an error signing in source profile during pre-capture.", ex);
								}
							}
							else if(ex.ToString().Contains("MAPI_E_CALL_FAILED"))
							{
								// MAPI_E_CALL_FAILED gets the same single retry after 5 seconds as
								// a timeout.
								reason = "MAPI_E_CALL_FAILED";
								ClientAppLogging.Log("MAPI_E_CALL_FAILED exception while signing in to source profile '" + sourceProfileName + "' for pre-capture.", System.Diagnostics.TraceEventType.Error, 2100341);
								System.Threading.Thread.Sleep(5000);

								try
								{
									ClientAppLogging.Log("Signing in to source profile '" + sourceProfileName + "' for pre-capture after initial MAPI_E_CALL_FAILED.", System.Diagnostics.TraceEventType.Error, 2100342);
									sourceSession.Logon(sourceProfileName, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
								}
								catch (Exception ex2)
								{
									ClientAppLogging.Log("Exception while signing into source profile '" + sourceProfileName + "' for pre-capture.", ex2, System.Diagnostics.TraceEventType.Error, 2100343);
									throw new Exception("Encountered an error signing in source profile during pre-capture.", ex);
								}
							}
							else
							{
								// Any other logon error is not retried.
								reason = "Could not sign in to source profile";
								ClientAppLogging.Log("Error while signing in to source profile '" + sourceProfileName + "' during pre-capture.", ex, System.Diagnostics.TraceEventType.Error, 2000344);
								throw new Exception("Encountered an error signing in source profile during pre-capture.", ex);
							}
						}

						if (includeAutocompleteItems)
						{
							if (CaptureAutocompleteItems(sourceSession, emailData))
							{
								// The timestamp is set on each successful capture, so a later
								// successful signature capture overwrites this one.
								emailData.EmailDataCapturedAt = DateTime.UtcNow;
							}
							else
							{
								failed = true;
							}
						}

						if (includeSignatures)
						{
							// logon is always true at this point.
							if (CaptureSignatureSettingsFromMatchingStoreAccount(sourceSession, emailData, logon))
							{
								ClientAppLogging.Log("Captured signature settings Default: '" + emailData.DefaultSignatureNew + "' Reply: '" + emailData.DefaultSignatureReply + "'", System.Diagnostics.TraceEventType.Verbose);
								emailData.EmailDataCapturedAt = DateTime.UtcNow;
							}
							else
							{
								ClientAppLogging.Log("Signature settings not captured due to: " + emailData.SignatureErrorReason, System.Diagnostics.TraceEventType.Verbose);
								// we had an exception capturing signatures, but we might have captured autocomplete items, so don't try clearing the whole collection
							}
						}
					}
					else
					{
						ClientAppLogging.Log("No source profile for pre-capture.", System.Diagnostics.TraceEventType.Verbose);
					}
				}
				catch (Exception ex)
				{
					// Logon failures rethrown above end up here, as well as exceptions from the
					// capture helpers.
					if (ex.InnerException != null)
					{
						ClientAppLogging.Log("Exception while attempting to pre-capture to new profile. " + ex.Message, ex.InnerException, System.Diagnostics.TraceEventType.Error, 2100398);
					}
					else
					{
						ClientAppLogging.Log("Exception while attempting to pre-capture new profile.", ex, System.Diagnostics.TraceEventType.Error, 2100399);
					}

					// A reason set during logon, such as "MAPI_E_TIMEOUT", is kept instead of the
					// wrapper's message.
					if (string.IsNullOrEmpty(reason))
					{
						reason = ex.Message;
					}

					failed = true;
					// Error reasons already set by the capture helpers are not overwritten.
					if (string.IsNullOrEmpty(emailData.SignatureErrorReason))
					{
						emailData.SignatureErrorReason = reason;
					}

					if (string.IsNullOrEmpty(emailData.AutocompleteErrorReason))
					{
						emailData.AutocompleteErrorReason = reason;
					}

				}
				finally
				{
					// This runs after every exit from the inner try, once a session was created.
					if (sourceSession != null && logon)
					{

						// The result is assigned back to sourceSession, so the local holds whatever
						// SafeLogOffAndReleaseSession returns.
						sourceSession = SafeLogOffAndReleaseSession(sourceSession, "CaptureEmailData");

					}
				}
			}
			catch (Exception ex)
			{
				// Only exceptions from the inner finally, such as the session release, reach here;
				// failed is not changed, so the method can still return true.
				ClientAppLogging.Log(string.Format("Exception during pre-capture"), ex, System.Diagnostics.TraceEventType.Error, 7575757);
				if (string.IsNullOrEmpty(reason))
				{
					reason = ex.Message;
				}
			}

			// A report is sent on every path, including when there was no source profile.
			string issueSummary = "Data capture completed";
			StringBuilder issueText = new StringBuilder();
			if (failed)
			{
				issueSummary = "Data capture failed";

				issueText.AppendLine(string.Format("Autocomplete error reason: {0}", emailData.AutocompleteErrorReason));
			}
			else
			{
				// The count is read even when includeAutocompleteItems was false, so it shows
				// whatever the collection already held.
				issueText.AppendLine(string.Format("Autocomplete captured {0} items", emailData.AutocompleteItems.Count));
			}

			if (!string.IsNullOrEmpty(emailData.SignatureErrorReason))
			{
				issueText.AppendLine(string.Format("Signature error reason: {0}", emailData.SignatureErrorReason));
			}

			// A logon error that succeeded on retry still appears here. For example, a timeout
			// then a good retry gives "Data capture completed" together with a "MAPI_E_TIMEOUT"
			// line.
			if (!string.IsNullOrEmpty(reason))
			{
				issueText.AppendLine(reason);
			}


			IssueReport report = new IssueReport(issueSummary);
			report.AddIssue(issueText.ToString());

			ClientOperations.SendIssueReport(report);

			// The result depends only on failed, not on whether reason or SignatureErrorReason
			// were set.
			return !failed;
		}
	}
}
