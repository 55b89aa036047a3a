/*
 * Exposes a single string property, MetadataKey, for implementers to supply.
 */
namespace RenneTo.DownloadManager.Communication.Models.Commands
{
    public interface IMetadataKey
    {
        string MetadataKey { get; }
    }
}
