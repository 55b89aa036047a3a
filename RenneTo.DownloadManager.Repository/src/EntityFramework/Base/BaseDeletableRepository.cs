/*
 * Soft-delete repository: rows are flagged rather than removed, and AsQueryable hides flagged
 * rows.
 */
using RenneTo.DownloadManager.Domain.Entities.Base;
using RenneTo.DownloadManager.Repository.EntityFramework.Exceptions;
using System.Linq;

namespace RenneTo.DownloadManager.Repository.EntityFramework.Base
{
    public class BaseDeletableRepository<T> : BaseRepository<T> where T : class, IDeletableEntity
    {
        public BaseDeletableRepository(IContext context) : base(context)
        {
        }

        public override IQueryable<T> AsQueryable()
        {
            return base.AsQueryable()
                .Where(x => !x.IsDeleted);
        }

        /// <summary>
        /// Only sets the flag on the tracked entity; the row stays, and the change is written on
        /// the next SaveChanges. Deleting the same entity twice throws
        /// EntityAlreadyDeletedException.
        /// </summary>
        public override void Delete(T entity)
        {
            if (entity.IsDeleted)
            {
                throw new EntityAlreadyDeletedException();
            }

            entity.IsDeleted = true;
        }
    }
}
