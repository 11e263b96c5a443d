using System.Windows;
using System.Windows.Navigation;

namespace BravoTro.MigrationAssistant.Helpers
{
    public class NavWindowHelper
    {
        public static void ShowAndFocusMainWindow(NavigationWindow navWindow)
        {
            // Ensure window is visible and pops in the front of other windows
            navWindow.WindowState = WindowState.Normal;
            navWindow.Show();
            navWindow.Activate();
            navWindow.Focus();
            // Setting Topmost true then false lifts the window above others once; leaving it true
            // would keep it pinned over every other window.
            navWindow.Topmost = true; // Topmost = true then equals false to ensure window is not "topmost", and up in front when opened
            navWindow.Topmost = false;
            navWindow.ShowInTaskbar = true;
        }

        public static void Minimize(NavigationWindow navWindow)
        {
            navWindow.ShowInTaskbar = true;
            // Keeping ShowInTaskbar true lets the user restore the minimized window from the
            // taskbar.
            navWindow.WindowState = WindowState.Minimized;
        }
    }
}
