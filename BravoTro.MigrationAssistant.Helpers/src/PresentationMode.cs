using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

using BravoTro.MigrationAssistant.Helpers.Logging;

namespace BravoTro.MigrationAssistant.Helpers
{
    /// <summary>
    /// Keeps Windows from sleeping or turning off the display while a long activity runs.
    /// </summary>
    public static class PresentationMode
    {
        private const uint ES_SYSTEM_REQUIRED = 0x00000001;
        private const uint ES_DISPLAY_REQUIRED = 0x00000002;

        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint esFlags);

        /// <summary>
        /// Resets the system and display idle timers every interval of seconds for as long as
        /// isActivityInProgress returns true; returns when it returns false.
        /// </summary>
        public static void StayAwake(Func<bool> isActivityInProgress, int seconds)
        {
            try
            {
                while (isActivityInProgress())
                {
                    SetThreadExecutionState(ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED);
                    Thread.Sleep(TimeSpan.FromSeconds(seconds));
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception keeping the PC awake", ex, TraceEventType.Warning);
            }
        }
    }
}
