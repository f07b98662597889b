/*
 * Shows the video call: on load it puts a native preview window inside the WPF host element, sets
 * the mute label from the framework's microphone state, and either switches the framework to video
 * mode or falls back to the VOIP page when there is no capture device. Peer frames arrive as raw
 * 24-bit RGB buffers through UpdatePeerImage, are re-encoded as BMP on the UI thread and shown
 * only while shouldDraw is set. The preview object is created on load and by the camera toggle,
 * and released by the toggle and the VOIP switch, so null means the camera is off.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Diagnostics;
using System.Drawing.Imaging;

namespace WinVideoChat
{
    /// <summary>
    /// Interaction logic for VideoChat.xaml
    /// </summary>
    public partial class VideoChat : UserControl, ISwitchable
    {
        ControlHost previewControl;
        UnmanagedPreviewClass preview;
        /// <summary>
        /// Stays false until a device is found on load, and goes back to false on switching to
        /// VOIP, so that late frames are blanked.
        /// </summary>
        bool shouldDraw;

        public VideoChat()
        {
            InitializeComponent();
        }

        public void UtilizeState(object state)
        {
        }

        private void On_Loaded(object sender, RoutedEventArgs e)
        {
            peerImageControl.Source = new BitmapImage();
            // ControlHost takes height first, then width.
            previewControl = new ControlHost(ControlHostElement.ActualHeight, ControlHostElement.ActualWidth);
            ControlHostElement.Child = previewControl;
            preview = new UnmanagedPreviewClass(previewControl.hwndHostWindow);
            // Resets the options dialog's shared device index to 0 whenever a new preview is
            // created here.
            OptionsDialog.currentDeviceId = 0;
            if(UnmanagedVideoChatFramework.GetMicrophoneMuted())
            {
                MuteButton.Content = Properties.Resources.Str_Unmute;
            }
            else
            {
                MuteButton.Content = Properties.Resources.Str_Mute;
            }

            if (UnmanagedVideoChatFramework.GetNumDevices() == 0)
            {
                MessageBox.Show(Properties.Resources.Str_MissingVideoDevice,Properties.Resources.Str_MissingVideoDeviceTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                // With no device, shouldDraw is never set and the page goes straight to VOIP,
                // releasing the preview it just made.
                On_VOIPClicked(this, new RoutedEventArgs());
            }
            else
            {
                shouldDraw = true;
                UnmanagedVideoChatFramework.SetMode(ConnectType.VIDEO_CHAT);
            }
        }

        /// <summary>
        /// User clicked VOIP.  Change to voip page.
        /// </summary>
        private void On_VOIPClicked(object sender, RoutedEventArgs e)
        {
            DisposePreview();
            shouldDraw = false;
            Switcher.Switch(MainWindow.voipPage);
        }

        public void DisposePreview()
        {
            if(preview != null)
            {
                preview.Dispose();
                preview = null;
            }
        }

        public void Connected()
        {
            MuteButton.IsEnabled = true;
            CameraButton.IsEnabled = true;
            VOIPButton.IsEnabled = true;
        }
        /// <summary>
        /// Update image from a pointer to a buffer
        /// </summary>
        public void UpdatePeerImage(IntPtr buffer, int len, int pixelWidth, int pixelHeight, int stride)
        {
            // Invoke blocks the caller until the frame is converted, so the unmanaged buffer only
            // has to stay valid for the length of this call.
            this.Dispatcher.Invoke(() =>
            {
                // This Bitmap wraps the caller's buffer without copying it, so it must be disposed
                // before the call returns.
                System.Drawing.Bitmap picture = new System.Drawing.Bitmap( pixelWidth, pixelHeight, stride, 
                    System.Drawing.Imaging.PixelFormat.Format24bppRgb, buffer);

                BitmapImage img = new BitmapImage();
                using (MemoryStream stream = new MemoryStream())
                {
                    // Saving to BMP copies the pixels, and OnLoad makes the decoder read the whole
                    // stream during EndInit, so img still works after the stream is disposed.
                    picture.Save(stream, ImageFormat.Bmp);
                    stream.Position = 0;
                    img.BeginInit();
                    img.StreamSource = stream;
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    img.EndInit();
                }
                picture.Dispose();

                // The frame is decoded even when drawing is off, and then replaced with an empty
                // image.
                if(shouldDraw == false)
                {
                    peerImageControl.Source =  new BitmapImage();
                    return;
                }
                peerImageControl.Source = img;
            });
        }

        private void On_EndCall(object sender, RoutedEventArgs e)
        {
            UnmanagedVideoChatFramework.HangupCall(HangupReasonType.I_ENDED_CALL);
        }

        private void On_SettingsClicked(object sender, RoutedEventArgs e)
        {
            OptionsDialog dlg = new OptionsDialog();
            dlg.setDeviceDelegate = SetDevice;
            dlg.ShowDialog();
        }

        private bool SetDevice(int deviceNum)
        {

          // Returns true even when the camera is off and there is no preview to switch.
          if(preview != null)
          {
              preview.ConnectToDevice(deviceNum);
          }
          return true;
        }

        private void On_CameraChecked(object sender, MouseButtonEventArgs e)
        {
            if (preview == null)
            {
                preview = new UnmanagedPreviewClass(previewControl.hwndHostWindow);
                OptionsDialog.currentDeviceId = 0;
                CameraButton.Source = new BitmapImage(new Uri("cameraon.png", UriKind.RelativeOrAbsolute));
            }
            else
            {
                DisposePreview();
                CameraButton.Source = new BitmapImage(new Uri("cameraoff.png", UriKind.RelativeOrAbsolute));
            }
        }

        private void MuteClicked(object sender, RoutedEventArgs e)
        {
            // The button's text holds the mute state: Str_Unmute showing means the microphone is
            // muted now.
            if(MuteButton.Content.ToString() == Properties.Resources.Str_Unmute)
            {
                UnmanagedVideoChatFramework.SetMuteMicrophone(false);
                MuteButton.Content = Properties.Resources.Str_Mute;
            }
            else
            {
                UnmanagedVideoChatFramework.SetMuteMicrophone(true);
                MuteButton.Content = Properties.Resources.Str_Unmute;
            }
        }
    }
}
