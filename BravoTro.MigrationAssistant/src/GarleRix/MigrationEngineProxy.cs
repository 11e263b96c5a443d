/*
 * Runs each migration-engine operation either in process through a lazily built RedemptionEngine
 * or, when Use64BitHelper is true, in a separate MAPI64Helper process reached over a named pipe.
 * Events from the local engine and event messages from the helper are both re-raised as this
 * proxy's own OnUpdate, OnMilestone, OnMigrationComplete and OnError, with the proxy as sender. A
 * helper call sends a request, gets back a message id, then waits on a shared wait handle and
 * scans a lock-guarded response queue for a result carrying that id until a per-action timeout in
 * seconds runs out. The Outlook version lookup can flip the bitness choice for the rest of the
 * process when only the other path answers.
 */
using AsyncPipes;
using GALLANIX.Common.Types;
using CV.GLL.Common;
using MigrationEngine;
using MigrationEngine.Arguments;
using BravoTro.MigrationAssistant;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using Logging = BravoTro.MigrationAssistant.Helpers.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Windows;


namespace GarleRix
{
	/// <summary>
	/// Every public operation has the same shape: read Use64BitHelper, then either forward the
	/// arguments to the local engine or send the action name to the helper and map the returned
	/// HelperActionResultData fields onto the return value and out or ref parameters.
	/// </summary>
	public class MigrationEngineProxy : IMigrationEngine, IProgressReporter
	{
		/// <summary>
		/// Guards both helperResponseDataQueue and the waiter count while they change; being
		/// static, one lock is shared by all proxy instances.
		/// </summary>
		private static object lockHelperResponseQueueChange = new object();

		public event EventHandler OnUpdate;

		public event EventHandler OnMilestone;

		public event EventHandler OnError;

		public event EventHandler OnMigrationComplete;

		private CultureInfo migrationCulture;

		/// <summary>
		/// Created on the first successful StartMAPIHelper call and kept, so
		/// helperToApp_MessageReceived is attached to it once.
		/// </summary>
		protected NamedPipeStreamClient MAPIHelperPipe;

		private RedemptionEngine _migrationEngine = null;
		/// <summary>
		/// Null means the bitness has not been decided yet; the first read of Use64BitHelper fills
		/// it from OfficeHelper.Is64BitOutlook and later reads reuse that answer.
		/// </summary>
		private bool? _use64BitHelper = null;

		/// <summary>
		/// Count of callers now waiting in SendAndWaitForActionResult; when it is exactly 1,
		/// responses with other ids are treated as leftovers and dropped.
		/// </summary>
		private int numberOfRequestsWaitingForResponseFromHelper = 0;
		/// <summary>
		/// Filled by the pipe handler and emptied by the waiter whose request id matches; responses
		/// that match nobody stay until a lone waiter discards them.
		/// </summary>
		private List<HelperActionResultData> helperResponseDataQueue = new List<HelperActionResultData>();

		/// <summary>
		/// Reading MigrationEngine here builds the RedemptionEngine at once, so its four events are
		/// wired to the forwarding handlers before any call, whichever path is chosen later.
		/// </summary>
		public MigrationEngineProxy(CultureInfo culture)
		{
			migrationCulture = culture;

			MigrationEngine.OnUpdate += _migrationEngineProxy_OnUpdate;
			MigrationEngine.OnMilestone += _migrationEngineProxy_OnMilestone;
			MigrationEngine.OnMigrationComplete += _migrationEngineProxy_OnMigrationComplete;
			MigrationEngine.OnError += _migrationEngineProxy_OnError;
		}

		/// <summary>
		/// Built on first access and reused for the life of the proxy.
		/// </summary>
		private RedemptionEngine MigrationEngine
		{
			get
			{
				if (_migrationEngine == null)
				{
					_migrationEngine = new RedemptionEngine(App.appCulture);
				}
				return _migrationEngine;
			}
		}

		/// <summary>
		/// The setter overrides the cached choice and logs it; the getter only queries Outlook when
		/// nothing has been cached yet.
		/// </summary>
		public bool Use64BitHelper
		{
			get
			{
				if (!_use64BitHelper.HasValue)
				{
					_use64BitHelper = OfficeHelper.Is64BitOutlook();
				}
				return _use64BitHelper.Value;
			}
			set
			{
				_use64BitHelper = value;
				Logging.ClientAppLogging.Log(String.Format("MigrationEngineProxy Setting Use64BitHelper = {0}", value ? "yes" : "no"));
			}
		}

