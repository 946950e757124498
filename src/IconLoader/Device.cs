/*
 * Sends text commands one at a time to a USB device over the NalUsb connection and hands icon
 * loading to a Loader. Query adds a command to a queue, and when the device is idle, query()
 * connects, writes an escape sequence and starts a 5-second inactivity timer.
 * USB_PacketReadCompleted collects the reply text and waits for a command-mode banner or two OK
 * lines. It then sends the command at the head of the queue and, once OK arrives, returns the
 * first line after the echoed command. Success, connect failure, connection loss and a timeout
 * while busy are each reported through QueryComplete; the head is then dropped and the next query
 * starts, or the device goes back to Idle and disconnects.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using Nal.Usb;
using System.IO;

namespace IconLoader
{
    public class Device
    {
        public enum Command
        {
            Attention,
            Escape,
            IMEI,
            Model
        }
        /// <summary>
        /// Attention, and any other value without its own case, falls to the default branch and
        /// becomes "AT\r".
        /// </summary>
        public static class CommandExtension
        {
            public static string ToString(Device.Command command)
            {
                switch (command)
                {
                    case Command.Escape:
                        return "+++\r";
                    case Command.IMEI:
                        return "AT+GSN\r";
                    case Command.Model:
                        return "ATI3\r";
                    default:
                        return "AT\r";
                }
            }
        }
        /// <summary>
        /// A query moves from SendingEscapeCommand to SendingCommand and back to Idle; LoadingIcons
        /// is left only when the loader reports Stopped.
        /// </summary>
        private enum DeviceInternalState
        {
            Idle,
            SendingEscapeCommand,
            SendingCommand,
            LoadingIcons
        }
        /// <summary>
        /// The public view reports every non-Idle internal state as Busy.
        /// </summary>
        public enum DeviceState
        {
            Idle,
            Busy
        }
        private DeviceInternalState internalState;
        private string devicePath;
        private string guid;
        private Loader loader;
        /// <summary>
        /// USB is created on first use in query() and set to null on disconnect, so the next query
        /// builds a new instance and subscribes its handlers again.
        /// </summary>
        private NalUsb USB;
        private DispatcherTimer dispatcherTimer;
        /// <summary>
        /// The head of this list is the command in flight; it is removed only after QueryComplete
        /// has been raised for it.
        /// </summary>
        private List<Command> queries;
        private Command command;
        /// <summary>
        /// Holds the decoded reply text; it is cleared when the escape sequence is written and cut
        /// back each time a marker is matched.
        /// </summary>
        private string dataFromRead;
        public DeviceState State
        {
            get { return internalState == DeviceInternalState.Idle ? DeviceState.Idle : DeviceState.Busy; }
        }
        public string DevicePath
        {
            get { return devicePath; }
        }
        public string GUID
        {
            get { return guid; }
        }
        public string IMEI
        {
            get;
            set;
        }
        /// <summary>
        /// Adding through this list does not start anything; ExecuteQueries has to be called
        /// afterwards.
        /// </summary>
        public List<Command> Queries
        {
            get
            {
                if (queries == null) queries = new List<Command>();
                return queries;
            }
        }
        public Device(string devicePath)
        {
            this.devicePath = devicePath;
            // For a path with at least four '#'-separated parts, such as "a#b#c#d", guid becomes
            // the third part, "c"; with fewer parts guid stays null.
            string[] parts = this.devicePath.Split('#');
            if (parts.Length >= 4) guid = parts[2];

            loader = new Loader();
            loader.DevicePath = this.DevicePath;
            loader.LoadingProgress += new EventHandler<ProgressEventArgs>(loader_LoadingProgress);            
        }
        public void ExecuteQueries()
        {
            // Starts processing at the head of the queue when it is non-empty.
            if (queries != null && queries.Count > 0) query();
        }
        public void Query(Command command)
        {
            if (queries == null) queries = new List<Command>();
            queries.Add(command);
            // When busy, the command waits in the queue until the completion chain calls query()
            // again.
            if (internalState == DeviceInternalState.Idle) query();
        }
        private void query()
        {
            // Requires a non-empty queue; every caller checks this first.
            command = queries[0];

            if (USB == null)
            {
                USB = new NalUsb();
                USB.PacketReadCompleted += new PacketReadCompletedEventHandler(USB_PacketReadCompleted);
                USB.ConnectionLost += new EventHandler(USB_ConnectionLost);
            }
            // An open connection is reused. With an empty DevicePath, the parameterless Connect is
            // tried first, and because of || precedence Connect(DevicePath) is still tried if it
            // returns false.
            if (USB.Connected() ||
               (!USB.Connected() && (string.IsNullOrEmpty(DevicePath) && USB.Connect() || USB.Connect(DevicePath))))
            {
                internalState = DeviceInternalState.SendingEscapeCommand;
                // The parser in SendingEscapeCommand accepts either a command-mode banner or the
                // two OK replies to these AT lines.
                string escapeCommand = "+++AT\rAT\r";
                System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
                // Cleared before writing so that leftover text cannot satisfy the marker checks.
                dataFromRead = "";
                USB.WriteData(encoding.GetBytes(escapeCommand));
                // Stopping before starting resets the 5-second countdown.
                stopInactivityTimer();
                startInactivityTimer();
            }
            else
            {
                // Connect failed: the head is reported as Failure and dropped, and query()
                // recurses once for each remaining command.
                if (QueryComplete != null)
                {
                    QueryEventArgs args = new QueryEventArgs();
                    args.Result = null;
                    args.Status = QueryStatus.Failure;
                    args.Command = command;
                    QueryComplete(this, args);
                }
                queries.RemoveAt(0);
                if (queries.Count > 0)
                {
                    query();
                    return;
                }
                // Reached only when the queue is empty.
                internalState = DeviceInternalState.Idle;
                stopInactivityTimer();
                cleanup();
            }
        }
        public enum QueryStatus
        {
            Success,
            ConnectionLost,
            Timeout,
            Failure
        }
        public class QueryEventArgs : EventArgs
        {
            public string Result
            {
                get;
                set;
            }
            public QueryStatus Status
            {
                get;
                set;
            }
            public Command Command
            {
                get;
                set;
            }
        }
        public event EventHandler<QueryEventArgs> QueryComplete;
        /// <summary>
        /// After the head is reported and dropped, the next query() reuses the same USB object and
        /// checks Connected() again.
        /// </summary>
        private void USB_ConnectionLost(object sender, EventArgs e)
        {
            if (QueryComplete != null)
            {
                QueryEventArgs args = new QueryEventArgs();
                args.Status = QueryStatus.ConnectionLost;
                args.Result = null;
                args.Command = command;
                QueryComplete(this, args);
            }
            queries.RemoveAt(0);
            if (queries.Count > 0)
            {
                query();
                return;
            }
            USB.Disconnect();
            USB = null;
            internalState = DeviceInternalState.Idle;
        }
        private void USB_PacketReadCompleted(object sender, PacketReadCompletedEventArgs e)
        {
            if (e.Type == PacketType.Data)
            {
                // Bytes are decoded as code page 1252 and appended, so a marker split across
                // packets still matches once the rest arrives.
                dataFromRead += System.Text.Encoding.GetEncoding(1252).GetString(e.Data);
                switch (internalState)
                {
                    case DeviceInternalState.SendingEscapeCommand:
                        int index;
                        bool found = false;
                        // Each matched marker removes all text up to and including it, so later
                        // checks only see the text that follows.
                        index = dataFromRead.IndexOf("COMMAND MODE\r\n\r\n");
                        if (index != -1)
                        {
                            found = true;
                            dataFromRead = dataFromRead.Substring(index + "COMMAND MODE\r\n\r\n".Length);                            
                        }
                        index = dataFromRead.IndexOf("COMMAND MODE: Ready for Input\r\n");
                        if (index != -1)
                        {
                            found = true;
                            dataFromRead = dataFromRead.Substring(index + "COMMAND MODE: Ready for Input\r\n".Length);                            
                        }
                        // Both OK lines must be in the buffer during the same check; for example,
                        // "OK\r\nAT\r\nOK\r\n" sets found, while a single OK is removed without
                        // setting it.
                        index = dataFromRead.IndexOf("OK\r\n");
                        if (index != -1)
                        {
                            dataFromRead = dataFromRead.Substring(index + "OK\r\n".Length);                                                       
                            index = dataFromRead.IndexOf("OK\r\n");
                            if (index != -1)
                            {
                                found = true;
                                dataFromRead = dataFromRead.Substring(index + "OK\r\n".Length);                                
                            }                        
                        }
                        if (found)
                        {
                            // The buffer is not cleared here, so any text left after the markers
                            // counts toward the command's reply.
                            internalState = DeviceInternalState.SendingCommand;
                            string commandText = CommandExtension.ToString(this.command);
                            System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
                            USB.WriteData(encoding.GetBytes(commandText));
                            stopInactivityTimer();
                            startInactivityTimer();
                        }
                        break;
                    case DeviceInternalState.SendingCommand:
                        // Waits for OK, then finds the echoed command. For example,
                        // "AT+GSN\r\r\n12345\r\n\r\nOK\r\n" becomes "\r\n12345\r\n\r\nOK\r\n"
                        // after the echo, "12345\r\n\r\nOK" after the trim, and "12345" after the
                        // split.
                        index = dataFromRead.IndexOf("OK\r\n");
                        if (index != -1)
                        {
                            string commandText = CommandExtension.ToString(this.command);
                            index = dataFromRead.IndexOf(commandText);
                            if (index != -1)
                            {
                                char[] delimiters = new char[] { '\r', '\n' };
                                dataFromRead = dataFromRead.Substring(index + commandText.Length);
                                dataFromRead = dataFromRead.Trim(delimiters).Split(delimiters)[0];
                                if (QueryComplete != null)
                                {
                                    QueryEventArgs args = new QueryEventArgs();
                                    args.Result = dataFromRead;
                                    args.Status = QueryStatus.Success;
                                    args.Command = this.command;
                                    QueryComplete(this, args);                                    
                                }
                                queries.RemoveAt(0);
                                if (queries.Count > 0)
                                {
                                    // Breaking here skips the switch to Idle and the cleanup, so
                                    // the open connection carries over to the next command.
                                    query();
                                    break;
                                }
                                internalState = DeviceInternalState.Idle;
                                stopInactivityTimer();
                                cleanup();
                            }
                        }
                        break;
                }                
            }
        }
        public bool LoadIcons(Dictionary<short,Stream> icons)
        {
            return LoadIcons("", icons);
        }
        /// <summary>
        /// Returns false without starting when any query or load is in progress; loader.Load is
        /// called before the state changes.
        /// </summary>
        public bool LoadIcons(string path, Dictionary<short, Stream> icons)
        {
            if (internalState == DeviceInternalState.Idle)
            {
                loader.Load(path,icons);
                internalState = DeviceInternalState.LoadingIcons;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Only an icon load can be cancelled; queued queries are not touched.
        /// </summary>
        public void Cancel()
        {            
            switch (internalState)
            {
                case DeviceInternalState.LoadingIcons:
                    loader.Cancel();
                    break;
            }
        }
        /// <summary>
        /// Subscriptions pass straight to the loader; the device's own handler was attached in the
        /// constructor, before any outside handler.
        /// </summary>
        public event EventHandler<ProgressEventArgs> LoadingProgress
        {
            add
            {
                loader.LoadingProgress += value;
            }
            remove
            {
                loader.LoadingProgress -= value;
            }
        }
        private void loader_LoadingProgress(object sender, ProgressEventArgs e)
        {
            // Stopped returns the device to Idle so that queries and loads can start again.
            if (e.LoadingState == StateMachine.LoadingState.Stopped) internalState = DeviceInternalState.Idle;
        }
        private void startInactivityTimer()
        {
            // Created once with a 5000 ms interval; a DispatcherTimer raises Tick on the
            // dispatcher of the thread that created it.
            if (dispatcherTimer == null)
            {
                dispatcherTimer = new DispatcherTimer();
                dispatcherTimer.Interval = TimeSpan.FromMilliseconds(5000);
                dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            }
            dispatcherTimer.Start();
        }
        private void stopInactivityTimer()
        {
            if (dispatcherTimer != null) dispatcherTimer.Stop(); 
        }
        /// <summary>
        /// While busy, the head is reported as Timeout and the next command is started; otherwise,
        /// or once the queue is empty, the device goes Idle and disconnects.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (internalState != DeviceInternalState.Idle)
            {
                if (QueryComplete != null)
                {
                    QueryEventArgs args = new QueryEventArgs();
                    args.Result = null;
                    args.Status = QueryStatus.Timeout;
                    args.Command = command;
                    QueryComplete(this, args);
                }
                queries.RemoveAt(0);
                if (queries.Count > 0)
                {
                    query();
                    return;
                }
            }
            internalState = DeviceInternalState.Idle;
            stopInactivityTimer();
            cleanup();
        }
        /// <summary>
        /// Disconnects and sets USB to null so the next query() creates a fresh connection object.
        /// </summary>
        private void cleanup()
        {
            if (USB != null)
            {
                USB.Disconnect();
                USB = null;
            }
        }
    }
}
