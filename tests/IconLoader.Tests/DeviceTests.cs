/*
 * Tests Device and IconFileData against NalUsb devices that are subfolders of a temporary folder,
 * each holding imei.txt and model.txt and receiving icon<index>.raw files. Each test gets a fresh
 * random folder from the constructor, which Dispose deletes. NalUsb posts its answers through the
 * WPF dispatcher, so the helpers pump it with RunUntil until the expected events arrive or a
 * deadline passes. Query tests check results and statuses. Load tests read a two-icon file, run
 * the loads and compare the written RGB565 bytes and progress events.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Nal.Usb;
using Xunit;

// The stand-in's devices are the subfolders of NAL_USB_DEVICES, which every test sets anew
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IconLoader.Tests
{
    public class DeviceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own random folder and
        /// sees no other test's devices.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public DeviceTests()
        {
            Directory.CreateDirectory(Path.Combine(folder, "devices"));
            // NalUsb reads this on every GetDevicePaths and Connect call, so devices added later
            // in a test appear without any restart.
            Environment.SetEnvironmentVariable("NAL_USB_DEVICES", Path.Combine(folder, "devices"));
        }

        public void Dispose()
        {
            // The recursive delete also removes the icons folder and every icon<index>.raw that
            // the loads wrote.
            Directory.Delete(folder, true);
        }

        private string AddDevice(string name, string imei, string model)
        {
            string deviceFolder = Path.Combine(folder, "devices", name);
            Directory.CreateDirectory(deviceFolder);
            File.WriteAllText(Path.Combine(deviceFolder, "imei.txt"), imei);
            if (model != null)
                File.WriteAllText(Path.Combine(deviceFolder, "model.txt"), model);
            // The path carries the folder name between # signs, so "b" is found by its "#b#" part;
            // Single throws if no device matches.
            return NalUsb.GetDevicePaths().Single(path => path.Contains("#" + name + "#"));
        }

        // Runs the dispatcher, as the program's window does, until done or the seconds have passed
        private static void RunUntil(Func<bool> done, int seconds = 20)
        {
            DispatcherFrame frame = new DispatcherFrame();
            DispatcherTimer timer = new DispatcherTimer();
            DateTime deadline = DateTime.Now.AddSeconds(seconds);
            timer.Interval = TimeSpan.FromMilliseconds(20);
            // Each 20 ms tick rechecks; setting Continue to false makes PushFrame return, so the
            // wait ends at the first tick where done() holds or the deadline has passed.
            timer.Tick += (sender, e) => frame.Continue = !done() && DateTime.Now < deadline;
            timer.Start();
            // Blocks here while running queued dispatcher work, including the BeginInvoke
            // callbacks that carry device answers.
            Dispatcher.PushFrame(frame);
            timer.Stop();
        }

        private static List<Device.QueryEventArgs> Query(Device device, params Device.Command[] commands)
        {
            List<Device.QueryEventArgs> results = new List<Device.QueryEventArgs>();
            // Subscribed before any query is sent, so no answer is missed.
            device.QueryComplete += (sender, e) => results.Add(e);
            foreach (Device.Command command in commands)
                device.Query(command);
            // If fewer results come within 20 seconds, the caller gets the short list and its
            // count assertions fail.
            RunUntil(() => results.Count == commands.Length);
            return results;
        }

        [Fact]
        public void QueryGivesTheImeiThenTheModelOfTheDeviceOnItsPath()
        {
            AddDevice("a", "300000000000001", "SHOUT gsm");
            Device device = new Device(AddDevice("b", "300000000000002", "SHOUT gsm 2"));

            List<Device.QueryEventArgs> results = Query(device, Device.Command.IMEI, Device.Command.Model);

            Assert.Equal(2, results.Count);
            Assert.All(results, e => Assert.Equal(Device.QueryStatus.Success, e.Status));
            Assert.Equal(Device.Command.IMEI, results[0].Command);
            Assert.Equal("300000000000002", results[0].Result);
            Assert.Equal(Device.Command.Model, results[1].Command);
            Assert.Equal("SHOUT gsm 2", results[1].Result);
        }

        [Fact]
        public void QueryOfAPathWithNoDeviceFails()
        {
            AddDevice("a", "300000000000001", "SHOUT gsm");

            // No subfolder named gone exists, so the path is not among GetDevicePaths and NalUsb's
            // Connect rejects it.
            List<Device.QueryEventArgs> results = Query(new Device(@"\\?\usb#vid_0000&pid_0000#gone#{00000000-0000-0000-0000-000000000000}"), Device.Command.IMEI);

            Assert.Equal(Device.QueryStatus.Failure, results.Single().Status);
        }

        [Fact]
        public void QueriesThatFailedUnheardAreNotRunAgain()
        {
            // As the Minimal view does: it queries first and subscribes afterwards
            Device device = new Device(@"\\?\usb#vid_0000&pid_0000#late#{00000000-0000-0000-0000-000000000000}");
            // Both queries run while no folder named late exists and before any handler is
            // attached, so their results go unheard.
            device.Query(Device.Command.IMEI);
            device.Query(Device.Command.Model);
            AddDevice("late", "300000000000001", "SHOUT gsm");

            // If the earlier queries were run again once the device appeared, the first event
            // heard could be an IMEI answer, and the Command check would fail.
            Device.QueryEventArgs result = Query(device, Device.Command.Model).Single();

            Assert.Equal(Device.Command.Model, result.Command);
            Assert.Equal("SHOUT gsm", result.Result);
        }

        [Fact]
        public void ModelQueryOfADeviceThatDoesNotAnswerTimesOut()
        {
            // A null model writes no model.txt, and NalUsb answers nothing for a missing file, so
            // ATI3 gets no reply at all.
            Device device = new Device(AddDevice("a", "300000000000001", null));

            List<Device.QueryEventArgs> results = Query(device, Device.Command.IMEI, Device.Command.Model);

            Assert.Equal(2, results.Count);
            Assert.Equal(Device.QueryStatus.Success, results[0].Status);
            Assert.Equal(Device.Command.Model, results[1].Command);
            Assert.Equal(Device.QueryStatus.Timeout, results[1].Status);
        }

        // Two icons of different sizes: 10x7 red with a blue pixel at (1,0), 12x12 green with a white one at (0,1)
        private IconFileData ReadIconFile()
        {
            string iconFolder = Path.Combine(folder, "icons");
            Directory.CreateDirectory(iconFolder);
            WriteIcon(Path.Combine(iconFolder, "first.png"), 10, 7, Color.Red, 1, 0, Color.Blue);
            WriteIcon(Path.Combine(iconFolder, "second.png"), 12, 12, Color.Lime, 0, 1, Color.White);
            // The order in the XML sets the icon indexes: first.png becomes icon0.raw and
            // second.png becomes icon1.raw.
            File.WriteAllText(Path.Combine(iconFolder, "icons.xml"), "<Icons><Icon File=\"first.png\" /><Icon File=\"second.png\" /></Icons>");
            return IconFileData.Read(iconFolder, "icons.xml");
        }

        private static void WriteIcon(string path, int width, int height, Color color, int x, int y, Color pixel)
        {
            using (Bitmap bitmap = new Bitmap(width, height))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                    graphics.Clear(color);
                bitmap.SetPixel(x, y, pixel);
                bitmap.Save(path);
            }
        }

        // RGB565, low byte first, with the pixel at index differing from the rest
        private static byte[] Pixels(int count, ushort color, int index, ushort pixel)
        {
            byte[] bytes = new byte[count * 2];
            for (int i = 0; i < count; i++)
            {
                ushort value = i == index ? pixel : color;
                // Low byte first: 0xF800 is stored as 0x00 then 0xF8.
                bytes[2 * i] = (byte)value;
                bytes[2 * i + 1] = (byte)(value >> 8);
            }
            return bytes;
        }

        private static List<ProgressEventArgs> StartLoad(Device device, IconFileData iconFileData, Action onFirstBlock = null)
        {
            List<ProgressEventArgs> progress = new List<ProgressEventArgs>();
            device.LoadingProgress += (sender, e) =>
            {
                progress.Add(e);
                // Runs the callback only on the first WriteDataBlock, since it then clears itself;
                // this gives tests a hook for cancelling or unplugging partway through icon 0.
                if (e.LoadingState == StateMachine.LoadingState.WriteDataBlock && onFirstBlock != null)
                {
                    onFirstBlock();
                    onFirstBlock = null;
                }
            };
            // Returns just after the load starts; the progress list fills while the caller runs
            // RunUntil.
            Assert.True(device.LoadIcons(iconFileData.Icons));
            return progress;
        }

        private static bool Stopped(List<ProgressEventArgs> progress)
        {
            return progress.Exists(e => e.LoadingState == StateMachine.LoadingState.Stopped);
        }

        [Fact]
        public void IconsLoadOntoTwoDevicesAtOnce()
        {
            string[] devicePaths = { AddDevice("a", "300000000000001", "SHOUT gsm"), AddDevice("b", "300000000000002", "SHOUT gsm") };
            IconFileData iconFileData = ReadIconFile();

            // Both loads start before RunUntil pumps the dispatcher, so they run together; Icons
            // is read once per device, so each load gets its own streams.
            List<ProgressEventArgs>[] loads = devicePaths.Select(path => StartLoad(new Device(path), iconFileData)).ToArray();
            RunUntil(() => loads.All(Stopped));

            // 140 bytes in 2 blocks of 128 bytes, then 288 bytes in 3
            Assert.Equal(5, iconFileData.TotalBlockCount);
            foreach (List<ProgressEventArgs> progress in loads)
            {
                Assert.Equal(StateMachine.CompletedStatus.Success, progress.Last().CompletedStatus);
                // There is one WriteDataBlock event per block across both icons, so 5 per device.
                Assert.Equal(iconFileData.TotalBlockCount, progress.Count(e => e.LoadingState == StateMachine.LoadingState.WriteDataBlock));
            }
            foreach (string name in new[] { "a", "b" })
            {
                // 10x7 gives 70 pixels; the blue pixel at (1,0) is index y*width+x = 1, and pure
                // red and blue are 0xF800 and 0x001F.
                Assert.Equal(Pixels(70, 0xF800, 1, 0x001F), File.ReadAllBytes(Path.Combine(folder, "devices", name, "icon0.raw")));
                // (0,1) in a 12-wide icon is index 12; Color.Lime is full green, 0x07E0, and white
                // is 0xFFFF.
                Assert.Equal(Pixels(144, 0x07E0, 12, 0xFFFF), File.ReadAllBytes(Path.Combine(folder, "devices", name, "icon1.raw")));
            }
        }

        [Fact]
        public void CancelStopsTheLoadAfterTheCurrentIcon()
        {
            Device device = new Device(AddDevice("a", "300000000000001", "SHOUT gsm"));

            // Cancel runs at the first block of icon 0, and that icon still completes, so
            // icon0.raw exists but icon1.raw never does.
            List<ProgressEventArgs> progress = StartLoad(device, ReadIconFile(), device.Cancel);
            RunUntil(() => Stopped(progress));

            Assert.Equal(StateMachine.CompletedStatus.Canceled, progress.Last().CompletedStatus);
            Assert.True(File.Exists(Path.Combine(folder, "devices", "a", "icon0.raw")));
            Assert.False(File.Exists(Path.Combine(folder, "devices", "a", "icon1.raw")));
        }

        [Fact]
        public void UnpluggingTheDeviceDuringALoadEndsItDisconnected()
        {
            Device device = new Device(AddDevice("a", "300000000000001", "SHOUT gsm"));

            // Deleting the folder at the first block makes NalUsb's next WriteData find no folder,
            // raise ConnectionLost and stop answering.
            List<ProgressEventArgs> progress = StartLoad(device, ReadIconFile(), () => Directory.Delete(Path.Combine(folder, "devices", "a"), true));
            RunUntil(() => Stopped(progress));
            // past the loader's 10-second inactivity timeout
            RunUntil(() => false, 11);

            Assert.Equal(StateMachine.CompletedStatus.Disconnected, progress.Last().CompletedStatus);
        }

        [Fact]
        public void IconFileNamingAMissingImageCannotBeRead()
        {
            Directory.CreateDirectory(Path.Combine(folder, "icons"));
            File.WriteAllText(Path.Combine(folder, "icons", "icons.xml"), "<Icons><Icon File=\"missing.png\" /></Icons>");

            // Opening missing.png throws inside Read, which returns null rather than passing the
            // exception on.
            Assert.Null(IconFileData.Read(Path.Combine(folder, "icons"), "icons.xml"));
        }
    }
}
