using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Xml.Linq;
using BravoTro.MigrationAssistant.Helpers.Storage;
using Microsoft.Win32;
using Xunit;

namespace MigrationAssistant.Tests.Helpers
{
    /// <summary>
    /// Starts, for the tests of one collection, what the code reaches outside itself: the web
    /// services stand-in, azurite (installed with npm when missing), and a built Outlook stand-in
    /// registered where Office registers OUTLOOK.EXE. What it started, it stops.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        public static readonly string WebServices = ConfigurationManager.AppSettings["WebServicesStandIn"];
        public static readonly string Root = FindRoot();
        public readonly string OutlookPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OUTLOOK");
        private Process _webServices;
        private Process _azurite;

        public StandIns()
        {
            var web = new Uri(WebServices);
            if (!Listening(web.Port))
                _webServices = Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebServices.exe"), WebServices, null);

            if (!Listening(10000))
            {
                string azurite = Path.Combine(Root, "stubs", "azurite");
                string main = Path.Combine(azurite, "node_modules", "azurite", "dist", "src", "blob", "main.js");
                if (!File.Exists(main))
                    Start("npm", "ci --no-audit --no-fund", azurite).WaitForExit();
                _azurite = Start("node", "\"" + main + "\" --blobHost 127.0.0.1 --blobPort 10000 --inMemoryPersistence --silent --skipApiVersionCheck --disableTelemetry", azurite);
            }

            if (!File.Exists(OutlookPath))
                Start("cc", string.Format("-o \"{0}\" \"{1}\"", OutlookPath, Path.Combine(Root, "stubs", "OutlookProgram", "outlook.c")), null).WaitForExit();
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\OUTLOOK.EXE"))
                key.SetValue("", OutlookPath);

            for (int i = 0; i < 100 && !(Listening(web.Port) && Listening(10000)); i++)
                System.Threading.Thread.Sleep(100);

            // Mono gives named mutexes no access rules, so the storage lock fails its first use in
            // a process (Windows sets the rule); that first use is made here.
            try { StorageHelper.DeleteDataFile(Path.GetTempPath(), "none"); } catch (ApplicationException) { }
        }

        /// <summary>
        /// Runs call in a new application domain whose config file is the tests' with one setting
        /// changed, as the program runs with its own settings; returns what the call put in the
        /// domain's data under "result".
        /// </summary>
        public static object WithSetting(string key, string value, CrossAppDomainDelegate call)
        {
            var config = XDocument.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            config.Descendants("add").Single(e => (string)e.Attribute("key") == key).SetAttributeValue("value", value);
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".config");
            config.Save(file);
            var domain = AppDomain.CreateDomain(key, null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = file });
            try
            {
                domain.DoCallBack(call);
                return domain.GetData("result");
            }
            finally
            {
                AppDomain.Unload(domain);
                File.Delete(file);
            }
        }

        public void Dispose()
        {
            foreach (var process in new[] { _webServices, _azurite })
            {
                if (process != null && !process.HasExited)
                    process.Kill();
            }
        }

        private static Process Start(string file, string arguments, string folder)
        {
            return Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, WorkingDirectory = folder ?? Root });
        }

        private static bool Listening(int port)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect("127.0.0.1", port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private static string FindRoot()
        {
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "MigrationAssistant.slnx")))
                folder = folder.Parent;
            return folder.FullName;
        }
    }

    [CollectionDefinition("StandIns")]
    public class StandInsCollection : ICollectionFixture<StandIns> { }
}
