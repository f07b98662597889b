/*
 * Provides the voice-call screen. LoadPeer fills in the peer's secure name, image and friendly
 * name from the native framework. Connected enables the call buttons. Loading the control switches
 * the framework to voice mode and labels the mute button from the current native mute state. The
 * mute button tracks its own state through its label text, and other buttons hang up, open voice
 * settings or switch to the video page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace WinVideoChat
{
    public partial class VOIP : UserControl, ISwitchable
    {
        /// <summary>
        /// Starts true. Connected copies it to the video button, so it must be set before Connected
        /// runs.
        /// </summary>
        public bool bIsVideoAllowed;

        public VOIP()
        {
            InitializeComponent();
            bIsVideoAllowed = true;
        }

        public void LoadPeer(string peerSecureName)
        {
            // get the peer's name and image
            peerSecureNameLbl.Text = peerSecureName;
            string imagePath = UnmanagedVideoChatFramework.GetPeerImage(peerSecureName);
            BitmapImage bi = new BitmapImage();
            bi.BeginInit();
            // The path returned by the native library must be absolute, or the Uri constructor
            // throws and no image or name is shown.
            bi.UriSource = new Uri(imagePath, UriKind.Absolute);
            bi.EndInit();
            peerPicture.Source = bi;
            string friendlyName = UnmanagedVideoChatFramework.GetPeerName(peerSecureName);
            peerNameLbl.Text = friendlyName;
        }

        public void Connected()
        {
            // enable the video button
            this.VideoButton.IsEnabled = this.bIsVideoAllowed;
            MuteButton.IsEnabled = true;
        }

        /// <summary>
        /// The state passed when switching to this control is ignored.
        /// </summary>
        public void UtilizeState(object state)
        {
        }

        private void On_VideoChatClicked(object sender, RoutedEventArgs e)
        {
            Switcher.Switch(MainWindow.videoChatPage);
        }

        private void OnEndCall(object sender, RoutedEventArgs e)
        {
            UnmanagedVideoChatFramework.HangupCall(HangupReasonType.I_ENDED_CALL);
        }

        // Options buttons
        private void On_VoiceSettingsClicked(object sender, RoutedEventArgs e)
        {
            OptionsDialog optionsDlg = new OptionsDialog();
            optionsDlg.ShowDialog();
        }

        private void On_Loaded(object sender, RoutedEventArgs e)
        {
            // The native mute state is read on every load, so the label stays correct after
            // returning from another page.
            if (UnmanagedVideoChatFramework.GetMicrophoneMuted())
            {
                // show label "Unmute"
                MuteButton.Content = Properties.Resources.Str_Unmute;
            }
            else
            {
                MuteButton.Content = Properties.Resources.Str_Mute;
            }

            // Each time the control loads, it puts the framework back into voice mode, including
            // after returning from the video page.
            UnmanagedVideoChatFramework.SetMode(ConnectType.VOIP_CHAT);
        }

        private void MuteClicked(object sender, RoutedEventArgs e)
        {
            // The current state is read from the button's text. Content must therefore remain
            // exactly one of the two resource strings set in this class, or every click will mute.
            if (MuteButton.Content.ToString() == Properties.Resources.Str_Unmute)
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
