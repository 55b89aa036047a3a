/*
 * Shared base for entity mappings. It names each table after the entity type, and lets subclasses
 * add rules either by overriding Configure and calling base, or through the CustomConfigure hook,
 * which runs right after the table name is set.
 */
using RenneTo.DownloadManager.Domain.Entities.Base;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace RenneTo.DownloadManager.Repository.Configurations.Base
{
    public abstract class ConfigurationBase<T> : IEntityTypeConfiguration<T>, IEntityConfiguration where T : class, IEntity
    {
        /// <summary>
        /// The context calls this for each configuration it discovers. It hands this object to EF
        /// Core, which then calls Configure.
        /// </summary>
        public void AddConfiguration(ModelBuilder builder)
        {
            builder.ApplyConfiguration(this);
        }

        protected string GetEntityName()
        {
            // Removes every occurrence of "Entity" from the type name, so DownloadTaskEntity
            // becomes table DownloadTask.
            return typeof(T).Name.Replace("Entity", "");
        }

        public virtual void Configure(EntityTypeBuilder<T> builder)
        {
            builder.ToTable(GetEntityName());
            CustomConfigure(builder);
        }

        public virtual void CustomConfigure(EntityTypeBuilder<T> builder)
        {
        }
    }
}
