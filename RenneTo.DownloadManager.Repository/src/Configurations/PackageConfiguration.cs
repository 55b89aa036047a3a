/*
 * Maps packages to table Package with key column PackageID. The public package id, the public
 * application id and the version are stored as plain columns, and no relation to Application is
 * configured here.
 */
using RenneTo.DownloadManager.Domain.Entities;
using RenneTo.DownloadManager.Repository.Configurations.Base;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;

namespace RenneTo.DownloadManager.Repository.Configurations
{
    public class PackageConfiguration : ConfigurationBaseGuid<PackageEntity>
    {
        public override void Configure(EntityTypeBuilder<PackageEntity> builder)
        {
            base.Configure(builder);

            builder.Property(i => i.PublicPackageId);
            builder.Property(i => i.PublicApplicationId);
            builder.Property(i => i.Version);
        }
    }
}
