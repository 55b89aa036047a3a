/*
 * Contract for releasing a webcam and for adding or removing listeners for new-frame events.
 */
using Accord.Video;
using System;

namespace SwingCameraZalrelor.SwingCamera
{
    public interface IWebCamClient
    {
        void Release();
        void AddEventListener(Action<object, NewFrameEventArgs> action);
        void RemoveEventListener(Action<object, NewFrameEventArgs> action);
    }
}
