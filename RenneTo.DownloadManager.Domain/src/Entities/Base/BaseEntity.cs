/*
 * Base record for entities: each new instance gets a fresh random Guid as its Id.
 */
using System;

namespace RenneTo.DownloadManager.Domain.Entities.Base
{
    public abstract record BaseEntity : IEntity<Guid>
    {
        public virtual Guid Id { get; set; }

        protected BaseEntity()
        {
            Id = Guid.NewGuid();
        }
    }
}
