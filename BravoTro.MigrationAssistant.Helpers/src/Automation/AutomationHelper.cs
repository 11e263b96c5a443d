using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows.Automation;

using BravoTro.MigrationAssistant.Helpers.Logging;

namespace BravoTro.MigrationAssistant.Helpers.Automation
{
    /// <summary>
    /// Watches the desktop through UI automation while Outlook connects a new profile: fills in or
    /// cancels the credentials dialogs it shows, closes its other pop-up dialogs, and lists the
    /// windows that appeared since a snapshot. The automation calls stay in the private members, so
    /// where UI automation is missing the public ones fail with an exception their callers catch;
    /// the listing ones, used for logging, log that and go on with an empty list.
    /// </summary>
    public static class AutomationHelper
    {
        private const string outlookProcessName = "outlook";
        private const string dialogClassName = "#32770";

        private static HashSet<string> currentElements = new HashSet<string>();

        /// <summary>
        /// Takes a snapshot of the windows now on the desktop; GetListOfNewElements lists the ones
        /// that appear after it.
        /// </summary>
        public static void InitializeCurrentCollectionOfElements()
        {
            try
            {
                currentElements = new HashSet<string>(DesktopWindows().Select(window => window.Key));
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception reading the windows on the desktop", ex, TraceEventType.Warning);
            }
        }

        /// <summary>
        /// Describes each window on the desktop that was not there at the last snapshot.
        /// </summary>
        public static List<string> GetListOfNewElements()
        {
            try
            {
                return DesktopWindows().Where(window => !currentElements.Contains(window.Key)).Select(window => window.Value).ToList();
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception reading the windows on the desktop", ex, TraceEventType.Warning);
                return new List<string>();
            }
        }

        public static string ElementsListToString(List<string> elements, string title)
        {
            var sb = new StringBuilder();
            sb.AppendLine(string.Format("{0} ({1})", title, elements.Count));
            foreach (string element in elements)
            {
                sb.AppendLine("  " + element);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Handles the dialogs on the desktop and returns true when it found one. A credentials
        /// dialog (a window with a password box) is either filled in with the user name, where its
        /// box is empty, and the password and confirmed, or, with cancelCredentials, cancelled;
        /// dialogCleared tells that it was confirmed or cancelled, credentialsCancelled that it was
        /// cancelled. With closeOtherDialogs the other dialogs of Outlook are closed too. storeName
        /// only labels the log entries.
        /// </summary>
        public static bool ClearPopupDialogs(string userName, string password, string storeName, bool cancelCredentials,
            ref bool dialogCleared, ref bool credentialsCancelled, bool closeOtherDialogs)
        {
            dialogCleared = false;
            credentialsCancelled = false;
            return ClearDesktopDialogs(userName, password, storeName, cancelCredentials, ref dialogCleared, ref credentialsCancelled, closeOtherDialogs);
        }

        /// <summary>The top-level windows, by runtime id, with a description of each.</summary>
        private static List<KeyValuePair<string, string>> DesktopWindows()
        {
            var windows = new List<KeyValuePair<string, string>>();
            foreach (AutomationElement window in AutomationElement.RootElement.FindAll(TreeScope.Children, Condition.TrueCondition))
            {
                windows.Add(new KeyValuePair<string, string>(string.Join(".", window.GetRuntimeId()),
                    string.Format("'{0}' class '{1}' process {2}", window.Current.Name, window.Current.ClassName, window.Current.ProcessId)));
            }
            return windows;
        }

        private static bool ClearDesktopDialogs(string userName, string password, string storeName, bool cancelCredentials,
            ref bool dialogCleared, ref bool credentialsCancelled, bool closeOtherDialogs)
        {
            bool found = false;
            foreach (AutomationElement window in AutomationElement.RootElement.FindAll(TreeScope.Children, Condition.TrueCondition))
            {
                AutomationElement passwordBox = window.FindFirst(TreeScope.Descendants, new AndCondition(
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit),
                    new PropertyCondition(AutomationElement.IsPasswordProperty, true)));
                if (passwordBox != null)
                {
                    found = true;
                    if (cancelCredentials)
                    {
                        credentialsCancelled = PressButton(window, "Cancel", "2") || CloseWindow(window);
                        dialogCleared = credentialsCancelled;
                        ClientAppLogging.Log(string.Format("Credentials dialog '{0}' for store '{1}' cancelled: {2}", window.Current.Name, storeName, credentialsCancelled), TraceEventType.Verbose);
                    }
                    else
                    {
                        AutomationElement userNameBox = window.FindFirst(TreeScope.Descendants, new AndCondition(
                            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit),
                            new PropertyCondition(AutomationElement.IsPasswordProperty, false)));
                        if (userNameBox != null && string.IsNullOrEmpty(((ValuePattern)userNameBox.GetCurrentPattern(ValuePattern.Pattern)).Current.Value))
                        {
                            ((ValuePattern)userNameBox.GetCurrentPattern(ValuePattern.Pattern)).SetValue(userName);
                        }
                        ((ValuePattern)passwordBox.GetCurrentPattern(ValuePattern.Pattern)).SetValue(password);
                        dialogCleared = PressButton(window, "OK", "1");
                        ClientAppLogging.Log(string.Format("Credentials dialog '{0}' for store '{1}' filled in and confirmed: {2}", window.Current.Name, storeName, dialogCleared), TraceEventType.Verbose);
                    }
                }
                else if (closeOtherDialogs && window.Current.ClassName == dialogClassName && IsOutlookWindow(window))
                {
                    found = true;
                    dialogCleared = CloseWindow(window) || dialogCleared;
                    ClientAppLogging.Log(string.Format("Outlook dialog '{0}' closed while connecting store '{1}'", window.Current.Name, storeName), TraceEventType.Verbose);
                }
            }
            return found;
        }

        private static bool IsOutlookWindow(AutomationElement window)
        {
            try
            {
                return string.Equals(Process.GetProcessById(window.Current.ProcessId).ProcessName, outlookProcessName, StringComparison.OrdinalIgnoreCase);
            }
            catch (ArgumentException)
            {
                return false; // the process has ended
            }
        }

        /// <summary>Presses the dialog's button with this name or, as in standard dialogs, this automation id.</summary>
        private static bool PressButton(AutomationElement window, string name, string automationId)
        {
            AutomationElement button = window.FindFirst(TreeScope.Descendants, new AndCondition(
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button),
                new OrCondition(new PropertyCondition(AutomationElement.NameProperty, name),
                    new PropertyCondition(AutomationElement.AutomationIdProperty, automationId))));
            if (button == null)
            {
                return false;
            }
            ((InvokePattern)button.GetCurrentPattern(InvokePattern.Pattern)).Invoke();
            return true;
        }

        private static bool CloseWindow(AutomationElement window)
        {
            object pattern;
            if (!window.TryGetCurrentPattern(WindowPattern.Pattern, out pattern))
            {
                return false;
            }
            ((WindowPattern)pattern).Close();
            return true;
        }
    }
}
