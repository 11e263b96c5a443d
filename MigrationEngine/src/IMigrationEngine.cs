/*
 * Contract for a migration engine that lists profiles and stores, builds, repairs, deletes or
 * defaults profiles, captures data and runs the migration. Most operations report success as a
 * bool and explain failure through a reason parameter. Implementers also carry the progress events
 * of IProgressReporter.
 */
using System;
using System.Collections.Generic;
using GALLANIX.Common.Types;
using BravoTro.MigrationAssistant.ClientFramework;

namespace MigrationEngine
{
    /// <summary>
    /// Any implementation must also expose the four events declared on IProgressReporter.
    /// </summary>
    public interface IMigrationEngine : IProgressReporter
    {
        string GetOutlookVersionViaRedemption();
        /// <summary>
        /// Optional parameters default to true; those defaults are baked into each caller at
        /// compile time.
        /// </summary>
        List<string> GetListOfProfiles(out string defaultProfile, bool skipBravoTroProfiles = true, bool useProfMan = true);
        List<string> GetNamesOfStoresAvailableToMigrateOnProfile(string sourceProfileName, out string strDefaultStoreName,
                                                                 out bool isCurrentProfileInOutlook);
        bool GetActiveProfileFromOutlookSession(out string profileName);
        bool IsBravoTroInvitationInProfile(string sourceProfileName, DateTime asFarBackAsDate, out string storeName);
        bool GetEmailConfigurationReport();
        /// <summary>
        /// The two counts are nullable, so an implementation can leave them without a value while
        /// still returning a size.
        /// </summary>
        double CalculateStoreSize(string profile, string storeName, out int? rulesCount, out int? additionalConnectionsCount);
        /// <summary>
        /// reason is ref, so the caller supplies a starting value that the implementation may keep
        /// or overwrite.
        /// </summary>
        bool CaptureEmailData(string sourceProfileName, EmailData emailData, ref string reason, bool includeAutocompleteItems = true, bool includeSignatures = true);
        bool GetBusinessRules(string sourceProfileName, ref string reason);
        bool MakeProfileDefaultByName(string newDefaultProfileName, ref string reason, ref bool wasAlreadyDefault);
        /// <summary>
        /// Here reason is out, so every implementation must assign it on every return path. The
        /// cache flag is cacheModeOff, the opposite sense of RepairProfileByName's cacheModeOn.
        /// </summary>
        bool CreateProfile(string newProfileName, string userName, string password,
                           string emailAddress, string server, string proxy, bool serverIsConnectionPoint,
                           bool cacheModeOff, string sourceProfileName, out string reason, bool automationIsAlreadyStarted = false);
        bool RepairProfileByName(string repairingProfileName, string userName, string password, string emailAddress,
                                 string server,
                                 string proxy, bool serverIsConnectionPoint,
                                 bool cacheModeOn, out string reason, bool automationIsAlreadyStarted = false,
                                 bool reopenOutlook = true);
        bool DeleteExistingProfileByName(string deleteProfileName, out string reason);
        bool PreMigrationCheck(string destProfileName, string sourceProfileName, string storeToMigrate, string userName, string password, ref string reason);
        bool ValidateDestinationProfile(ref string reason);
        /// <summary>
        /// Both migration methods take a DetailedResults and hand one back to the caller.
        /// </summary>
        DetailedResults NullMigration(DetailedResults detailedResults);
        DetailedResults PerformMigrationScopes(DetailedResults detailedResults);
    }

    public interface IProgressReporter
    {
        /// <summary>
        /// Plain EventHandler events carry no payload beyond EventArgs.
        /// </summary>
        event EventHandler OnUpdate;
        event EventHandler OnMilestone;
        event EventHandler OnMigrationComplete;
        event EventHandler OnError;
    }
}
