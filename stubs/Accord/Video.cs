// Stand-in for Accord.Video: the frame event the capture devices raise.
using System;
using System.Drawing;

namespace Accord.Video
{
    public delegate void NewFrameEventHandler(object sender, NewFrameEventArgs eventArgs);

    public class NewFrameEventArgs : EventArgs
    {
        public NewFrameEventArgs(Bitmap frame) { Frame = frame; }

        /// <summary>The frame; it is disposed once every handler has run.</summary>
        public Bitmap Frame { get; }
    }
}
