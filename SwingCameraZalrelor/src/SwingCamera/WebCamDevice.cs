/*
 * Describes a camera by display name, native name and moniker, together with a recording flag.
 */
namespace SwingCameraZalrelor.SwingCamera
{
    public class WebCamDevice
    {
        public string Name { get; }
        public string NativeName { get; }

        public bool IsRecording { get; set; } = false;
        public string Moniker { get; set; }

        public int Id { get; private set; }

        public WebCamDevice(
            string name,
            string nativeName,
            string moniker)
        {
            Name = name;
            NativeName = nativeName;
            Moniker = moniker;

            // Id is the moniker's string hash, so equal monikers give equal ids. A null moniker
            // throws here, and reassigning Moniker later does not change Id.
            Id = Moniker.GetHashCode();
        }
    }
}
