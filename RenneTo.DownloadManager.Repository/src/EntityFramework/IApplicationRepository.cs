/*
 * Contract for application records: a check of whether they are populated, a fill from a
 * PopulateModel, an update, and lookups that map a public application id to the entity or to its
 * internal Guid.
 */
using RenneTo.DownloadManager.Domain.Entities;
using RenneTo.DownloadManager.Domain.Models;
using System;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Repository.EntityFramework
{
    public interface IApplicationRepository
    {
        Task<bool> CheckAlreadyPopulated();

        Task PopulateApplications(PopulateModel populateData);

        Task UpdateApplication(ApplicationEntity entity);

        Task<Guid> GetApplicationEntityId(string publicApplicationId);

        Task<ApplicationEntity> GetApplicationEntity(string publicApplicationId);
    }
}
