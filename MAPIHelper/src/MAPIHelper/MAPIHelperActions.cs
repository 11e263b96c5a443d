/*
 * Runs the helper side of a named-pipe conversation. Messages arriving on a lazily created pipe
 * server are deserialized into action messages and dispatched by action name to a shared, lazily
 * created RedemptionEngine. Each is answered with a HelperActionResultData sent back over the same
 * pipe to the client target. The engine and the pipe are both held in static fields, so everything
 * in the process shares them, and reading either property creates it on first use.
 * InitializeClientHelperPipe must run before any message can arrive, because touching the pipe
 * property is what attaches the receive handler. The Send methods let engine progress, milestone,
 * completion and error events reach the client through the same pipe.
 */
using AsyncPipes;
using CV.GLL.Common;
using MigrationEngine;
using MigrationEngine.Arguments;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Common;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.WebServiceObjects;
using System;
using System.Diagnostics;

namespace MAPIHelper
{
    public class MAPIHelperActions
    {
        #region Private Fields
        /// <summary>
        /// Created on the first read of MigrationEngine and kept for the life of the process;
        /// nothing here resets it.
        /// </summary>
        private static MigrationEngine.RedemptionEngine _migrationEngine;

        /// <summary>
        /// Server for communication from the mapihelper
        /// </summary>
        private static NamedPipeStreamServer _MAPIHelperPipe;
        #endregion

        #region Public Properties
        /// <summary>
        /// Builds the engine with App.appCulture on the first read, so that culture must already be
        /// set by then; every later read returns the same instance.
        /// </summary>
        public static RedemptionEngine MigrationEngine
        {
            get
            {
                if (object.ReferenceEquals(_migrationEngine, null))
                {
                    //Initialize with app Culture
                    _migrationEngine = new RedemptionEngine(App.appCulture);
                }

                return _migrationEngine;
            }
        }
        #endregion


        #region Public Members

        /// <summary>
        /// The pipe is started purely as a side effect of reading PipeName: the first access to
        /// MAPIHelperPipe constructs the server and attaches appToHelper_MessageReceived. Returns
        /// false only if that construction or the log call throws, after logging it; a second call
        /// after success reuses the existing server and changes nothing.
        /// </summary>
        public static bool InitializeClientHelperPipe()
        {
            try
            {
                var helperPipeName = MAPIHelperPipe.PipeName;

                //register for messages from client
                ClientAppLogging.Log(string.Format("Initialize listening for messages to {0}", helperPipeName),
                        TraceEventType.Verbose);

                return true;
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(string.Format("Failed to initialize listening for messages to MAPIHelperPipe"),
                    ex, TraceEventType.Error);

                return false;
            }
        }

        #endregion

        #region Private Members

        /// <summary>
        /// Constructs the server on the first access and hooks the handler exactly once, since
        /// later reads find the field already set. Receiving and every Send method go through this
        /// property, so whichever runs first creates the pipe.
        /// </summary>
        private static NamedPipeStreamServer MAPIHelperPipe
        {
            get
            {
                if (_MAPIHelperPipe == null)
                {
                    _MAPIHelperPipe = new NamedPipeStreamServer(ApplicationConstants.Pipe.Names.MAPIHelperPipe);
                    _MAPIHelperPipe.MessageReceived += appToHelper_MessageReceived;
                }

                return _MAPIHelperPipe;
            }
        }

        /// <summary>
        /// Turns any deserialization failure into a logged error and a null result rather than an
        /// exception.
        /// </summary>
        private static IMessage DeserializeMessage(MessageEventArgs args)
        {
            try
            {
                return MessageSerializers.DeserializeMessage(args.Message);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception deserializing message received from application", ex, TraceEventType.Error, 7575757);
                return null;
            }
        }

