/*
 * Loads images to a device over a NalUsb connection as a chain of text exchanges driven by
 * incoming packets. Add queues pairs of a command and an image set. Start writes an initial
 * request, and then each packet is appended to a text buffer that is searched for the reply marker
 * the current state waits for. A command-mode marker leads to an image header command, READY leads
 * to the next 128-byte block of RGB565 pixels, and OK leads to the next image, the next pair or
 * the end. Every state change raises Progress. A 10-second inactivity timer, a lost connection and
 * a Stop request each end the run with their own CompletedStatus.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Nal.Usb;
using System.Drawing;
using System.Windows.Threading;

namespace IconLoader
{
    #region ProgressEventArgs
    /// <summary>
    /// Holds the state and completion status at the moment Progress is raised; a new instance is
    /// made for each event.
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        private StateMachine.LoadingState loadingState;
        private StateMachine.CompletedStatus completedStatus;

        public StateMachine.LoadingState LoadingState { get { return loadingState; } set { loadingState = value; } }
        public StateMachine.CompletedStatus CompletedStatus { get { return completedStatus; } set { completedStatus = value; } }
    }
    #endregion

    public class StateMachine
    {
        #region NestedTypes
        /// <summary>
        /// Holds one command string and the streams to send under it; the dictionary keys must run
        /// 0, 1, 2 and so on, because images are fetched by a running index.
        /// </summary>
        private class CommandImagesPair
        {
            private string command;
            private Dictionary<short, System.IO.Stream> images;

            public CommandImagesPair(string command, Dictionary<short, System.IO.Stream> images)
            {
                this.Command = command;
                this.Images = images;
            }

            public string Command { get { return command; } set { command = value; } }
            public Dictionary<short, System.IO.Stream> Images { get { return images; } set { images = value; } }
        }
        #endregion

        #region PublicMembers
        public enum LoadingState
        {
            Starting,
            SearchCommandMode,
            WriteIconCommand,
            WriteDataBlock,
            WriteIconComplete,
            Stopped,
        }

        /// <summary>
        /// Indicates where writing operation is finished with success, canceled or disconnected
        /// </summary>
        public enum CompletedStatus
        {
            /// <summary>
            /// Holds this value until the run stops, and Start resets it to this value.
            /// </summary>
            None,
            Success,
            Timeout,
            Canceled,
            Disconnected
        }

        /// <summary>
        /// Progress event, notify the reader when the loading state changes
        /// </summary>
        public event EventHandler<ProgressEventArgs> Progress;
        #endregion
        #region PrivateMembers
        /// <summary>
        /// Block size in bytes; at two bytes per pixel, each block holds 64 pixels.
        /// </summary>
        public const short BlockSize = 128;

        private Nal.Usb.NalUsb USB;
        private List<CommandImagesPair> pairs;

        private CommandImagesPair currentPair;
        /// <summary>
        /// pairsIndex selects the current pair; currentImagesIndex is the next image to send within
        /// it and is advanced right after that image's header command is written.
        /// </summary>
        private short pairsIndex = 0;

        private short currentImagesIndex = 0;
        private Bitmap imageFile;

        /// <summary>
        /// Index of the block being sent for the current image; it is reset to 0 on each image's
        /// first READY.
        /// </summary>
        private short imageBlockOffset = 0;
        /// <summary>
        /// Received text not yet consumed; each marker that is found is cut off together with
        /// everything before it.
        /// </summary>
        private string dataFromRead;

        /// <summary>
        /// Set by Stop and checked only in SendCommand, so a cancel takes effect the next time an
        /// image header would be sent.
        /// </summary>
        private bool stopRequested = false;

        /// <summary>
        /// Stopped before Start, so Stop and a lost connection do nothing until a run begins.
        /// </summary>
        private LoadingState loadingState = LoadingState.Stopped;
        private CompletedStatus completedStatus = CompletedStatus.None;

        /// <summary>
        /// Created on the first start; a DispatcherTimer ticks on the dispatcher of the thread that
        /// created it.
        /// </summary>
        DispatcherTimer dispatcherTimer = null;

        #endregion

        /// <summary>
        /// Packs a colour into RGB565: the top 5 bits of red, 6 of green and 5 of blue, with alpha
        /// dropped. Example: (255, 128, 64) gives 31&lt;&lt;11 | 32&lt;&lt;5 | 8 = 0xFC08.
        /// </summary>
        public static UInt16 ColorToRGB(System.Drawing.Color c)
        {
            return (UInt16)(((c.R >> 3) << 11) |
                            ((c.G >> 2) << 5) |
                            (c.B >> 3));
        }

        /// <summary>
        /// Pairs are kept and sent in insertion order; none are ever removed, so every Start sends
        /// the whole list again.
        /// </summary>
        public void Add(String command, Dictionary<short, System.IO.Stream> images)
        {
            if (pairs == null)
                pairs = new List<CommandImagesPair>();

            pairs.Add(new CommandImagesPair(command, images));
        }

        public bool Start(Nal.Usb.NalUsb USB)
        {
            if (USB != null)
            {
                this.USB = USB;
                // Removing the handlers before adding them keeps one subscription each when Start
                // is called again on the same connection.
                this.USB.PacketReadCompleted -= new PacketReadCompletedEventHandler(OnNalUsbPacketReadCompleted);
                this.USB.ConnectionLost -= USB_ConnectionLost;
                this.USB.PacketReadCompleted += new PacketReadCompletedEventHandler(OnNalUsbPacketReadCompleted);
                this.USB.ConnectionLost += USB_ConnectionLost;

                if (USB.Connected())
                {
                    // pairs is created only by Add, so Add must be called before Start.
                    if (pairs.Count > 0)
                    {
                        stopRequested = false;
                        loadingState = LoadingState.Starting;
                        completedStatus = CompletedStatus.None;
                        dataFromRead = "";
                        // Starting is reported before the first write; the state then moves
                        // straight to SearchCommandMode without another event.
                        updateProgress();

                        pairsIndex = currentImagesIndex = 0;
                        currentPair = pairs[pairsIndex];

                        // This text is written while in SearchCommandMode; any of the markers
                        // handled in OnNalUsbPacketReadCompleted ends that state.
                        string data = "+++AT\rAT\r";
                        System.Text.ASCIIEncoding asciiEncoding = new System.Text.ASCIIEncoding();

                        loadingState = LoadingState.SearchCommandMode;
                        USB.WriteData(asciiEncoding.GetBytes(data));
                        // Stopping the timer first restarts the full 10-second wait from this
                        // write.
                        stopInactivityTimer();
                        startInactivityTimer();

                        return true;
                    }
                }
            }

            return false;
        }

        public void Stop()
        {
            // If canceld already requested or stooped move on
            if (stopRequested || (loadingState == LoadingState.Stopped))
                return;

            // Only sets the flag; the run goes on until SendCommand next runs, which in mid-load
            // happens after the current image's OK reply.
            stopRequested = true;
        }

        private void startInactivityTimer()
        {
            if(dispatcherTimer == null)
            {
                dispatcherTimer = new DispatcherTimer();
                dispatcherTimer.Interval = TimeSpan.FromSeconds(10.0);
                dispatcherTimer.Tick += dispatcherTimer_Tick;
            }
            
            dispatcherTimer.Start();
        }

        private void stopInactivityTimer()
        {
            if (dispatcherTimer != null)
                dispatcherTimer.Stop();
        }

        /// <summary>
        /// Fires 10 seconds after the last write when no packet has arrived since then, and ends
        /// the run as Timeout after disconnecting.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            USB.Disconnect();

            loadingState = LoadingState.Stopped;
            completedStatus = CompletedStatus.Timeout;
            updateProgress();
            stopInactivityTimer();
        }

        private void updateProgress()
        {
            // Nothing is raised when no handler is attached; handlers run synchronously inside the
            // packet, timer or connection-lost handler that changed the state.
            if(Progress != null)
            {
                ProgressEventArgs progArgs = new ProgressEventArgs();
                progArgs.LoadingState = loadingState;
                progArgs.CompletedStatus = completedStatus;
                Progress(this, progArgs);
            }
        }
        
        //when a packet arrives from device, it is sent here
        private void OnNalUsbPacketReadCompleted(object sender, PacketReadCompletedEventArgs e)
        {
            // Any packet, data or not, stops the timer; only the next write starts it again.
            stopInactivityTimer();

            if (e.Type == PacketType.Data)
            {
                // Packets are decoded as Windows-1252 and appended, so a marker split across two
                // packets is found once its second half arrives.
                dataFromRead += Encoding.GetEncoding(1252).GetString(e.Data);
                int index;
                
                switch (loadingState)
                {
                    case LoadingState.SearchCommandMode:

                        // The three markers are searched one after another, each in whatever text
                        // is left after the previous cut; finding any one of them moves on to the
                        // first image command.
                        bool found = false;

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

                        index = dataFromRead.IndexOf("OK\r\n");
                        if (index != -1)
                        {
                            found = true;
                            dataFromRead = dataFromRead.Substring(index + "OK\r\n".Length);
                        }

                        if (found)
                        {
                            loadingState = LoadingState.WriteIconCommand;
                            updateProgress();
                            SendCommand();
                        }

                        break;
                    case LoadingState.WriteIconCommand:

                        // READY after an image header means the device takes pixel data, so block
                        // 0 is sent at once.
                        index = dataFromRead.IndexOf("READY\r\n");
                        if (index != -1)
                        {
                            loadingState = LoadingState.WriteDataBlock;
                            // This event, plus one per later READY below, means one WriteDataBlock
                            // event is raised for each block sent.
                            updateProgress();
                            dataFromRead = dataFromRead.Substring(index + "READY\r\n".Length);

                            imageBlockOffset = 0;

                            SendIconDataBlock();
                        }

                        break;
                    case LoadingState.WriteDataBlock:

                        index = dataFromRead.IndexOf("READY\r\n");
                        if (index != -1)
                        {
                            loadingState = LoadingState.WriteDataBlock;
                            updateProgress();
                            dataFromRead = dataFromRead.Substring(index + "READY\r\n".Length);
                            // After block 0, the next three READY replies send blocks 1, 2 and 3;
                            // block 3 covers bytes 384 to 511 of the image's pixel data.
                            imageBlockOffset++;

                            SendIconDataBlock();
                        }

                        // OK ends the current image; it is searched for after READY, in the same
                        // buffer.
                        index = dataFromRead.IndexOf("OK\r\n");
                        if (index != -1)
                        {
                            loadingState = LoadingState.WriteIconComplete;
                            updateProgress();
                            dataFromRead = dataFromRead.Substring(index + "OK\r\n".Length);

                            // All images for current command have been loaded
                            if (currentPair.Images.Count == currentImagesIndex)
                            {
                                // Go to next command
                                pairsIndex++;

                                // All commands have been sent
                                if (pairs.Count == pairsIndex)
                                {
                                    // The handlers are detached before disconnecting, so no
                                    // further packets or connection losses from this connection
                                    // reach the machine.
                                    USB.PacketReadCompleted -= new PacketReadCompletedEventHandler(OnNalUsbPacketReadCompleted);
                                    USB.ConnectionLost -= USB_ConnectionLost;
                                    USB.Disconnect();
                                    loadingState = LoadingState.Stopped;
                                    completedStatus = CompletedStatus.Success;
                                    updateProgress();
                                }
                                // Write next command's images
                                else
                                {
                                    // Moving to the next pair restarts image indexing at 0, and
                                    // its first header goes out without another command-mode
                                    // exchange.
                                    currentImagesIndex = 0;
                                    currentPair = pairs[pairsIndex];
                                    loadingState = LoadingState.WriteIconCommand;
                                    updateProgress();
                                    SendCommand();
                                }
                            }
                            else
                            {
                                // More images remain in this pair. Example: with 3 images, the OK
                                // after the second leaves currentImagesIndex at 2, which is below
                                // 3, so the third header is sent.
                                loadingState = LoadingState.WriteIconCommand;
                                updateProgress();
                                SendCommand();
                            }
                        }

                        break;
                }
            }
        }

        void USB_ConnectionLost(object sender, EventArgs e)
        {
            // Ignored once Stopped, so a loss after Success, Canceled or Timeout is not reported
            // again.
            if (loadingState != LoadingState.Stopped)
            {
                USB.Disconnect();
                stopInactivityTimer();
                loadingState = LoadingState.Stopped;
                completedStatus = CompletedStatus.Disconnected;
                updateProgress();
            }
        }

        private void SendCommand()
        {
            if (stopRequested == false)
            {
                // Each stream is read into a new Bitmap, and the header is written as
                // command=index,width,height. Example: index 2 of a 16x16 image under the icon
                // command gives AT^LOADICON=2,16,16 followed by a carriage return.
                imageFile = new Bitmap(currentPair.Images[currentImagesIndex]);
                string outputString = string.Format("{0}={1},{2},{3}\r", currentPair.Command, currentImagesIndex, imageFile.Width, imageFile.Height);
                currentImagesIndex++;

                System.Text.ASCIIEncoding asciiEncoding = new System.Text.ASCIIEncoding();
                byte[] outputBytes = asciiEncoding.GetBytes(outputString);
                USB.WriteData(outputBytes);
                stopInactivityTimer();
                startInactivityTimer();
            }
            else
            {
                // On cancel, the flag is cleared and the handlers are detached before the
                // connection is closed and Canceled is reported.
                stopRequested = false;
                USB.PacketReadCompleted -= new PacketReadCompletedEventHandler(OnNalUsbPacketReadCompleted);
                USB.ConnectionLost -= USB_ConnectionLost;
                USB.Disconnect();
                loadingState = LoadingState.Stopped;
                completedStatus = CompletedStatus.Canceled;
                updateProgress();
            }
        }

        private void SendIconDataBlock()
        {
            // Walks the pixels row by row at two bytes each and writes those from the block's byte
            // offset on, returning once the block's 128 bytes are written. Example: for a 16x16
            // image, block 2 starts at byte 256, which is pixel 128 (row 8, column 0), and ends
            // after pixel 191.
            int offset = imageBlockOffset * BlockSize;

            int bytes = 0;
            for (int j = 0; j < imageFile.Height; j++)
                for (int i = 0; i < imageFile.Width; i++)
                {
                    if (bytes >= offset)
                    {
                        UInt16 pixel = ColorToRGB(imageFile.GetPixel(i, j));
                        // Each pixel is written on its own, in BitConverter's machine byte order,
                        // and each write restarts the 10-second timer.
                        USB.WriteData(BitConverter.GetBytes(pixel));
                        stopInactivityTimer();
                        startInactivityTimer();
                    }

                    bytes += 2;
                    if (bytes >= (offset + BlockSize))
                        return;
                }
        }
    }
}
