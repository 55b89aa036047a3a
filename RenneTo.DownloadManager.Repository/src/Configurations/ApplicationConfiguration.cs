/*
 * Maps the application entity. The table and Guid key come from the base class, then its scalar
 * columns are added, then a one-to-many link in which each package source points back to its
 * Application.
 */
using RenneTo.DownloadManager.Domain.Entities;
using RenneTo.DownloadManager.Repository.Configurations.Base;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace RenneTo.DownloadManager.Repository.Configurations
{
    public class ApplicationConfiguration : ConfigurationBaseGuid<ApplicationEntity>
    {
        public override void Configure(EntityTypeBuilder<ApplicationEntity> builder)
        {
            base.Configure(builder);
            builder.Property(i => i.PublicApplicationId);
            builder.Property(i => i.Version);
            builder.Property(i => i.Path);
            builder.Property(i => i.FsTracking);
            builder.Property(i => i.ProcessId);

            // PackageSources is the collection side of the link. No foreign key is named here, so
            // EF Core's conventions choose the column on the package source table.
            builder.HasMany(i => i.PackageSources)
                .WithOne(x => x.Application);
        }
    }
}
