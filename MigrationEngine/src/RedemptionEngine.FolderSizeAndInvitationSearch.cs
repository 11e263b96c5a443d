/*
 * Sums mail folder sizes through the Redemption library, and searches a mail profile for
 * invitation messages. CalculateFolderSize adds the Size values that a SQL query over a folder's
 * item table returns, then recurses into subfolders. It skips search folders, and it logs
 * subfolder failures instead of throwing them. CalculateSubFoldersSize runs the same recursion
 * over a folder's children only. IsBravoTroInvitationInProfile logs on to a named profile and
 * checks each store's inbox for recent messages whose subject matches one of two patterns,
 * stopping at the first store with a match. GetActiveProfileFromOutlookSession reads the profile
 * name by borrowing a running Outlook's MAPI session.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using BravoTro.MigrationAssistant.Helpers;
using Domain;
using Log = BravoTro.MigrationAssistant.Helpers.Logging.ClientAppLogging;
using LogHelper = BravoTro.MigrationAssistant.Helpers.Logging.LoggingHelper;

using Microsoft.Win32;

namespace MigrationEngine
{
    public partial class RedemptionEngine: IMigrationEngine, IProgressReporter
    {
        private static string ExceptionInStore = "Exception!";
        private static string ExceptionInProfileName = "Exception!";

        #region Run Automation Support
        // This flag is the indication whether or not to Run the Automation
        private static volatile bool _bRunAutomation = false;
        // This flag is the indication whether or not there was an Automation Cancel in Server
        private static volatile bool _bAutomationCancelled = false;
        // This is the start time of the Run Automation
        private static Int64 _runAutomationStartTicks = 0;
        // This is the automation sync object.
        private static Object _objAutomationLock = new Object();
        #endregion


        /// <summary>
        /// Returns the summed Size values of the folder's items plus, unless excludeFolders is
        /// true, the full recursive size of every subfolder. Recursive calls pass no
        /// excludeFolders, so every level below the first includes its own subfolders.
        /// </summary>
        private static double CalculateFolderSize(Redemption.RDOFolder folder, bool excludeFolders = false)
        {
            string folderName = folder.Name;
            Redemption.rdoFolderKind folderType = folder.FolderKind;

            // A folder named exactly "Search Root" counts as 0 whatever its kind, so nothing
            // beneath it is visited.
            if (folderName == "Search Root")
            {
                Log.Log("Skipping 'Search Root' folder " + folderName + " of type " + folderType.ToString() + " in size calculation", TraceEventType.Verbose);
                return 0;
            }

            // Search folders also count as 0 and are not descended into.
            if (folderType == Redemption.rdoFolderKind.fkSearch)
            {
                Log.Log("Skipping folder '" + folderName + "' of type '" + folderType.ToString() + "' in size calculation", TraceEventType.Verbose);
                return 0;
            }

            // Both lookups are used only in the log line below, so failing to read them never
            // stops the size calculation.
            Redemption.rdoItemType defaultItemKind = SafeGetDefaultItemKind(folder);

            string defaultMessageClass = SafeGetDefaultMessageClass(folder);

            Log.Log("Calculating size of folder '" + folderName + "' message class '" + defaultMessageClass + "' item type: '" + defaultItemKind + "' folder type: '" + folderType.ToString() + "'", TraceEventType.Verbose);

            double folderSize = 0;
            string storeName = folder.Store.Name;

            // Each row of the recordset comes from the folder's item table, and every field in a
            // row is cast to double and added.
            ADODB.Recordset rs = (ADODB.Recordset)folder.Items.MAPITable.ExecSQL("Select Size From Folder");
            while (!rs.EOF)
            {
                dynamic fields = ((dynamic)rs).Fields;
                for (int n = 0; n < fields.Count; n++)
                {
                    double val = (double)fields[n].Value;
                    // Negative values are logged and left out, so sizes 100, -1 and 50 give 150.
                    if (val >= 0)
                    {
                        folderSize += val;
                    }
                    else
                    {
                        LogHelper.Log("Got negative size of folder '" + folderName + "', store '" + storeName + "' = '" + val.ToString("0") + "'", 
                            TraceEventType.Verbose);
                    }
                }

                rs.MoveNext();
            }

            // The outer try covers reading the Folders collection and its Count. The inner try
            // lets one failing child be logged and skipped while the loop goes on with the rest.
            try
            {
                Redemption.RDOFolders subfolders = folder.Folders;
                if (!excludeFolders && subfolders != null)
                {
                    // Redemption collections are indexed from 1, so the loop runs from 1 through
                    // Count inclusive.
                    for (int subfolderIndex = 1; subfolderIndex <= subfolders.Count; subfolderIndex++)
                    {
                        try
                        {
                            double subsize = CalculateFolderSize(subfolders.Item(subfolderIndex));
                            if (subsize >= 0)
                            {
                                folderSize += subsize;
                            }
                            else
                            {
                                LogHelper.Log("Got negative size of subfolder #" + subfolderIndex + " of folder '" + folderName + "', store '" + storeName + "' = '" + subsize.ToString("0") + "'",
                                    TraceEventType.Verbose);
                            }
                        }
                        catch (Exception exSub)
                        {
                            Log.Log("Ignore failure to calculate folder size for subfolder #" + subfolderIndex + " of folder '" + folderName + "', store '" + storeName + "' \r" + exSub.ToString() + ".",
                                TraceEventType.Verbose);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Log("Ignore failure to calculate folder size for subfolders of folder '" + folderName + "', store '" + storeName + "' \r" + ex.ToString() + ".",
                    TraceEventType.Verbose);
            }

            Log.Log("Size of folder '" + folderName + "', store '" + storeName + "' = '" + folderSize.ToString("0") + "'", TraceEventType.Information);

            // A full garbage collection runs at the end of every call, recursive ones included, so
            // a deep tree triggers one per folder visited.
            GC.Collect();

            return folderSize;
        }

        /// <summary>
        /// Returns the folder's DefaultItemType, or olMailItem if reading it throws. The failure is
        /// logged with the folder's name and kind.
        /// </summary>
        private static Redemption.rdoItemType SafeGetDefaultItemKind(Redemption.RDOFolder folder)
        {
            try
            {
                return (Redemption.rdoItemType) folder.DefaultItemType;
            }
            catch (Exception)
            {
                Log.Log("Exception on folder.DefaultItemType on '" + folder.Name + "' of type: '" + folder.FolderKind.ToString() + "'", TraceEventType.Information);
                return Redemption.rdoItemType.olMailItem;
            }
        }

        /// <summary>
        /// Sums only the subtrees of the folder's children, each through CalculateFolderSize. The
        /// folder's own items are not counted, and a folder with no subfolders gives 0.
        /// </summary>
        private static double CalculateSubFoldersSize(Redemption.RDOFolder folder)
        {
            string folderName = folder.Name;
            Log.Log("Calculating the size of subfolders of '" + folderName + "'", TraceEventType.Verbose);
            
            Redemption.RDOFolders subfolders = folder.Folders;
            string storeName = folder.Store.Name;
            double folderSize = 0;
            
            try
            {
                if (subfolders != null)
                {
                    // Same 1-based loop as in CalculateFolderSize. Negative results and per-child
                    // exceptions are logged and skipped, so the total holds only the subfolders
                    // that succeeded.
                    for (int subfolderIndex = 1; subfolderIndex <= subfolders.Count; subfolderIndex++)
                    {
                        try
                        {
                            double subsize = CalculateFolderSize(subfolders.Item(subfolderIndex));
                            if (subsize >= 0)
                            {
                                folderSize += subsize;
                            }
                            else
                            {
                                LogHelper.Log("Got negative size of subfolder subfolder #" + subfolderIndex + " of folder '" + folder.Name + "', store '" 
                                    + folder.Store.Name + "' = '" + subsize.ToString("0") + "'",
                                    TraceEventType.Verbose);
                            }
                        }
                        catch (Exception exSub)
                        {
                            Log.Log("Ignore failure to calculate folder size for subfolder #" + subfolderIndex + " of folder '" + folder.Name + "', store '" 
                                + folder.Store.Name + "' \r" + exSub.ToString() + ".",
                                TraceEventType.Verbose);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Log("Ignore failure to calculate folder size for subfolders of folder '" + folderName + "', store '" + storeName + "' \r" + ex.ToString() + ".",
                    TraceEventType.Verbose);
            }

            Log.Log("Size of subfolders of '" + folderName + "', in store '" + storeName + "' = '" + folderSize.ToString("0") + "'", TraceEventType.Information);
            
            return folderSize;
        }

        /// <summary>
        /// Attaches to a running Outlook only when one is detected and the version string from
        /// GetOutlookVersionThroughRedemption does not start with "16". The out name stays empty
        /// unless the session ends up holding a MAPI object.
        /// </summary>
        public bool GetActiveProfileFromOutlookSession(out string profileName)
        {
            profileName = string.Empty;
            bool bRetVal = false;

            Redemption.RDOSession outlookSession = Redemption.RedemptionLoader.new_RDOSession();
            if (!GetOutlookVersionThroughRedemption().StartsWith("16") && OutlookProcess.isOutlookOpen())
            {
                //*********************************************************************************
                //  Step 1: - Connect to an existing Session
                //*********************************************************************************
                try
                {
                    Log.Log("Attempt to use existing session in GetActiveProfileFromOutlookSession", TraceEventType.Verbose);
                    Microsoft.Office.Interop.Outlook.Application outApp = (Microsoft.Office.Interop.Outlook.Application)
                        Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("0006F03A-0000-0000-C000-000000000046")));

                    // Sharing the running application's MAPIOBJECT makes the Redemption session
                    // work in the profile that application is already logged on to.
                    outlookSession.MAPIOBJECT = outApp.Session.MAPIOBJECT;
                }
                catch (Exception ex)
                {
                    Log.Log("Attempt to use existing session failed in GetActiveProfileFromOutlookSession", ex, TraceEventType.Error, 7575757);
                    // Any failure while attaching returns false with profileName left empty.
                    return bRetVal;
                }
            }

            // profileName is set and true is returned only when the session has a MAPI object,
            // whether or not the attach step ran.
            if (outlookSession.MAPIOBJECT != null)
            {
                profileName = outlookSession.ProfileName;
                bRetVal = true;
                Log.Log("Existing Outlook session is open in profile '" + profileName + "' for GetActiveProfileFromOutlookSession", TraceEventType.Verbose);
            }

            return bRetVal;
        }


        /// <summary>
        /// Logs on to the profile with a new session and tests its stores in enumeration order. On
        /// the first match it builds the out store name with CreateStoreName and stops. A null or
        /// empty profile name, or a failed logon, returns false with the out name empty.
        /// </summary>
        public bool IsBravoTroInvitationInProfile(string sourceProfileName, DateTime asFarBackAsDate, out string nameOfStoreInvitationWasFoundIn)
        {
            nameOfStoreInvitationWasFoundIn = String.Empty;
            if (String.IsNullOrEmpty(sourceProfileName))
            {
                return false;
            }

            bool found = false;
            Redemption.RDOSession session = Redemption.RedemptionLoader.new_RDOSession();

            bool bLoggedIn = false;
            try
            {
                bLoggedIn = true;

                session.MAPITimeoutShort = false;
                session.Logon(sourceProfileName);
            }
            catch (System.Exception ex)
            {
                Log.Log("Attempt to login to profile session for isBravoTroInvitationInProfile failed", ex, TraceEventType.Error, 7575757);
                return false;
            }

            foreach (Redemption.RDOStore store in session.Stores)
            {
                found = isBravoTroInvitationInStore(store, asFarBackAsDate);
                if (found)
                {
                    nameOfStoreInvitationWasFoundIn = CreateStoreName(session, store);
                    break;
                }
            }

            // On the normal path the session is released whether or not a match was found.
            if (bLoggedIn)
            {
                if (session != null)
                {
                    SafeReleaseComObject(session);
                    session = null;
                    bLoggedIn = false;
                }
            }

            return found;
        }

        /// <summary>
        /// A null store gives false. The inbox lookup's result goes straight to
        /// IsBravoTroInvitationInInbox, which treats a null inbox as no match.
        /// </summary>
        public bool isBravoTroInvitationInStore(Redemption.RDOStore store, DateTime asFarBackAsDate)
        {
            if (store == null)
            {
                return false;
            }

            Redemption.RDOFolder inbox = GetDefaultInboxFolder(store);
            // % is the LIKE wildcard: the first pattern matches subjects that begin with its
            // phrase, the second subjects that end with its phrase.
            string subjectQuery = "( [Subject] LIKE 'Thank You for Your Password%' OR [Subject] LIKE '% Still Needs Some of Your User Information')";
            return IsBravoTroInvitationInInbox(inbox, asFarBackAsDate, subjectQuery);
        }

        /// <summary>
        /// Returns true when at least one inbox item received after asFarBackAsDate also satisfies
        /// subjectQuery. The matches are only logged, never returned.
        /// </summary>
        private bool IsBravoTroInvitationInInbox(Redemption.RDOFolder inbox, DateTime asFarBackAsDate, string subjectQuery)
        {
            // A missing or empty inbox returns false before any column setup or query runs.
            if (inbox == null || inbox.Items == null || inbox.Items.Count == 0)
            {
                return false;
            }

            bool retVal = false;

            inbox.Items.MAPITable.Columns = "To, Body, EntryID, ReceivedTime, SenderEmailAddress";
            // Only the calendar date of asFarBackAsDate goes into the filter, written as
            // year-month-day with literal hyphens. The time part is dropped, and the comparison is
            // strictly greater than that date.
            string QueryString = String.Format("[ReceivedTime] > '{0:yyyy'-'MM'-'dd}' AND {1}", asFarBackAsDate, subjectQuery);
            Redemption.RDOItems matchingItems = inbox.Items.Restrict(QueryString);
            // Sorting by ReceivedTime makes the log lines below come out oldest first.
            matchingItems.Sort("ReceivedTime");
            retVal = matchingItems != null && matchingItems.Count > 0;
            // The result is already fixed at this point; the loop only writes one verbose log line
            // per matching mail item and skips any item that is not an RDOMail.
            foreach (var item in matchingItems)
            {
                Redemption.RDOMail mailItem = item as Redemption.RDOMail;
                if (mailItem != null)
                {
                    // The time format has no hour: it prints the date followed by minutes and
                    // seconds.
                    Log.Log("Subject: '" + mailItem.Subject + "' Received: " + mailItem.ReceivedTime.ToString("yyyyMMdd mm:ss") + " From: '" + mailItem.SenderEmailAddress + "'", TraceEventType.Verbose);
                }
            }
            return retVal;
        }

        private static bool releaseResources = false;
        private static volatile bool loggedUpdateStatusExceptionOnce = false;
        private static volatile int _CountObjectsReleased = 0;
        private static Object _LockCount = new Object();
    }
}
