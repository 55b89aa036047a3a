/*
 * Registers the main window and its view models as singletons, so every resolve returns the same
 * instance and each tab's view model keeps its state.
 */
using Microsoft.Extensions.DependencyInjection;
using RenneTo.DownloadManager.Business.Managers;
using RenneTo.DownloadManager.Business.Managers.Handlers;
using RenneTo.DownloadManager.ViewModels;
using RenneTo.DownloadManager.ViewModels.History;
using RenneTo.DownloadManager.ViewModels.Queue;

namespace RenneTo.DownloadManager.Registrations
{
    public static class ViewModelsRegistration
    {
        public static IServiceCollection AddViewModels(this IServiceCollection services)
        {
            services.AddSingleton<MainWindow>();
            services.AddSingleton<MainWindowViewModel>();
            services.AddSingleton<QueueViewModel>();
            services.AddSingleton<HistoryViewModel>();
            services.AddSingleton<CheckUpdatesViewModel>();
            // IApplicationService resolves to AutoRunRegistrationHandler as a singleton, the
            // service MainWindow hands to its tray icon helper.
            services.AddSingleton<IApplicationService, AutoRunRegistrationHandler>();
            return services;
        }
    }
}
