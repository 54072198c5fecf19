// Stand-in for AForge.Video (the frame event types of the AForge video library); only the members
// the webcam capture source calls.
using System;
using System.Drawing;

namespace AForge.Video
{
    public delegate void NewFrameEventHandler(object sender, NewFrameEventArgs eventArgs);

    public class NewFrameEventArgs : EventArgs
    {
        public NewFrameEventArgs(Bitmap frame)
        {
            Frame = frame;
        }

        /// <summary>The frame is disposed once every handler has returned: a handler that keeps it clones it.</summary>
        public Bitmap Frame { get; }
    }
}
