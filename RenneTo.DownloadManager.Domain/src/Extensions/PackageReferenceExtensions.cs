/*
 * Builds the per-application temporary file path that a package download is written to.
 */
using RenneTo.DownloadManager.Domain.Enums;
using RenneTo.DownloadManager.Domain.Models;
using System;

namespace RenneTo.DownloadManager.Domain.Extensions
{
    public static class PackageReferenceExtensions
    {

        public static string PrepareTargetPath(string publicAppId, string publicPackageId, string version, Guid taskId)
        {
            // Example: package "p1" and version "2.0" give "p1_2.0_{taskId}.temp", so the task id
            // keeps each task's file apart.
            var targetFileName = $"{publicPackageId}_{version}_{taskId}.temp";
            return System.Environment.ExpandEnvironmentVariables($@"%programdata%\RenneTo\Range\DownloadManager\Temp\Packages\{publicAppId}\{targetFileName}");
        }
    }
}
