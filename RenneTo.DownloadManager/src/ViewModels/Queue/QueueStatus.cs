/*
 * Queue item states, written to JSON by name, not number.
 */
using System.Text.Json.Serialization;

namespace RenneTo.DownloadManager.ViewModels.Queue
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum QueueStatus
    {
        Queued = 0,
        InProgress = 1,
    }
}
