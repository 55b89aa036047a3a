namespace SwingCameraZalrelor.Host
{
    /// <summary>
    /// Response body reporting the buffer length in seconds.
    /// </summary>
    public class StartRecordingResponse
    {
        public uint BufferSeconds { get; set; }
    }
}
