namespace SwingCameraZalrelor.Host
{
    /// <summary>
    /// Request body of startrecording carrying the buffer length in seconds.
    /// </summary>
    public class StartRecordingResponse
    {
        public uint BufferSeconds { get; set; }
    }
}
