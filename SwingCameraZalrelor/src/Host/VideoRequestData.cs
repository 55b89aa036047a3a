/*
 * One JSON body shape for the export, play-URL, URI and stop-stream routes, each of which reads
 * only some of its fields.
 */
using System;

namespace SwingCameraZalrelor.Host
{
    public class VideoRequestData
    {
        public Guid RecordId { get; set; }

        public int Index { get; set; }

        public string Moniker { get; set; }

        public string Uri { get; set; }

        public string ConverterPath { get; set; }
    }
}
