/*
 * Describes one package by its public package id, its public application id, its version string
 * and its package type, with a Guid Id generated by BaseEntity.
 */
using RenneTo.DownloadManager.Domain.Communication;
using System;
using System.Text.Json.Serialization;
using RenneTo.DownloadManager.Domain.Entities.Base;

namespace RenneTo.DownloadManager.Domain.Entities
{
    public record PackageEntity : BaseEntity
    {
        public string PublicPackageId { get; set; }

        public string PublicApplicationId { get; set; }
        public string Version { get; set; }
        public PackageType PackageType { get; set; }
    }
}