		/// <summary>
		/// Inverts a cached choice, for example true becomes false; if nothing is cached it stays
		/// null, so the next read asks OfficeHelper again.
		/// </summary>
		public void FlipUse64bitHelper()
		{
			_use64BitHelper = _use64BitHelper.HasValue ? (bool?)!_use64BitHelper : null;
		}

		/// <summary>
		/// Unlike the flip, this always queries OfficeHelper again, discarding any earlier flip or
		/// setter value.
		/// </summary>
		public void ResetUse64bitHelper()
		{
			_use64BitHelper = OfficeHelper.Is64BitOutlook();
		}

		/// <summary>
		/// Each local-engine handler casts the EventArgs to the type the engine sends for that
		/// event, so another type throws InvalidCastException; when no subscriber exists the event
		/// is logged as an error instead of raised.
		/// </summary>
		private void _migrationEngineProxy_OnUpdate(object sender, EventArgs e)
		{
			var args = (UpdateArgs)e;
			if (OnUpdate != null)
			{
				OnUpdate(this, e);
			}
			else
				Logging.ClientAppLogging.Log("No OnUpdate event handler", TraceEventType.Error, 7575757);
		}

		private void _migrationEngineProxy_OnMilestone(object sender, EventArgs e)
		{
			var args = (MilestoneArgs)e;
			Logging.ClientAppLogging.Log(String.Format("MigrationEngineProxy OnMilestone: {0}", args.Message));
			if (OnMilestone != null)
				OnMilestone(this, e);
			else
				Logging.ClientAppLogging.Log("No OnMilestone event handler", TraceEventType.Error, 7575757);
		}

		private void _migrationEngineProxy_OnMigrationComplete(object sender, EventArgs e)
		{
			var args = (CompletedArgs)e;
			Logging.ClientAppLogging.Log(String.Format("MigrationEngineProxy OnMigrationComplete: {0}", args.Success ? "Success" : "Error"));
			if (OnMigrationComplete != null)
				OnMigrationComplete(this, e);
			else
				Logging.ClientAppLogging.Log("No OnMigrationComplete event handler", TraceEventType.Error, 7575757);
		}

		void _migrationEngineProxy_OnError(object sender, EventArgs e)
		{
			var args = (ErrorArgs)e;
			Logging.ClientAppLogging.Log(String.Format("MigrationEngineProxy OnError: {0}", args.FriendlyMessage));
			if (OnError != null)
				OnError(this, e);
			else
				Logging.ClientAppLogging.Log("No OnError event handler", TraceEventType.Error, 7575757);
		}

