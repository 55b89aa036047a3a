/*
 * Starts the WPF application by building a generic host from appsettings.json and the registration
 * extensions, then migrates and populates the database, registers the app, starts the hosted
 * services and shows the main window. The static ServiceProvider gives the container to code that
 * the container does not build, such as MainWindow reading its debug settings.
 * SetApplicationExitCode records an exit code during the run, and OnExit copies it into the
 * process exit code before it stops and disposes the host.
 */
using System;
using System.Windows;
using System.Threading.Tasks;
using RenneTo.DownloadManager.Business.Managers;
using RenneTo.DownloadManager.Business.Managers.Handlers;
using RenneTo.DownloadManager.Business.Registrations;
using RenneTo.DownloadManager.Common;
using RenneTo.DownloadManager.Common.Logging;
using RenneTo.DownloadManager.Registrations;
using RenneTo.DownloadManager.Repository.EntityFramework.Base;
using RenneTo.DownloadManager.Repository.Registrations;
using RenneTo.DownloadManager.Utils.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NLog.Web;
using ILogger = NLog.ILogger;
using LogManager = NLog.LogManager;

namespace RenneTo.DownloadManager
{
    public partial class App
    {
        /// <summary>
        /// Name of the system-wide mutex that MainWindow opens or creates so that only one instance
        /// runs.
        /// </summary>
        internal const string ApplicationMutexName = "RenneTo.DownloadManager.Application";
        internal const string ApplicationTitle = "PRIBEVIO Download Manager";
        /// <summary>
        /// Stays 0 until SetApplicationExitCode stores a value. OnExit reads it, and so does the
        /// second-instance exit in MainWindow.
        /// </summary>
        internal static int ApplicationExitCode;
        private static ILogger _logger;
        private static IHost _host;

        internal static IServiceProvider ServiceProvider { get; private set; }
        
        private async void OnStartup(object sender, StartupEventArgs e)
        {
            // Logging is set up before anything else so that a failure while the host is built can
            // still be written to the log.
            LoggingHelper.Init(FilePaths.LogDir, "DownloadManager", Constants.ApplicationVersion);
            _logger = LogManager.GetCurrentClassLogger();
            _logger.Info("Application Starting Up...");
            
            try
            {
                _host = new HostBuilder()
                    .ConfigureAppConfiguration((x, configurationBuilder) =>
                    {
                        configurationBuilder.SetBasePath(x.HostingEnvironment.ContentRootPath);
                        // Passing false makes the JSON file required, so building fails if
                        // appsettings.json is missing under the content root.
                        configurationBuilder.AddJsonFile("appsettings.json", false);
                    })
                    .ConfigureServices((hostContext, services) =>
                    {
                        services.AddSettings(hostContext.Configuration);
                        services.AddHostedServices();
                        services.AddViewModels();
                        services.AddBusiness();
                        services.AddRepository();
                    })
                    .ConfigureLogging(SetupLogging)
                    .UseNLog()
                    .Build();
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Stopped program because of exception");
                // After logging, the exception is rethrown, so startup stops here and none of the
                // steps below run.
                throw;
            }

            ServiceProvider = _host.Services.GetRequiredService<IServiceProvider>();

            var context = _host.Services.GetRequiredService<IContext>();
            // Migrations run before data population and before the hosted services start, so both
            // work against the migrated schema.
            context.Migrate();

            var populateDatabaseManager = _host.Services.GetRequiredService<IPopulateDatabaseManager>();
            await populateDatabaseManager.PopulateDatabase()
                .LogIfError(_host.Services.GetRequiredService<ILogger<App>>(), true, "populateDatabaseManager.PopulateDatabase()");

            var enviromentRegistration = _host.Services.GetRequiredService<IWindowsRegistrationHandler>();
            await enviromentRegistration.RegisterApp()
                .LogIfError(_host.Services.GetRequiredService<ILogger<App>>(), true, "enviromentRegistration.RegisterApp()");

            // Hosted services start only after the database steps and the app registration have
            // been awaited.
            await _host.StartAsync();
            
            // Resolving MainWindow runs its constructor, which performs the single-instance check,
            // so a second instance exits here, after the steps above.
            var mainWindow = _host.Services.GetRequiredService<MainWindow>();
            mainWindow.Show();
            _logger.Info("Application Started Up");
        }
        
        private static void SetupLogging(ILoggingBuilder builder)
        {
            // Clearing the default providers leaves NLog, added through UseNLog, as the only sink.
            // Debug is the lowest level let through.
            builder.ClearProviders();
            builder.SetMinimumLevel(LogLevel.Debug);
        }

        private void OnExit(object sender, ExitEventArgs e)
        {
            // For example, after an unhandled exception the handlers in MainWindow have stored
            // UnhandledExceptionError, and that value becomes the process exit code here.
            e.ApplicationExitCode = ApplicationExitCode;
            _logger.Info("Application Shutting Down...");
            // The host is disposed after StopAsync returns; hosted services get five seconds to
            // stop. The exit waits for it off the UI thread, so the process does not end first.
            using (_host)
            {
                Task.Run(() => _host.StopAsync(TimeSpan.FromSeconds(5))).GetAwaiter().GetResult();
            }

            _logger.Info("Application Shutted Down");
        }

        internal static void SetApplicationExitCode(ApplicationExitCodes code)
        {
            _logger.Info($"ApplicationExitCode={code}");
            // Each call overwrites the previous value, so the last recorded code wins.
            ApplicationExitCode = (int) code;
        }
    }
}
