// Stand-in for FSS.ScreenAPI: keeps the room configuration in a JSON site-config file.
// The file's path comes from the appSettings key "FSS.SiteConfigPath" (relative paths are taken
// from the program's folder; "SiteConfig.json" there when the key is absent). No key is checked.
using System;
using System.Configuration;
using System.IO;
using Newtonsoft.Json;

namespace FSS
{
    public class ScreenAPI
    {
        public enum Model
        {
            GC2,
            GCQ,
            GC3,
            GCH
        }

        public const string SiteConfigPathSetting = "FSS.SiteConfigPath";

        private static string siteConfigPath;

        /// <summary>
        /// Reads the site-config path from the settings. Must come before the constructor.
        /// </summary>
        public static void Initialize(string key)
        {
            string path = ConfigurationManager.AppSettings[SiteConfigPathSetting];
            if (string.IsNullOrEmpty(path))
                path = "SiteConfig.json";
            siteConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
        }

        public ScreenAPI()
        {
            if (siteConfigPath == null)
                throw new InvalidOperationException("ScreenAPI.Initialize must be called before a ScreenAPI is built.");
        }

        /// <summary>
        /// The stored room configuration, or the defaults when the site-config file is absent.
        /// </summary>
        public RoomConfig GetRoomConfig()
        {
            if (!File.Exists(siteConfigPath))
                return RoomConfig.CreateDefault();
            return JsonConvert.DeserializeObject<RoomConfig>(File.ReadAllText(siteConfigPath));
        }

        public void WriteSiteConfig(RoomConfig config)
        {
            string folder = Path.GetDirectoryName(siteConfigPath);
            if (folder.Length > 0)
                Directory.CreateDirectory(folder);
            File.WriteAllText(siteConfigPath, JsonConvert.SerializeObject(config, Formatting.Indented));
        }

        /// <summary>
        /// Where the tee sits relative to the device, in metres. Side-mounted units (GC2, GCQ, GC3)
        /// sit across the ball from the golfer: the tee is toward the room's centre, so the X
        /// offset is negative for the right-handed position (device at +X) and positive for the
        /// left-handed one. The overhead GCH offset is already the hitting area, so its tee adds nothing.
        /// </summary>
        public static RoomVector DefaultDeviceToTeeOffsetMeters(Model model, bool rightHanded)
        {
            double distance;
            switch (model)
            {
                case Model.GCQ:
                    distance = 0.5;
                    break;
                case Model.GCH:
                    distance = 0;
                    break;
                default:
                    distance = 0.4;
                    break;
            }
            return new RoomVector(rightHanded ? -distance : distance, 0, 0);
        }
    }
}
