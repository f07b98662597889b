/*
 * Settings dialog for choosing the capture device and, when the device lacks echo cancellation,
 * the microphone input level. The device index and mic level are static fields, so they persist
 * across dialog instances. Changes take effect immediately: a new device goes through the
 * owner-supplied setDeviceDelegate, and a new level goes through SetMicrophoneLevel.
 */
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;

namespace WinVideoChat
{
    /// <summary>
    /// Interaction logic for OptionsDialog.xaml
    /// </summary>
    public partial class OptionsDialog : Window
    {
        /// <summary>
        /// Assigned by whoever opens the dialog. It is called with the new device index when the
        /// selection changes and skipped when null; its bool result is not used.
        /// </summary>
        public delegate bool SetDeviceDelegate(int deviceNum);
        public SetDeviceDelegate setDeviceDelegate;
        internal static int currentDeviceId;
        static uint currentMicLevel;
        /// <summary>
        /// False during construction, so loading the engine's level into micInputSlider does not
        /// send the same level back through On_MicInputValueChanged.
        /// </summary>
        static bool isInitialized;

        public OptionsDialog()
        {
            isInitialized = false;
            InitializeComponent();
            int numDevices = UnmanagedVideoChatFramework.GetNumDevices();
            for (int i = 0; i < numDevices; i++)
            {
                this.deviceCombo.Items.Add(UnmanagedVideoChatFramework.GetDeviceName(i));
            }
            
            // The device list is shown with the last selection; the video page sets it back to 0
            // when it opens a new preview. Selecting it here makes no delegate call, since it
            // equals currentDeviceId.
            this.deviceCombo.SelectedIndex = currentDeviceId;
            // With device echo cancellation, the level slider is hidden and currentMicLevel is not
            // refreshed.
            if (UnmanagedVideoChatFramework.HasDeviceAEC())
            {
                micInputSlider.Visibility = Visibility.Hidden;
                micInputLabel.Visibility = Visibility.Hidden;
            }
            else
            {
                currentMicLevel = UnmanagedVideoChatFramework.GetMicrophoneLevel();
                micInputSlider.Value = currentMicLevel;
            }
            isInitialized = true;
        }

        private void On_DeviceSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Compared against the static id, so re-selecting the current device makes no delegate
            // call.
            if (this.deviceCombo.SelectedIndex != currentDeviceId)
            {
                currentDeviceId = this.deviceCombo.SelectedIndex;
                if (setDeviceDelegate != null)
                {
                    setDeviceDelegate(currentDeviceId);
                }
            }
        }

        private void MicSetup_Click(object sender, RoutedEventArgs e)
        {
            UnmanagedVideoChatFramework.OpenMicSetup();
        }

        private void MicLevels_Click(object sender, RoutedEventArgs e)
        {
            UnmanagedVideoChatFramework.OpenMicLevels();
        }

        private void On_MicInputValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (isInitialized && micInputSlider.Value != currentMicLevel)
            {
                // The cast truncates the slider's double; for example, 42.7 becomes level 42.
                currentMicLevel = (uint)micInputSlider.Value;
                UnmanagedVideoChatFramework.SetMicrophoneLevel(currentMicLevel);
            }
        }
    }
}
