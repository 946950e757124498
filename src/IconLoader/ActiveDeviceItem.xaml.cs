/*
 * Shows one device's icon load as a list row. The constructor labels a checkbox with the device's
 * IMEI, or with its GUID when no IMEI is known, and subscribes to the Device's LoadingProgress
 * event. Each WriteDataBlock event advances the progress bar by one. The Stopped event picks a
 * status image from the completion status, hides the bar's animation and disables the checkbox.
 * Cancel shows a waiting image at once and leaves the final image to that later Stopped event.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace IconLoader
{
    /// <summary>
    /// Interaction logic for ActiveDeviceItem.xaml
    /// </summary>
    public partial class ActiveDeviceItem : UserControl
    {
        private Device device;

        public ActiveDeviceItem(Device device)
        {
            InitializeComponent();
            this.device = device;
            // Subscribed before anything else, so the row reports every progress event the Device
            // raises from here on; nothing in this control unsubscribes.
            this.device.LoadingProgress += device_LoadingProgress;
            
            if (this.device.IMEI != null)
                CheckBox.Content = this.device.IMEI;
            else
                CheckBox.Content = this.device.GUID;

            CheckBox.ToolTip = this.device.DevicePath;

            // The range is fixed at 0 to 100 while each WriteDataBlock event adds one, so after
            // twelve blocks the tooltip reads 12/100 whatever the real block total is.
            LoadingProgressBar.Minimum = 0;
            LoadingProgressBar.Maximum = 100;
        }

        public Device Device
        {
            get { return device; }
        }

        public void Cancel()
        {
            // The clock image stays until a Stopped event replaces it with the Canceled, Success
            // or other final image.
            StatusImage.Source = new ImageSourceConverter().ConvertFromString("pack://application:,,,/IconLoader;component/Resources/img/clock.png") as ImageSource;
            StatusImage.ToolTip = "Canceling, waiting for current icon to complete...";
            this.Device.Cancel();
        }

        private void device_LoadingProgress(object sender, ProgressEventArgs args)
        {
            if (args.LoadingState == StateMachine.LoadingState.Starting)
            {
                LoadingProgressBar.ToolTip = "Starting";
            }
            else if (args.LoadingState == StateMachine.LoadingState.WriteDataBlock)
            {
                LoadingProgressBar.Value += 1;
                LoadingProgressBar.ToolTip = LoadingProgressBar.Value + "/" + LoadingProgressBar.Maximum;
            }
            else if (args.LoadingState == StateMachine.LoadingState.Stopped)
            {
                if (args.CompletedStatus == StateMachine.CompletedStatus.Success)
                {
                    StatusImage.Source = new ImageSourceConverter().ConvertFromString("pack://application:,,,/IconLoader;component/Resources/img/check.png") as ImageSource;
                    StatusImage.ToolTip = "Done!";
                }
                else if (args.CompletedStatus == StateMachine.CompletedStatus.Canceled)
                {
                    StatusImage.Source = new ImageSourceConverter().ConvertFromString("pack://application:,,,/IconLoader;component/Resources/img/alert.png") as ImageSource;
                    StatusImage.ToolTip = "Canceled";
                }
                else if (args.CompletedStatus == StateMachine.CompletedStatus.Disconnected)
                {
                    StatusImage.Source = new ImageSourceConverter().ConvertFromString("pack://application:,,,/IconLoader;component/Resources/img/broken.png") as ImageSource;
                    StatusImage.ToolTip = "USB connection lost";
                }
                else if (args.CompletedStatus == StateMachine.CompletedStatus.Timeout)
                {
                    StatusImage.Source = new ImageSourceConverter().ConvertFromString("pack://application:,,,/IconLoader;component/Resources/img/alert.png") as ImageSource;
                    StatusImage.ToolTip = "Device timed out";
                }

                // FindName looks inside the ProgressBar's control template, which must contain an
                // element named Animation; otherwise it returns null and the next line throws.
                FrameworkElement animation = (FrameworkElement)LoadingProgressBar.Template.FindName("Animation", LoadingProgressBar);
                animation.Visibility = Visibility.Hidden;

                // Disabling the checkbox keeps a finished row, whatever its final status, from
                // being checked again.
                CheckBox.IsEnabled = false;
            }
        }
    }
}
