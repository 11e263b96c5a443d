/*
 * Reports whether a screen saver is running and how long the user has been idle, through user32
 * calls. hasBeenIdleForLongerThan keeps the last idle reading in static fields shared by every
 * caller, and throws when the reading stays frozen across too many calls.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace BravoTro.MigrationAssistant.Helpers
{
    public class WindowsActivity
    {
        /// <summary>
        /// The value -2 differs from any non-negative idle reading, so the first such call always
        /// starts a fresh count.
        /// </summary>
        static int LastInactivitySeconds = -2;
        static int RepeatCount = 0;             // the number of times a repeat value has been read from system

        [DllImport("user32.dll", CharSet = CharSet.Auto, EntryPoint = "SystemParametersInfo")]
        static extern bool SystemParametersInfo(int uAction, int uParam, ref bool lpvParam, int flags);

        private const int SPI_GETSCREENSAVERRUNNING = 114;

        /// <summary>
        /// The call's return value is not checked, so running stays false when the call fails.
        /// </summary>
        public static bool IsScreenSaverRunning
        {
            get
            {
                bool running = false;
                SystemParametersInfo(SPI_GETSCREENSAVERRUNNING, 0, ref running, 0);
                return running;
            }
        }

        /// <summary>
        /// Both tick counts are milliseconds since system start. For example, TickCount 125000 and
        /// last input 65000 give (125000 - 65000) / 1000 = 60 seconds. The int subtraction still
        /// holds across the tick counter's wrap-around.
        /// </summary>
        public static int GetUserIdleSeconds()
        {
            LASTINPUTINFO lis = new LASTINPUTINFO();
            lis.cbSize = Marshal.SizeOf(lis);
            lis.dwTime = 0;

            int envTicks = Environment.TickCount;

            if (GetLastInputInfo(out lis))
            {
                int lastInputTicks = lis.dwTime;

                return (envTicks - lastInputTicks) / 1000;
            }
            else
            {
                throw new Exception("GetLastInputInfo failed to return a proper value.");
            }
        }

        /// <summary>
        /// Returns true as soon as idle time reaches idleSeconds, equal counts included, and then
        /// leaves the repeat state untouched. Otherwise, each call that repeats the previous
        /// reading adds to RepeatCount; with maxRepeat 15, the 16th repeat after a change throws.
        /// </summary>
        public static bool hasBeenIdleForLongerThan(long idleSeconds, int maxRepeat = 15)
        {
            int actualIdleSeconds = GetUserIdleSeconds();
            if (actualIdleSeconds >= idleSeconds)
                return true;

            if (actualIdleSeconds != LastInactivitySeconds)
            {
                LastInactivitySeconds = actualIdleSeconds;
                RepeatCount = 0;
            }
            else
            {
                RepeatCount++;

                if (RepeatCount > maxRepeat)
                {
                    throw new Exception(string.Format("GetUserIdleSeconds reported the same value ({0}) every time for the last {1} times.", actualIdleSeconds, maxRepeat));
                }
            }

            return false;
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto, EntryPoint = "GetLastInputInfo")]
        static extern bool GetLastInputInfo(out LASTINPUTINFO plii);

        /// <summary>
        /// This layout mirrors the native structure; cbSize must hold the structure size before the
        /// call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        struct LASTINPUTINFO
        {
            [MarshalAs(UnmanagedType.U4)]
            public int cbSize;

            [MarshalAs(UnmanagedType.U4)]
            public int dwTime;

            public static readonly int SizeOf = Marshal.SizeOf(typeof(LASTINPUTINFO));
        }
    }
}
