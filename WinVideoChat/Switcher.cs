using System.Windows;
using System.Windows.Controls;

namespace WinVideoChat
{
    public static class Switcher
    {
        /// <summary>
        /// Must be set (MainWindow does this in its constructor) before any Switch call, or Switch
        /// throws NullReferenceException.
        /// </summary>
        public static MainWindow pageSwitcher;

        public static void Switch(UserControl newPage)
        {
            pageSwitcher.Navigate(newPage);
            // The voice page gets a small window that can only be minimized. Every other page gets
            // a larger, resizable window.
            if (newPage == MainWindow.voipPage)
            {
                pageSwitcher.Width = 384;  // not sure why, but these values give ideal UI size for the tablet I was testing on.
                pageSwitcher.Height = 253;
                pageSwitcher.ResizeMode = ResizeMode.CanMinimize;
            }
            else
            {
                pageSwitcher.Width = 288;  // not sure why, but these values give ideal UI size for the tablet I was testing on.
                pageSwitcher.Height = 352;
                pageSwitcher.ResizeMode = ResizeMode.CanResize;
            }
            return;

        }

        // Overload to pass more objects
        public static void Switch(UserControl newPage, object state)
        {
            pageSwitcher.Navigate(newPage, state);
        }
    }
}
