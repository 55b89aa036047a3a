/*
 * The two tab kinds, written to JSON by name, not number.
 */
using System.Text.Json.Serialization;

namespace RenneTo.DownloadManager.ViewModels.Tab
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum TabType
    {
        Queue,
        History
    }
}
