/*
 * Wraps a native child window in a WPF element. The constructor stores the requested size as whole
 * pixels. WPF then calls BuildWindowCore with the parent handle, which creates a visible
 * static-class child window at the parent's top-left corner. DestroyWindowCore later destroys that
 * same window. The created handle is kept in hwndHostWindow so other code can target it.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace WinVideoChat
{
    /// <summary>
    /// Hosts a child Win32 window that the native preview draws the camera into.
    /// </summary>
    public class ControlHost : HwndHost
    {
        private const int WS_CHILD = 0x40000000;
        private const int WS_VISIBLE = 0x10000000;

        private int hostHeight;
        private int hostWidth;

        public IntPtr hwndHostWindow { get; protected set; }

        [DllImport("user32.dll", EntryPoint = "CreateWindowEx", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateWindowEx(int dwExStyle, string lpszClassName, string lpszWindowName, int style,
            int x, int y, int width, int height, IntPtr hwndParent, IntPtr hMenu, IntPtr hInst, IntPtr pvParam);

        [DllImport("user32.dll", EntryPoint = "DestroyWindow", CharSet = CharSet.Unicode)]
        private static extern bool DestroyWindow(IntPtr hwnd);

        public ControlHost(double height, double width)
        {
            // Casting drops the fraction, so a height of 240.9 becomes 240.
            hostHeight = (int)height;
            hostWidth = (int)width;
        }

        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            hwndHostWindow = CreateWindowEx(0, "static", "", WS_CHILD | WS_VISIBLE,
                0, 0, hostWidth, hostHeight, hwndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            return new HandleRef(this, hwndHostWindow);
        }

        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            DestroyWindow(hwnd.Handle);
        }
    }
}
