/*
 * Checks that RedemptionEngine reports the Outlook version from the ClickToRun configuration key
 * by planting a known VersionToReport value, asserting the engine returns it, then restoring the
 * machine's earlier value.
 */
using System.Globalization;
using MigrationEngine;
using Microsoft.Win32;
using Xunit;

namespace MigrationAssistant.Tests.MigrationEngine
{
    /// <summary>
    /// Tests in the same xUnit collection run one at a time, so no other test there sees the
    /// planted registry value.
    /// </summary>
    [Collection("StandIns")]
    public class EngineLoadTests
    {
        [Fact]
        public void EngineReadsTheOutlookVersionThroughTheRedemptionStandIn()
        {
            using (var configuration = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Office\ClickToRun\Configuration"))
            {
                // Null when the value is absent, which tells the cleanup to delete the value
                // instead of restoring it.
                object previous = configuration.GetValue("VersionToReport");
                configuration.SetValue("VersionToReport", "16.0.17928.20114");
                try
                {
                    // As the MAPI helper builds its engine.
                    var engine = new RedemptionEngine(CultureInfo.InvariantCulture);
                    Assert.Equal("16.0.17928.20114", engine.GetOutlookVersionViaRedemption());
                }
                finally
                {
                    if (previous == null)
                        configuration.DeleteValue("VersionToReport");
                    else
                        configuration.SetValue("VersionToReport", previous);
                }
            }
        }
    }
}
