// Stand-in for NAL Research's Nal.Usb driver library and the SHOUT gsm devices behind it, which can't be
// had here. It holds only the members Icon Loader calls. The attached devices are the subfolders of the
// folder that the environment variable NAL_USB_DEVICES names; a device answers its commands from the
// files in its folder (imei.txt, model.txt) and writes the icons loaded into it there (icon<index>.raw).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Threading;

namespace Nal.Usb
{
    public enum PacketType
    {
        Data
    }

    public class PacketReadCompletedEventArgs : EventArgs
    {
        public PacketType Type { get; set; }
        public byte[] Data { get; set; }
    }

    public delegate void PacketReadCompletedEventHandler(object sender, PacketReadCompletedEventArgs e);

    public class NalUsb
    {
        private const int BlockSize = 128;

        private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
        private string deviceFolder;
        private StringBuilder commandLine = new StringBuilder();
        private MemoryStream iconData;
        private int iconIndex;
        private int iconSize;

        public event PacketReadCompletedEventHandler PacketReadCompleted;
        public event EventHandler ConnectionLost;

        public static List<string> GetDevicePaths()
        {
            string devicesFolder = Environment.GetEnvironmentVariable("NAL_USB_DEVICES");
            if (string.IsNullOrEmpty(devicesFolder) || !Directory.Exists(devicesFolder))
                return new List<string>();

            return Directory.GetDirectories(devicesFolder).OrderBy(folder => folder)
                .Select(folder => @"\\?\usb#vid_0000&pid_0000#" + Path.GetFileName(folder) + "#{00000000-0000-0000-0000-000000000000}")
                .ToList();
        }

        public bool Connect()
        {
            List<string> devicePaths = GetDevicePaths();
            return devicePaths.Count > 0 && Connect(devicePaths[0]);
        }

        public bool Connect(string devicePath)
        {
            if (!GetDevicePaths().Contains(devicePath))
                return false;

            deviceFolder = Path.Combine(Environment.GetEnvironmentVariable("NAL_USB_DEVICES"), devicePath.Split('#')[2]);
            commandLine.Clear();
            iconData = null;
            return true;
        }

        public bool Connected()
        {
            return deviceFolder != null;
        }

        public void Disconnect()
        {
            deviceFolder = null;
        }

        public void WriteData(byte[] data)
        {
            if (deviceFolder == null)
                return;

            if (!Directory.Exists(deviceFolder))
            {
                deviceFolder = null;
                dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => ConnectionLost?.Invoke(this, EventArgs.Empty)));
                return;
            }

            StringBuilder answer = new StringBuilder();
            foreach (byte b in data)
            {
                if (iconData != null)
                {
                    iconData.WriteByte(b);
                    if (iconData.Length == iconSize)
                    {
                        File.WriteAllBytes(Path.Combine(deviceFolder, "icon" + iconIndex + ".raw"), iconData.ToArray());
                        iconData = null;
                        answer.Append("OK\r\n");
                    }
                    else if (iconData.Length % BlockSize == 0)
                        answer.Append("READY\r\n");
                }
                else if (b != '\r')
                    commandLine.Append((char)b);
                else
                {
                    // echo on: the command line comes back before its answer
                    answer.Append(commandLine).Append('\r').Append(Execute(commandLine.ToString()));
                    commandLine.Clear();
                }
            }

            if (answer.Length > 0)
            {
                PacketReadCompletedEventArgs args = new PacketReadCompletedEventArgs();
                args.Type = PacketType.Data;
                args.Data = Encoding.GetEncoding(1252).GetBytes(answer.ToString());
                dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => PacketReadCompleted?.Invoke(this, args)));
            }
        }

        private string Execute(string command)
        {
            if (command == "+++AT" || command == "AT")
                return "OK\r\n";
            if (command == "AT+GSN")
                return Read("imei.txt");
            if (command == "ATI3")
                return Read("model.txt");

            Match loadIcon = Regex.Match(command, @"^AT\^LOADICON=(\d+),(\d+),(\d+)$");
            if (loadIcon.Success)
            {
                iconIndex = int.Parse(loadIcon.Groups[1].Value);
                iconSize = int.Parse(loadIcon.Groups[2].Value) * int.Parse(loadIcon.Groups[3].Value) * 2;
                iconData = new MemoryStream();
                return "READY\r\n";
            }
            return "";
        }

        // A command whose file is missing gets no answer
        private string Read(string fileName)
        {
            string path = Path.Combine(deviceFolder, fileName);
            return File.Exists(path) ? "\r\n" + File.ReadAllText(path).Trim() + "\r\n\r\nOK\r\n" : "";
        }
    }
}
