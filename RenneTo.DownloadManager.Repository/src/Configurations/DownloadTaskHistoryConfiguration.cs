/*
 * Maps the history rows, each of which records a download task moving from OldState to NewState.
 */
using RenneTo.DownloadManager.Domain.Entities;
using RenneTo.DownloadManager.Repository.Configurations.Base;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace RenneTo.DownloadManager.Repository.Configurations
{
    public class DownloadTaskHistoryConfiguration : ConfigurationBaseGuid<DownloadTaskHistoryEntity>
    {
        public override void Configure(EntityTypeBuilder<DownloadTaskHistoryEntity> builder)
        {
            base.Configure(builder);

            builder.Property(i => i.NewState);
            builder.Property(i => i.OldState);

            // Each history row belongs to one task through DownloadTaskId, and the task exposes
            // all of its rows as History.
            builder.HasOne(i => i.DownloadTask).WithMany(i => i.History)
                .HasForeignKey(i => i.DownloadTaskId);
        }
    }
}
