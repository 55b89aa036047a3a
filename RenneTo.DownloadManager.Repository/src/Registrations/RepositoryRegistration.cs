using Microsoft.Extensions.DependencyInjection;
using RenneTo.DownloadManager.Repository.EntityFramework;
using RenneTo.DownloadManager.Repository.EntityFramework.Base;

namespace RenneTo.DownloadManager.Repository.Registrations
{
    public static class RepositoryRegistration
    {
        /// <summary>
        /// Transient, so every repository gets a database context of its own: the queue loop and
        /// the TCP thread use the database at once, and a context serves one thread only.
        /// </summary>
        public static IServiceCollection AddRepository(this IServiceCollection services)
        {
            services.AddTransient<IContext, DownloadManagerContext>();
            services.AddTransient<IApplicationRepository, ApplicationRepository>();
            services.AddTransient<IDownloadTaskRepository, DownloadTaskRepository>();
            services.AddTransient<IDownloadTaskHistoryRepository, DownloadTaskHistoryRepository>();
            services.AddTransient<IPackageSourceRepository, PackageSourceRepository>();
            services.AddTransient<IAppSettingRepository, AppSettingRepository>();
            return services;
        }
    }
}
