/*
 * A WPF page that logs its construction, loads its XAML and writes fixed text into ErrorText. If
 * any of that throws, the exception is logged at Verbose level and its message is shown in
 * ErrorText instead.
 */
using BravoTro.MigrationAssistant.Helpers.Logging;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace MAPIHelper
{
    /// <summary>
    /// Interaction logic for Error.xaml
    /// </summary>
    public partial class Error : Page
    {
        public Error()
        {
            try
            {
                ClientAppLogging.Log("Error page: Constructor called!", TraceEventType.Verbose);

                InitializeComponent();

                ErrorText.Text = "We're here";
            }
            catch (Exception e)
            {
                ClientAppLogging.Log("Exception occurred when loading error page", e, TraceEventType.Verbose);

                ErrorText.Text = e.Message;

            }
        }
    }
}
