/*
 * Extends the base mapping with a Guid primary key whose column is named after the entity.
 */
using RenneTo.DownloadManager.Domain.Entities.Base;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace RenneTo.DownloadManager.Repository.Configurations.Base
{
    public abstract class ConfigurationBaseGuid<T> : ConfigurationBase<T>, IEntityConfiguration where T : BaseEntity
    { 
        public override void Configure(EntityTypeBuilder<T> builder)
        {
            base.Configure(builder);
            builder.HasKey(x => x.Id);
            // The key column is the entity name plus "ID", with column type uuid. For
            // ApplicationEntity that is column ApplicationID in table Application.
            builder.Property(s => s.Id).HasColumnName($"{GetEntityName()}ID").HasColumnType("uuid");
        }
    }
}
