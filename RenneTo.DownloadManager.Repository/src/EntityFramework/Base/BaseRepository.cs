/*
 * Generic data access over one EF Core DbSet taken from the shared context. Add, Update and Delete
 * only change tracking state, so nothing reaches the database until a SaveChanges method runs.
 * RemoveAll is the exception: it saves at once.
 */
using RenneTo.DownloadManager.Domain.Entities.Base;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Repository.EntityFramework.Base
{
    public class BaseRepository<T> : IBaseRepository<T> where T : class, IEntity
    {
        private readonly IContext _context;
        private readonly DbSet<T> _dbSet;

        public BaseRepository(IContext context)
        {
            _context = context;
            _dbSet = context.Set<T>();
        }

        public EntityEntry<T> Add(T entity)
        {
            return _dbSet.Add(entity);
        }

        /// <summary>
        /// Attaching and then setting the state to Modified marks every property as changed, so all
        /// columns are written on save, not just the ones that were edited.
        /// </summary>
        public T Update(T entity)
        {
            _dbSet.Attach(entity);
            _context.Entry(entity).State = EntityState.Modified;
            return entity;
        }

        public virtual IQueryable<T> AsQueryable() => _dbSet.AsQueryable();

        public virtual async Task RemoveAll()
        {
            // Enumerates the set, removes every row of this type, then saves. That save also
            // writes any other pending changes in the same context.
            _context.Set<T>().RemoveRange(_context.Set<T>()); //delete all
            await _context.SaveChangesAsync();
        }
        public IQueryable<T> Where(Expression<Func<T, bool>> predicate)
        {
            return _dbSet.Where(predicate);
        }

        /// <summary>
        /// Virtual so the deletable subclass can replace hard removal with setting the IsDeleted
        /// flag.
        /// </summary>
        public virtual void Delete(T entity)
        {
            _dbSet.Remove(entity);
        }

        public virtual async Task SaveChangesAsync()
        {
            await _context.SaveChangesAsync();
        }

        public virtual async Task SaveChangesAsync(CancellationToken cancellationToken)
        {
            await _context.SaveChangesAsync(cancellationToken);
        }

        public void SaveChanges()
        {
            _context.SaveChanges();
        }
    }
}
