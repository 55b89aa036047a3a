/*
 * Package kinds serialized by name; Course is the default value of an unset field.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace RenneTo.DownloadManager.Domain.Communication
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PackageType
    {
        Course,
        GameUpdate,
        DMUpdate,
        DMInstallerUpdate
    }
}
