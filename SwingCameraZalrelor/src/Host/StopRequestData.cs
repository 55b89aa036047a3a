/*
 * Carries the record id, buffer length and impact time for stopping a recording.
 */
using System;

namespace SwingCameraZalrelor.Host
{
    public class StopRequestData
    {
        public Guid RecordId { get; set; }

        public uint BufferSeconds { get; set; }

        public DateTime ImpactTime { get; set; }
    }
}
