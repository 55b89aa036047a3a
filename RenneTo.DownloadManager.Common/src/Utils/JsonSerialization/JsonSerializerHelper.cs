using Newtonsoft.Json;
using System;

namespace RenneTo.DownloadManager.Utils.JsonSerialization
{
    /// <summary>
    /// One place for the JSON settings used by the settings file, the populate file, the package
    /// lists and the log texts.
    /// </summary>
    public static class JsonSerializerHelper
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        };

        public static string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value, Settings);
        }

        public static T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, Settings);
        }

        public static object Deserialize(string json, Type type)
        {
            return JsonConvert.DeserializeObject(json, type, Settings);
        }
    }
}