        /// <summary>
        /// Handles one incoming message. For every action except ExitDueToSignout it sends exactly
        /// one HelperActionResultData reply, including when processing fails.
        /// </summary>
        private static void appToHelper_MessageReceived(object sender, MessageEventArgs args)
        {
            // Stays "exception" until the message has been read, so a reply sent from the outer
            // catch before that point carries this name; after that it carries the real action
            // name.
            string action = "exception";
            try
            {
                //get message
                var actionMessage = (ActionMessage)DeserializeMessage(args);
                // A null from DeserializeMessage makes this line throw, and a message of another
                // type makes the cast above throw; both go to the outer catch while action is
                // still "exception".
                action = actionMessage.Action;

                ClientAppLogging.Log(string.Format("Message Received by helper: {0} {1}", action, actionMessage.MessageId), TraceEventType.Verbose);

                // The result starts as a failure tied to the request's MessageId, so any branch
                // that never sets success reports failure to the client.
                HelperActionResultData helperActionResultData = new HelperActionResultData(action, actionMessage.MessageId) { success = false };

                try
                {
                    // Stops the helper process and returns before any reply is built or sent, so
                    // the client gets no HelperActionResultData for this action.
                    if (action == "ExitDueToSignout")
                    {
                        ClientAppLogging.Log(string.Format("Exiting MAPIHelper {0}", actionMessage.Data), TraceEventType.Warning);
                        App app = (App)System.Windows.Application.Current;
                        app.StopThisProcess();
                        return;
                    }

                    // Reading the property here creates the engine on first use; the null branch
                    // fills in a failure reason and skips all dispatching.
                    if (object.ReferenceEquals(MigrationEngine, null))
                    {
                        var reason = string.Format("{0} cannot proceed because MigrationEngine is null", action);
                        ClientAppLogging.Log(reason, TraceEventType.Verbose);
                        helperActionResultData.success = false;
                        helperActionResultData.reason = reason;

                        //No migration engine, so skip switch
                    }
                    else if (action == "GetOutlookVersionViaRedemption")
                    {
                        // This action is handled before client migration data is loaded, so it
                        // does not depend on that refresh; its own catch puts the exception
                        // message into the reason.
                        try
                        {
                            ClientAppLogging.Log(string.Format("GetOutlookVersionViaRedemption"), TraceEventType.Verbose);

                            helperActionResultData.strValue1 = MigrationEngine.GetOutlookVersionViaRedemption();

                            helperActionResultData.success = true;
                            helperActionResultData.reason = "";
                        }
                        catch (Exception ex)
                        {
                            ClientAppLogging.Log("Exception in GetOutlookVersionViaRedemption", ex, TraceEventType.Error, 7575757);
                            helperActionResultData.reason = "Exception in GetOutlookVersionViaRedemption. " + ex.Message;
                            helperActionResultData.success = false;
                        }
                    }
                    else
                    {
                        // Every remaining action, including unknown ones, refreshes client
                        // migration data first, so a failure there reaches the surrounding catch
                        // before the switch runs.
                        ClientAppLogging.Log(string.Format("Load migration data: {0}", action), TraceEventType.Verbose);

                        //Load the client migration data that was just received or ask for it again if need
                        var clientMigrationData = ClientOperations.RefreshClientMigrationDataInMemory;
                        // These settings supply the profile, credential and server values used by
                        // CreateProfile, GetBusinessRules, PreMigrationCheck and RepairProfile,
                        // rather than the message Data.
                        var configurationSettings = clientMigrationData.MigrationSettings.ConfigurationSettings;

                        ClientAppLogging.Log(string.Format("Handle message by helper: {0}", action), TraceEventType.Verbose);

                        switch (action)
                        {
                            case "CalculateStoreSize":
                                {
                                    // Data is expected to hold <profile>…</profile> and
                                    // <store>…</store>. For
                                    // "<profile>Outlook</profile><store>Mailbox</store>" the
                                    // profile start is 0 + 9 = 9 and its length is 16 - 9 = 7,
                                    // giving "Outlook"; the store works out to 33 and 7, giving
                                    // "Mailbox". A missing tag skews the offsets, and when they
                                    // fall outside the string Substring throws and the surrounding
                                    // catch reports failure.
                                    var index1 = actionMessage.Data.IndexOf("<profile>") + "<profile>".Length;
                                    var length1 = actionMessage.Data.IndexOf("</profile>") - index1;
                                    var index2 = actionMessage.Data.IndexOf("<store>") + "<store>".Length;
                                    var length2 = actionMessage.Data.IndexOf("</store>") - index2;

                                    string profileNameForCache = actionMessage.Data.Substring(index1, length1);
                                    string storeNameForCache = actionMessage.Data.Substring(index2, length2);

                                    int? rulesCount;
                                    int? additionalConnectionsCount;
                                    // The size comes back as a double and the two counts as
                                    // nullable out values, which are passed to the client as they
                                    // are, null included.
                                    helperActionResultData.doubleValue1 = MigrationEngine.CalculateStoreSize(profileNameForCache, storeNameForCache, out rulesCount, out additionalConnectionsCount);
                                    helperActionResultData.intValue1 = rulesCount;
                                    helperActionResultData.intValue2 = additionalConnectionsCount;

                                    helperActionResultData.success = true;
                                    helperActionResultData.reason = "";
                                }
                                break;
                            case "CaptureEmailData":
                                {
                                    string sourceProfileName = actionMessage.Data;
                                    var emailData = PersistedClientData.GetEmailData();
                                    // Data is the source profile name here; the reason is filled
                                    // by reference, and the captured email data is written to file
                                    // only when the capture succeeds.
                                    helperActionResultData.success = MigrationEngine.CaptureEmailData(sourceProfileName, emailData, ref helperActionResultData.reason, true, true);
                                    if (helperActionResultData.success)
                                        emailData.SaveDataToFile();
                                }
                                break;
                            case "CreateProfile":
                                // Every profile value comes from the stored configuration
                                // settings; the connection-point flag is derived from ServerURL.
                                helperActionResultData.success = MigrationEngine.CreateProfile(
                                    configurationSettings.ProfileName,
                                    configurationSettings.UserName365,
                                    configurationSettings.Password365,
                                    configurationSettings.EmailAddress365,
                                    configurationSettings.ServerURL,
                                    configurationSettings.ProxyServer,
                                    ClientAutodiscover.ServerIsConnectionPoint(configurationSettings.ServerURL),
                                    configurationSettings.CacheModeOff,
                                    configurationSettings.SourceProfileName,
                                    out helperActionResultData.reason,
                                    false);
                                break;
                            case "DeleteExistingProfile":
                                {
                                    string profileName = actionMessage.Data;
                                    // The engine's out message becomes the reply's reason whether
                                    // or not the delete succeeds.
                                    helperActionResultData.success = MigrationEngine.DeleteExistingProfileByName(profileName, out helperActionResultData.reason);
                                }
                                break;
                            case "GetActiveProfileFromOutlookSession":
                                // The active profile name travels back to the client in strValue1.
                                helperActionResultData.success = MigrationEngine.GetActiveProfileFromOutlookSession(out helperActionResultData.strValue1);
                                break;
                            case "GetBusinessRules":
                                helperActionResultData.success = MigrationEngine.GetBusinessRules(configurationSettings.SourceProfileName, ref  helperActionResultData.reason);
                                break;
                            case "GetEmailConfigurationReport":
                                helperActionResultData.success = MigrationEngine.GetEmailConfigurationReport();
                                break;
                            case "GetListOfProfiles":
                                try
                                {
                                    string stringDataFromClient = actionMessage.Data;
                                    if (string.IsNullOrEmpty(stringDataFromClient))
                                        stringDataFromClient = "";
                                    // Data is a free-form flag string, and each option is on when
                                    // its name appears anywhere in it.
                                    // "useProfMan;skipBravoTroProfiles" turns both on, and null or
                                    // empty Data, normalized to "" above so Contains cannot throw,
                                    // turns both off.
                                    bool useProfMan = stringDataFromClient.Contains("useProfMan");
                                    bool skipBravoTroProfiles = stringDataFromClient.Contains("skipBravoTroProfiles");

                                    // The profile list goes into stringList and the engine's extra
                                    // out string into strValue1.
                                    helperActionResultData.stringList = MigrationEngine.GetListOfProfiles(out helperActionResultData.strValue1, skipBravoTroProfiles, useProfMan);
                                    helperActionResultData.success = true;
                                    helperActionResultData.reason = "";
                                }
                                catch (Exception ex)
                                {
                                    // The reply's reason leaves out the exception message, which
                                    // appears only in the log.
                                    ClientAppLogging.Log("Exception in GetListOfProfiles.", ex, TraceEventType.Error, 7575757);
                                    helperActionResultData.reason = "Exception in GetListOfProfiles.";
                                    helperActionResultData.success = false;
                                }
                                break;
                            case "GetNamesOfStoresAvailableOnProfile":
                                {
                                    bool isCurrentProfileInOutlook = false;
                                    string stringdataFromClient = actionMessage.Data;
                                    try
                                    {
                                        helperActionResultData.stringList = MigrationEngine.GetNamesOfStoresAvailableToMigrateOnProfile(stringdataFromClient, out helperActionResultData.strValue1, out isCurrentProfileInOutlook);
                                        helperActionResultData.boolValue1 = isCurrentProfileInOutlook;
                                        helperActionResultData.success = true;
                                        helperActionResultData.reason = "";
                                    }
                                    catch (Exception ex)
                                    {
                                        // boolValue1 stays false unless the engine assigned the
                                        // out value before throwing, and the exception message
                                        // becomes the reason.
                                        helperActionResultData.boolValue1 = isCurrentProfileInOutlook;
                                        helperActionResultData.success = false;
                                        helperActionResultData.reason = ex.Message;
                                    }
                                }
                                break;
                            case "IsBravoTroInvitationInProfile":
                                {
                                    string profileName = actionMessage.Data;
                                    helperActionResultData.success = MigrationEngine.IsBravoTroInvitationInProfile(profileName, DateTime.MinValue, out helperActionResultData.strValue1);
                                }
                                break;
                            case "MakeProfileDefault":
                                {
                                    bool wasAlreadyDefault = false;
                                    string profileName = actionMessage.Data;
                                    helperActionResultData.success = MigrationEngine.MakeProfileDefaultByName(profileName, ref helperActionResultData.reason, ref wasAlreadyDefault);
                                    // Returned so the client knows whether the profile was already
                                    // the default.
                                    helperActionResultData.boolValue1 = wasAlreadyDefault;
                                }
                                break;
                            case "PreMigrationCheck":
                                {
                                    // Check if passed in profile name is the same as assumed.
                                    string passedInProfileName = actionMessage.Data;
                                    // A mismatch is only logged: the check still runs with the
                                    // passed-in name, while the source values come from
                                    // configuration. A null stored ProfileName makes Equals throw,
                                    // and the catch below reports failure.
                                    if (!configurationSettings.ProfileName.Equals(passedInProfileName))
                                    {
                                        var info1 = $"Note: the profile '{passedInProfileName}' being pre-checked is different than the one last created '{configurationSettings.ProfileName}'";
                                        ClientAppLogging.Log(info1, TraceEventType.Warning);
                                    }

                                    helperActionResultData.success = MigrationEngine.PreMigrationCheck(
                                        passedInProfileName, 
                                        configurationSettings.SourceProfileName, 
                                        configurationSettings.SourceStoreName, 
                                        configurationSettings.SourceUserName, 
                                        configurationSettings.SourcePassword, 
                                        ref  helperActionResultData.reason);
                                }
                                break;
                            case "PerformMigrationScopes":
                                // Runs with a fresh DetailedResults and reports success whenever
                                // the call returns; an exception goes to the catch below.
                                helperActionResultData.detailedResultsDict = MigrationEngine.PerformMigrationScopes(new GALLANIX.Common.Types.DetailedResults());
                                helperActionResultData.success = true;
                                helperActionResultData.reason = "";
                                break;
                            case "RepairProfile":
                                {
                                    // Unlike CreateProfile, this call passes the negation of
                                    // CacheModeOff, so a change to that setting's meaning affects
                                    // the two calls in opposite ways.
                                    helperActionResultData.success = MigrationEngine.RepairProfileByName(
                                        configurationSettings.ProfileName,
                                        configurationSettings.UserName365,
                                        configurationSettings.Password365,
                                        configurationSettings.EmailAddress365,
                                        configurationSettings.ServerURL,
                                        configurationSettings.ProxyServer,
                                        ClientAutodiscover.ServerIsConnectionPoint(configurationSettings.ServerURL),
                                        !configurationSettings.CacheModeOff,
                                        out  helperActionResultData.reason,
                                        false,
                                        true);
                                }
                                break;
                            case "ValidateDestinationProfile":
                                helperActionResultData.success = MigrationEngine.ValidateDestinationProfile(ref helperActionResultData.reason);
                                break;
                            default:
                                // Unknown actions get here only after migration data has loaded,
                                // and receive a failure reply that names the action.
                                var reason = "Unrecognized action received from client - " + action;
                                ClientAppLogging.Log(reason, TraceEventType.Warning);
                                helperActionResultData.success = false;
                                helperActionResultData.reason = reason;
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches anything thrown while loading data or dispatching, and keeps the
                    // MessageId-tagged result so the reply still matches the request.
                    var reason = @"An error occurred while attempting to process an action message.";
                    ClientAppLogging.Log(reason, ex, TraceEventType.Error, 2400001);
                    helperActionResultData.reason = reason + "Exception: " + ex.Message;
                    helperActionResultData.success = false;
                }

                // Reached by every action except ExitDueToSignout, whether it succeeded or failed,
                // so the client can always close out its request.
                ClientAppLogging.Log(string.Format("{0} action handled and response sent: {1}",
                    action, helperActionResultData.success ? "successful" : "failed"), TraceEventType.Verbose);

                //send response
                SendHelperActionResultData(action, helperActionResultData);
            }
            catch (Exception ex)
            {
                // Reached when the message cannot be read or a step outside the inner catch
                // throws. A new result with a random Guid is sent because no request id is
                // available from the message here.
                var reason = @"An error occurred while attempting to process an action message.";
                ClientAppLogging.Log(reason, ex, TraceEventType.Error, 2400001);
                HelperActionResultData helperActionResultData = new HelperActionResultData("Exception", Guid.NewGuid());
                helperActionResultData.reason = reason + "Exception: " + ex.Message;
                helperActionResultData.success = false;

                SendHelperActionResultData(action, helperActionResultData);
            }

        }

        //Send Client messages after an action so the client knows it is finished.Include if the action was successfull, and message describing why it wasn't successful 
        private static void SendHelperActionResultData(string action, HelperActionResultData helperActionResultData)
        {
            try
            {
                // Setting action here means the reply always carries the caller's action name,
                // replacing the "Exception" name given to results built in the outer catch.
                helperActionResultData.action = action;
                var jsonstring = helperActionResultData.SerializeToBase64();
                // Sent from the helper target to the client target with message type
                // HelperActionResultData. A send failure is logged and swallowed, so the client
                // then receives nothing for that action.
                ProcessHelper.SendPipeMessage(MAPIHelperPipe,
                         ApplicationConstants.Pipe.Targets.Helper,
                         ApplicationConstants.Pipe.Targets.Client,
                         @"HelperActionResultData", jsonstring);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(@"Unable to send helperActionResultData", ex, TraceEventType.Error, 7575757);
            }
        }

        #region Update Events
        //Send Client migration progress updates
        public static void SendHelperMigrationUpdate(UpdateArgs updateArgs)
        {
            try
            {
                // Engine progress updates are serialized and sent with message type
                // MigrationUpdate; if no earlier call has touched the pipe, this creates it.
                var jsonstring = updateArgs.SerializeToBase64();
                ProcessHelper.SendPipeMessage(MAPIHelperPipe,
                         ApplicationConstants.Pipe.Targets.Helper,
                         ApplicationConstants.Pipe.Targets.Client,
                         @"MigrationUpdate", jsonstring);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(@"MAPIHelper Unable to send MigrationUpdate", ex, TraceEventType.Error, 7575757);
            }
        }

        //Send Client migration milestones
        public static void SendHelperMigrationMilestone(MilestoneArgs milestoneArgs)
        {
            try
            {
                // Milestones follow the same pattern with message type MigrationMilestone; a
                // failure only produces a log entry.
                var jsonstring = milestoneArgs.SerializeToBase64();
                ProcessHelper.SendPipeMessage(MAPIHelperPipe,
                         ApplicationConstants.Pipe.Targets.Helper,
                         ApplicationConstants.Pipe.Targets.Client,
                         @"MigrationMilestone", jsonstring);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(@"MAPIHelper Unable to send MigrationMilestone", ex, TraceEventType.Error, 7575757);
            }
        }

        //Send Client a message when the migration is complete
        public static void SendHelperMigrationComplete(CompletedArgs completedArgs)
        {
            try
            {
                // Completion is sent with message type MigrationCompleted; if the send fails, the
                // client is never told the migration finished.
                var jsonstring = completedArgs.SerializeToBase64();
                ProcessHelper.SendPipeMessage(MAPIHelperPipe,
                         ApplicationConstants.Pipe.Targets.Helper,
                         ApplicationConstants.Pipe.Targets.Client,
                         @"MigrationCompleted", jsonstring);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(@"MAPIHelper Unable to send MigrationCompleted", ex, TraceEventType.Error, 7575757);
            }
        }

        //Send Client migration errors
        public static void SendHelperMigrationError(ErrorArgs errorArgs)
        {
            try
            {
                // Engine errors are sent with message type MigrationError; a failure to send is
                // logged and not raised to the engine.
                var jsonstring = errorArgs.SerializeToBase64();
                ProcessHelper.SendPipeMessage(MAPIHelperPipe,
                         ApplicationConstants.Pipe.Targets.Helper,
                         ApplicationConstants.Pipe.Targets.Client,
                         @"MigrationError", jsonstring);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(@"MAPIHelper Unable to send MigrationError", ex, TraceEventType.Error, 7575757);
            }
        }
        #endregion
        #endregion
    }
}
