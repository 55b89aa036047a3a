/*
 * Holds a camera's display name, its device-reported name and its moniker string; all three are
 * set by the constructor and can be reassigned later.
 */
namespace SwingCameraZalrelor.SwingCamera
{
    public class DeviceInfo
    {
        public string Name { get; set; }
        public string RealName { get; set; }
        public string Moniker { get; set; }

        public DeviceInfo(string name, string realName, string moniker)
        {
            Name = name;
            RealName = realName;
            Moniker = moniker;
        }
    }
}
