/*
 * Lists a connected device by its IMEI when the Device already has one; otherwise it starts an
 * IMEI query, shows the GUID meanwhile and swaps in the IMEI when a successful reply arrives.
 */
using Nal.Usb;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace IconLoader
{
    public partial class AvailableDeviceItem : UserControl
    {
        private Device device;

        public AvailableDeviceItem(Device device)
        {
            InitializeComponent();
            this.device = device;

            if(this.device.IMEI != null)
                CheckBox.Content = this.device.IMEI;
            else
            {
                this.device.Query(Device.Command.IMEI);
                this.device.QueryComplete += device_QueryComplete;

                CheckBox.Content = this.device.GUID;
            }

            CheckBox.ToolTip = this.device.DevicePath;
        }

        public Device Device
        {
            get { return device; }
        }

        private void device_QueryComplete(object sender, Device.QueryEventArgs e)
        {
            if (e.Status == Device.QueryStatus.Success)
            {
                // A reply equal to "LBT Off" (compared case-sensitively here) is not taken as an
                // IMEI and leaves the GUID shown; an accepted reply is stored on the Device, where
                // ActiveDeviceItem's constructor also reads it.
                if(e.Result != null && !e.Result.Equals("LBT Off"))
                {
                    device.IMEI = e.Result;
                    CheckBox.Content = device.IMEI;
                }
            }   
        }
    }
}
