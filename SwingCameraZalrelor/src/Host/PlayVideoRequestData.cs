/*
 * Holds one settable integer Index and nothing else.
 */
namespace SwingCameraZalrelor.Host
{
    internal class PlayVideoRequestData
    {
        public int Index { get; set; }
    }
}
