/*
 * Generic data-access surface for one entity class. The repositories shown stage work with Add or
 * Update and then call SaveChangesAsync to write it.
 */
using Microsoft.EntityFrameworkCore.ChangeTracking;
using RenneTo.DownloadManager.Domain.Entities.Base;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Repository.EntityFramework.Base
{
    public interface IBaseRepository<T> where T : class, IEntity
    {
        EntityEntry<T> Add(T entity);
        T Update(T entity);
        IQueryable<T> AsQueryable();
        Task RemoveAll();
        IQueryable<T> Where(Expression<Func<T, bool>> predicate);
        void Delete(T entity);
        Task SaveChangesAsync();
        Task SaveChangesAsync(CancellationToken cancellationToken);
        void SaveChanges();
    }
}
