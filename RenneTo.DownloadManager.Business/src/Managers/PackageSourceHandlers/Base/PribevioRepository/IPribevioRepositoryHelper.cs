/*
 * Helper contract for a package repository: finds a package source id from an application id and
 * PackageType, loads that FssRepositoryPackageSource, writes and reads ids inside URL strings,
 * downloads the package info list from an info URL, and picks a record by version.
 */
using RenneTo.DownloadManager.Business.Managers.PackageSourceHandlers.Base.FssRepository;
using RenneTo.DownloadManager.Domain.Communication;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.PackageSourceHandlers.Base.PribevioRepository
{
    public interface IPribevioRepositoryHelper
    {
        Task<string> GetPublicPackageSourceId(string publicApplicationId, PackageType packageType);

        Task<FssRepositoryPackageSource> GetPackageSource(string publicPackageSourceId);

        string SetUrlPublicPackageId(string url, string publicPackageId);

        string GetUrlPublicPackageId(string url);

        string SetUrlProductUpdateId(string url, string productUpdateId);

        Task<List<FssRepositoryPackageInfo>> DownloadPackageInfos(string infoUrl);

        /// <summary>
        /// Try pattern: when it returns false no match was found and packageInfo must not be used.
        /// </summary>
        bool TryGetPackageRecord(List<FssRepositoryPackageInfo> packageInfos,
                                 string version,
                                 out FssRepositoryPackageInfo packageInfo);
    }
}
