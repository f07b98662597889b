/*
 * Wraps the native video-chat library's exported functions in public static methods, so UI code
 * calls these wrappers instead of the P/Invoke declarations. Calls that return text allocate a
 * StringBuilder, pass its capacity as the buffer length, and read the text back. ConnectFramework
 * hands six MainWindow delegates to the native side and resets DidMuteMicrophone, which
 * SetMuteMicrophone sets whenever it mutes. Three status queries turn any exception from the
 * native call into false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Text;
using System.Runtime.InteropServices;

namespace WinVideoChat
{
    /// <summary>
    /// Has no instance state: every member is static, and DidMuteMicrophone is the only managed
    /// state.
    /// </summary>
    class UnmanagedVideoChatFramework
    {
        // log levels that the VideoChat backend uses
        public enum LOG_LEVEL
        {
            /// <summary>
            /// Explicit numbers matter because LogMessage passes the enum to the native side as its
            /// integer value, so these must line up with the levels the library expects.
            /// </summary>
            NOTSET = 0,
            ALL = 1,
            DEBUG2 = 2,
            DEBUG1 = 3,
            METRICS = 4,
            INFO = 5,
            STATUS = 6,
            WARNING = 7,
            ERR = 8,
            CRITICAL = 9,
            FATAL = 10,
            EVENT = 11,
            NONE = 12
        };

        [DllImport("VideoChatDLL.dll")]
        private static extern void GetPeerImagePath(string peerName, StringBuilder sb, int len);
        /// <summary>
        /// Unlike the other StringBuilder buffers, the name buffer here is marshalled as LPTStr,
        /// and the function returns a count that the managed GetPeerName uses to trim the result.
        /// </summary>
        [DllImport("VideoChatDLL.dll")]
        private static extern int GetPeerName(string peerSecureName, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder peerName, int bufferLen);
        [DllImport("VideoChatDLL.dll")]
        private static extern void StartVideoChatFramework();
        [DllImport("VideoChatDLL.dll")]
        private static extern void SetVOIPMode();
        [DllImport("VideoChatDLL.dll")]
        private static extern void SetVideoMode();
        [DllImport("VideoChatDLL.dll")]
        private static extern void Disconnect();
        [DllImport("VideoChatDLL.dll")]
        private static extern void Hangup(HangupReasonType hangupReason);
        [DllImport("VideoChatDLL.dll")]
        private static extern void ConnectToPeer(string peerName);
        [DllImport("VideoChatDLL.dll")]
        private static extern void OpenMicSetupWizard();
        [DllImport("VideoChatDLL.dll")]
        private static extern void OpenMicLevelsDialog();
        /// <summary>
        /// Imports that return a one-byte native bool are marked I1; without it the default
        /// marshalling treats the return as a four-byte BOOL.
        /// </summary>
        [DllImport("VideoChatDLL.dll")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool KillExistingProcs(string procName);
        [DllImport("VideoChatDLL.dll")]
        private static extern int GetNumVideoDevices();
        [DllImport("VideoChatDLL.dll")]
        private static extern void GetDeviceName(int deviceNum, StringBuilder name, int bufferLen);
        /// <summary>
        /// The delegates become native function pointers that do not keep the managed delegates
        /// alive, so the caller must hold references to them for as long as the library may call
        /// back.
        /// </summary>
        [DllImport("VideoChatDLL.dll")]
        private static extern void ConnectAndStartFramework(
            [MarshalAs(UnmanagedType.FunctionPtr)] MainWindow.PeerAnsweredCallback callbackPointer,
            [MarshalAs(UnmanagedType.FunctionPtr)] MainWindow.PeerClosedCallback closedCallbackPointer,
            [MarshalAs(UnmanagedType.FunctionPtr)] MainWindow.DrawPeerCallback drawPeerCallback,
            [MarshalAs(UnmanagedType.FunctionPtr)] MainWindow.AppModeChangeCallback appModeCallback,
            [MarshalAs(UnmanagedType.FunctionPtr)] MainWindow.AcceptPeerCallCallback peerCallCallback,
            [MarshalAs(UnmanagedType.FunctionPtr)] MainWindow.PeerRingingCallback peerRingingCallbackPointer
            );
        [DllImport("VideoChatDLL.dll")]
        private static extern void SetMicrophoneMuted(bool bMuted);
        [DllImport("VideoChatDLL.dll")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool IsMicrophoneMuted();
        [DllImport("VideoChatDLL.dll")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool IsVideoAllowedByDomainPolicy();
        [DllImport("VideoChatDLL.dll")]
        private static extern void RestartVideoChatExe();

        [DllImport("VideoChatDLL.dll")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool UsingDeviceAEC();
        [DllImport("VideoChatDLL.dll")]
        private static extern uint GetMicLevel();
        [DllImport("VideoChatDLL.dll")]
        private static extern void SetMicLevel(uint level);

        [DllImport("VideoChatDLL.dll")]
        private static extern void LogMessage(LOG_LEVEL level, string message);

        [DllImport("VideoChatDLL.dll")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool IsVoiceDetected();
        [DllImport("VideoChatDLL.dll")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool IsSpeakerPlaying();

        public static void WriteLog(LOG_LEVEL level, string message)
        {
            LogMessage(level, message);
        }

        public static bool GetMicrophoneMuted()
        {
            return IsMicrophoneMuted();
        }

        /// <summary>
        /// Muting sets the flag, but unmuting leaves it as is; only ConnectFramework clears it.
        /// </summary>
        public static void SetMuteMicrophone(bool bMuted)
        {
            if (bMuted)
            {
                // set flag for shutdown cleanup
                DidMuteMicrophone = true;
            }
            SetMicrophoneMuted(bMuted);
        }

        public static bool HasDeviceAEC()
        {
            return UsingDeviceAEC();
        }

        public static uint GetMicrophoneLevel()
        {
            return GetMicLevel();
        }

        public static void SetMicrophoneLevel(uint level)
        {
            SetMicLevel(level);
        }

        public static void RestartVideoChat()
        {
            RestartVideoChatExe();
        }

        public static int GetNumDevices()
        {
            return GetNumVideoDevices();
        }

        public static string GetDeviceName(int deviceNum)
        {
            // The capacity is passed as the length so the native side knows how many characters it
            // may write.
            StringBuilder sb = new StringBuilder(256);
            GetDeviceName(deviceNum, sb, sb.Capacity);
            return sb.ToString();
        }

        public static string GetPeerImage(string peerName)
        {
            // Same buffer pattern as GetDeviceName, with a larger capacity for a file path.
            StringBuilder sb = new StringBuilder(2056);
            GetPeerImagePath(peerName, sb, sb.Capacity);
            return sb.ToString();
        }

        public static string GetPeerName(string peerSecureName)
        {
            // The same value is both the StringBuilder capacity and the limit given to the native
            // call.
            int bufferLen = 512;
            StringBuilder sb = new StringBuilder(bufferLen);
            // The return value is treated as a byte count of the name as the engine wrote it, not
            // a character count; it is compared against the UTF-16 length below. A negative
            // count is taken as 0.
            int numBytes = Math.Max(0, GetPeerName(peerSecureName, sb, bufferLen));
            string strConvert = sb.ToString();
            // Get the length of the string to verify we're not getting confused
            byte[] utf16Bytes = Encoding.Unicode.GetBytes(strConvert);
            // If the UTF-16 encoding is longer than the reported count, only the first numBytes
            // bytes are kept and decoded as UTF-8. Otherwise the whole byte array is decoded.
            if (utf16Bytes.Length > numBytes)
            {
                // the returned string is in UTF-16; copy to new array
                byte[] utf8Bytes = new byte[numBytes];
                Array.Copy(utf16Bytes, utf8Bytes, numBytes);
                // this should have given us a string of the right length
                // reparse the string
                strConvert = Encoding.UTF8.GetString(utf8Bytes);
            }
            else
            {
                // Convert back into UTF-8
                strConvert = Encoding.UTF8.GetString(utf16Bytes);
            }
            return strConvert;
        }

        /// <summary>
        /// VOIP_CHAT selects voice mode, and every other ConnectType value selects video mode.
        /// </summary>
        public static void SetMode(ConnectType mode)
        {
            if (mode == ConnectType.VOIP_CHAT)
            {
                SetVOIPMode();
            }
            else
            {
                SetVideoMode();
            }
        }

        public static void FrameworkDisconnect()
        {
            Disconnect();
        }

        public static void HangupCall(HangupReasonType reason)
        {
            Hangup(reason);
        }

        public static void ConnectFramework(
            MainWindow.PeerAnsweredCallback peerAnsweredCallback,
            MainWindow.PeerClosedCallback peerClosedCallback,
            MainWindow.DrawPeerCallback drawPeerCallback,
            MainWindow.AppModeChangeCallback appModeCallback,
            MainWindow.AcceptPeerCallCallback acceptCallCallback,
            MainWindow.PeerRingingCallback peerRingingCallback
            )
        {
            // The native framework is started before the flag is reset, so a new session begins
            // with no record of an earlier mute.
            ConnectAndStartFramework(peerAnsweredCallback, peerClosedCallback, drawPeerCallback,
                appModeCallback, acceptCallCallback, peerRingingCallback);

            DidMuteMicrophone = false;
        }

        public static void FrameworkConnectToPeer(string peerName)
        {
            ConnectToPeer(peerName);
        }

        public static void OpenMicSetup()
        {
            OpenMicSetupWizard();
        }

        public static void OpenMicLevels()
        {
            OpenMicLevelsDialog();
        }

        public static bool TerminateOtherVideoChats()
        {
            // The process name is fixed here, and the native result is passed back unchanged.
            return KillExistingProcs("VideoChat.exe");
        }

        public static bool HasMicInput()
        {
            bool hasInput;
            // A failed P/Invoke, such as a missing DLL or entry point, throws. Catching it makes
            // this report no input instead of failing the caller.
            try
            {
                hasInput = IsVoiceDetected();
            }
            catch (Exception)
            {
                hasInput = false;
            }
            return hasInput;
        }

        public static bool HasInboundAudio()
        {
            bool hasAudio;
            try
            {
                // Same pattern as HasMicInput: any exception from the native query is reported as
                // no inbound audio.
                hasAudio = IsSpeakerPlaying();
            }
            catch (Exception)
            {
                hasAudio = false;
            }
            return hasAudio;
        }

        public static bool IsVideoAllowed()
        {
            bool bAllowed;
            try
            {
                // If the query throws, video is treated as not allowed, so callers fall back to
                // voice-only behaviour.
                bAllowed = IsVideoAllowedByDomainPolicy();
            }
            catch (Exception)
            {
                return false; // assume not allowed with no policy
            }
            return bAllowed;
        }

        /// <summary>
        /// Read from outside to decide on cleanup at shutdown. It is written only by this class,
        /// and it stays true from the first mute until the next ConnectFramework.
        /// </summary>
        public static bool DidMuteMicrophone { get; protected set; }
    }
}
