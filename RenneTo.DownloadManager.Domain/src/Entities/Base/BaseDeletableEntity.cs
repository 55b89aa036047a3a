/*
 * Gives entities a soft-delete flag, which starts false, on top of BaseEntity's Guid identity.
 */
namespace RenneTo.DownloadManager.Domain.Entities.Base
{
    public abstract record BaseDeletableEntity : BaseEntity, IDeletableEntity
    {
        public bool IsDeleted { get; set; }

        protected BaseDeletableEntity()
        {
            IsDeleted = false;
        }
    }
}
