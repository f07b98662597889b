/*
 * Wraps a native camera preview that renders into a given window handle and owns the pointer
 * returned by CreatePreview. The constructor opens device 0, and ConnectToDevice switches devices
 * by freeing the current preview and creating a new one on the same window. Dispose or the
 * finalizer frees the native preview at most once, because the pointer is zeroed afterwards.
 */
using System;
using System.Runtime.InteropServices;

namespace WinVideoChat
{
    class UnmanagedPreviewClass : IDisposable
    {
        private IntPtr m_pNativePreview;
        private int CurrentDeviceNum;
        private IntPtr pHwndVideo;

        [DllImport("VideoChatDLL.dll")]
        private static extern IntPtr CreatePreview(IntPtr hwndVideo, int deviceNum);

        [DllImport("VideoChatDLL.dll")]
        private static extern void DisposePreview(IntPtr pPreview);

        [DllImport("VideoChatDLL.dll")]
        private static extern void CloseDevice(IntPtr pPreview);

        public UnmanagedPreviewClass(IntPtr hwndVideo)
        {
            this.CurrentDeviceNum = 0;
            this.pHwndVideo = hwndVideo;

            m_pNativePreview = CreatePreview(hwndVideo, this.CurrentDeviceNum);
        }

        public void ConnectToDevice(int deviceNum)
        {
            // Selecting the current device again keeps the running preview instead of recreating
            // it.
            if (deviceNum == this.CurrentDeviceNum)
            {
                return;
            }
            this.CurrentDeviceNum = deviceNum;

            if (m_pNativePreview != IntPtr.Zero)
            {
                // The old preview is freed before its replacement is created, and the pointer is
                // zeroed so a later Dispose cannot free it twice if CreatePreview throws.
                DisposePreview(m_pNativePreview);
                m_pNativePreview = IntPtr.Zero;
            }
            
            m_pNativePreview = CreatePreview(this.pHwndVideo, this.CurrentDeviceNum);
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        protected virtual void Dispose(bool bDisposing)
        {
            if (m_pNativePreview != IntPtr.Zero)
            {
                DisposePreview(m_pNativePreview);
                m_pNativePreview = IntPtr.Zero;
            }
            // Only an explicit Dispose suppresses finalization; the finalizer passes false and
            // just frees the native pointer.
            if (bDisposing)
            {
                GC.SuppressFinalize(this);
            }
        }

        ~UnmanagedPreviewClass()
        {
            Dispose(false);
        }

    }
}
