/*
 * Shows a modal incoming-call prompt for one peer, filled in by LoadPeer with the peer's secure
 * name, picture and display name from the native framework. ShowDialog starts a looping ring and a
 * one-second countdown before blocking. Each tick runs off the UI thread and marshals its changes
 * through the dispatcher. Accept, Decline or the countdown reaching zero sets UserResponse and
 * closes the dialog, and Window_Closing stops the timer and the ring.
 */
using System;
using System.ComponentModel;
using System.Media;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;

namespace WinVideoChat
{
    public partial class TimedWindow
    {
        /// <summary>
        /// Read by the caller after ShowDialog returns; unlike the bool? result, it tells a timeout
        /// apart from a manual decline.
        /// </summary>
        public TimedWindowResult UserResponse;

        private Timer _timer;
        private SoundPlayer _soundPlayer;
        private int _secondsRemaining;

        public enum TimedWindowResult
        {
            Accept,
            Decline,
            TimeOut,
            PeerClosedConnection
        }

        public TimedWindow()
        {
            InitializeComponent();
        }

        public void LoadPeer(string peerSecureName)
        {
            peerSecureNameLbl.Text = peerSecureName;

            var pictureSource = UnmanagedVideoChatFramework.GetPeerImage(peerSecureName);

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // UriKind.Absolute makes the Uri constructor throw if the framework returns a relative
            // path, and the source only takes effect when set between BeginInit and EndInit.
            bitmap.UriSource = new Uri(pictureSource, UriKind.Absolute);
            bitmap.EndInit();
            peerPicture.Source = bitmap;

            var peerName = UnmanagedVideoChatFramework.GetPeerName(peerSecureName);
            peerNameLbl.Text = peerName;
        }

        /// <summary>
        /// Hides Window.ShowDialog with new, so the ring and countdown start only when this is
        /// called through a TimedWindow reference.
        /// </summary>
        public new bool? ShowDialog()
        {
            // by default, we will use out UserResponse of Decline unless
            // something else is selected (and possibly is assigned to an
            // error message).
            UserResponse = TimedWindowResult.Decline;

            //play ring sound
            var wavPath = $@"{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)}\VelriRex\Brilanex Connection\phonering.wav";
            _soundPlayer = new SoundPlayer(wavPath);
            try
            {
                _soundPlayer.PlayLooping();
            }
            catch (System.IO.FileNotFoundException)
            {
                UnmanagedVideoChatFramework.WriteLog(UnmanagedVideoChatFramework.LOG_LEVEL.ERR, $"Cannot locate {wavPath}");
            }

            //we will auto decline in 30 seconds...we show a decline with countdown
            //to let the user know they have 30 seconds to decide
            _secondsRemaining = 30;

            // A due time of 0 fires the first tick at once, so the button shows Decline (29)
            // immediately and the count reaches 0 on the thirtieth tick, about 29 seconds later.
            _timer = new Timer(OnTimerElapsed, null, 0, 1000);
            return base.ShowDialog();
        }

        /// <summary>
        /// System.Threading.Timer calls this on a thread-pool thread, so every control or
        /// DialogResult change goes through the dispatcher.
        /// </summary>
        private void OnTimerElapsed(object state)
        {
            _secondsRemaining--;
            var content = $"Decline ({_secondsRemaining})";
            Application.Current.Dispatcher.Invoke(() => declineButton.Content = content);

            if (_secondsRemaining == 0)
            {
                UserResponse = TimedWindowResult.TimeOut;
                // Setting DialogResult closes the modal window and makes ShowDialog return false.
                Application.Current.Dispatcher.Invoke(() => { DialogResult = false; });
            }
        }

        private void OnAcceptCall(object sender, RoutedEventArgs e)
        {
            UserResponse = TimedWindowResult.Accept;
            DialogResult = true;
        }

        private void OnDeclineCall(object sender, RoutedEventArgs e)
        {
            UserResponse = TimedWindowResult.Decline;
            DialogResult = false;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Stops further ticks and the looping ring once the dialog is closing.
            _timer.Dispose();
            _soundPlayer.Stop();
        }
    }
}