		/// <summary>
		/// Used to cross-check Outlook bitness: whichever path is selected is asked first, and when
		/// it cannot answer, the other path is tried and, on success, Use64BitHelper is flipped to
		/// that path and an issue note is sent.
		/// </summary>
		public string GetOutlookVersionViaRedemption()
		{
			var outlookVersion = String.Empty;

			if (Use64BitHelper)
			{
				try
				{
					var result = SendAndWaitForActionResult("GetOutlookVersionViaRedemption", "", 60);
					if (result.success)
					{
						return result.strValue1;
					}
					else
					{
						// What if 32-bit Redemption can tell us the right answer!
						if (result.reason.Contains("CLSID"))
						{
							Logging.ClientAppLogging.Log(String.Format("See if local 32 bit can load the dll and return and Outlook version."));
							try
							{
								var officeVersion = MigrationEngine.GetOutlookVersionViaRedemption();
								if (!String.IsNullOrEmpty(officeVersion))
								{
									Logging.ClientAppLogging.Log(String.Format("Redemption (32-bit) was able to load the DLL and return Outlook version, so we'll use that path until we restart."));
									// Use64BitHelper was already read above, so a value is cached
									// and this flip turns true into false; later calls in this
									// process go to the local engine.
									FlipUse64bitHelper();
									ClientOperations.SendNoteOnIssueReport("Outlook bitness confusion", String.Format("Outlook version determined by OfficeHelper {0} appears to be {1}. Redemption version {2} was determined by main app. Flipping Use64bitHelper to No.",
										OfficeHelper.OutlookVersionString(),
										OfficeHelper.Is64BitOutlook(officeVersion) ? "64-bit" : "32-bit", officeVersion));
									return officeVersion;
								}
								else
								{
									Logging.ClientAppLogging.Log(String.Format("Redemption also failed to return version"));
								}
							}
							catch (Exception ex)
							{
								Logging.ClientAppLogging.Log(String.Format("Redemption had exception accessing version"), ex);
							}
						}
					}
					// Reached when the helper failed and the local retry was skipped, returned
					// nothing or threw; the result is String.Empty.
					return outlookVersion;

				}
				catch (Exception ex)
				{
					// A timeout or send failure from the helper falls back to the version
					// OfficeHelper reports, not to an empty string.
					Logging.ClientAppLogging.Log("Exception attempting to GetOutlookVersionViaRedemption from Helper. Use OfficeHelper version instead.", ex, TraceEventType.Error, 7575757);

					// operation failed
					return OfficeHelper.OutlookVersion;
				}
			}
			else
			{
				// An exception from the local engine here is not caught and reaches the caller.
				var officeVersion =  MigrationEngine.GetOutlookVersionViaRedemption();
				if (!String.IsNullOrEmpty(officeVersion))
				{
					Logging.ClientAppLogging.Log(String.Format("Redemption (32-bit) was able to load the DLL and return Outlook version, so we'll use that path until we restart."));
					return officeVersion;
				}
				else
				{
					// On a 32-bit OS no helper is tried and the empty string is returned.
					if (!MachineHelper.Is64BitOperatingSystem())
					{
						return outlookVersion;
					}
					Logging.ClientAppLogging.Log(String.Format("See if Mapi64Helper bit can load the dll and return and Outlook version."));
					try
					{
						var result = SendAndWaitForActionResult("GetOutlookVersionViaRedemption", "", 60);
						if (result.success)
						{
							var actualOfficeVersion = result.strValue1;
							// Here the cached value is false, so the flip turns it to true and
							// later calls go to the helper.
							FlipUse64bitHelper();
							ClientOperations.SendNoteOnIssueReport("Outlook bitness confusion", String.Format("Outlook version determined by OfficeHelper {0} appears to be {1}. Redemption version {2} was determined by MAPI64Helper. Flipping Use64bitHelper to Yes.",
								OfficeHelper.OutlookVersionString(),
								(OfficeHelper.Is64BitOutlook(actualOfficeVersion) ? "64-bit" : "32-bit"), actualOfficeVersion));
							return actualOfficeVersion;
						}
						else
						{
							Logging.ClientAppLogging.Log(String.Format("Mapi64Helper also failed to return version"));
						}
					}
					catch (Exception ex)
					{
						Logging.ClientAppLogging.Log(String.Format("Mapi64Helper had exception accessing version"), ex);
					}
					return outlookVersion;
				}
			}
		}

		/// <summary>
		/// The helper path waits up to 15 seconds and throws with the helper's reason on failure;
		/// on success the default profile comes from strValue1 and the list from stringList.
		/// </summary>
		public List<string> GetListOfProfiles(out string defaultProfile, bool skipBravoTroProfiles = true, bool useProfMan = true)
		{
			if (Use64BitHelper)
			{
				var result = SendAndWaitForActionResult("GetListOfProfiles", "skipBravoTroProfiles;useProfMan", 15);
				if (result.success)
				{
					defaultProfile = result.strValue1;
					return result.stringList;
				}
				else
				{
					throw new Exception(result.reason);
				}
			}
			else
			{
				return MigrationEngine.GetListOfProfiles(out defaultProfile, skipBravoTroProfiles, useProfMan);
			}
		}

		/// <summary>
		/// isCurrentProfileInOutlook stays false when the helper returns no boolValue1; a failed
		/// helper call throws with the helper's reason.
		/// </summary>
		public List<string> GetNamesOfStoresAvailableToMigrateOnProfile(string storesForProfileName, out string strDefaultStoreName, out bool isCurrentProfileInOutlook)
		{
			if (Use64BitHelper)
			{
				var result = SendAndWaitForActionResult("GetNamesOfStoresAvailableOnProfile", storesForProfileName, 45);
				isCurrentProfileInOutlook = false;
				if (result.success)
				{
					if (result.boolValue1.HasValue)
					{
						isCurrentProfileInOutlook = result.boolValue1.Value;
					}
					strDefaultStoreName = result.strValue1;
					return result.stringList;
				}
				else
				{
					throw new Exception(result.reason);
				}
			}
			else
			{
				return MigrationEngine.GetNamesOfStoresAvailableToMigrateOnProfile(storesForProfileName, out strDefaultStoreName, out isCurrentProfileInOutlook);
			}
		}

