/*
 * Binds configuration to three options types, which consumers read through IOptions, as MainWindow
 * does for DebugSettings.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RenneTo.DownloadManager.Common.Settings;
using RenneTo.DownloadManager.Communication.Models.Settings;

namespace RenneTo.DownloadManager.Registrations
{
    public static class SettingsRegistration
    {
        /// <summary>
        /// Binds appsettings.json: the whole file as AppSettings, its sections by their type names.
        /// </summary>
        public static IServiceCollection AddSettings(this IServiceCollection services, IConfiguration configuration)
        {
            // Binding the root rather than a section maps AppSettings properties to top-level
            // keys; a key that is absent leaves its property at the default.
            services.Configure<AppSettings>(configuration);
            services.Configure<DebugSettings>(configuration.GetSection(nameof(DebugSettings)));
            services.Configure<SettingsTcp>(configuration.GetSection(nameof(SettingsTcp)));
            return services;
        }
    }
}
