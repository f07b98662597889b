using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace WinVideoChat
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public static string peerName
        { get; protected set;}

        public static bool bInitiatedCall
        { get; protected set; }

        MainWindow mainWindow;

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern IntPtr LoadLibrary(string dllToLoad);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool FreeLibrary(IntPtr hModule);

        public static bool bShouldExit;

        private bool CanLoadMediaFoundation()
        {
            // This only checks that MF.dll can be loaded; the handle is released at once.
            IntPtr h = LoadLibrary("MF.dll");
            if (h == IntPtr.Zero)
                return false;
            FreeLibrary(h);

            return true;
        }

        private void On_Startup(object sender, StartupEventArgs e)
        {
            /* see if mediafoundation can be loaded */

            try
            {
                // The log file sits in the parent of the Documents folder; if it cannot be opened,
                // startup continues without file tracing.
                TextWriterTraceListener trace = new TextWriterTraceListener(File.AppendText
                    (Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\..\.brilanex\logs\WinVideoChatDebug.txt"));

                Debug.Listeners.Add(trace);
            }
            catch(Exception)
            {
                
            }

            if (CanLoadMediaFoundation() == false)
            {
                MessageBox.Show(WinVideoChat.Properties.Resources.Str_MediaFoundationErrorMsg, 
                                WinVideoChat.Properties.Resources.Str_MediaFoundationErrorTitle, 
                                MessageBoxButton.OK, 
                                MessageBoxImage.Asterisk);
                this.Shutdown(-1);
                return;
            }
             
            try
            {
                int currentProcessid = Process.GetCurrentProcess().Id;

                // Any argument at all marks this process as the caller; with none, it waits for an
                // incoming call.
                if (Environment.GetCommandLineArgs().Count() > 1)
                {
                    bInitiatedCall = true;
                }
                else
                {
                    bInitiatedCall = false;
                }
                /* shutdown other instances */
                Process[] otherProcesses = Process.GetProcessesByName("VideoChat");
                // The list includes this process, so more than one entry means another copy is
                // running. If a copy does not exit within 3 seconds, this process shuts down
                // instead; errors from Kill are ignored.
                if (otherProcesses.Length > 1)
                {
                    foreach (Process p in otherProcesses)
                    {
                        if(p.Id != currentProcessid)
                        {
                            try
                            {
                                p.Kill();
                                if(p.WaitForExit(3000) == false)
                                {
                                    /* could not close other process.  Exit this process */
                                    this.Shutdown(-1);
                                }
                            }
                            catch(Exception)
                            {

                            }
                        }
                    }
                }

                /* Create Mainwindow.  This parses PeerWhereAvailable.xml file for the peer we are trying to connect to */
                mainWindow = new MainWindow();
                /* Connect to the framework.  This will load a bunch of properties (current video, microphone, output devices) */
                UnmanagedVideoChatFramework.ConnectFramework(mainWindow.peerAnswered, 
                                                             mainWindow.peerClosed, 
                                                             mainWindow.drawPeer, 
                                                             mainWindow.appModeChanged, 
                                                             mainWindow.acceptPeerCall,
                                                             mainWindow.peerRinging);


                if (Environment.GetCommandLineArgs().Count() > 1)
                {
                   
                    /* parse commandline arguments */
                    string[] args = Environment.GetCommandLineArgs();
                    ConnectType type = ConnectType.VIDEO_CHAT;

                    // Each argument is tested on its own. Any argument containing a dot becomes
                    // the peer name, and later ones win. The flags match as substrings. With no
                    // dotted argument, peerName stays null.
                    for(int i = 1; i< args.Count(); i++)
                    {
                        if(args[i].Contains("."))
                        {
                            /* this is our peer name (IP address) */
                            peerName = args[i];
                        }
                        if(args[i].Contains("--voip"))
                        {
                            /* server is requesting VOIP only session. */
                            type = ConnectType.VOIP_CHAT;
                        }
                        if(args[i].Contains("--no-video"))
                        {
                            /* server is requesting no video, audio only */
                            mainWindow.SetVideoEnabled(false);
                        }
                    }
                          /* connect using framework.  
                           This call is a bit misleading, it really means 'I sent a request, waiting for the peer to connect */
                    mainWindow.ConnectToPeer(peerName, type);
                    mainWindow.Show();

                }
                else
                {
                    /* we need a runnning process for the STA property. */
                    mainWindow.Width = 0;
                    mainWindow.Height = 0;
                    // A Top of -10, no border, no taskbar entry and no activation keep this
                    // waiting window out of sight and out of focus.
                    mainWindow.Top = -10;
                    mainWindow.WindowStyle = WindowStyle.None;
                    mainWindow.ShowInTaskbar = false;
                    mainWindow.ShowActivated = false;
                    mainWindow.Visibility = System.Windows.Visibility.Hidden;
                    mainWindow.Show();
                }
                
                /* if web server tells us we are audio only, show audio only */

                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    // This is queued, so it runs after this handler returns. It can only turn video
                    // off, so a --no-video request above stays in force.
                    bool videoAllowed = UnmanagedVideoChatFramework.IsVideoAllowed() && WinVideoChat.MainWindow.voipPage.bIsVideoAllowed;
                    mainWindow.SetVideoEnabled(videoAllowed);
                }));
            }
            catch(Exception ex)
            {
                // Probing again tells missing media support apart from other startup errors, which
                // are shown with the full exception and logged.
                if(CanLoadMediaFoundation() == false)
                {
                    MessageBox.Show(WinVideoChat.Properties.Resources.Str_MediaFoundationErrorMsg, WinVideoChat.Properties.Resources.Str_MediaFoundationErrorTitle, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    this.Shutdown(-1);
                }
                else
                {
                    MessageBox.Show(WinVideoChat.Properties.Resources.Str_ErrorInVideoChat + " " + ex.ToString(), 
                                    WinVideoChat.Properties.Resources.Str_ExcecptionTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                    UnmanagedVideoChatFramework.WriteLog(UnmanagedVideoChatFramework.LOG_LEVEL.ERR,  "Error starting app " + ex.ToString());
                }
            }
        }

        private void On_Exit(object sender, ExitEventArgs e)
        {
            UnmanagedVideoChatFramework.WriteLog(UnmanagedVideoChatFramework.LOG_LEVEL.ERR,
                string.Format("Process {0}: OnExit.  bInitiatedCall = {1}", Process.GetCurrentProcess().Id, bInitiatedCall.ToString()));


            // Restores the microphone only when the framework itself muted it.
            if (UnmanagedVideoChatFramework.DidMuteMicrophone == true)
            {
                /* unmute if we we muted */
                UnmanagedVideoChatFramework.SetMuteMicrophone(false);
            }

            // bShouldExit defaults to false, so unless something sets it, exit restarts the video
            // chat rather than disconnecting.
            if(App.bShouldExit == true)
            {
                UnmanagedVideoChatFramework.FrameworkDisconnect();

            }
            else
            { 
                UnmanagedVideoChatFramework.RestartVideoChat();
            }

        }
    }
}
