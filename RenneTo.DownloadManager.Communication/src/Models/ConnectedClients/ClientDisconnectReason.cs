/*
 * Possible reasons a client connection ended; the converter writes them to JSON as name strings,
 * not integers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace RenneTo.DownloadManager.Communication.Models.ConnectedClients
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ClientDisconnectReason
    {
        Normal,
        Removed,
        Timeout,
        Shutdown,
    }
}
