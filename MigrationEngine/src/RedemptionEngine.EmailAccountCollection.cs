/*
 * Reads Outlook profile data through Redemption and turns it into the account and store lists the
 * migration engine works with, alongside logging and path helpers. GetEmailCollectionForProfile
 * logs on to a named profile and picks the default account from the inbox's store. It then walks
 * every account and asks GetProfileStoreCollection for the stores whose StoreAccount ID matches,
 * with a size estimate for each. MAPI or PST accounts are relabelled when their first store is the
 * delivery store of a POP3 account. The session is then logged off through
 * SafeLogOffAndReleaseSession. All Redemption collections here are indexed from 1, so every loop
 * runs from 1 to Count inclusive.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

using GALLANIX.Common.Types;

using MigrationEngine.Arguments;

using Redemption;
using ProfMan;

using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.WebServiceObjects;

namespace MigrationEngine
{
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        #region Progress Events
        /// <summary>
        /// Raises OnMilestone only when a handler is attached, but writes the milestone to the log
        /// in every case, so the log keeps milestones even when no UI is listening.
        /// </summary>
        private void UpdateMilestones(string message, bool passed, bool bringToFront) {
            if (OnMilestone != null) {
                OnMilestone(this, new MilestoneArgs { Message = message, Passed = passed, BringToFront = bringToFront });
            }
            ClientAppLogging.Log(string.Format("RedemptionEngine Milestone: {0}", message), TraceEventType.Information);
        }
        /// <summary>
        /// Raises OnMigrationComplete when a handler is attached, passing the success flag and
        /// detailed results through to the CompletedArgs.
        /// </summary>
        private void TriggerMigrationComplete(bool success, DetailedResults detailedMigrationResults, bool bringToFront, ClientMigrationStatistics statistics = null) {
            if (OnMigrationComplete != null) {
                OnMigrationComplete(this, new CompletedArgs {
                    Success = success,
                    DetailedResults = detailedMigrationResults,
                    BringToFront = false
                });
            }
        }
        #region Pseudo-preventative safecode
        private static bool RedirectionUrlValidationCallback(string redirectionUrl) {
            return true;
        }
        #endregion
        #endregion
        #region Helper functions
        /// <summary>
        /// Returns a location string chosen by store kind: PstPath for PST, Hotmail and IMAP
        /// stores, ServerDN for Exchange mailbox, EAS and public folder stores, and an empty string
        /// for any other kind. A failed cast or property read is logged and also yields whatever
        /// value filepath held at that point, normally empty.
        /// </summary>
        private string GetStoreFilePath(RDOStore store) {
            string filepath = string.Empty;
            TxStoreKind storeKind = TxStoreKind.skUnknown;
            // Only the kind is used here, so the store name this call returns is discarded.
            SafeGetStoreNameAndKind(store, ref storeKind);
            try {//if store is PST
                if (storeKind == TxStoreKind.skPstAnsi || storeKind == TxStoreKind.skPstUnicode) {
					filepath = ((RDOPstStore)store).PstPath;
                } else if (storeKind == TxStoreKind.skHotmail || storeKind == TxStoreKind.skIMAP4) {
                    filepath = ((RDOPstStore)store).PstPath;
                }//if exchange mailbox store
                else if (storeKind == TxStoreKind.skPrimaryExchangeMailbox || storeKind == TxStoreKind.skEAS || storeKind == TxStoreKind.skDelegateExchangeMailbox) {
                    // For Exchange kinds the result is the server distinguished name, not a file
                    // system path, so GetDirectoryPath on it does not produce a folder.
                    filepath = ((RDOExchangeStore)store).ServerDN;
                }//if exchange pf store
                else if (storeKind == TxStoreKind.skPublicFolders) {
                    filepath = ((RDOExchangePublicFoldersStore)store).ServerDN;
                }
            } catch (Exception e) {
                ClientAppLogging.Log("Exception getting PST path from store ", e, TraceEventType.Error, 2000481);
            }
            return filepath;
        }
        /// <summary>
        /// Keeps everything up to and including the last backslash, e.g. "C:\Mail\archive.pst"
        /// gives "C:\Mail\", while a string with no backslash gives an empty string. A null
        /// filepath throws here, since LastIndexOf is called on it directly.
        /// </summary>
        private string GetDirectoryPath(string filepath) {
            int marker = filepath.LastIndexOf("\\");
            if (marker >= 0) {
                return filepath.Substring(0, marker + 1);
            }
            return string.Empty;
        }
        /// <summary>
        /// Writes one or more log lines describing an account, casting it to its concrete
        /// Redemption type by AccountType so the type-specific server, port and user fields can be
        /// read. Any account type not listed falls to the default branch, which logs only the
        /// common name, ID and type text, marked "(Unknown)".
        /// </summary>
        private static void LogAccountInformation(RDOAccount acct, TraceEventType eventType = TraceEventType.Verbose, int eventId = 0) {
            switch (acct.AccountType) {
                case rdoAccountType.atExchange:
                    ClientAppLogging.Log(string.Format("Account: {0}, ID: {1}, Type: {2}", acct.Name, acct.ID, acct.AccountTypeStr), eventType, eventId);
                    ClientAppLogging.Log("Exchange account", eventType, eventId);
                    break;
                case rdoAccountType.atHTTP:
                    RDOHTTPAccount httpAccount = (RDOHTTPAccount)acct;
                    ClientAppLogging.Log(string.Format("Account: {0}, ID: {1}, Type: {2} Login Name: {3}, Server: {4}, SMTP Address: {5}, User Name: {6}, UseSPA: {7}", acct.Name, acct.ID, acct.AccountTypeStr, httpAccount.LoginName, httpAccount.Server, httpAccount.SMTPAddress, httpAccount.UserName, httpAccount.UseSPA), eventType, eventId);
                    break;
                case rdoAccountType.atIMAP:
                    RDOIMAPAccount imapAccount = (RDOIMAPAccount)acct;
                    ClientAppLogging.Log(string.Format("Account: {0}, ID: {1}, Type: {2}, IMAP Port: {3}, IMAP Server: {4}, IMAP Root Path: {5}, IMAP User Name: {6}, SMTP Address: {7}, SMTP Port: {8}, SMTP Server: {9}, SMTP Username: {10}", acct.Name, acct.ID, acct.AccountTypeStr, imapAccount.IMAP_Port, imapAccount.IMAP_Server, imapAccount.IMAP_RootPath, imapAccount.IMAP_UserName, imapAccount.SMTPAddress, imapAccount.SMTP_Port, imapAccount.SMTP_Server, imapAccount.SMTP_UserName), eventType, eventId);
                    break;
                case rdoAccountType.atLDAP:
                    RDOLDAPAccount ldapAccount = (RDOLDAPAccount)acct;
                    ClientAppLogging.Log(string.Format("Account: {0}, ID: {1}, Type: {2}", acct.Name, acct.ID, acct.AccountTypeStr), eventType, eventId);
                    ClientAppLogging.Log(string.Format("Service Name: {0}, Port: {1}, Server Name: {2}, User Name: {3}, UseSPA: {4}", ldapAccount.ServiceName, ldapAccount.Port, ldapAccount.ServerName, ldapAccount.UserName, ldapAccount.UseSPA), eventType, eventId);
                    break;
                case rdoAccountType.atMAPI:
                    RDOMAPIAccount mapiAccount = (RDOMAPIAccount)acct;
                    ClientAppLogging.Log(string.Format("Account: {0}, ID: {1}, Type: {2}", acct.Name, acct.ID, acct.AccountTypeStr), eventType, eventId);
                    break;
                case rdoAccountType.atPOP3:
                    RDOPOP3Account pop3Account = (RDOPOP3Account)acct;
                    ClientAppLogging.Log(string.Format("Account: {0}, ID: {1}, Type: {2}", acct.Name, acct.ID, acct.AccountTypeStr), eventType, eventId);
                    ClientAppLogging.Log(string.Format("POP 3 Server: {0}, Port: {1},User Name: {2}", pop3Account.POP3_Server, pop3Account.POP3_Port, pop3Account.POP3_UserName), eventType, eventId);
                    ClientAppLogging.Log(string.Format("SMTP Address: {0}, Server: {1}, Port: {2}, User Name: {3}", pop3Account.SMTPAddress, pop3Account.SMTP_Server, pop3Account.SMTP_Port, pop3Account.UserName), eventType, eventId);
                    break;
                default:
                    ClientAppLogging.Log(string.Format("Account: {0}, ID: {1}, Type: {2} (Unknown)", acct.Name, acct.ID, acct.AccountTypeStr), eventType, eventId);
                    break;
            }
        }
        /// <summary>
        /// Logs a store's name, owning account and kind, then a second line with the PST path or
        /// "Non-PST". Only that second line carries prefixMessage and eventType; the first is
        /// logged without a level argument. Any exception while gathering these values is logged as
        /// an error and swallowed, so callers can use this on stores that may already be broken.
        /// </summary>
        private static void LogStoreIssue(RDOStore store, string prefixMessage, TraceEventType eventType = TraceEventType.Verbose) {
            try {
                TxStoreKind storeKind = TxStoreKind.skUnknown;
                string storeName = SafeGetStoreNameAndKind(store, ref storeKind);
                RDOAccount storeAccount = SafeGetStoreAccount(store, storeName);
                // A store with no account shows "None configured" instead of throwing on a null
                // StoreAccount.
                ClientAppLogging.Log(string.Format("Store Name: \"{0}\" Store Account: \"{1}\" Store Type: \"{2}\"", storeName, (storeAccount != null) ? storeAccount.Name : "None configured", storeKind.ToString()));
                if (IsStorePst(store)) {
                    ClientAppLogging.Log(prefixMessage + string.Format("PST Path: \"{0}\"", ((RDOPstStore)store).PstPath), eventType);
                } else {
                    ClientAppLogging.Log(prefixMessage + "Non-PST", eventType);
                }
            } catch (Exception skipException) {
                ClientAppLogging.Log("Exception logging store information", skipException, TraceEventType.Error, 1000113);
            }
        }
        #endregion

        #region Email collections
        /// <summary>
        /// Returns the OutlookVersion string from a fresh RDOSession, or an empty string when no
        /// session can be created. The value is returned even when it fails to parse as a Version;
        /// the parse only decides whether an error is logged.
        /// </summary>
        public string GetOutlookVersionViaRedemption() {
            string version = string.Empty;
            RDOSession session = null;
            try {
                ClientAppLogging.Log("Create session to determine Outlook version");
                session = RedemptionLoader.new_RDOSession();
            
                if (session != null)
                {
                    version = session.OutlookVersion;
                    ClientAppLogging.Log(string.Format("Outlook version from Redemption: {0}", version));

                    try
                    {
                        new Version(version);
                    }
                    catch (Exception)
                    {
                        ClientAppLogging.Log(string.Format("Outlook version from Redemption: {0} failed to parse", version), TraceEventType.Error, 7575757);
                    }
                }
                else
                {
                    ClientAppLogging.Log("GetOutlookVersionViaRedemption session failed.", TraceEventType.Warning);
                }
            } catch (Exception exception) {
                // The message text only selects which log wording is used; both branches log the
                // same event ID and then fall through to the same retry logic.
                if (exception.Message.Contains("COMException")) {
                    ClientAppLogging.Log("GetOutlookVersionViaRedemption did not succeed with expected COM exception when Outlook is not installed.", exception, TraceEventType.Error, 1000114);
                } else {
                    ClientAppLogging.Log("GetOutlookVersionViaRedemption encountered an exception attempting to load RDOSession and Outlook version", exception, TraceEventType.Error, 1000114);
                }
                // A single retry is made only when the session object itself was never created. If
                // the session exists and reading OutlookVersion threw, version stays empty and no
                // retry happens.
                if (session == null) {
                    // Waits five seconds before the one retry; the calling thread blocks for that
                    // time.
                    Thread.Sleep(5000);
                    try {
                        ClientAppLogging.Log("Create session to determine Outlook version a second time");
                        session = RedemptionLoader.new_RDOSession();
                        if (session != null) {
                            version = session.OutlookVersion;
                            ClientAppLogging.Log(string.Format("Outlook version from Redemption: {0}", version));
                        } else {
                            ClientAppLogging.Log("GetOutlookVersionViaRedemption session failed.", TraceEventType.Warning);
                        }
                    } catch (Exception retryException) {
                        ClientAppLogging.Log("GetOutlookVersionViaRedemption encountered an exception attempting to load RDOSession and Outlook version", retryException, TraceEventType.Error, 1000114);
                    }
                }
            }
            return version;
        }
        /// <summary>
        /// Returns true when any POP3 account in the session delivers into the store with the given
        /// entry ID, compared as exact strings. An exception on any account, for instance a null
        /// DeliverToStore, stops the scan, is logged, and yields false even if a later account
        /// would have matched.
        /// </summary>
        public static bool IsStoreAssociatedWithPOPAccount(RDOSession session, string storeId) {
            try {
                foreach (RDOAccount account in session.Accounts) {
                    if (account.AccountType == rdoAccountType.atPOP3) {
                        var pop = account as RDOPOP3Account;
                        if (storeId == pop.DeliverToStore.EntryID) {
                            return true;
                        }
                    }
                }
            } catch (Exception exception) {
                ClientAppLogging.Log("Exception in IsStoreAssociatedWithPOPAccount", exception, TraceEventType.Error, 1000114);
            }
            return false;
        }
        /// <summary>
        /// Builds an EmailAccountCollection for the named profile, one entry per account that could
        /// be read. A failed logon is logged and rethrown to the caller. A failure on a single
        /// account is logged and that account is left out, and a failure in the surrounding steps
        /// is logged and the partial collection is still returned. The reason parameter is not
        /// assigned here.
        /// </summary>
        public EmailAccountCollection GetEmailCollectionForProfile(Profile profile, ref string reason) {

            EmailAccountCollection emailAccountCollection = new EmailAccountCollection();

            ClientAppLogging.Log(string.Format("GetEmailAccountCollection"), TraceEventType.Information);
            RDOSession profileSession = RedemptionLoader.new_RDOSession();
            bool loginSucceeded = false;
            try {
                // The flag is set before Logon is attempted, but a failed Logon rethrows, so the
                // logoff step below is only reached after a successful logon.
                loginSucceeded = true;
                // Sets MAPITimeoutShort to false on the session before Logon is called.
                profileSession.MAPITimeoutShort = false;
                profileSession.Logon(profile.Name, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            } catch (Exception outer) {
                ClientAppLogging.Log(string.Format("Attempt to login to profile session to get EmailCollection failed"), outer, TraceEventType.Error, 7575757);
                throw outer;
            }

            // -1 marks "no default found yet"; it is compared against real account IDs when
            // setting IsDefault, so if it stays -1 no account is marked default unless an account
            // truly has that ID.
            int defaultAccountID = -1;

            try {
                try {
                    // The default account is taken as the owner of the store holding the default
                    // Inbox. Each null along the chain Inbox, store, StoreAccount is logged and
                    // leaves defaultAccountID at -1.
                    RDOFolder inboxFolder = profileSession.GetDefaultFolder(rdoDefaultFolders.olFolderInbox);
                    if (inboxFolder == null) {
                        ClientAppLogging.Log(string.Format("DefaultFolder is null for inbox: {0}", rdoDefaultFolders.olFolderInbox.ToString()), TraceEventType.Verbose, 1000104);
                    } else {
                        RDOStore store = inboxFolder.Store;
                        if (store == null) {
                            ClientAppLogging.Log(string.Format("Store is null for Folder: {0}", inboxFolder.Name), TraceEventType.Verbose, 1000105);
                        } else {
                            RDOAccount storeAccount = store.StoreAccount;
                            if (storeAccount == null) {
                                ClientAppLogging.Log(string.Format("StoreAccount is null for rdoStore: {0}", store.Name), TraceEventType.Verbose, 1000106);
                            } else {
                                defaultAccountID = storeAccount.ID;
                            }
                        }
                    }
                } catch (Exception accountStoreException) {
                    ClientAppLogging.Log("Account Store Exception: " + accountStoreException.Message + "\n" + accountStoreException.StackTrace, TraceEventType.Error, 1000107);
                }

                // Falls back to the first account in the 1-based Accounts collection when the
                // inbox route found no owner, for example a profile whose Inbox store has no
                // StoreAccount.
                if (defaultAccountID == -1 && profileSession.Accounts.Count > 0) {
                    //not sure if this is best default
                    try {
                        RDOAccount defaultAccount = profileSession.Accounts[1];
                        defaultAccountID = defaultAccount.ID;
                        SafeReleaseComObject(defaultAccount);
                    } catch (Exception accountStoreException) {
                        ClientAppLogging.Log("Account Store Exception with default item(1): " + accountStoreException.Message + "\n" + accountStoreException.StackTrace, TraceEventType.Error, 1000107);
                    }
                }


                if (profileSession.Accounts.Count > 0) {
                    // Count is re-read from the session on every pass, and each index is fetched
                    // directly, so an account that throws only affects its own iteration.
                    for (int accountCtr = 1; accountCtr <= profileSession.Accounts.Count; accountCtr++) {
                        // Set before the account is fetched so that an exception from
                        // Accounts[accountCtr] is still logged with a usable label such as "Acct
                        // #3".
                        string accountLoggableName = string.Format("Acct #{0}", accountCtr);
                        try {

                            RDOAccount account = profileSession.Accounts[accountCtr];
                            accountLoggableName = string.Format("{0} ({1})", account.Name, accountCtr);

                            ClientAppLogging.Log(string.Format("GetEmailAccountCollection calling GetProfileStoreCollection for account '{0}'", accountLoggableName), TraceEventType.Verbose);
                            // Scans all session stores for this one account, so with A accounts
                            // and S stores the stores are walked A times in total.
                            ProfileStoreCollection profStoreCollect = GetProfileStoreCollection(profileSession, account.ID);
                            string accountCategory = account.AccountTypeStr;
                            //if account is MAPI check if it's a POP Store account, in which case adjust the Account Category
                            if (profStoreCollect.Count > 0) {
                                if (account.AccountType == rdoAccountType.atMAPI || account.AccountType == rdoAccountType.atPST) {
                                    ClientAppLogging.Log(string.Format("GetEmailAccountCollection checking '{0}' for an associated store", accountLoggableName), TraceEventType.Verbose);
                                    // Only the first matching store is checked for POP delivery,
                                    // so a MAPI or PST account whose POP inbox is a later store
                                    // keeps its plain type label.
                                    string checkStoreId = profStoreCollect[0].StoreID;
                                    if (IsStoreAssociatedWithPOPAccount(profileSession, checkStoreId)) {
                                        // The category becomes the Redemption type text plus "
                                        // (POP Store)"; the Redemption account type itself is
                                        // unchanged.
                                        accountCategory = account.AccountTypeStr + " (POP Store)";
                                        ClientAppLogging.Log(string.Format("GetEmailAccountCollection identified account '{0}' as a POP Store", accountLoggableName), TraceEventType.Information);
                                    }
                                }
                            }

                            ClientAppLogging.Log(string.Format("GetEmailAccountCollection adding account '{0}'", accountLoggableName), TraceEventType.Information);
                            // AccountID is filled from the account's display name, not its numeric
                            // ID, while IsDefault is decided by the numeric ID.
                            emailAccountCollection.Add(new EmailAccount { AccountType = accountCategory, IsDefault = (account.ID == defaultAccountID), Stores = profStoreCollect, AccountID = account.Name});
                            ClientAppLogging.Log(string.Format("GetEmailAccountCollection completed adding account '{0}'", account.Name), TraceEventType.Verbose);
                        } catch (Exception accountAddingException) {
                            ClientAppLogging.Log("Account Adding Exception: " + accountLoggableName + "\n" + accountAddingException.Message + "\n" + accountAddingException.StackTrace, TraceEventType.Error, 1000109);
                        }
                    }
                } else {
                    ClientAppLogging.Log(string.Format("GetEmailAccountCollection found profile count = {0:0}", profileSession.Accounts.Count), TraceEventType.Information);
                }
            } catch (Exception ex) {
                ClientAppLogging.Log("GetEmailAccountCollection Exception: " + ex.Message + "\n" + ex.StackTrace, TraceEventType.Error, 1000111);
            }

            ClientAppLogging.Log(string.Format("GetEmailAccountCollection logging off session"), TraceEventType.Verbose);
            // Logs off only after a successful logon; the returned value replaces the local
            // reference.
            if (profileSession != null && loginSucceeded) {
                profileSession = SafeLogOffAndReleaseSession(profileSession, "GetEmailCollection");
                loginSucceeded = false;
            }

            return emailAccountCollection;
        }

        /// <summary>
        /// Performs a Logoff on profileSession and then releases the session COM object
        /// </summary>
        private static RDOSession SafeLogOffAndReleaseSession(RDOSession profileSession, string moduleName) {
            try {
                ClientAppLogging.Log(string.Format("Logoff session in {0}", moduleName), TraceEventType.Verbose);
                profileSession.Logoff();
                profileSession = null;
                ClientAppLogging.Log(string.Format("{0} logged off session", moduleName), TraceEventType.Verbose);
                // releaseResources is a static flag not set in this method; it gates the release
                // call.
                if (releaseResources) {
                    SafeReleaseComObject(profileSession);
                }
            } catch (Exception e) {
                ClientAppLogging.Log(string.Format("Exception when attempting to logoff session in {0}.", moduleName), e, TraceEventType.Error, 2000480);
            }
            return profileSession;
        }

        /// <summary>
        /// Returns the stores in the session whose StoreAccount has the given ID, each tagged with
        /// its kind, name, entry ID and a size figure. Stores without an account, or owned by
        /// another account, are logged as skipped. Server-side kinds get a fixed 0.1, PST and
        /// Hotmail stores are measured by CalculateStoreSize, and any kind missing from the switch
        /// keeps a size of 0.
        /// </summary>
        private static ProfileStoreCollection GetProfileStoreCollection(RDOSession session, int accountID) {
            ProfileStoreCollection profStoreCollect = new ProfileStoreCollection();
            RDOStores storesInSession = session.Stores;
            for (int storeIndex = 1; storeIndex <= storesInSession.Count; storeIndex++) {
                ClientAppLogging.Log(string.Format("GetProfileStoreCollection evaluating store {0}", storeIndex),TraceEventType.Verbose);
                // Each store is fetched through session.Stores again rather than the
                // storesInSession reference, so the store object comes from a new read of the
                // Stores property.
                RDOStore store = session.Stores[storeIndex];
                TxStoreKind storeKind = TxStoreKind.skUnknown;
                string storeName = SafeGetStoreNameAndKind(store, ref storeKind);

                // StoreAccount is read twice here; the null check must come first so a store with
                // no account is skipped instead of throwing on .ID.
                if (store.StoreAccount != null && store.StoreAccount.ID == accountID) {
                    ClientAppLogging.Log(string.Format("GetProfileStoreCollection calculating size of '{0}'", storeKind.ToString()), TraceEventType.Verbose);
                    double storeSize = 0;
                    switch (storeKind) {
                        case TxStoreKind.skUnknown:
                        case TxStoreKind.skPrimaryExchangeMailbox:
                        case TxStoreKind.skDelegateExchangeMailbox:
                        case TxStoreKind.skPublicFolders:
                        case TxStoreKind.skBCM:
                        case TxStoreKind.skIMAP4:
                            // values chosen to allow estimate to get below 0.2 while resulting in migration time being high enough
                            storeSize = 0.1;
                            break;
                        case TxStoreKind.skPstAnsi:
                        case TxStoreKind.skPstUnicode:
                        case TxStoreKind.skHotmail:
                            storeSize = CalculateStoreSize(store);
                            break;
                    }
                    ClientAppLogging.Log(string.Format("GetProfileStoreCollection adding '{0}' '{1}' with size '{2}'", storeKind.ToString(), storeName, storeSize), TraceEventType.Verbose);
                    profStoreCollect.Add(new ProfileStore {
                        StoreType = storeKind.ToString().Replace("sk", ""), //remove the prefix "sk" from the name
                        StoreName = storeName,
                        StoreID = store.EntryID,
                        StoreSize = storeSize
                    });
                    ClientAppLogging.Log(string.Format("GetProfileStoreCollection added '{0}' with size '{1}'", storeName, storeSize), TraceEventType.Verbose);
                } else {
                    ClientAppLogging.Log(string.Format("GetProfileStoreCollection skipping '{0}' with no account", storeName), TraceEventType.Verbose);
                }
            }
            return profStoreCollect;
        }
        /// <summary>
        /// Collects the folder's name on a heading line followed by one line per direct subfolder
        /// name, in collection order starting at 1. A subfolder that throws when fetched or named
        /// is silently left out, so the list can be shorter than folder.Folders.Count.
        /// </summary>
        private static StringBuilder TopLevelFolders(RDOFolder folder) {
            StringBuilder logStringBuilder = new StringBuilder();

            logStringBuilder.AppendLine(string.Format("Subfolders of {0}", folder.Name));
            for (int subfolderCtr = 1; subfolderCtr <= folder.Folders.Count; subfolderCtr++) {
                try {
                    RDOFolder subfolder = folder.Folders[subfolderCtr];
                    logStringBuilder.AppendLine(subfolder.Name);
                } catch (System.Exception) {
                }
            }
            return logStringBuilder;
        }
        /// <summary>
        /// Returns the size CalculateFolderSize gives for the store's IPM root folder, called with
        /// false as its second argument. If reading the root folder or measuring it throws, the
        /// exception is swallowed and 200000 is returned instead, so a store that cannot be read
        /// still gets a nonzero size.
        /// </summary>
        private static double CalculateStoreSize(RDOStore store) {
            double totalBytes = 200000;
            try {
                RDOFolder folder = store.IPMRootFolder;
                totalBytes = CalculateFolderSize(folder, false);
            } catch (System.Exception) {
            }
            return totalBytes;
        }
        #endregion
    }
}
