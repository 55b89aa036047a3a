using RenneTo.DownloadManager.Domain.Entities;
using RenneTo.DownloadManager.Repository.Configurations.Base;
using RenneTo.DownloadManager.Utils.JsonSerialization;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace RenneTo.DownloadManager.Repository.Configurations
{
    /// <summary>
    /// Data differs by package type, so it is stored as a JSON string column and read back as a
    /// JSON object.
    /// </summary>
    public class PackageSourceConfiguration : ConfigurationBaseGuid<PackageSourceEntity>
    {
        public override void Configure(EntityTypeBuilder<PackageSourceEntity> builder)
        {
            base.Configure(builder);
            builder.Property(i => i.Data)
                .HasConversion(
                    v => JsonSerializerHelper.Serialize(v),
                    v => JsonSerializerHelper.Deserialize<object>(v));
        }
    }
}
