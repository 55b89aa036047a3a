/*
 * For soft-deletable entities, adds an index on IsDeleted, the flag that the deletable repository
 * filters on in AsQueryable.
 */
using RenneTo.DownloadManager.Domain.Entities.Base;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace RenneTo.DownloadManager.Repository.Configurations.Base
{
    public abstract class ConfigurationDeletableBase<T> : ConfigurationBase<T> where T : class, IDeletableEntity
    {
        public override void CustomConfigure(EntityTypeBuilder<T> builder)
        {
            base.CustomConfigure(builder);
            builder.HasIndex(x => x.IsDeleted);
        }
    }
}
