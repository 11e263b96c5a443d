/*
 * Lists the mail stores in a named MAPI profile through a Redemption RDO session and offers only
 * some of them as migration choices. Each offered store is labelled "name [type]", and for PST and
 * BCM stores the label is refined by matching them against the profile's POP and HTTP accounts.
 * Several static helpers classify stores and accounts as IMAP, MAPI, Exchange or delegate; most of
 * them catch COM errors, log them and return false. Destination-profile validation runs a fixed
 * chain of checks against freshly reloaded migration settings and stops at the first one that
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Domain;
using ProfMan;
using Redemption;
using Logging = BravoTro.MigrationAssistant.Helpers.Logging;
using ClientFramework = BravoTro.MigrationAssistant.ClientFramework;

namespace MigrationEngine
{
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        /// <summary>
        /// Get the list of stores within the profile by name.
        /// </summary>
        public List<string> GetNamesOfStoresAvailableToMigrateOnProfile(string sourceProfileName, out string strDefaultStoreName, out bool isCurrentProfileInOutlook)
        {
            // The out values get defaults before anything can throw. isCurrentProfileInOutlook is
            // never set anywhere else in this method, so callers always receive false.
            isCurrentProfileInOutlook = false;
            strDefaultStoreName = string.Empty;

            // A fresh session is created for this call only. It is logged off and released after
            // the store loop.
            RDOSession session = RedemptionLoader.new_RDOSession();
            bool sessionNeedsLogoff = false;

            try
            {
                Logging.ClientAppLogging.Log("Logon to source session", System.Diagnostics.TraceEventType.Verbose, 0);
                // This flag is what allows the logoff at the end of the method. If Logon throws,
                // the method exits through the rethrow below, so the flag has no effect in that
                // case.
                sessionNeedsLogoff = true;
                session.MAPITimeoutShort = false;
                // Type.Missing fills the optional COM Logon parameters, so only the profile name
                // is passed.
                session.Logon(sourceProfileName, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            }
            catch (Exception exOuter)
            {
                Logging.ClientAppLogging.Log(string.Format("GetNamesOfStoresAvailableToMigrateOnProfile attempt to login to profile session for profile '{0}' failed", sourceProfileName), exOuter, System.Diagnostics.TraceEventType.Error, 7575757);
                // A logon failure is logged with its event id and rethrown, so the caller gets the
                // exception and no store listing happens.
                throw exOuter;
            }

            List<string> result = new List<string>();
            try
            {
                // The default-store lookup has its own try. If it fails, strDefaultStoreName stays
                // empty and the listing below still runs.
                RDOStore defaultStore = SafeGetDefaultStore(session.Stores);
                if (defaultStore != null)
                {
                    strDefaultStoreName = SafeGetStoreName(defaultStore);
                    Logging.ClientAppLogging.Log(string.Format("FYI, Default store on profile: '{0}' = '{1}'", sourceProfileName, strDefaultStoreName), System.Diagnostics.TraceEventType.Verbose, 0);
                }
                else
                {
                    Logging.ClientAppLogging.Log(string.Format("FYI, No default store on profile: '{0}'", sourceProfileName), System.Diagnostics.TraceEventType.Verbose, 0);
                }
            }
            catch (Exception)
            {
                // ignore exception while looking for the Default Store name
            }
            // The Stores collection is read again here, separately from the default-store lookup
            // above.
            RDOStores stores = session.Stores;
            Logging.ClientAppLogging.Log(string.Format("List the stores on profile: '{0}' ({1} stores)", sourceProfileName, stores.Count), System.Diagnostics.TraceEventType.Verbose, 0);
            // Redemption collections are indexed from 1, so the loop runs from 1 to Count
            // inclusive.
            for (int i = 1; i <= stores.Count; i++)
            {
                try
                {
                    // The kind starts as skUnknown and is overwritten through the ref parameter
                    // when the name lookup succeeds.
                    TxStoreKind storeKind = TxStoreKind.skUnknown;
                    RDOStore store = stores[i];
                    string storeName = SafeGetStoreNameAndKind(store, ref storeKind);
                    
                    Logging.ClientAppLogging.Log(string.Format("Store[{0:0}] {1} is of type :{2}",i,storeName,storeKind), System.Diagnostics.TraceEventType.Verbose, 0);
                    // A store whose name equals ExceptionInStore or ExchangePrimaryStore is not
                    // considered at all, but it is still released below.
                    if ((storeName!=ExceptionInStore) && (storeName!=ExchangePrimaryStore))
                    {
                        Logging.ClientAppLogging.Log(string.Format("Consider the store '{0}'", storeName), System.Diagnostics.TraceEventType.Verbose, 0);
                        
                        // Branch order matters. BCM, public folder, IMAP and delegate stores are
                        // excluded, and every other kind is offered. IMAP is tested before the
                        // delegate check, so a store flagged by both is logged as IMAP.
                        if (storeKind == TxStoreKind.skBCM)
                        {
                            Logging.ClientAppLogging.Log(string.Format("The store '{0}' is a Business Connection Manager, so it will not be offered as a migration store choice", storeName), System.Diagnostics.TraceEventType.Verbose, 0);
                        }
                        else if (storeKind == TxStoreKind.skPublicFolders)
                        {
                            Logging.ClientAppLogging.Log(string.Format("The store '{0}' is a PublicFolder, so it will not be offered as a migration store choice", storeName), System.Diagnostics.TraceEventType.Verbose, 0);
                        }
                        else if (IsIMAPStore(store, storeKind, storeName))
                        {
                            Logging.ClientAppLogging.Log(string.Format("The store '{0}' is IMAP, so it will not be offered as a migration store choice", storeName), System.Diagnostics.TraceEventType.Verbose, 0);
                        }    
                        else if (storeKind == TxStoreKind.skDelegateExchangeMailbox)
                        {
                            Logging.ClientAppLogging.Log(string.Format("The store '{0}' is a SharedMailbox, so it will not be offered as a migration store choice", storeName), System.Diagnostics.TraceEventType.Verbose, 0);
                        }    
                        else if (storeKind == TxStoreKind.skUnknown)
                        {
                            // An unknown-kind store is offered just like the default branch, but
                            // the log entry is written at Verbose level instead of Information.
                            string decoratedName = CreateStoreName(session, store, storeKind, storeName);
                            result.Add(decoratedName);
                            Logging.ClientAppLogging.Log(string.Format("The store '{0}' is an skUnknown, so it will be offered as a migration store choice", decoratedName), System.Diagnostics.TraceEventType.Verbose, 0);
                        }
                        else
                        {
                            // Example: a PST store named "Archive" with no matching POP or HTTP
                            // account is added as "Archive [PST Store]".
                            string decoratedName = CreateStoreName(session, store, storeKind, storeName);
                            result.Add(decoratedName);
                            Logging.ClientAppLogging.Log(string.Format("The store '{0}' '{1}' will be offered as a migration store choice", decoratedName, storeKind.ToString()), System.Diagnostics.TraceEventType.Information, 0);
                        }
                    }
                    SafeReleaseComObject(store);
                }
                catch (Exception exInner)
                {
                    // A failure on one store is logged with its index, and the loop moves on to
                    // the next index. The other stores can still be offered.
                    Logging.ClientAppLogging.Log(string.Format("Exception in GetNamesOfStoresAvailableToMigrateOnProfile for store '{0:0}' on profile '{1}'",i, sourceProfileName), exInner, System.Diagnostics.TraceEventType.Error, 2000201);
                }
            }

            if ((session != null) && (sessionNeedsLogoff))
            {
                // The helper's return value is assigned back to session.
                session = SafeLogOffAndReleaseSession(session, "GetNamesOfStoresAvailableToMigrateOnProfile");
            }

            // The list may be empty, for example if every store was filtered out or every store
            // threw.
            return result;
        }

        /// <summary>
        /// This overload takes only the store and recomputes its name and kind, so the label
        /// matches what the listing loop would produce.
        /// </summary>
        private string CreateStoreName(RDOSession session, RDOStore store)
        {
            TxStoreKind storeKind = TxStoreKind.skUnknown;
            // force call to SafeGetStoreNameAndKind to ensure that we have stripped the
            // format value into the StoreKind value
            string storeName = SafeGetStoreNameAndKind(store, ref storeKind);
            return CreateStoreName(session, store, storeKind, storeName);
        }
        /// <summary>
        /// Maps a store kind to a display label. Any kind not handled in the switch keeps the enum
        /// member's name from ToString.
        /// </summary>
        private string CreateStoreName(RDOSession session, RDOStore store, TxStoreKind storeKind, string storeName)
        {
            string typeName = storeKind.ToString();
            bool mapiConnectionsMustMatch = false;
            switch (storeKind)
            {
                case TxStoreKind.skBCM:
                    typeName = "BCM Store";
                    // Only BCM and PST stores set mapiConnectionsMustMatch, so only they go
                    // through account matching.
                    mapiConnectionsMustMatch = true;
                    break;
                case TxStoreKind.skPstAnsi:
                case TxStoreKind.skPstUnicode:
                    typeName = "PST Store";
                    mapiConnectionsMustMatch = true;
                    break;
                case TxStoreKind.skPublicFolders:
                    typeName = "Public Folders";
                    break;
                 case TxStoreKind.skPrimaryExchangeMailbox:
                    typeName = "Exchange";
                    break;
                 case TxStoreKind.skEAS:
                    typeName = "Exchange ActiveSync";
                    break;
                 case TxStoreKind.skDelegateExchangeMailbox:
                    typeName = "Shared Mailbox";
                    break;
                 case TxStoreKind.skIMAP4:
                    typeName = "IMAP4";
                    break;
                 case TxStoreKind.skHotmail:
                    typeName = "Hotmail";
                    break;
                 case TxStoreKind.skUnknown:
                    typeName = "Unknown Type";
                    break;
            }
            // With a null session no matching is done. The bool returned by HasMatchingConnections
            // is ignored; only its change to typeName through ref is used.
            if ((session != null) && mapiConnectionsMustMatch)
            {
                HasMatchingConnections(session, store, ref typeName);
            }
            // Example: a PST store "Mail" with a POP account delivering into it becomes "Mail
            // [POP]"; without such an account it stays "Mail [PST Store]".
            return string.Format("{0} [{1}]", storeName, typeName);

        }
        /// <summary>
        /// Walks every account in the session and counts those tied to the given store. POP
        /// accounts match on delivery-store EntryID or on the store's own account ID; HTTP accounts
        /// match on their store's EntryID. Each match overwrites connectionType, so the last
        /// matching account decides the label. The other account types only relabel when
        /// connectionType is still "Unknown". All errors are logged and swallowed, so the method
        /// returns true only when at least one match was counted.
        /// </summary>
        private bool HasMatchingConnections(RDOSession session, RDOStore store, ref string connectionType)
        {
            int matchingAccounts = 0;

            try
            {
                // If reading Accounts or enumerating it throws, the outer catch logs the error and
                // the method returns false.
                RDOAccounts accounts = session.Accounts;
                foreach (RDOAccount account in accounts)
                {
                    try
                    {
                        rdoAccountType accountType = account.AccountType;
                        switch (accountType)
                        {
                            case rdoAccountType.atPOP3:
                                RDOPOP3Account popAccount = account as RDOPOP3Account;
                                if (popAccount != null)
                                {
                                    try
                                    {
                                        // The POP account's delivery store and the given store are
                                        // compared by EntryID.
                                        RDOStore store0 = popAccount.DeliverToStore;
                                        if ((store0 != null) && (store0.EntryID == store.EntryID))
                                        {
                                            connectionType = "POP";
                                            matchingAccounts++;
                                            Logging.ClientAppLogging.Log(string.Format("POP Account store matched deliverToStore entryID", account.Name), System.Diagnostics.TraceEventType.Verbose, 0);
                                            // This break leaves the switch, not the loop. For this
                                            // account the store-account-ID check below is skipped,
                                            // but the account is still released.
                                            break;
                                        }
                                    }
                                    catch (Exception exInner)
                                    {
                                        Logging.ClientAppLogging.Log(string.Format("Exception encountered in HasMatchingConnections with POP account '{0}'",account.Name), exInner, System.Diagnostics.TraceEventType.Error, 2000202);
                                    }
                                    // This is a second match path. It runs when the delivery-store
                                    // test did not match or threw, and compares the store's own
                                    // account ID with this POP account's ID.
                                    try
                                    {
                                        // If SafeGetStoreAccount gives null, reading ID throws and
                                        // the catch below logs it. The loop then carries on.
                                        RDOAccount store0Account = SafeGetStoreAccount(store, store.Name);
                                        if (store0Account.ID == account.ID)
                                        {
                                            connectionType = "POP";
                                            matchingAccounts++;
                                            Logging.ClientAppLogging.Log(string.Format("POP Account store matched store account ID", account.Name), System.Diagnostics.TraceEventType.Verbose, 0);
                                        }
                                    }
                                    catch (Exception exInner)
                                    {
                                        Logging.ClientAppLogging.Log(string.Format("Exception encountered in HasMatchingConnections with POP account '{0}'", account.Name), exInner, System.Diagnostics.TraceEventType.Error, 2000202);
                                    }
                                }
                                break;
                            case rdoAccountType.atHTTP:
                                RDOHTTPAccount httpAccount = account as RDOHTTPAccount;
                                if (httpAccount != null)
                                {
                                    // HTTP accounts expose their store directly, and it is
                                    // compared by EntryID like the POP case. This case has no try
                                    // of its own, so an error here falls to the per-account catch.
                                    RDOStore store0 = httpAccount.Store;
                                    if ((store0 != null) && (store0.EntryID == store.EntryID))
                                    {
                                        connectionType = "HTTP";
                                        matchingAccounts++;
                                    }
                                }
                                break;
                            case rdoAccountType.atIMAP:
                                // These account types never count as a match. They can only
                                // replace the label when it still reads "Unknown".
                                if (connectionType == "Unknown")
                                {
                                    connectionType = "IMAP Acct";
                                }
                                break;
                            case rdoAccountType.atMAPI:
                                if (connectionType == "Unknown")
                                {
                                    connectionType = "MAPI Acct";
                                }
                                break;
                            case rdoAccountType.atLDAP:
                                if (connectionType == "Unknown")
                                {
                                    connectionType = "LDAP acct";
                                }
                                break;
                            case rdoAccountType.atOther:
                                if (connectionType == "Unknown")
                                {
                                    connectionType = "Other Acct";
                                }
                                break;
                            case rdoAccountType.atPST:
                                if (connectionType == "Unknown")
                                {
                                    connectionType = "PST Acct";
                                }
                                break;
                        }
                        SafeReleaseComObject(account);
                    }
                    catch (Exception exInner)
                    {
                        // An error on one account is logged with that account's name, and
                        // enumeration continues with the next account.
                        Logging.ClientAppLogging.Log(string.Format("Exception encountered in HasMatchingConnections with account '{0}'",account.Name), exInner, System.Diagnostics.TraceEventType.Error, 2000202);
                    }
                }
                
            }
            catch (Exception exOuter)
            {
                Logging.ClientAppLogging.Log(string.Format("Exception encountered in HasMatchingConnections"), exOuter, System.Diagnostics.TraceEventType.Error, 2000202);
            }
            // Example: one POP match and no HTTP match gives matchingAccounts = 1, so the method
            // returns true.
            return matchingAccounts > 0;
        }
        /// <summary>
        /// Returns true only when the store exists, has an account, and that account's type is
        /// atMAPI. Any exception is logged as a warning and gives false.
        /// </summary>
        private static bool IsMAPIStore(RDOStore store)
        {
            bool result = false;
            try
            {
                if (store != null)
                {
                    if (store.StoreAccount != null)
                    {
                        result = (store.StoreAccount.AccountType == rdoAccountType.atMAPI);
                    }
                }
            }
            catch (System.Exception)
            {
                Logging.ClientAppLogging.Log("Ignore exception while checking for MAPI Store", System.Diagnostics.TraceEventType.Warning, 0);
            }
            return result;
        }
        /// <summary>
        /// Works out the store's name and kind itself and then uses the same test as the listing
        /// loop. A null store gives false.
        /// </summary>
        private static bool IsIMAPStore(RDOStore store)
        {
            if (store == null)
            {
                return false;
            }
            TxStoreKind storeKind = TxStoreKind.skUnknown;
            string storeName = SafeGetStoreNameAndKind(store, ref storeKind);
            return IsIMAPStore(store, storeKind, storeName);
        }
        
        /// <summary>
        /// The rules run in order. A kind of skIMAP4 passed in gives true. The store's own
        /// StoreKind property being an Exchange, delegate, Hotmail, public-folder or EAS kind gives
        /// false. Otherwise the result depends on whether the store's account type is atIMAP. Every
        /// failure gives false.
        /// </summary>
        private static bool IsIMAPStore(RDOStore store, TxStoreKind storeKind, string storeName)
        {
            bool result = false;

            try
            {
                if (store != null)
                {
                    try
                    {
                        // The kind passed in is checked first. The exclusion list below reads the
                        // live StoreKind property from the store instead.
                        if (storeKind == TxStoreKind.skIMAP4)
                        {
                            Logging.ClientAppLogging.Log(string.Format("Store '{0}' is IMAP4", storeName), System.Diagnostics.TraceEventType.Verbose, 0);
                            return true;
                        }
                        else if (
                            (store.StoreKind == TxStoreKind.skPrimaryExchangeMailbox) ||
                            (store.StoreKind == TxStoreKind.skDelegateExchangeMailbox) ||
                            (store.StoreKind == TxStoreKind.skHotmail) || 
                            (store.StoreKind == TxStoreKind.skPublicFolders) ||
                            (store.StoreKind == TxStoreKind.skEAS)
                            )
                        {
                            Logging.ClientAppLogging.Log(string.Format("Store '{0}' is {1} not IMAP", storeName, storeKind.ToString()), System.Diagnostics.TraceEventType.Verbose, 0);
                            return false;
                        }
                        // Only stores not settled by kind reach this account-based check.
                        RDOAccount storeAccount = SafeGetStoreAccount(store, storeName);
                        if (storeAccount != null)
                        {
                            try
                            {
                                result = storeAccount.AccountType == rdoAccountType.atIMAP;
                            }
                            catch (Exception exAcct)
                            {
                                Logging.ClientAppLogging.Log("Ignore exception while checking for IMAP Store Type", exAcct, System.Diagnostics.TraceEventType.Warning, 0);
                            }
                        }
                    }
                    catch (Exception exAcct)
                    {
                        Logging.ClientAppLogging.Log("Ignore exception while checking for IMAP Store Account", exAcct, System.Diagnostics.TraceEventType.Warning, 0);
                    }
                }
            }
            catch (Exception exStore)
            {
                Logging.ClientAppLogging.Log("Ignore exception while checking for IMAP Store", exStore, System.Diagnostics.TraceEventType.Warning, 0);
            }
            // result stays false unless the account check set it.
            return result;
        }
        
        /// <summary>
        /// Returns true if any account in the session is Exchange or EAS. A null or empty Accounts
        /// collection is logged and gives false, and any exception is logged as a warning and gives
        /// false.
        /// </summary>
        private static bool HasExchangeAccount(RDOSession profileSession)
        {
            bool result = false;
            try
            {
                if (profileSession.Accounts == null)
                {
                    Logging.ClientAppLogging.Log("HasExchangeAccount reports null Accounts", System.Diagnostics.TraceEventType.Warning, 0);
                }
                else if (profileSession.Accounts.Count == 0)
                {
                    Logging.ClientAppLogging.Log("HasExchangeAccount reports no Accounts", System.Diagnostics.TraceEventType.Warning, 0);
                }
                else
                {
                    for (int i = 1; i <= profileSession.Accounts.Count; i++)
                    {
                        RDOAccount acct = profileSession.Accounts[i];
                        // Once result is true, the || short-circuits and IsExchangeAccount is not
                        // called again. Each later account is still fetched and released.
                        result = result || IsExchangeAccount(acct);
                        SafeReleaseComObject(acct);
                    }
                }               
            }
            catch (System.Exception ee)
            {
                Logging.ClientAppLogging.Log("Ignore exception while checking for Exchange Accounts", ee, System.Diagnostics.TraceEventType.Warning, 0);
            }
            return result;
        }
 
        /// <summary>
        /// Only atExchange and atEAS count as Exchange accounts. EAS accounts are also logged by
        /// name.
        /// </summary>
        private static bool IsExchangeAccount(RDOAccount account)
        {
            bool result = false;

            try
            {
                rdoAccountType accountType = account.AccountType;
                switch (accountType)
                {
                    case rdoAccountType.atExchange:
                    case rdoAccountType.atEAS:
                        result = true;
                        break;
                }
                if (accountType == rdoAccountType.atEAS)
                {
                    Logging.ClientAppLogging.Log(string.Format("Account {0} is EAS", account.Name), System.Diagnostics.TraceEventType.Verbose, 0);
                }
            }
            catch (System.Exception)
            {
                // If reading the account type throws, the warning is logged and the method returns
                // false.
                Logging.ClientAppLogging.Log("Ignore exception while checking for Exchange Account", System.Diagnostics.TraceEventType.Warning, 0);
            }
            return result;
        }
        /// <summary>
        /// Applies the account test to the store's own account. A null store or a store with no
        /// account is logged and gives false.
        /// </summary>
        private static bool IsExchangeAccount(RDOStore store)
        {
            bool result = false;
            try
            {
                if ((store != null) && (store.StoreAccount != null))
                {
                    result = IsExchangeAccount(store.StoreAccount);
                }
                else
                {
                    Logging.ClientAppLogging.Log("IsExchangeAccount(store) reports no Account on store", System.Diagnostics.TraceEventType.Warning, 0);
                }
            }
            catch (System.Exception)
            {
                Logging.ClientAppLogging.Log("Ignore exception while checking for Exchange Account via store", System.Diagnostics.TraceEventType.Warning, 0);
            }
            return result;
        }

        /// <summary>
        /// These checks have no try, so a COM error reading StoreKind goes to the caller. EAS
        /// stores count as Exchange here.
        /// </summary>
        private static bool IsExchangeStore(RDOStore store)
        {
            return
                (store.StoreKind == TxStoreKind.skPrimaryExchangeMailbox) ||
                (store.StoreKind == TxStoreKind.skEAS)
                ;
        }
        private static bool IsDelegateStore(RDOStore store)
        {
            return (store.StoreKind == TxStoreKind.skDelegateExchangeMailbox);
        }

        /// <summary>
        /// Reloads the client migration data and checks, in order: store settings are present, the
        /// configured profile can be opened, profiles can be listed, and the named profile passes
        /// ValidateDestinationProfileIsCorrect. It returns false at the first failed check, with
        /// reason describing it.
        /// </summary>
        public bool ValidateDestinationProfile(ref string reason)
        {
            var refreshedClientData = ClientFramework.ClientOperations.RefreshClientMigrationDataInMemory;
            // A null store-settings list and an empty one are treated the same: validation fails
            // before any profile work is done.
            if (refreshedClientData.MigrationSettings.ConfigurationSettings.StoreSettings == null ||
                refreshedClientData.MigrationSettings.ConfigurationSettings.StoreSettings.Count < 1)
            {
                reason = "Migration can not be completed due to a missing configuration setting.";
                return false;
            }

            var config = refreshedClientData.MigrationSettings.ConfigurationSettings;

            // Every later check runs only if this one succeeds and sets no failure.
            bool result = ValidateDestinationProfileCanBeOpened(config, ref reason);

            if (result)
            {
                Logging.ClientAppLogging.Log(string.Format("Find the profile for Office 365 named '{0}'",config.ProfileName), System.Diagnostics.TraceEventType.Verbose, 0);
                ProfMan.Profiles profiles = GetProfManProfiles();
                if (profiles == null)
                {
                    reason = "Failure to validate destination profile due to failure to get profiles";
                    return false;
                }
                // FindProfileByName writes reason through out, which replaces any text set
                // earlier. Its result, which may be null, is passed straight to the final check.
                ProfMan.Profile destinationProfile = FindProfileByName(profiles, config.ProfileName, out reason);
                return ValidateDestinationProfileIsCorrect(destinationProfile, config, ref reason);


            }

            // This line is reached only when the can-be-opened check failed. In that case reason
            // holds whatever that check wrote.
            return result;
        }

    }
}