		/// <summary>
		/// On the helper path profileName is taken from strValue1 even when success is false.
		/// </summary>
		public bool GetActiveProfileFromOutlookSession(out string profileName)
		{
			if (Use64BitHelper)
			{
				var result = SendAndWaitForActionResult("GetActiveProfileFromOutlookSession", "", 15);
				profileName = result.strValue1;
				return result.success;
			}
			else
			{
				return MigrationEngine.GetActiveProfileFromOutlookSession(out profileName);
			}
		}

		/// <summary>
		/// Only the local path receives asFarBackAsDate; the helper is sent just the profile name.
		/// </summary>
		public bool IsBravoTroInvitationInProfile(string searchProfileName, DateTime asFarBackAsDate, out string nameOfStoreInvitationWasFoundIn)
		{
			if (Use64BitHelper)
			{
				var result = SendAndWaitForActionResult("IsBravoTroInvitationInProfile", searchProfileName, 15);
				nameOfStoreInvitationWasFoundIn = result.strValue1;
				return result.success;
			}
			else
			{
				return MigrationEngine.IsBravoTroInvitationInProfile(searchProfileName, asFarBackAsDate, out nameOfStoreInvitationWasFoundIn);
			}
		}

		public bool GetEmailConfigurationReport()
		{
			if (Use64BitHelper)
			{
				var result = SendAndWaitForActionResult("GetEmailConfigurationReport", "", 90);
				return result.success;
			}
			else
			{
				return MigrationEngine.GetEmailConfigurationReport();
			}
		}

		/// <summary>
		/// The helper path wraps both names in a small XML string, for example profile Work and
		/// store Inbox give
		/// &lt;xml&gt;&lt;profile&gt;Work&lt;/profile&gt;&lt;store&gt;Inbox&lt;/store&gt;&lt;/xml&gt;,
		/// and allows 180 seconds.
		/// </summary>
		public double CalculateStoreSize(string profile, string storeName, out int? rulesCount, out int? additionalConnectionsCount)
		{
			if (Use64BitHelper)
			{
				string parameters = String.Format("<xml><profile>{0}</profile><store>{1}</store></xml>", profile, storeName);
				var result = SendAndWaitForActionResult("CalculateStoreSize", parameters, 180);
				// Reading .Value requires the helper to return a size; a null doubleValue1 throws
				// InvalidOperationException, while the two counts pass through as nullable.
				var storeSize = result.doubleValue1.Value;
				rulesCount = result.intValue1;
				additionalConnectionsCount = result.intValue2;
				return storeSize;
			}
			else
			{
				return MigrationEngine.CalculateStoreSize(profile, storeName, out rulesCount, out additionalConnectionsCount);
			}
		}

		/// <summary>
		/// The helper path sends only the profile name, so emailData and the two include flags
		/// matter only on the local path.
		/// </summary>
		public bool CaptureEmailData(string sourceProfileName, EmailData emailData, ref string reason, bool includeAutocompleteItems = true, bool includeSignatures = true)
		{
			bool success = false;
			if (Use64BitHelper)
			{
				var result = SendAndWaitForActionResult("CaptureEmailData", sourceProfileName, 360);
				reason = result.reason;
				return result.success;
			}
			else
			{
				// A null emailData is replaced by the persisted data; the parameter is not ref, so
				// the caller's reference is unchanged.
				if (emailData == null)
					emailData = PersistedClientData.GetEmailData();

				success = MigrationEngine.CaptureEmailData(sourceProfileName, emailData, ref reason, includeAutocompleteItems, includeSignatures);
				// Captured data is written to file only when the capture succeeded.
				if (success)
				{
					emailData.SaveDataToFile();
				}

				return success;
			}
		}

		public bool GetBusinessRules(string sourceProfileName, ref string reason)
		{
			if (Use64BitHelper)
			{
				var result = SendAndWaitForActionResult("GetBusinessRules", sourceProfileName, 360);
				reason = result.reason;
				return result.success;
			}
			else
			{
				return MigrationEngine.GetBusinessRules(sourceProfileName, ref reason);
			}
		}

