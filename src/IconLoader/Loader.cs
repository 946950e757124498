/*
 * Wraps a StateMachine for one USB connection. Load connects if needed, queues the image streams
 * under the icon-load command and starts the machine; Cancel asks the machine to stop.
 * LoadingProgress hands subscribers straight to the machine's Progress event.
 */
using System;
using System.Collections.Generic;
using Nal.Usb;
using System.Drawing;
using System.IO;

namespace IconLoader
{
    public class Loader
    {
        public enum LoadCommand
        {
            Icon,
            Image
        };

        private const string LOAD_IMAGE_COMMAND = "AT^LOADIMG";
        private const string LOAD_ICON_COMMAND = "AT^LOADICON";

        private StateMachine stateMachine;

        private NalUsb usb;
        public NalUsb USB
        {
            get { return usb; }
            set { usb = value; }
        }

        private string devicePath;
        public string DevicePath
        {
            get { return devicePath; }
            set { devicePath = value; }
        }

        public Loader()
        {
            stateMachine = new StateMachine();
        }

        public void Load(Dictionary<short, System.IO.Stream> images)
        {
            Load("", images);
        }

        public void Load(string imagesPath, Dictionary<short, System.IO.Stream> images)
        {
            if (USB == null)
                USB = new NalUsb();

            //connect
            if (USB.Connected() || (!USB.Connected() && ((String.IsNullOrEmpty(DevicePath) && USB.Connect()) || USB.Connect(DevicePath))))
            {
                // Reached only when connected: the condition tries the parameterless Connect when
                // DevicePath is empty, and Connect(DevicePath) when a path is set or that first
                // attempt fails; if every attempt fails, nothing is queued or started.
                stateMachine.Add(LOAD_ICON_COMMAND, images);

                stateMachine.Start(USB);
            }
        }

        public void Cancel()
        {
            stateMachine.Stop();
        }

        /// <summary>
        /// Forwarding add and remove means subscribers are invoked by the StateMachine itself, with
        /// the StateMachine as the sender.
        /// </summary>
        public event EventHandler<ProgressEventArgs> LoadingProgress
        {
            add
            {
                stateMachine.Progress += value;
            }
            remove
            {
                stateMachine.Progress -= value;
            }
        }
    } //Loader Class
} //IconLoader Namespace
