/*
 * Reorders folders for migration by the container class each one reports. The order is contacts,
 * calendar, notes, tasks, journal items, mail, sent items, deleted items, then any other non-empty
 * class. Folders within the same class keep their original relative order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Xml.Serialization;

using Domain.Model;
using GALLANIX.Common;
using GALLANIX.Common.Types;
using CV.GLL.Common.Net;

using Redemption;
using Common;
using Microsoft.Win32;


namespace MigrationEngine
{
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        #region SortFolderMigrationOrder

        private List<RDOFolder> SortFolderMigrationOrder(
            Configuration configuration,
            List<RDOFolder> defaultOrder)
        {
            List<RDOFolder> sortedFolders = new List<RDOFolder>(defaultOrder.Count);
            // Parallel to defaultOrder: entry i holds the class of defaultOrder[i], so an index
            // found here selects the matching folder.
            List<string> folderScopes = new List<string>(defaultOrder.Count);

            foreach (RDOFolder folder in defaultOrder)
            {
                string containerClass = "";
                // Only the out value is used; the returned result is discarded.
                FolderInAllowedScope(configuration, folder, out containerClass);
                folderScopes.Add(containerClass);
            }
            int index;
            // Each match is blanked so that the next IndexOf finds the following folder of that
            // class; without blanking, this loop would never end. For example, with classes [Mail,
            // Contacts, Mail], Contacts at index 1 is taken first, then Mail at index 0, then Mail
            // at index 2.
            while ((index = folderScopes.IndexOf("Contacts")) >= 0)
            {
                sortedFolders.Add(defaultOrder[index]);
                folderScopes[index] = string.Empty;
            }
            while ((index = folderScopes.IndexOf("Calendar")) >= 0)
            {
                sortedFolders.Add(defaultOrder[index]);
                folderScopes[index] = string.Empty;
            }
            while ((index = folderScopes.IndexOf("Notes")) >= 0)
            {
                sortedFolders.Add(defaultOrder[index]);
                folderScopes[index] = string.Empty;
            }
            while ((index = folderScopes.IndexOf("Tasks")) >= 0)
            {
                sortedFolders.Add(defaultOrder[index]);
                folderScopes[index] = string.Empty;
            }
            while ((index = folderScopes.IndexOf("Journal Items")) >= 0)
            {
                sortedFolders.Add(defaultOrder[index]);
                folderScopes[index] = string.Empty;
            }
            while ((index = folderScopes.IndexOf("Mail")) >= 0)
            {
                sortedFolders.Add(defaultOrder[index]);
                folderScopes[index] = string.Empty;
            }
            while ((index = folderScopes.IndexOf("Sent Items")) >= 0)
            {
                sortedFolders.Add(defaultOrder[index]);
                folderScopes[index] = string.Empty;
            }
            while ((index = folderScopes.IndexOf("Deleted Items")) >= 0)
            {
                sortedFolders.Add(defaultOrder[index]);
                folderScopes[index] = string.Empty;
            }

            //For any Others, add anything left over
            for (int i = 0; i < folderScopes.Count; i++)
            {
                // Blanked entries are skipped here, as are folders whose class came back null or
                // empty, so those folders never appear in the result.
                if (!string.IsNullOrEmpty(folderScopes[i]))
                {
                    sortedFolders.Add(defaultOrder[i]);
                    folderScopes[i] = string.Empty;
                }
            }

            return sortedFolders;
        }

        #endregion
    }
}
