// Stand-in for the FSS room configuration: screen size and one device configuration per model,
// all in metres and degrees, as stored in the JSON site-config file.
namespace FSS
{
    public class RoomConfig
    {
        public double ScreenWidth_m { get; set; }
        public double ScreenHeight_m { get; set; }

        public DeviceRoomConfig GC2Config { get; set; }
        public DeviceRoomConfig GCQConfig { get; set; }
        public DeviceRoomConfig GC3Config { get; set; }
        public DeviceRoomConfig GCHConfig { get; set; }

        /// <summary>
        /// A 3 m by 2.25 m screen with each device 3 m in front of it.
        /// </summary>
        public static RoomConfig CreateDefault()
        {
            return new RoomConfig
            {
                ScreenWidth_m = 3,
                ScreenHeight_m = 2.25,
                GC2Config = DeviceRoomConfig.CreateDefault(ScreenAPI.Model.GC2, 0.5),
                GCQConfig = DeviceRoomConfig.CreateDefault(ScreenAPI.Model.GCQ, 0.5),
                GC3Config = DeviceRoomConfig.CreateDefault(ScreenAPI.Model.GC3, 0.5),
                GCHConfig = DeviceRoomConfig.CreateDefault(ScreenAPI.Model.GCH, 0)
            };
        }
    }

    /// <summary>
    /// Device position and rotation for right- and left-handed play, and the tee positions derived from them.
    /// </summary>
    public class DeviceRoomConfig
    {
        public RoomVector RightHandRoomOffset_m { get; set; } = new RoomVector();
        public RoomVector LeftHandRoomOffset_m { get; set; } = new RoomVector();
        public RoomRotation RightHandRotation_deg { get; set; } = new RoomRotation();
        public RoomRotation LeftHandRotation_deg { get; set; } = new RoomRotation();
        public RoomVector RightTeeOffset_m { get; set; } = new RoomVector();
        public RoomVector LeftTeeOffset_m { get; set; } = new RoomVector();

        internal static DeviceRoomConfig CreateDefault(ScreenAPI.Model model, double sideOffset_m)
        {
            DeviceRoomConfig config = new DeviceRoomConfig
            {
                RightHandRoomOffset_m = new RoomVector(sideOffset_m, 0, -3),
                LeftHandRoomOffset_m = new RoomVector(-sideOffset_m, 0, -3)
            };
            config.RightTeeOffset_m = config.RightHandRoomOffset_m + ScreenAPI.DefaultDeviceToTeeOffsetMeters(model, true);
            config.LeftTeeOffset_m = config.LeftHandRoomOffset_m + ScreenAPI.DefaultDeviceToTeeOffsetMeters(model, false);
            return config;
        }
    }

    /// <summary>
    /// A position in metres; a class, so callers change X, Y and Z in place.
    /// </summary>
    public class RoomVector
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public RoomVector()
        {
        }

        public RoomVector(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>0 is X, 1 is Y, 2 is Z.</summary>
        public double this[int index] => index == 0 ? X : index == 1 ? Y : index == 2 ? Z : throw new System.IndexOutOfRangeException();

        public static RoomVector operator +(RoomVector a, RoomVector b) => new RoomVector(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    }

    public class RoomRotation
    {
        public double AzimuthAdjust_deg { get; set; }
    }
}
