/*
 * Provides the helpers that the package source handlers use to build package URLs and to read a
 * published package list. URL templates carry [[PUBLIC_PACKAGE_ID]] and [[PRODUCT_UPDATE_ID]]
 * placeholders, which are filled by plain string replacement. DownloadPackageInfos fetches the
 * list over HTTP and parses it into FssRepositoryPackageInfo records. On an HTTP or parse error it
 * returns null instead of throwing. TryGetPackageRecord then picks the single record for a given
 * version. Public source ids are looked up through the package source repository.
 */
using RenneTo.DownloadManager.Business.Managers.PackageSourceHandlers.Base.PribevioRepository;
using RenneTo.DownloadManager.Domain.Communication;
using RenneTo.DownloadManager.Repository.EntityFramework;
using RenneTo.DownloadManager.Utils.JsonSerialization;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.PackageSourceHandlers.Base.FssRepository
{
    public partial class FssRepositoryHelper : IPribevioRepositoryHelper
    {
        private readonly ILogger _logger;
        private readonly IPackageSourceRepository _packageSourceRepository;

        public FssRepositoryHelper(ILogger<FssRepositoryHelper> logger, IPackageSourceRepository packageSourceRepository)
        {
            _logger = logger;
            _packageSourceRepository = packageSourceRepository;
        }

        public async Task<string> GetPublicPackageSourceId(string publicApplicationId, PackageType packageType)
        {
            return await _packageSourceRepository.GetPublicPackageSourceId(publicApplicationId, packageType);
        }

        public string SetUrlPublicPackageId(string url, string publicPackageId)
        {
            // Replaces every occurrence of the placeholder. A null url gives null, and a template
            // without the placeholder comes back unchanged. For example,
            // ...?ProductID=[[PUBLIC_PACKAGE_ID]] with 42 gives ...?ProductID=42.
            return url?.Replace("[[PUBLIC_PACKAGE_ID]]", publicPackageId);
        }

        public string GetUrlPublicPackageId(string url)
        {
            // Lower-cases the whole url and returns whatever follows the last "productid=" marker.
            // For example, ...?ProductID=AbC&x=1 gives "abc&x=1". With no marker, the whole
            // lower-cased url comes back. An empty url gives null.
            return url?
                .ToLowerInvariant()
                .Split("ProductID=".ToLowerInvariant(), StringSplitOptions.RemoveEmptyEntries)
                .LastOrDefault();
        }

        public string SetUrlProductUpdateId(string url, string productUpdateId)
        {
            return url?.Replace("[[PRODUCT_UPDATE_ID]]", productUpdateId);
        }

        public async Task<List<FssRepositoryPackageInfo>> DownloadPackageInfos(string url)
        {
            _logger.LogInformation($"DownloadPackageInfos: Url={url}");

            string packageInfoString;
            try
            {
                // Only HttpRequestException is caught here; any other exception from the request
                // reaches the caller.
                packageInfoString = await HttpWrapper.GetString(url);
            }
            catch (HttpRequestException e)
            {
                _logger.LogError(e, "HttpWrapper.GetString error:");
                return null;
            }

            List<FssRepositoryPackageInfo> packageInfos;
            try
            {
                // A parse failure is logged and turned into null, the same result as a failed
                // download, so callers see no difference between the two.
                packageInfos = JsonSerializerHelper.Deserialize<List<FssRepositoryPackageInfo>>(packageInfoString);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "JsonSerializerHelper.Deserialize(packageInfoString) error:");
                packageInfos = null;
            }

            return packageInfos;
        }

        public bool TryGetPackageRecord(List<FssRepositoryPackageInfo> packageInfos, string version, out FssRepositoryPackageInfo packageInfo)
        {
            // The version match ignores case but not format, so "1.2" does not match "1.2.0".
            // packageInfos must not be null; the handlers check this before calling.
            var filteredPackageInfos = packageInfos.Where(x => string.Equals(x.Version, version, StringComparison.InvariantCultureIgnoreCase)).ToList();
            // Duplicates count as a miss: the matching records are logged as JSON and false is
            // returned, rather than picking one of them.
            if (filteredPackageInfos.Count > 1)
            {
                packageInfo = null;
                string filteredPackageInfosJson = JsonSerializerHelper.Serialize(filteredPackageInfos);
                _logger.LogError($"PackageInfo.Version={version} record found {filteredPackageInfos.Count} times:" +
                    Environment.NewLine + $"PackageInfos={filteredPackageInfosJson}");
            }
            else
            {
                // At this point the list holds zero or one items, so SingleOrDefault cannot throw;
                // zero items gives null and a false result.
                packageInfo = filteredPackageInfos.SingleOrDefault();
            }

            return packageInfo != null;
        }
    }
}
