/*
 * Drives a single-device loading screen. updateView counts the connected USB device paths; for
 * exactly one path it creates a Device and queries its IMEI and model, while zero or several paths
 * hide the device controls and show a message. Query replies fill in the device label and attach
 * the download icon's click handler only when the model reply contains the expected model text. A
 * click starts device.LoadIcons with the icons in IconFileData and subscribes to LoadingProgress,
 * whose events advance the bar per written block and set the final image and status text.
 * DeviceChanged refreshes the view only when there is no device or its State is Idle.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace IconLoader
{
    /// <summary>
    /// Interaction logic for Minimal.xaml
    /// </summary>
    public partial class Minimal : UserControl
    {
        private Device device;
        /// <summary>
        /// Must be set before a click; without it, or without its Icons, a click only shows an
        /// error box.
        /// </summary>
        private IconFileData iconFileData;

        public IconFileData IconFileData
        {
            get { return iconFileData; }
            set { iconFileData = value; }
        }

        /// <summary>
        /// Created here and added to the StatusBar in the constructor; most status messages are
        /// written to its Content.
        /// </summary>
        private StatusBarItem statusBarItem = new StatusBarItem();
        /// <summary>
        /// The LoadingState of the previous progress event; it starts at the enum's first value,
        /// Starting.
        /// </summary>
        private StateMachine.LoadingState prevLoadingState;

        public Minimal()
        {
            InitializeComponent();
            StatusBar.Items.Add(statusBarItem);

            // Runs once at construction, so the screen reflects whatever is plugged in before any
            // DeviceChanged call arrives.
            updateView();
        }

        /// <summary>
        /// Meant as an event handler; it refreshes only when there is no device or its State is
        /// Idle, so a device in any other state keeps its screen and its Device object.
        /// </summary>
        public void DeviceChanged(object sender, EventArgs e)
        {
            if ((device == null) || ((device != null) && (device.State == Device.DeviceState.Idle)))
                updateView();
        }

        private void updateView()
        {
            List<string> devicePaths = Nal.Usb.NalUsb.GetDevicePaths();

            if (devicePaths.Count == 1)
            {
                String currentDevicePath = devicePaths[0];

                // A new Device is made only when the single path differs from the current one, so
                // repeated refreshes keep the same queries, IMEI label and click handler. Example:
                // with path A shown, a refresh that still finds only A does nothing; if only B is
                // found, a fresh Device for B replaces the one for A.
                if ((device == null) || ((device != null) && (device.DevicePath == null)) || ((device != null) && !device.DevicePath.Equals(currentDevicePath)))
                {
                    device = new Device(devicePaths[0]);
                    // Both replies come back through device_QueryComplete; the GUID label set
                    // below stays until the IMEI reply arrives.
                    device.Query(Device.Command.IMEI);
                    device.Query(Device.Command.Model);
                    device.QueryComplete += device_QueryComplete;

                    DeviceName.Content = device.GUID;
                    DeviceName.ToolTip = "Device ID";
                    // Resets the icon that a previous load may have turned into a check, alert or
                    // broken image.
                    DownloadIcon.Source = new ImageSourceConverter().ConvertFromString("pack://application:,,,/IconLoader;component/Resources/img/download.png") as ImageSource;
                    Header.Content = "Device";
                    statusBarItem.Content = null;

                    DeviceName.Visibility = Visibility.Visible;
                    LoadingProgressBar.Visibility = Visibility.Visible;
                    DownloadIcon.Visibility = Visibility.Visible;
                }
            }
            else if (devicePaths.Count > 1)
            {
                // Dropping the Device and zeroing the bar means a later single-device refresh
                // always builds a new Device and starts the bar from zero.
                device = null;
                LoadingProgressBar.Value = 0;
                LoadingProgressBar.ToolTip = null;
                DeviceName.Visibility = Visibility.Hidden;
                LoadingProgressBar.Visibility = Visibility.Hidden;
                DownloadIcon.Visibility = Visibility.Hidden;
                Header.Content = "Warning";
                statusBarItem.Content = "Multiple devices | Please connect only one SHOUT gsm";
            }
            else
            {
                device = null;
                LoadingProgressBar.Value = 0;
                LoadingProgressBar.ToolTip = null;
                DeviceName.Visibility = Visibility.Hidden;
                LoadingProgressBar.Visibility = Visibility.Hidden;
                DownloadIcon.Visibility = Visibility.Hidden;
                statusBarItem.Content = "Please connect a SHOUT gsm";
                Header.Content = "Not Connected";
            }
        }

        private void device_QueryComplete(object sender, Device.QueryEventArgs e)
        {
            if (e.Status == Device.QueryStatus.Success)
            {
                string result = e.Result;

                if (e.Command == Device.Command.IMEI)
                {
                    // The comparison is case-insensitive through ToUpper, so "lbt off" in any case
                    // is not taken as an IMEI and the GUID label stays.
                    if (result != null && !(result.ToUpper().Equals("LBT OFF")))
                    {
                        device.IMEI = result;
                        DeviceName.Content = device.IMEI;
                        DeviceName.ToolTip = "Device IMEI";
                    }
                }
                else if (e.Command == Device.Command.Model)
                {
                    if (result != null)
                    {
                        // If the model name doesn't look right, prevent loading
                        int shoutGsmIndex = result.ToUpper().IndexOf("SHOUT GSM");

                        #region shout gsm not connected
                        // The model text may appear anywhere in the reply and in any case, so
                        // surrounding text still passes; a reply without it detaches the click
                        // handler so that loading cannot start.
                        if (shoutGsmIndex < 0)
                        {
                            DownloadIcon.Visibility = Visibility.Hidden;
                            LoadingProgressBar.Visibility = Visibility.Hidden;
                            Header.Content = "Warning";
                            statusBarItem.Content = DownloadIcon.ToolTip = "Please remove non SHOUT gsm devices";
                            DownloadIcon.MouseUp -= DownloadIcons_MouseUp;
                            return;
                        }
                        #endregion
                        #region shout gsm connected
                        else
                        {
                            Header.Content = "Device Connected";
                            statusBarItem.Content = "SHOUT gsm connected | Click the Load Icons button to start";
                            DownloadIcon.ToolTip = "Load Icons";
                            // Removing the handler before adding it keeps exactly one
                            // subscription, even when a Model reply is handled more than once for
                            // the same device.
                            DownloadIcon.MouseUp -= DownloadIcons_MouseUp;
                            DownloadIcon.MouseUp += new MouseButtonEventHandler(DownloadIcons_MouseUp);
                            return;
                        }
                        #endregion
                    }
                }
            }
            else if (e.Status == Device.QueryStatus.Timeout)
            {
                // An IMEI timeout changes nothing and leaves the GUID shown; only a Model timeout
                // blocks loading.
                if(e.Command == Device.Command.Model)
                {
                    // Couldn't communicate with the device, or couldn't get model, prevent loading
                    statusBarItem.Content = DownloadIcon.ToolTip = "Model unknown | Device may not be responding";
                    DownloadIcon.MouseUp -= DownloadIcons_MouseUp;
                }
            }
        }

        private void DownloadIcons_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Both the data object and its icon collection are required, and this check runs
            // before any call to the device.
            if ((IconFileData == null) || (IconFileData.Icons == null))
                MessageBox.Show("Icon files not found. Executable may be corrupt. Please download a new Icon Loader.");
            else
            {
                // TotalBlockCount is used as the maximum because device_LoadingProgress adds one
                // for each WriteDataBlock event.
                LoadingProgressBar.Maximum = IconFileData.TotalBlockCount;
                device.LoadIcons(IconFileData.Icons);
                device.LoadingProgress += device_LoadingProgress;
                // Detaching the handler keeps a second click from starting another load; only a
                // later successful Model reply attaches it again.
                DownloadIcon.MouseUp -= DownloadIcons_MouseUp;
                statusBarItem.Content = DownloadIcon.ToolTip = LoadingProgressBar.ToolTip = Header.Content = "Loading...";
            }
        }

        private void device_LoadingProgress(object sender, ProgressEventArgs args)
        {
            if (args.LoadingState == StateMachine.LoadingState.WriteDataBlock)
            {
                LoadingProgressBar.Value += 1;
                // Example: with Maximum 40, the third block makes Value 3, and the status bar and
                // tooltip read 3/40.
                statusBarItem.Content = LoadingProgressBar.ToolTip = LoadingProgressBar.Value + "/" + LoadingProgressBar.Maximum;
            }
            else if (args.LoadingState == StateMachine.LoadingState.Stopped)
            {
                if (args.CompletedStatus == StateMachine.CompletedStatus.Success)
                {
                    Header.Content = "Loading Complete";
                    DownloadIcon.Source = new ImageSourceConverter().ConvertFromString("pack://application:,,,/IconLoader;component/Resources/img/check.png") as ImageSource;
                    statusBarItem.Content = DownloadIcon.ToolTip = "Loading complete | Please unplug and power cycle the device";
                }
                else if (args.CompletedStatus == StateMachine.CompletedStatus.Canceled)
                {
                    DownloadIcon.Source = new ImageSourceConverter().ConvertFromString("pack://application:,,,/IconLoader;component/Resources/img/alert.png") as ImageSource;
                    statusBarItem.Content = DownloadIcon.ToolTip = "Canceled";
                }
                else if (args.CompletedStatus == StateMachine.CompletedStatus.Disconnected)
                {
                    DownloadIcon.Source = new ImageSourceConverter().ConvertFromString("pack://application:,,,/IconLoader;component/Resources/img/broken.png") as ImageSource;
                    statusBarItem.Content = DownloadIcon.ToolTip = "USB connection lost | Please check the connection";
                }
                else if (args.CompletedStatus == StateMachine.CompletedStatus.Timeout)
                {
                    // A Timeout that follows another Stopped event leaves the earlier result's
                    // image and text in place; the header is not changed in this branch either
                    // way.
                    if (prevLoadingState != StateMachine.LoadingState.Stopped) // fix race condition
                    {
                        DownloadIcon.Source = new ImageSourceConverter().ConvertFromString("pack://application:,,,/IconLoader;component/Resources/img/alert.png") as ImageSource;
                        statusBarItem.Content = DownloadIcon.ToolTip = "Device timed out | Please power cycle the device and try again";
                    }
                }

                // Runs for every Stopped event, including an ignored Timeout; the template must
                // contain an element named Animation, or FindName returns null.
                FrameworkElement animation = (FrameworkElement)LoadingProgressBar.Template.FindName("Animation", LoadingProgressBar);
                animation.Visibility = Visibility.Hidden;
            }

            // Recorded after every event, so the Timeout check above compares against the event
            // just before it.
            prevLoadingState = args.LoadingState;
        }
    }
}
