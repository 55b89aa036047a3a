/*
 * Registers the TCP server and the application server service as singletons, then maps two
 * interfaces onto that one service instance through factory lambdas.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RenneTo.DownloadManager.Business.Managers.Applications;
using RenneTo.DownloadManager.Communication.Server;
using RenneTo.DownloadManager.HostedServices;

namespace RenneTo.DownloadManager.Registrations
{
    public static class HostedServicesRegistration
    {
        /// <summary>
        /// One ApplicationServerHostedService serves as the hosted service and as the server the
        /// application manager sends through.
        /// </summary>
        public static IServiceCollection AddHostedServices(this IServiceCollection services)
        {
            services.AddSingleton<IPribevioTcpServer, PribevioTcpServer>();
            services.AddSingleton<ApplicationServerHostedService>();
            // A factory that resolves the concrete singleton is used here, because mapping the
            // interface straight to the type would make the container build a second instance.
            services.AddSingleton<IHostedService>(x => x.GetRequiredService<ApplicationServerHostedService>());
            services.AddSingleton<IApplicationServerManager>(x => x.GetRequiredService<ApplicationServerHostedService>());
            return services;
        }
    }
}
