/*
 * Connects a native video-chat engine to a WPF window. The engine calls back through the delegate
 * properties for an incoming call, ringing, an answer, a close, a mode change and video frames,
 * and the window replies through UnmanagedVideoChatFramework calls. Callbacks may arrive off the
 * UI thread, so each one that touches controls marshals onto the Dispatcher: synchronously where a
 * result or ordering is needed, asynchronously otherwise. An outgoing call goes through
 * ConnectToPeer, then PeerRinging, then ends in PeerAnsweredCall, PeerClosedConnection or the
 * 60-second calling timeout; an incoming call goes through AcceptPeerCall. Once a call is
 * connected, a 100 ms timer polls microphone and inbound-audio activity to toggle the status
 * icons.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.IO;
using System.Runtime.InteropServices;
using System.Timers;
using System.Diagnostics;
using System.Media;
using System.Runtime.InteropServices.ComTypes;

namespace WinVideoChat
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set only by PeerClosedConnection. Until then OnClosing cancels every close request and
        /// asks the engine to hang up instead.
        /// </summary>
        private bool CloseCallbackCalled = false;
        /// <summary>
        /// StdCall signatures, because the native engine invokes these delegates as plain function
        /// pointers.
        /// </summary>
        [UnmanagedFunctionPointerAttribute(CallingConvention.StdCall)]
        public delegate void PeerAnsweredCallback();
        [UnmanagedFunctionPointerAttribute(CallingConvention.StdCall)]
        public delegate int AcceptPeerCallCallback(IntPtr alias_buffer, IntPtr buffer, bool voip); // Return 0 = I declined it.  Return 1 = I accepted it.  Return -1 = I timed out accepting it.  I think we just ignore the caller in this case.

        [UnmanagedFunctionPointerAttribute(CallingConvention.StdCall)]
        public delegate void DrawPeerCallback(IntPtr buffer, int len, int pixelWidth, int pixelHeight, int stride);
        [UnmanagedFunctionPointerAttribute(CallingConvention.StdCall)]
        public delegate void AppModeChangeCallback(bool bVideo);
        [UnmanagedFunctionPointerAttribute(CallingConvention.StdCall)]
        public delegate void PeerClosedCallback(int reason); // called when peer closed
        [UnmanagedFunctionPointerAttribute(CallingConvention.StdCall)]
        public delegate void PeerRingingCallback(); // called when peer is ringing their phone.
        /// <summary>
        /// Static so the pages can read the current peer. peerName is set by ConnectToPeer for
        /// outgoing calls or by AcceptPeerCall for incoming ones; aliasName is set only by
        /// AcceptPeerCall.
        /// </summary>
        public static string peerName { get; protected set; }
        public static string aliasName { get; protected set; }
        public static VOIP voipPage { get; protected set; }
        public static VideoChat videoChatPage { get; protected set; }
        /// <summary>
        /// These hold the delegate instances bound in the constructor, which keeps them referenced
        /// for the window's lifetime while the native side may call them.
        /// </summary>
        public PeerAnsweredCallback peerAnswered { get; protected set; }
        public PeerClosedCallback peerClosed { get; protected set; }
        public PeerRingingCallback peerRinging { get; protected set; }
        public DrawPeerCallback drawPeer { get; protected set; }        // Updates image
        public AppModeChangeCallback appModeChanged { get; protected set; }
        public AcceptPeerCallCallback acceptPeerCall { get; protected set; }

        /// <summary>
        /// Stops AppModeChangedByPeer from stacking a second switch-to-video prompt while the first
        /// MessageBox is still open.
        /// </summary>
        private bool userBeingPrompted;
        private System.Timers.Timer timer;
        /// <summary>
        /// Runs only while an outgoing call is unanswered. It is stopped by an answer, by a close,
        /// or by its own Elapsed handler.
        /// </summary>
        private System.Timers.Timer callingTimer;
        /// <summary>
        /// Non-null only while the incoming-call dialog is open, so PeerClosedConnection can
        /// dismiss it from another callback.
        /// </summary>
        private TimedWindow _timedWindow = null;

        /// <summary>
        /// Last observed mic and inbound-audio states. OnTimedEvent compares against them so the
        /// icons change only on a transition.
        /// </summary>
        bool mic;
        bool spkr;
        private SoundPlayer outgoingRing;

        /// <summary>
        /// Blocks the calling thread until the modal TimedWindow is dismissed, because the engine
        /// needs the decision as the return value. A PeerClosedConnection result is reported the
        /// same way as a timeout.
        /// </summary>
        public int AcceptPeerCall(IntPtr alias_buffer, IntPtr buffer, bool voip)
        {
            aliasName = Marshal.PtrToStringAnsi(alias_buffer);
            peerName = Marshal.PtrToStringAnsi(buffer);

            var dialogResult = TimedWindow.TimedWindowResult.Decline;
            // Invoke rather than BeginInvoke, so this thread waits for ShowDialog to return. The
            // dialog itself is created and shown on the UI thread.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                _timedWindow = new TimedWindow();
                _timedWindow.LoadPeer(peerName);
                _timedWindow.Topmost = true;
                _timedWindow.ShowDialog();
                dialogResult = _timedWindow.UserResponse;
                _timedWindow = null;
            }));

            if (dialogResult == TimedWindow.TimedWindowResult.Decline)
                return 0;
            if (dialogResult == TimedWindow.TimedWindowResult.TimeOut)
                return -1;
            if (dialogResult == TimedWindow.TimedWindowResult.PeerClosedConnection)
                return -1;

            // After acceptance, the UI setup is queued asynchronously. The engine therefore gets
            // its 1 without waiting for the page switch and window activation.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                voipPage.LoadPeer(peerName);
                if (voip)
                {
                    Switcher.Switch(voipPage);
                }
                else
                {
                    Switcher.Switch(videoChatPage);
                }
                // Shows and raises the window at screen position (50, 50) with a standard border,
                // so the accepted call appears in front of the user.
                this.WindowStyle = System.Windows.WindowStyle.SingleBorderWindow;
                this.Show();
                this.Activate();
                this.Topmost = true;
                this.Focus();
                this.Left = 50;
                this.Top = 50;
                lblStatus.Text = Properties.Resources.Str_ConnectedTo + " " + aliasName;
                lockIcon.Visibility = Visibility.Visible;

                // Both pages are told the call is connected, whichever one is showing.
                voipPage.Connected();
                videoChatPage.Connected();

                startTimer();
            }));

            return 1;
        }

        /// <summary>
        /// Engine callback for when the callee starts ringing. It replaces any current player with
        /// a looping outgoing-call tone read from a wav file under Program Files. A missing file is
        /// only logged, and the call proceeds silently.
        /// </summary>
        public void PeerRinging()
        {
            // Stops the looping connecting tone started by ConnectToPeer before this player
            // reference is replaced.
            if (outgoingRing != null) { // cleanup, just in case
                outgoingRing.Stop();
            }

            String filePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + @"\VelriRex\Brilanex Connection\outgoing_call.wav";
            outgoingRing = new SoundPlayer(filePath);
            try
            {
                outgoingRing.PlayLooping();
            }
            catch (FileNotFoundException)
            {
                UnmanagedVideoChatFramework.WriteLog(UnmanagedVideoChatFramework.LOG_LEVEL.ERR, string.Format("Cannot locate {0}", filePath));
            }
        }

        /// <summary>
        /// Callee answered. On the UI thread and without blocking the engine, this stops the 60 s
        /// no-answer timer and the ring, marks the UI connected, and starts the 100 ms activity
        /// polling.
        /// </summary>
        public void PeerAnsweredCall()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                StopCallingTimer();
                
                if (outgoingRing != null) { // Stop playing our ring.  They answered.
                    outgoingRing.Stop();
                }

                lblStatus.Text = Properties.Resources.Str_ConnectedTo + " " + peerName;
                lockIcon.Visibility = Visibility.Visible;

                voipPage.Connected();
                videoChatPage.Connected();

                startTimer();
            }));
        }

        /// <summary>
        /// Does nothing if no call was placed or the timer has already stopped, so every path that
        /// ends a call can invoke it.
        /// </summary>
        void StopCallingTimer()
        {
            if (callingTimer != null && callingTimer.Enabled)
            {
                callingTimer.Stop();
            }
        }

        /// <summary>
        /// Engine callback when the connection ends. It first dismisses a still-open incoming-call
        /// dialog. Then, only for calls this side initiated, it explains reasons 0–3 (declined,
        /// timed out, busy, devices sleeping) in a message box. Finally it shuts the window down
        /// through CloseApp.
        /// </summary>
        public void PeerClosedConnection(int reason)
        {
            UnmanagedVideoChatFramework.WriteLog(UnmanagedVideoChatFramework.LOG_LEVEL.ERR, string.Format("WinVideoChat MainWindow::PeerClosedConnection.  reason = {0}", reason));

            // If the modal dialog window for an incoming call is still showing, we need to close it.
            this.Dispatcher.Invoke(new Action(() =>
            {
                // Setting UserResponse before Close makes the blocked AcceptPeerCall read
                // PeerClosedConnection and return -1.
                if (null != _timedWindow)
                {
                    _timedWindow.UserResponse = TimedWindow.TimedWindowResult.PeerClosedConnection;
                    _timedWindow.Close();
                }
            }));

            string captionStr = "";
            string msgStr = "";

            // Any other reason, or any reason on a call this side did not start, leaves captionStr
            // empty, so no message is shown.
            if (reason == 0 && App.bInitiatedCall)
            {
                captionStr = Properties.Resources.Str_CallDeclined;
                msgStr = String.Format(Properties.Resources.Str_PeerDeclinedCall, peerName);
            }
            else if (reason == 1 && App.bInitiatedCall)
            {
                captionStr = Properties.Resources.Str_CallTimedOut;
                msgStr = String.Format(Properties.Resources.Str_CallTo, peerName);
            } else if (reason == 2 && App.bInitiatedCall)
            {
                captionStr = Properties.Resources.Str_BusySignal;
                msgStr = String.Format(Properties.Resources.Str_IsInAnotherCall, peerName);
            } else if (reason == 3 && App.bInitiatedCall)
            {
                captionStr = Properties.Resources.Str_DevicesSleeping;
                msgStr = String.Format(Properties.Resources.Str_DevicesAreSleeping, peerName);
            
            }

            // The message box is shown through Invoke, so this callback waits until the user
            // dismisses it before CloseApp runs.
            if (captionStr.Count() > 0)
            {
                try
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        StopCallingTimer();
                        if (outgoingRing != null)
                        { // Stop playing our ring.  They hung up.
                            outgoingRing.Stop();
                        }
                        // Also play our busy/fail tone... unless SHE cut US off!
                        if (reason == 2 && App.bInitiatedCall)
                        {
                            // Play our sound file
                            SoundPlayer player = new SoundPlayer(Properties.Resources.busy);
                            // Play is asynchronous, so the busy tone sounds while the message box
                            // is up.
                            player.Play();
                        }
                        MessageBox.Show(this, msgStr, captionStr);
                    }));
                }
                catch (Exception x)
                {
                    MessageBox.Show(Properties.Resources.Str_ErrorInVideoChat + " " + x.ToString(), Properties.Resources.Str_ExcecptionTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            // Must be set before CloseApp. Otherwise the Close it queues would be cancelled by
            // OnClosing and turned into another hangup.
            CloseCallbackCalled = true;
            CloseApp();
        }

        /// <summary>
        /// Disconnects the engine, stops both timers and queues Close on the UI thread. OnClosing
        /// lets that Close through only because CloseCallbackCalled is already true.
        /// </summary>
        void CloseApp()
        {
            UnmanagedVideoChatFramework.FrameworkDisconnect();
            if (timer != null && timer.Enabled) {
                timer.Stop();
            }
            StopCallingTimer();

            Dispatcher.BeginInvoke(new Action(() =>
            {
                Close();
            }));
        }

        /// <summary>
        /// Engine callback when the peer changes mode. If the peer asks for video while the voice
        /// page is showing, it is refused with VOIP_CHAT when video is disallowed by the engine or
        /// locally; otherwise the user is asked. If the peer drops to voice while the video page is
        /// showing, the camera preview is disposed and the pages switch. Any other combination does
        /// nothing, because the page already matches.
        /// </summary>
        public void AppModeChangedByPeer(bool bVideo)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (bVideo && MainArea.Content == voipPage)
                {
                    // MessageBox.Show below pumps messages, so a second queued request can run
                    // here while the first prompt is still open. That second request is dropped
                    // rather than prompting twice.
                    if (userBeingPrompted)
                        return;
                    // if VideoAllowed == false then come back with a no. Else show a msgbox that the other peer wants us to switch to Video.
                    if (!UnmanagedVideoChatFramework.IsVideoAllowed() || !voipPage.bIsVideoAllowed)
                    {
                        UnmanagedVideoChatFramework.SetMode(ConnectType.VOIP_CHAT);
                        return;
                    }
                    userBeingPrompted = true;
                    if (MessageBox.Show(Properties.Resources.Str_SwitchToVideoMsg, Properties.Resources.Str_SwitchToVideoTitle, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        Switcher.Switch(videoChatPage);
                    }
                    else
                    {
                        UnmanagedVideoChatFramework.SetMode(ConnectType.VOIP_CHAT);
                    }
                    userBeingPrompted = false;
                }
                else if (!bVideo && MainArea.Content == videoChatPage)
                {
                    videoChatPage.DisposePreview();
                    Switcher.Switch(voipPage);
                }
            }));
        }

        /// <summary>
        /// Starts an outgoing call. It shows the matching page, loops the connecting tone and arms
        /// the no-answer timer, and only then asks the engine to connect. The ring and the timer
        /// therefore already exist when the answer or close callbacks stop them.
        /// </summary>
        public void ConnectToPeer(string peerSecureName, ConnectType connectType)
        {
            // Only an exactly empty name is rejected here; it gets an error box and no connection
            // attempt.
            if (peerSecureName == string.Empty)
            {
                System.Windows.MessageBox.Show(this, WinVideoChat.Properties.Resources.Str_MissingPeerName,
                    WinVideoChat.Properties.Resources.Str_MissingCLI, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            peerName = peerSecureName;
            lblStatus.Text = WinVideoChat.Properties.Resources.Str_Calling;
            UnmanagedVideoChatFramework.WriteLog(UnmanagedVideoChatFramework.LOG_LEVEL.INFO, "Calling " + peerName);
            voipPage.LoadPeer(peerSecureName);
            if (connectType == ConnectType.VOIP_CHAT)
            {
                Switcher.Switch(voipPage);
            }
            else
            {
                Switcher.Switch(videoChatPage);
            }
            String filePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + @"\VelriRex\Brilanex Connection\connecting.wav";
            outgoingRing = new SoundPlayer(filePath);
            try
            {
                outgoingRing.PlayLooping();
            }
            catch (FileNotFoundException)
            {
                UnmanagedVideoChatFramework.WriteLog(UnmanagedVideoChatFramework.LOG_LEVEL.ERR, string.Format("Cannot locate {0}", filePath));
            }

            // 60000 ms is 60 s. With the default AutoReset the timer would fire again every
            // minute, which is why OnCallingTimeout stops it.
            callingTimer = new System.Timers.Timer(60000);
            callingTimer.Elapsed += OnCallingTimeout;
            callingTimer.Start();
            UnmanagedVideoChatFramework.FrameworkConnectToPeer(peerName);
        }

        /// <summary>
        /// Runs on a thread-pool thread. It hangs up with I_TIMED_OUT directly, then stops the ring
        /// and the timer on the UI thread.
        /// </summary>
        private void OnCallingTimeout(object source, ElapsedEventArgs e)
        {
            UnmanagedVideoChatFramework.HangupCall(HangupReasonType.I_TIMED_OUT);
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (outgoingRing != null)
                { // Stop playing our ring.  They timed out.
                    outgoingRing.Stop();
                }
                StopCallingTimer();
            }));
        }

        /// <summary>
        /// Wiring order matters. Switcher needs pageSwitcher before any Switch call, and the pages
        /// must exist before drawPeer can bind to the video page's image updater.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            Switcher.pageSwitcher = this;
            voipPage = new VOIP();
            videoChatPage = new VideoChat();
            peerAnswered = PeerAnsweredCall;
            peerClosed = PeerClosedConnection;
            // Video frames go straight to the video page's method and bypass the window.
            drawPeer = videoChatPage.UpdatePeerImage;
            appModeChanged = AppModeChangedByPeer;
            peerRinging = PeerRinging;
            acceptPeerCall = AcceptPeerCall;
        }

        /// <summary>
        /// AddHook needs the HwndSource, which exists only once the window handle has been created.
        /// That is why the hook is added here rather than in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            if (source != null)
            {
                source.AddHook(WndProc);
            }
        }

        /// <summary>
        /// RegisterWindowMessage returns the same id for the same string in every process, so
        /// another program can post this message to ask for an exit. The static initializer
        /// registers it once.
        /// </summary>
        static uint WINBRILANEX_EXIT_BRILANEX = RegisterWindowMessage("WINBRILANEX_EXIT_BRILANEX");
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern uint RegisterWindowMessage(string lpString);
        /// <summary>
        /// Handles the exit message without showing any UI. It undoes a microphone mute the engine
        /// applied, sets App.bShouldExit and shuts the application down.
        /// </summary>
        private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if ((uint)msg == WINBRILANEX_EXIT_BRILANEX)
            {
                // This is Windows telling us to close.  So we can't display any windows (not that that would work anyhow since The Desktop is torn down
                //  and we are no longer visible / active / have focus.)
                UnmanagedVideoChatFramework.WriteLog(UnmanagedVideoChatFramework.LOG_LEVEL.EVENT, "received windows message WINBRILANEX_EXIT_BRILANEX");
                if (UnmanagedVideoChatFramework.DidMuteMicrophone)
                {
                    UnmanagedVideoChatFramework.SetMuteMicrophone(false);
                }
                App.bShouldExit = true;
                Application.Current.Shutdown();
            }
            // handled is never set, so every message, including the exit one, still reaches
            // default processing.
            return IntPtr.Zero;
        }

        public void Navigate(UserControl nextPage)
        {
            MainArea.Content = nextPage;
        }

        /// <summary>
        /// The content is switched before the check, so a page that is not ISwitchable is already
        /// shown when the ArgumentException is thrown.
        /// </summary>
        public void Navigate(UserControl nextPage, object state)
        {
            MainArea.Content = nextPage;
            ISwitchable s = nextPage as ISwitchable;
            if (s != null)
                s.UtilizeState(state);
            else
                throw new ArgumentException("NextPage is not ISWitchable. " + nextPage.Name);
        }

        /// <summary>
        /// A close requested while CloseCallbackCalled is false is cancelled and turned into an
        /// I_ENDED_CALL hangup. The window can close only after PeerClosedConnection sets the flag
        /// and CloseApp calls Close again; at that point the timers stop, the engine disconnects
        /// and the application shuts down.
        /// </summary>
        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!CloseCallbackCalled)
            { // Let's tell them!
                e.Cancel = true;
                UnmanagedVideoChatFramework.HangupCall(HangupReasonType.I_ENDED_CALL);
                return;
            }

            if (timer != null && timer.Enabled)
            {
                timer.Stop();
            }
            StopCallingTimer();

            UnmanagedVideoChatFramework.FrameworkDisconnect();
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Creates the 100 ms polling timer on first use and reuses it afterwards. A timer that is
        /// already running is left alone, so both the outgoing and incoming connect paths can call
        /// this.
        /// </summary>
        public void startTimer()
        {
            if (timer == null)
            {

                timer = new System.Timers.Timer();
                timer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
                timer.Interval = 100;
            }

            if (timer.Enabled)
            {
                // We are already enabled.
            }
            else
            {
                timer.Start();
            }

        }

        /// <summary>
        /// Stored on the voice page. AppModeChangedByPeer consults it together with the engine's
        /// IsVideoAllowed.
        /// </summary>
        public void SetVideoEnabled(bool bVideoAllowed)
        {
            voipPage.bIsVideoAllowed = bVideoAllowed;
        }

        /// <summary>
        /// Runs every 100 ms on a thread-pool thread. Mic input and inbound audio are checked
        /// separately. When the engine's state differs from the cached flag, the flag flips and the
        /// matching icon on both pages is shown or hidden via a blocking Dispatcher.Invoke. For
        /// example, if HasMicInput turns true while mic is false, mic becomes true and both mic
        /// icons become visible once; later ticks do no UI work until the state changes again.
        /// </summary>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            if (UnmanagedVideoChatFramework.HasMicInput() != mic)
            {
                if (!mic)
                {
                    mic = true;
                    Dispatcher.Invoke(new Action(() =>
                    {
                        voipPage.MicIcon2.Visibility = Visibility.Visible;
                        videoChatPage.MicIcon.Visibility = Visibility.Visible;
                    }));
                }
                else
                {
                    mic = false;
                    Dispatcher.Invoke(new Action(() =>
                    {
                        voipPage.MicIcon2.Visibility = Visibility.Hidden;
                        videoChatPage.MicIcon.Visibility = Visibility.Hidden;
                    }));
                }
            }


            if (UnmanagedVideoChatFramework.HasInboundAudio() != spkr)
            {
                if (!spkr)
                {
                    spkr = true;
                    Dispatcher.Invoke(new Action(() =>
                    {
                        voipPage.SpeakerIcon2.Visibility = Visibility.Visible;
                        videoChatPage.SpeakerIcon.Visibility = Visibility.Visible;
                    }));
                }
                else
                {
                    spkr = false;
                    Dispatcher.Invoke(new Action(() =>
                    {
                        voipPage.SpeakerIcon2.Visibility = Visibility.Hidden;
                        videoChatPage.SpeakerIcon.Visibility = Visibility.Hidden;
                    }));
                }
            }
        }
    }
}
