/*
 * Holds a recording id and whether recording is in progress.
 */
using System;

namespace SwingCameraZalrelor.Host
{
    public class StatusModel
    {
        public Guid RecordId { get; set; }

        public bool IsRecording { get; set; }
    }
}
