/*
 * Maps download tasks. The table DownloadTask and the Guid key come from the base class, then the
 * queue columns such as Order, IsPaused and RestartAfterInstall, then a link to one Application
 * through ApplicationId.
 */
using RenneTo.DownloadManager.Domain.Entities;
using RenneTo.DownloadManager.Repository.Configurations.Base;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace RenneTo.DownloadManager.Repository.Configurations
{
    public class DownloadTaskConfiguration : ConfigurationBaseGuid<DownloadTaskEntity>
    {
        public override void Configure(EntityTypeBuilder<DownloadTaskEntity> builder)
        {
            base.Configure(builder);

            // WithMany() has no argument, so the Application entity holds no collection of its
            // tasks. The link can only be navigated from the task side.
            builder.HasOne(i => i.Application).WithMany()
                .HasForeignKey(x => x.ApplicationId);
            builder.Property(i => i.PublicPackageId);
            builder.Property(i => i.Url);
            builder.Property(i => i.Version);
            builder.Property(i => i.Order);
            builder.Property(i => i.IsPaused);
            builder.Property(i => i.RestartAfterInstall);
        }
    }
}
