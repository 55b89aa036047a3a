/*
 * Maps the app-setting entity to its table and Guid key through the base class, and stores its
 * Data object as a single JSON text column.
 */
using RenneTo.DownloadManager.Domain.Entities;
using RenneTo.DownloadManager.Domain.Models;
using RenneTo.DownloadManager.Repository.Configurations.Base;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.Text.Json;

namespace RenneTo.DownloadManager.Repository.Configurations
{
    public class AppSettingConfiguration : ConfigurationBaseGuid<AppSettingEntity>
    {
        public override void Configure(EntityTypeBuilder<AppSettingEntity> builder)
        {
            base.Configure(builder);

            // Data is written with System.Text.Json default options and read back as an AppConfig.
            // A new options instance is built on each conversion, so no options are shared between
            // calls.
            builder.Property(i => i.Data)
                .HasConversion(
                    v => JsonSerializer.Serialize(v, new JsonSerializerOptions { }),
                    v => JsonSerializer.Deserialize<AppConfig>(v, new JsonSerializerOptions { }));
        }
    }
}