		public bool MakeProfileDefaultByName(string newDefaultProfileName, ref string reason, ref bool wasAlreadyDefault)
		{
			if (Use64BitHelper)
			{
				var result = SendAndWaitForActionResult("MakeProfileDefault", newDefaultProfileName, 15);
				reason = result.reason;
				// wasAlreadyDefault is false unless the helper returns boolValue1.
				wasAlreadyDefault = false;
				if (result.boolValue1.HasValue)
				{
					wasAlreadyDefault = result.boolValue1.Value;
				}
				return result.success;
			}
			else
			{
				return MigrationEngine.MakeProfileDefaultByName(newDefaultProfileName, ref reason, ref wasAlreadyDefault);
			}
		}

		public bool CreateProfile(string newProfileName, string userName, string password, string emailAddress, string server, string proxy, bool serverIsConnectionPoint, bool cacheModeOff, string sourceProfileName, out string reason, bool automationIsAlreadyStarted = false)
		{
			if (Use64BitHelper)
			{
				// Only the action name goes to the helper, with an empty parameter string, and up
				// to 720 seconds are allowed.
				var result = SendAndWaitForActionResult("CreateProfile", String.Empty, 720);
				reason = result.reason;
				return result.success;
			}
			else
			{
				return MigrationEngine.CreateProfile(newProfileName, userName, password, emailAddress, server, proxy, serverIsConnectionPoint, cacheModeOff, sourceProfileName, out reason, automationIsAlreadyStarted);
			}
		}

		public bool RepairProfileByName(string repairingProfileName, string userName, string password, string emailAddress, string server, string proxy, bool serverIsConnectionPoint, bool cacheModeOn, out string reason, bool automationIsAlreadyStarted = false, bool reopenOutlook = true)
		{
			if (Use64BitHelper)
			{
				// As with CreateProfile, the helper gets an empty parameter string and up to 720
				// seconds.
				var result = SendAndWaitForActionResult("RepairProfile", String.Empty, 720);
				reason = result.reason;
				return result.success;
			}
			else
			{
				return MigrationEngine.RepairProfileByName(repairingProfileName, userName, password, emailAddress, server, proxy, serverIsConnectionPoint, cacheModeOn, out reason, automationIsAlreadyStarted, reopenOutlook);
			}
		}

		public bool DeleteExistingProfileByName(string deleteProfileName, out string reason)
		{
			if (Use64BitHelper)
			{
				var result = SendAndWaitForActionResult("DeleteExistingProfile", deleteProfileName, 30);
				reason = result.reason;
				return result.success;
			}
			else
			{
				return MigrationEngine.DeleteExistingProfileByName(deleteProfileName, out reason);
			}
		}

		public bool PreMigrationCheck(string destProfileName, string sourceProfileName, string storeToMigrate, string userName, string password, ref string reason)
		{
			if (Use64BitHelper)
			{
				var result = SendAndWaitForActionResult("PreMigrationCheck", destProfileName, 360);
				reason = result.reason;
				return result.success;
			}
			else
			{
				return MigrationEngine.PreMigrationCheck(destProfileName, sourceProfileName, storeToMigrate, userName, password, ref reason);
			}
		}

		public DetailedResults NullMigration(DetailedResults detailedResults)
		{
			// Null migration is done after Mapped migration has completed
			// so this will always run in 32-bit Redemption.
			return MigrationEngine.NullMigration(detailedResults);
		}

		/// <summary>
		/// The helper path allows up to 2880 seconds, then passes each key of the returned
		/// dictionary to AddOrUpdate on the caller's DetailedResults and returns that same object.
		/// </summary>
		public DetailedResults PerformMigrationScopes(DetailedResults detailedResults)
		{
			if (Use64BitHelper)
			{
				var result = SendAndWaitForActionResult("PerformMigrationScopes", String.Empty, 2880);
				var tempResults = result.detailedResultsDict;
				foreach (var key in tempResults.Keys)
				{
					detailedResults.AddOrUpdate(key, tempResults.value(key));
				}
				return detailedResults;
			}
			else
			{
				return MigrationEngine.PerformMigrationScopes(detailedResults);
			}
		}

