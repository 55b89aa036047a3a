/*
 * Contract for entities that expose a settable IsDeleted flag beyond the IEntity marker.
 */
namespace RenneTo.DownloadManager.Domain.Entities.Base
{
    public interface IDeletableEntity : IEntity
    {
        bool IsDeleted { get; set; }
    }
}
