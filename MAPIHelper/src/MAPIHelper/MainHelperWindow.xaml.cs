/*
 * Initializes the helper's main window and turns off its navigation UI. It shows the window only
 * when the config file defines a Show app setting and hides it otherwise. Construction errors are
 * logged, and the closing handlers only write log entries.
 */
using BravoTro.MigrationAssistant.Helpers.Logging;
using System;
using System.Configuration;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;

namespace MAPIHelper
{
    /// <summary>
    /// Interaction logic for MainHelperWindow.xaml
    /// </summary>
    public partial class MainHelperWindow 
    {
        public MainHelperWindow()
        {
            try
            {

                InitializeComponent();

                //Need main window to be initializeComponent, but we don't want it showing unless specified in config
                Closed += MainWindow_Closed;
                Closing += MainWindow_Closing;

                this.ShowsNavigationUI = false;

                //Determine if showing the Wpf UI
                string show = System.Configuration.ConfigurationManager.AppSettings["Show"];
                // Only the key's presence matters and its value is never read, so Show set to
                // false still shows the window.
                if (show != null)
                {
                    this.Show();
                }
                else
                {
                    this.Hide();
                }

            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception occurred when loading helper main window", ex, TraceEventType.Error, 2800001);
            }


        }


        /// <summary>
        /// Only logs: e.Cancel is never set, so the close goes ahead despite the wording of the
        /// message.
        /// </summary>
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            ClientAppLogging.Log("Hiding Helper Window that shouldn't have been open.", TraceEventType.Verbose);
        }

        private void MainWindow_Closed(object sender, EventArgs e)
        {
            ClientAppLogging.Log("Helper MainWindow_Closed().", TraceEventType.Verbose);
        }
    }
}