		public bool ValidateDestinationProfile(ref string reason)
		{
			if (Use64BitHelper)
			{
				var result = SendAndWaitForActionResult("ValidateDestinationProfile", String.Empty, 360);
				reason = result.reason;
				return result.success;
			}
			else
			{
				return MigrationEngine.ValidateDestinationProfile(ref reason);
			}
		}

		public bool IsMAPIHelperRunning()
		{
			return MAPI64HelperProcess.isMAPI64HelperRunning();
		}

		public void StopMAPIHelper()
		{
			Logging.ClientAppLogging.Log("Stopping the helper process", TraceEventType.Warning);
			MAPI64HelperProcess.stopMAPI64Helper();
		}


		/// <summary>
		/// On the helper path a running helper is sent ExitDueToSignout through the instance held
		/// in ClientActions.MigrationEngineProxy and then stopped; on the local path the whole
		/// application shuts down, but only while a migration is in progress.
		/// </summary>
		public void StopMigrationEngineActivity()
		{
			if (Use64BitHelper)
			{
				if (IsMAPIHelperRunning())
				{
					ClientActions.MigrationEngineProxy.SendMessageToMAPIHelper("ExitDueToSignout", "User Signout");


					// Gives the helper 5 seconds to act on the exit message before its process is
					// stopped.
					Thread.Sleep(5000);
					StopMAPIHelper();
				}
			}
			else
			{
				var currentApp = (App)Application.Current;
				if (App.MigrationInProgress)
				{
					// Application.Shutdown must run on the dispatcher's thread, so the shutdown
					// and flag reset are invoked there synchronously.
					Application.Current.Dispatcher.Invoke(
						new System.Action(() =>
						{
							ClientAppLogging.Log("Stopping this process", TraceEventType.Warning);
							Application.Current.Shutdown();
							App.MigrationInProgress = false;
						}));
				}
			}
		}

		// Helper process specific methods

		private HelperActionResultData SendAndWaitForActionResult(string actionName, string serializedParameters, int maxTimeToWait = 10)
		{
			// Clears any signal left from earlier responses before this request is sent, so each
			// later wakeup follows a response that arrived after this point.
			ProcessHelper.HelperWaitHandle.Reset();
			try
			{
				// The deadline is maxTimeToWait seconds from here; for a 15-second action the loop
				// stops once 15 seconds have passed.
				var startTime = DateTime.UtcNow;
				// The returned Guid is the id a matching response carries in requestMessageId.
				var currentRequestMessageId = SendMessageToMAPIHelper(actionName, serializedParameters);

				lock (lockHelperResponseQueueChange)
				{
					// Counted only after the send; a response arriving before this line is still
					// queued and signalled, so it is found on the first scan.
					numberOfRequestsWaitingForResponseFromHelper += 1;
				}
				while (DateTime.UtcNow < startTime.AddSeconds(maxTimeToWait))
				{
					// Each wait may block for the full timeout, so a wait begun just before the
					// deadline can stretch the total to nearly twice maxTimeToWait, about 30
					// seconds for 15.
					var signaled = ProcessHelper.HelperWaitHandle.WaitOne(maxTimeToWait * 1000);
					if (signaled)
					{
						signaled = false;
						// Reset so the next WaitOne blocks until the pipe handler sets the handle
						// again.
						ProcessHelper.HelperWaitHandle.Reset();
					}
					// A copy of the queue is taken under the lock, since helperToApp_MessageReceived
					// may add to it from the pipe thread under the lock.
					List<HelperActionResultData> queueSnapshot;
					lock (lockHelperResponseQueueChange)
					{
						queueSnapshot = new List<HelperActionResultData>(helperResponseDataQueue);
					}
					foreach (var helperResultData in queueSnapshot)
					{
						// Search the helper response queue for a result matching the current request id
						//   and return it to the caller. If result isn't in queue, the queue will be 
						//   passed through again after the WaitOne tells us that a message has arrived.
						if (helperResultData.requestMessageId == currentRequestMessageId)
						{
							ClientAppLogging.Log(string.Format("Received helper response {0:0} milliseconds after requested action '{1}'. [{2} {3}]", DateTime.UtcNow.Subtract(startTime).TotalMilliseconds, actionName, helperResultData.requestMessageId, helperResultData.action), TraceEventType.Verbose);

							lock (lockHelperResponseQueueChange)
							{
								// The match is removed and the waiter count lowered together under
								// the lock, so the pipe handler never sees one change without the
								// other.
								helperResponseDataQueue.Remove(helperResultData);
								numberOfRequestsWaitingForResponseFromHelper -= 1;
							}

							return helperResultData;
						}
						else
						{
							string skippingMessage = string.Format("Skipping a different helper response {0:0} milliseconds after requested action '{1}'. [{2}, {3}] Expecting [{4}]",
								DateTime.UtcNow.Subtract(startTime).TotalMilliseconds, actionName, helperResultData.requestMessageId, helperResultData.action, currentRequestMessageId);
							ClientAppLogging.Log(skippingMessage, TraceEventType.Warning);
							// skip old messages, but ignore actual messages that are being handled by other threads
							if (numberOfRequestsWaitingForResponseFromHelper == 1)
							{
								lock (lockHelperResponseQueueChange)
								{
									helperResponseDataQueue.Remove(helperResultData);
								}
								// After removing an item the loop stops here and the queue is read
								// again on the next pass.
								break; // break out of foreach and allow outer loop to continue to next available signal
							}
						}
					}
				}
				// The message begins "Request to Helper", so the catch below rethrows this
				// exception rather than wrapping it.
				throw new Exception("Request to Helper timed out");
			}
			catch (Exception ex)
			{
				// Every failure path lowers the waiter count.
				numberOfRequestsWaitingForResponseFromHelper -= 1;
				// Messages starting with "Request to Helper" are rethrown as they are; anything
				// else is wrapped as "Request to Helper failed" with the original as inner
				// exception.
				if (ex.Message.StartsWith("Request to Helper"))
					throw ex;
				throw new Exception("Request to Helper failed", ex);
			}
		}

