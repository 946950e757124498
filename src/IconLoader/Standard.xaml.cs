/*
 * Shows the plugged-in devices as checkable rows and loads the chosen icon set onto the checked
 * ones, giving each load its own row under ActiveDevices. DeviceChanged and IconFileSelected are
 * public handlers. The first re-syncs the device list with NalUsb. The second takes the picker's
 * IconFileData, which LoadButton_Click requires before it starts anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace IconLoader
{
    /// <summary>
    /// Interaction logic for Standard.xaml
    /// </summary>
    public partial class Standard : UserControl
    {
        private IconFileData iconFileData;

        public Standard()
        {
            InitializeComponent();

            updateView();
        }

        public void DeviceChanged(object sender, EventArgs e)
        {
            updateView();
        }

        public void IconFileSelected(object sender, EventArgs e)
        {
            // The sender has to be an IconFilePicker; any other sender makes this cast throw
            // InvalidCastException.
            iconFileData = ((IconFilePicker)sender).IconFileData;
        }

        private void updateView()
        {
            List<string> devicePaths = Nal.Usb.NalUsb.GetDevicePaths();

            // Keep the devices still plugged in, add the new ones
            foreach (AvailableDeviceItem item in AvailableDevices.Children.OfType<AvailableDeviceItem>().ToList())
            {
                // Remove both tests for the path and consumes it, so after this loop devicePaths
                // holds only devices with no row yet. E.g. rows for A and B with paths A and C:
                // A's row stays, B's row goes, and C is added below.
                if (!devicePaths.Remove(item.Device.DevicePath))
                    AvailableDevices.Children.Remove(item);
            }
            foreach (string devicePath in devicePaths)
                AvailableDevices.Children.Add(new AvailableDeviceItem(new Device(devicePath)));
        }

        private void LoadButton_Click(object sender, RoutedEventArgs e)
        {
            if (iconFileData == null)
            {
                MessageBox.Show("Please choose an icon file.");
                return;
            }

            // The foreach casts every child to AvailableDeviceItem, so AvailableDevices must hold
            // nothing else.
            foreach (AvailableDeviceItem item in AvailableDevices.Children)
            {
                // A null (indeterminate) IsChecked counts as unticked here, as it does in
                // CancelButton_Click.
                if (item.CheckBox.IsChecked == true)
                {
                    // Each load has a device of its own
                    Device device = new Device(item.Device.DevicePath);
                    device.IMEI = item.Device.IMEI;
                    ActiveDeviceItem activeDeviceItem = new ActiveDeviceItem(device);
                    // TotalBlockCount is summed over all icons, e.g. 5 for one 10x7 and one 12x12
                    // icon at 128-byte blocks.
                    activeDeviceItem.LoadingProgressBar.Maximum = iconFileData.TotalBlockCount;
                    ActiveDevices.Children.Add(activeDeviceItem);
                    device.LoadIcons(iconFileData.Icons);
                }
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Only rows whose check box is ticked are canceled, and the foreach requires every
            // child to be an ActiveDeviceItem.
            foreach (ActiveDeviceItem item in ActiveDevices.Children)
            {
                if (item.CheckBox.IsChecked == true)
                    item.Cancel();
            }
        }
    }
}
