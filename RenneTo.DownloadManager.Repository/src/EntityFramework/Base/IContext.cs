using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System.Threading;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Repository.EntityFramework.Base
{
    /// <summary>
    /// The database as the repositories and the start-up use it.
    /// </summary>
    public interface IContext
    {
        DbSet<T> Set<T>() where T : class;
        EntityEntry<T> Entry<T>(T entity) where T : class;
        int SaveChanges();
        Task<int> SaveChangesAsync();
        Task<int> SaveChangesAsync(CancellationToken cancellationToken);
        void Migrate();
    }
}
