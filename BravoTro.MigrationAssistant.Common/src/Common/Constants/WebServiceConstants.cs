/*
 * Defines the shared vocabulary for messages exchanged with the web service: message-type strings,
 * numbered action identifiers with display descriptions, action status strings and error codes.
 * Each action is its own nested class that pairs a const integer ID with a Description string.
 * GetActionName maps an ID back to a fixed name by switching over those constants. Action IDs run
 * from 0 to 31, with -1 set apart for error reports. No method here keeps state, and GetActionName
 * reads only the const IDs.
 */
namespace BravoTro.MigrationAssistant.Common.Constants
{
    public static class WebServiceConstants
    {

        /// <summary>
        /// String tags for the kind of message being sent; each value is the same text as its
        /// member name.
        /// </summary>
        public static class MessageType
        {
            public static string Error = "Error";
            public static string Settings = "Settings";
            public static string Actions = "Actions";
            public static string Confirmation = "Confirmation";
        }

        /// <summary>
        /// Groups one nested class per action. Adding an action takes a new nested class and a
        /// matching case in GetActionName; without the case, its ID falls through to "Unknown".
        /// </summary>
        public static class Actions
        {
            /// <summary>
            /// Turns a numeric action ID into the action's name by matching it against each nested
            /// class's const ID. The returned text is a literal written in each case, not read from
            /// the class, so renaming a class leaves the returned string unchanged. Example: 5
            /// matches MigrateProfile.ID and returns "MigrateProfile"; -1 matches ReportError.ID
            /// and returns "ReportError"; 32 or any other unlisted number reaches default and
            /// returns "Unknown".
            /// </summary>
            public static string GetActionName(int iActionId)
            {
                try
                {
                    // Case labels must be compile-time constants, so each ID has to stay const.
                    // Two actions sharing an ID would fail to compile here as a duplicate case
                    // label.
                    switch (iActionId)
                    {
                        case ReportError.ID:
                            return "ReportError";
                        case ClientReady.ID:
                            return "ClientReady";
                        case DelayPolling.ID:
                            return "DelayPolling";
                        case RequestInventory.ID:
                            return "RequestInventory";
                        case SetupProfile.ID:
                            return "SetupProfile";
                        case DeleteProfile.ID:
                            return "DeleteProfile";
                        case MigrateProfile.ID:
                            return "MigrateProfile";
                        case UpdateApplication.ID:
                            return "UpdateApplication";
                        case ChangePollingInterval.ID:
                            return "ChangePollingInterval";
                        case RestartClient.ID:
                            return "RestartClient";
                        case ResumeMigration.ID:
                            return "ResumeMigration";
                        case MeasureBandwidth.ID:
                            return "MeasureBandwidth";
                        case PreMigrationCheck.ID:
                            return "PreMigrationCheck";
                        case DisplayMessageOnClient.ID:
                            return "DisplayMessageOnClient";
                        case RetrieveLogs.ID:
                            return "RetrieveLogs";
                        case InstallMSI.ID:
                            return "InstallMSI";
                        case ClearActionQueue.ID:
                            return "ClearActionQueue";
                        case GetBusinessRules.ID:
                            return "GetBusinessRules";
                        case GetProfileSelection.ID:
                            return "GetProfileSelection";
                        case RevertToOriginalProfile.ID:
                            return "RevertToOriginalProfile";
                        case RepairProfile.ID:
                            return "RepairProfile";
                        case UpdateMigrationData.ID:
                            return "UpdateMigrationData";
                        case GetEmailConfiguration.ID:
                            return "GetEmailConfiguration";
                        case SignOutUser.ID:
                            return "SignOutUser";
                        case RequestUserSignIn.ID:
                            return "RequestUserSignIn";
                        case VerifyAutodiscover.ID:
                            return "VerifyAutodiscover";
                        case RequestUserDestPassword.ID:
                            return "RequestUserDestPassword";
                        case SetAutodiscoverRegistryKeys.ID:
                            return "SetAutodiscoverRegistryKeys";
                        case ResetAutodiscoverRegistryKeys.ID:
                            return "ResetAutodiscoverRegistryKeys";
                        case SetOffice2013C2RRegistryKeys.ID:
                            return "SetOffice2013C2RRegistryKeys";
                        case RetrieveUserEmailPassword.ID:
                            return "RetrieveUserEmailPassword";
                        case SetUseLocalCredentialsRegistryKeys.ID:
                            return "SetUseLocalCredentialsRegistryKeys";
                        case ResetUseLocalCredentialsRegistryKeys.ID:
                            return "ResetUseLocalCredentialsRegistryKeys";
                        // Reached for every ID other than -1 and 0 through 31.
                        default:
                            return "Unknown";
                    }
                }
                catch
                {
                    return "Invalid Actionid";
                }
            }

            /// <summary>
            /// ID 0 starts the run of action IDs, which continues consecutively up to 31 through
            /// the classes below.
            /// </summary>
            public static class ClientReady
            {
                /// <summary>
                /// Because ID is const, its value is copied into the code that uses it when that
                /// code is compiled. Changing a number therefore means rebuilding every assembly
                /// that references it.
                /// </summary>
                public const int ID = 0;
                /// <summary>
                /// Descriptions are free text meant for people. GetActionName does not read them;
                /// it returns its own literal names.
                /// </summary>
                public static string Description = "Client is ready for action";
            }

            public static class DelayPolling
            {
                public const int ID = 1;
                public static string Description = "Delay polling";
            }

            /// <summary>
            /// The description ties this action to the inventory posting method, so the client
            /// answers it by sending PC information rather than by changing local state.
            /// </summary>
            public static class RequestInventory
            {
                public const int ID = 2;
                public static string Description = "Send PC information via Post inventory method";
            }