		/// <summary>
		/// Makes sure the helper is running, then sends the action and data from the Client target
		/// to the Helper target and returns the message id; infoLog gathers startup details that
		/// are written to the error log if anything fails.
		/// </summary>
		public Guid SendMessageToMAPIHelper(string action, string data, object result = null)
		{
			StringBuilder infoLog = new StringBuilder();
			try
			{
				if (StartMAPIHelper(ref infoLog))
				{
					var messageId = ProcessHelper.SendPipeMessage(MAPIHelperPipe, ApplicationConstants.Pipe.Targets.Client, ApplicationConstants.Pipe.Targets.Helper, action, data, result);

					ClientAppLogging.Log(string.Format("Sent request '{0}' to MAPIHelper. MessageID: '{1}'", action, messageId), TraceEventType.Verbose);

					return messageId;
				}
				else
				{
					// A failed start is thrown here and then wrapped by the catch below, so
					// callers always see the same message.
					throw new Exception("SendMessageToMAPIHelper is unable to start helper.");
				}
			}
			catch (Exception ex)
			{
				var sb = new StringBuilder("SendMessageToMAPIHelper is unable to send message to helper.");
				sb.AppendLine(infoLog.ToString());
				ClientAppLogging.Log(sb.ToString(), ex, TraceEventType.Error, 2400009);
				throw new Exception("SendMessageToMAPIHelper is unable to send message to helper.", ex);
			}
		}

		/// <summary>
		/// Reports failure by returning false instead of throwing; startup details are appended to
		/// sb, and on an exception they are logged together with it.
		/// </summary>
		public bool StartMAPIHelper(ref StringBuilder sb)
		{
			sb.AppendLine("Start MAPI64Helper if not running");

			try
			{
				if (MAPI64HelperProcess.startMAPI64Helper(String.Empty, ref sb))
				{
					// Created only once per proxy, so repeated starts reuse the same pipe client
					// and do not attach the handler again.
					if (MAPIHelperPipe == null)
					{
						MAPIHelperPipe = new NamedPipeStreamClient(ApplicationConstants.Pipe.Names.MAPIHelperPipe);
						MAPIHelperPipe.MessageReceived += helperToApp_MessageReceived;
					}
					ClientAppLogging.Log("Ready to handle messages from MAPI64Helper", TraceEventType.Verbose);
					return true;
				}
				sb.AppendLine("StartMAPIHelper failed");
				ClientAppLogging.Log(sb.ToString(), TraceEventType.Error, 2400009);
				return false;
			}
			catch (Exception ex)
			{
				var sb1 = new StringBuilder("Exception in StartMAPIHelper.");
				sb1.AppendLine(sb.ToString());
				ClientAppLogging.Log(sb1.ToString(), ex, TraceEventType.Error, 2400009);
				return false;
			}
		}

