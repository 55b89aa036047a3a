/*
 * Base class for concrete repositories. It gives them a plain BaseRepository over the same
 * context, whose AsQueryable returns all rows with no IsDeleted filter.
 */
using RenneTo.DownloadManager.Domain.Entities.Base;

namespace RenneTo.DownloadManager.Repository.EntityFramework.Base
{
    public abstract class GenericRepository<T> where T : class, IEntity
    {
        protected readonly BaseRepository<T> BaseRepository;

        protected GenericRepository(IContext context)
        {
            BaseRepository = new BaseRepository<T>(context);
        }
    }
}