            /// <summary>
            /// SetupProfile (3) and DeleteProfile (4) are separate IDs, so creating and removing a
            /// profile are requested as distinct actions.
            /// </summary>
            public static class SetupProfile
            {
                public const int ID = 3;
                public static string Description = "Setup profile in Outlook";
            }

            public static class DeleteProfile
            {
                public const int ID = 4;
                public static string Description = "Delete profile in Outlook";
            }

            public static class MigrateProfile
            {
                public const int ID = 5;
                public static string Description = "Migrate mail to new profile";
            }

            public static class UpdateApplication
            {
                public const int ID = 6;
                public static string Description = "Update/Uninstall SKOA";
            }

            public static class ChangePollingInterval
            {
                public const int ID = 7;
                public static string Description = "Change polling interval";
            }

            public static class RestartClient
            {
                public const int ID = 8;
                public static string Description = "Restart Client";
            }

            public static class ResumeMigration
            {
                public const int ID = 9;
                public static string Description = "Resume Migration";
            }

            public static class MeasureBandwidth
            {
                public const int ID = 10;
                public static string Description = "Measure Bandwidth";
            }

            public static class PreMigrationCheck
            {
                public const int ID = 11;
                public static string Description = "Pre-migration Check";
            }

            public static class DisplayMessageOnClient
            {
                public const int ID = 12;
                public static string Description = "Display Message On Client";
            }

            public static class RetrieveLogs
            {
                public const int ID = 13;
                public static string Description = "Retrieve Logs";
            }

            public static class InstallMSI
            {
                public const int ID = 14;
                public static string Description = "Install MSI";
            }

            public static class ClearActionQueue
            {
                public const int ID = 15;
                public static string Description = "Clear Action Queue";
            }

            public static class GetBusinessRules
            {
                public const int ID = 16;
                public static string Description = "Get Business Rules";
            }

            public static class GetProfileSelection
            {
                public const int ID = 17;
                public static string Description = "GetProfileSelection";
            }

            public static class RevertToOriginalProfile
            {
                public const int ID = 18;
                public static string Description = "RevertToOriginalProfile";
            }

            public static class RepairProfile
            {
                public const int ID = 19;
                public static string Description = "RepairProfile";
            }

            public static class UpdateMigrationData
            {
                public const int ID = 20;
                public static string Description = "UpdateMigrationData";
            }

            public static class GetEmailConfiguration
            {
                public const int ID = 21;
                public static string Description = "Get Email Configuration";
            }

            public static class SignOutUser
            {
                public const int ID = 22;
                public static string Description = "Sign Out User";
            }

            public static class RequestUserSignIn
            {
                public const int ID = 23;
                public static string Description = "Request User Sign In";
            }

            public static class VerifyAutodiscover
            {
                public const int ID = 24;
                public static string Description = "Verify Autodiscover";
            }

            public static class RequestUserDestPassword
            {
                public const int ID = 25;
                /// <summary>
                /// This description names a prompt as the source of the destination password.
                /// RetrieveUserEmailPassword (ID 29) has its own ID and a description naming a
                /// different source.
                /// </summary>
                public static string Description = "Request User Destination Password via Prompt";
            }

            public static class SetAutodiscoverRegistryKeys
            {
                public const int ID = 26;
                public static string Description = "Set Autodiscover Registry Keys";
            }

            /// <summary>
            /// Reset counterpart of SetAutodiscoverRegistryKeys (ID 26). Setting and resetting have
            /// separate IDs, so each maps to its own name.
            /// </summary>
            public static class ResetAutodiscoverRegistryKeys
            {
                public const int ID = 27;
                public static string Description = "Reset Autodiscover Registry Keys";
            }

            public static class SetOffice2013C2RRegistryKeys
            {
                public const int ID = 28;
                public static string Description = "Set Office 2013 C2R Registry Keys";
            }

            public static class RetrieveUserEmailPassword
            {
                public const int ID = 29;
                public static string Description = "Retrieve User Email Password via CredMgr";
            }

            public static class SetUseLocalCredentialsRegistryKeys
            {
                public const int ID = 30;
                public static string Description = "Set UseLocalCredential Registry Keys";
            }

            /// <summary>
            /// Reset counterpart of SetUseLocalCredentialsRegistryKeys (ID 30), and the highest
            /// action ID.
            /// </summary>
            public static class ResetUseLocalCredentialsRegistryKeys
            {
                public const int ID = 31;
                public static string Description = "Reset UseLocalCredential Registry Keys";
            }

            /// <summary>
            /// Declared last but numbered -1, outside the 0–31 range of the other actions. It is
            /// matched first in the switch, but case order does not change any result because every
            /// label is distinct.
            /// </summary>
            public static class ReportError
            {
                public const int ID = -1;
                public static string Description = "Report Application Error";
            }

            /// <summary>
            /// Text statuses for an action's outcome, kept separate from the numeric action IDs;
            /// each value is the same text as its member name.
            /// </summary>
            public static class ActionStatus
            {
                public static string Completed = "Completed";
                public static string Failed = "Failed";
                public static string Pending = "Pending";
                public static string Ignored = "Ignored";
            }
        }
        /// <summary>
        /// Holds one text for an unclassified error and one numeric code for a failed
        /// authentication. Both are const, so every caller gets these values fixed in at compile
        /// time.
        /// </summary>
        public static class ErrorCodes
        {
            public const string UnknownError = "Unknow Error";
            public const int AuthenticationFailCode = 1000;
        }
    }
}
