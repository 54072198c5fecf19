// Stand-in for AForge.Video.DirectShow (DirectShow webcam capture). There is no DirectShow here:
// it lists one camera whose picture is the image file named by the environment variable
// AFORGE_FRAME_FILE (any format System.Drawing reads), and raises NewFrame with a copy of that
// image about ten times a second while running. Without the file the camera delivers no frames.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Threading;

namespace AForge.Video.DirectShow
{
    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11D0-BD3B-00A0C911CE86");
    }

    public class FilterInfo
    {
        public FilterInfo(string name, string monikerString)
        {
            Name = name;
            MonikerString = monikerString;
        }

        public string Name { get; }

        public string MonikerString { get; }
    }

    public class FilterInfoCollection : ReadOnlyCollection<FilterInfo>
    {
        internal const string CameraName = "Stand-in Camera";
        internal const string CameraMoniker = "@device:pnp:stand-in-camera";

        /// <summary>
        /// Real AForge enumerates the DirectShow devices of the category; this stub lists one fixed
        /// camera for video input and none for any other category.
        /// </summary>
        public FilterInfoCollection(Guid category)
            : base(category == FilterCategory.VideoInputDevice
                ? new List<FilterInfo> { new FilterInfo(CameraName, CameraMoniker) }
                : new List<FilterInfo>())
        {
        }
    }

    public class VideoCapabilities
    {
        internal VideoCapabilities(Size frameSize)
        {
            FrameSize = frameSize;
        }

        public Size FrameSize { get; }
    }

    public class VideoCaptureDevice
    {
        private const int FrameIntervalMs = 100;
        private readonly string _source;
        private Thread _thread;
        private ManualResetEvent _stopEvent;

        public VideoCaptureDevice(string deviceMoniker)
        {
            _source = deviceMoniker;
        }

        public event NewFrameEventHandler NewFrame;

        public VideoCapabilities VideoResolution { get; set; }

        /// <summary>One capability: the size of the frame image, or none when there is no image.</summary>
        public VideoCapabilities[] VideoCapabilities
        {
            get
            {
                using (var image = LoadFrame())
                {
                    return image == null ? new VideoCapabilities[0] : new[] { new VideoCapabilities(image.Size) };
                }
            }
        }

        public bool IsRunning => _thread != null && _thread.IsAlive;

        public void Start()
        {
            if (IsRunning)
            {
                return;
            }
            if (_source != FilterInfoCollection.CameraMoniker)
            {
                throw new ArgumentException("Unknown video device: " + _source);
            }
            _stopEvent = new ManualResetEvent(false);
            _thread = new Thread(WorkerThread) { IsBackground = true, Name = _source };
            _thread.Start();
        }

        public void SignalToStop()
        {
            _stopEvent?.Set();
        }

        public void WaitForStop()
        {
            _thread?.Join();
            _thread = null;
        }

        private static Bitmap LoadFrame()
        {
            var path = Environment.GetEnvironmentVariable("AFORGE_FRAME_FILE");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return null;
            }
            using (var file = new Bitmap(path))
            {
                return new Bitmap(file);
            }
        }

        private void WorkerThread()
        {
            do
            {
                var frame = LoadFrame();
                if (frame == null)
                {
                    continue;
                }
                var size = VideoResolution?.FrameSize ?? frame.Size;
                if (size != frame.Size)
                {
                    var scaled = new Bitmap(frame, size);
                    frame.Dispose();
                    frame = scaled;
                }
                try
                {
                    NewFrame?.Invoke(this, new NewFrameEventArgs(frame));
                }
                finally
                {
                    frame.Dispose();
                }
            }
            while (!_stopEvent.WaitOne(FrameIntervalMs));
        }
    }
}
