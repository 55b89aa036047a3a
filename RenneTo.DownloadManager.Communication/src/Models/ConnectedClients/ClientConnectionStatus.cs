/*
 * Two connection states; Json.NET serializes them by name rather than by number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace RenneTo.DownloadManager.Communication.Models.ConnectedClients
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ClientConnectionStatus
    {
        Connected,
        Disconnected,
    }
}