		/// <summary>
		/// Decodes each pipe message into an ActionMessage and dispatches on its Action: action
		/// results go to the response queue, progress messages become this proxy's events, and
		/// anything else is logged and dropped.
		/// </summary>
		public void helperToApp_MessageReceived(object sender, MessageEventArgs args)
		{
			{
				try
				{
					var m = (ActionMessage)MessageSerializers.DeserializeMessage(args.Message);

					switch (m.Action)
					{
						case "HelperActionResultData":
							// The result is queued even when no one is waiting, so a later waiter
							// with a matching id can still find it.
							var helperResultData = m.Data.DeserializeFromBase64<HelperActionResultData>();
							lock (lockHelperResponseQueueChange)
							{
								helperResponseDataQueue.Add(helperResultData);
							}

							// If the method calling SendMessageToMAPIHelper and waiting for an action result is waiting, then...
							//  a) release the method by signaling that the action result has been received
							//  b) skip the else and don't try to handle the result because the main caller will do it
							if (numberOfRequestsWaitingForResponseFromHelper > 0)
							{
								Logging.ClientAppLogging.Log(String.Format("Action result message received from helper - {0}", helperResultData.action, helperResultData.requestMessageId), TraceEventType.Verbose);
							}
							else
							{
								Logging.ClientAppLogging.Log("Handle message received from helper when not waiting on a response", TraceEventType.Verbose);
							}
							// Set in both branches, so any waiter wakes and rescans the queue.
							ProcessHelper.HelperWaitHandle.Set();
							break;

						case "MigrationUpdate":
							var updateData = m.Data.DeserializeFromBase64<UpdateArgs>();
							// A null or false NoLog both lead to logging; only true suppresses it.
							if (updateData.NoLog != true)
								Logging.ClientAppLogging.Log(String.Format("MigrationEngineProxy OnUpdate: {0}", updateData.CurrentTask));
							if (OnUpdate != null)
							{
								// Raised directly on the thread that delivered the pipe message;
								// no dispatcher is used here.
								OnUpdate(this, updateData);
							}
							else
								Logging.ClientAppLogging.Log("No OnUpdate event handler", TraceEventType.Error, 7575757);
							break;

						case "MigrationMilestone":
							var milestoneData = m.Data.DeserializeFromBase64<MilestoneArgs>();
							Logging.ClientAppLogging.Log(String.Format("MigrationEngineProxy OnMilestone: {0}", milestoneData.Message));
							if (OnMilestone != null)
								OnMilestone(this, milestoneData);
							else
								Logging.ClientAppLogging.Log("No OnMilestone event handler", TraceEventType.Error, 7575757);
							break;

						case "MigrationCompleted":
							var completedData = m.Data.DeserializeFromBase64<CompletedArgs>();
							Logging.ClientAppLogging.Log(String.Format("MigrationEngineProxy OnMigrationComplete: {0}", completedData.Success ? "Success" : "Error"));
							if (OnMigrationComplete != null)
								OnMigrationComplete(this, completedData);
							else
								Logging.ClientAppLogging.Log("No OnMigrationComplete event handler", TraceEventType.Error, 7575757);
							break;

						case "MigrationError":
							var errorData = m.Data.DeserializeFromBase64<ErrorArgs>();
							Logging.ClientAppLogging.Log(String.Format("MigrationEngineProxy OnError: {0}", errorData.FriendlyMessage));
							if (OnError != null)
								OnError(this, errorData);
							else
								Logging.ClientAppLogging.Log("No OnError event handler", TraceEventType.Error, 7575757);
							break;

						// Unknown actions are logged at Verbose level and dropped.
						default:
							Logging.ClientAppLogging.Log("Unrecognized Message Received from helper - " + m.Action, TraceEventType.Verbose);
							break;
					}
				}
				catch (Exception ex)
				{
					// Any decode or handler exception is logged here, so it does not propagate
					// back to the pipe client.
					Logging.ClientAppLogging.Log("An error occurred while attempting to process an action message in helperToApp_MessageReceived.", ex, TraceEventType.Error, 2400001);
				}

			}
		}
	}
}
