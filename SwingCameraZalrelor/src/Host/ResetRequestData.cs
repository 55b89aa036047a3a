/*
 * Holds one settable Guid RecordId, the identifier of a recording.
 */
using System;

namespace SwingCameraZalrelor.Host
{
    internal class ResetRequestData
    {
        public Guid RecordId { get; set; }
    }
}
