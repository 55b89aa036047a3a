/*
 * Seeds the application tables once from populate.json in the application directory. It returns
 * early when the repository reports the data is already present. A missing, blank or unparseable
 * file is logged as an error and ends the call without throwing.
 */
using RenneTo.DownloadManager.Common;
using RenneTo.DownloadManager.Domain.Models;
using RenneTo.DownloadManager.Repository.EntityFramework;
using RenneTo.DownloadManager.Utils.JsonSerialization;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers
{
    public class PopulateDatabaseManager : IPopulateDatabaseManager
    {
        private readonly ILogger _logger;
        private readonly IApplicationRepository _applicationRepository;

        public PopulateDatabaseManager(ILogger<PopulateDatabaseManager> logger, IApplicationRepository applicationRepository)
        {
            _logger = logger;
            _applicationRepository = applicationRepository;
        }

        public async Task PopulateDatabase()
        {
            var populated = await _applicationRepository.CheckAlreadyPopulated();
            if (populated)
            {
                return;
            }
            var populateFilePath = Path.Combine(FilePaths.AppDir, "populate.json");
            if (!File.Exists(populateFilePath))
            {
                _logger.LogError("PopulateDatabase: File not found: " + populateFilePath);
                return;
            }
            var populateString = File.ReadAllText(populateFilePath);

            // A file holding only whitespace counts as empty and is rejected before the JSON
            // parser sees it.
            if (string.IsNullOrWhiteSpace(populateString))
            {
                _logger.LogError("PopulateDatabase: File is empty: " + populateFilePath);
                return;
            }
            PopulateModel populateData;
            try
            {
                populateData = JsonSerializerHelper.Deserialize<PopulateModel>(populateString);
            }
            catch(Exception ex)
            {
                // The parse error is logged with the file path, and nothing is written to the
                // repository.
                _logger.LogError(ex, "PopulateDatabase: JsonSerializerHelper.Deserialize error, file=" + populateFilePath);
                return;
            }
            // This is reached only when no data was present and the file parsed; the repository
            // does the writes.
            await _applicationRepository.PopulateApplications(populateData);
        }
    }
}
