/*
 * Wires the business layer into the dependency injection container. AddBusiness registers the
 * managers, dispatcher and state managers with their lifetimes, then calls the three helpers. The
 * helpers map string keys to handler types through named factories: task states to task handlers,
 * remote command types to command handlers, and package source ids to source handlers. Those keys
 * are the strings callers look handlers up by, so a handler is reachable only under the names
 * listed here.
 */
using RenneTo.DownloadManager.Business.Managers;
using RenneTo.DownloadManager.Business.Managers.Applications;
using RenneTo.DownloadManager.Business.Managers.Handlers;
using RenneTo.DownloadManager.Business.Managers.PackageSourceHandlers;
using RenneTo.DownloadManager.Business.Managers.PackageSourceHandlers.Base.FssRepository;
using RenneTo.DownloadManager.Business.Managers.PackageSourceHandlers.Base.PribevioRepository;
using RenneTo.DownloadManager.Business.Managers.PackageSourceHandlers.DebugApp;
using RenneTo.DownloadManager.Business.Managers.PackageSourceHandlers.DownloadManager;
using RenneTo.DownloadManager.Business.Managers.RemoteCommandHandlers;
using RenneTo.DownloadManager.Business.Managers.RemoteCommandHandlers.Base;
using RenneTo.DownloadManager.Business.Managers.RemoteCommandHandlers.DMUpdate;
using RenneTo.DownloadManager.Business.Managers.States;
using RenneTo.DownloadManager.Communication.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using RenneTo.DownloadManager.Business.Download;
using System;
using RenneTo.DownloadManager.Business.Managers.PackageSourceHandlers.ZalrelorPlay;
using RenneTo.DownloadManager.Common.Extensions.DependencyInjection;
using RenneTo.DownloadManager.Business.Managers.ProcessHandlers;
using RenneTo.DownloadManager.Domain.Enums;

namespace RenneTo.DownloadManager.Business.Registrations
{
    public static class BusinessRegistration
    {
        /// <summary>
        /// Returns the same collection so registrations can be chained.
        /// </summary>
        public static IServiceCollection AddBusiness(this IServiceCollection services)
        {
            // The client is transient, so each consumer gets its own instance, and a
            // DownloadTaskManager pauses only the client it was built with.
            services.AddTransient<IFileDownloadClient, FileDownloadClient>();

            services.AddTransient<IPackageReferenceManager, PackageReferenceManager>();
            services.AddTransient<IDownloadTaskManager, DownloadTaskManager>();
            // TryAddScoped leaves any earlier registration of these interfaces in place.
            services.TryAddScoped<IWindowsRegistrationHandler, ProgramDataRegistrationHandler>();
            services.TryAddScoped<IAutoRunRegistrationHandler, AutoRunRegistrationHandler>();

            // One dispatcher is shared by every consumer; QueueStateManager reads its
            // ActiveDownloadTaskId to mark the active queue item.
            services.AddSingleton<ITaskDispatcher, TaskDispatcher>();
            services.AddTransient<ITaskProcessor, TaskProcessor>();
            services.AddTransient<INewDownloadTaskHandler, NewDownloadTaskHandler>();
            services.AddTransient<ICancelDownloadTaskHandler, CancelDownloadTaskHandler>();

            // The concrete singleton is registered first and both interfaces forward to it. As a
            // result, IApplicationManager and IApplicationStatusManager resolve to the same object
            // and share its state.
            services.AddSingleton<ApplicationManager>();
            services.AddSingleton<IApplicationManager>(x => x.GetRequiredService<ApplicationManager>());
#pragma warning disable CS0618 // Type or member is obsolete
            services.AddSingleton<IApplicationStatusManager>(x => x.GetRequiredService<ApplicationManager>());
#pragma warning restore CS0618
            services.AddSingleton<IPopulateDatabaseManager, PopulateDatabaseManager>();

            // These are singletons, so every transient DownloadTaskManager reports into the same
            // progress map, and event subscribers see all tasks.
            services.AddSingleton<IQueueStateManager, QueueStateManager>();
            services.AddSingleton<IHistoryStateManager, HistoryStateManager>();

            services.AddTaskProcessorHandlers();
            services.AddRemoteCommandHandlers();
            services.AddPackageSourceHandlers();
            return services;
        }
        public static IServiceCollection AddTaskProcessorHandlers(this IServiceCollection services)
        {
            // Each handler type is registered under its concrete type before the named map below
            // refers to it.
            services.AddTransient<PutToQueueHandler>();
            services.AddTransient<PackageReferenceTaskHandler>();
            services.AddTransient<DownloadTaskHandler>();
            services.AddTransient<WaitApplicationReadyHandler>();
            services.AddTransient<CancelDownloadHandler>();
            services.AddTransient<InstallPackageHandler>();

            // Keys are enum names produced by ToString, so renaming a TaskState member changes the
            // key. DownloadTaskHandler is mapped twice, under its own State and under
            // TaskState.Downloading, so a task already in Downloading reaches the same handler.
            // WaitApplicationReadyHandler likewise answers to both its State and its StateTimeout.
            services.AddByName<ITaskHandler>()
               .Add<PutToQueueHandler>(PutToQueueHandler.State.ToString())
               .Add<PackageReferenceTaskHandler>(PackageReferenceTaskHandler.State.ToString())
               .Add<DownloadTaskHandler>(DownloadTaskHandler.State.ToString())
               .Add<DownloadTaskHandler>(TaskState.Downloading.ToString())
               .Add<WaitApplicationReadyHandler>(WaitApplicationReadyHandler.State.ToString())
               .Add<WaitApplicationReadyHandler>(WaitApplicationReadyHandler.StateTimeout.ToString())
               .Add<InstallPackageHandler>(InstallPackageHandler.State.ToString())
               .Add<CancelDownloadHandler>(CancelDownloadHandler.State.ToString())
               .Build();
            return services;
        }
        public static IServiceCollection AddRemoteCommandHandlers(this IServiceCollection services)
        {
            // A single command processor serves the process, while the command handlers below are
            // transient.
            services.AddSingleton<IRemoteCommandProcessor, RemoteCommandProcessor>();

            services.AddByName<IRemoteNotificationHandler>()
               .Build();

            services.AddTransient<DownloadPackageCommandHandler>();
            services.AddTransient<RequestGameStatusCommandHandler>();
            services.AddTransient<RequestQueueStatusCommandHandler>();
            services.AddTransient<CancelDownloadTaskCommandHandler>();
            services.AddTransient<MoveTopDownloadTaskCommandHandler>();
            services.AddTransient<PauseDownloadTaskCommandHandler>();
            services.AddTransient<ResumeDownloadTaskCommandHandler>();
            services.AddTransient<ApplicationReadyToInstallPackageCommandHandler>();
            services.AddTransient<DMCheckUpdatesCommandHandler>();
            services.AddTransient<DMInstallerCheckUpdatesCommandHandler>();

            // Each CommandType name listed maps to exactly one handler, and a command type with no
            // entry here has no handler in this map.
            services.AddByName<IRemoteCommandHandler>()
               .Add<DownloadPackageCommandHandler>(CommandType.DownloadPackage.ToString())
               .Add<RequestGameStatusCommandHandler>(CommandType.RequestGameStatus.ToString())
               .Add<RequestQueueStatusCommandHandler>(CommandType.RequestQueueStatus.ToString())
               .Add<CancelDownloadTaskCommandHandler>(CommandType.CancelDownloadTask.ToString())
               .Add<MoveTopDownloadTaskCommandHandler>(CommandType.MoveTopDownloadTask.ToString())
               .Add<PauseDownloadTaskCommandHandler>(CommandType.PauseDownloadTask.ToString())
               .Add<ResumeDownloadTaskCommandHandler>(CommandType.ResumeDownloadTask.ToString())
               .Add<ApplicationReadyToInstallPackageCommandHandler>(CommandType.ApplicationReadyToInstallPackage.ToString())
               .Add<DMCheckUpdatesCommandHandler>(CommandType.DMCheckUpdates.ToString())
               .Add<DMInstallerCheckUpdatesCommandHandler>(CommandType.DMInstallerCheckUpdates.ToString())
               .Build();
            return services;
        }

        public static IServiceCollection AddPackageSourceHandlers(this IServiceCollection services)
        {
            services.AddScoped<IPribevioRepositoryHelper, FssRepositoryHelper>();

            // The source handlers are transient, while the repository helper above is scoped.
            services.AddTransient<DebugPackageSourceCourseHandler>();
            services.AddTransient<DebugPackageSourceGameUpdateHandler>();
            services.AddTransient<ZalrelorPlayPackageSourceCourseHandler>();
            services.AddTransient<ZalrelorPlayPackageSourceGameUpdateHandler>();
            services.AddTransient<DMUpdatePackageSourceHandler>();

            // The keys are each handler's PublicPackageSourceId constant. PackageReferenceManager
            // looks handlers up by the task's PublicPackageSourceId, so that id must equal one of
            // these five for a handler to be found.
            services.AddByName<IPackageSourceHandler>()
               .Add<DebugPackageSourceCourseHandler>(DebugPackageSourceCourseHandler.PublicPackageSourceId)
               .Add<DebugPackageSourceGameUpdateHandler>(DebugPackageSourceGameUpdateHandler.PublicPackageSourceId)
               .Add<ZalrelorPlayPackageSourceCourseHandler>(ZalrelorPlayPackageSourceCourseHandler.PublicPackageSourceId)
               .Add<ZalrelorPlayPackageSourceGameUpdateHandler>(ZalrelorPlayPackageSourceGameUpdateHandler.PublicPackageSourceId)
               .Add<DMUpdatePackageSourceHandler>(DMUpdatePackageSourceHandler.PublicPackageSourceId)
               .Build();
            return services;
        }
    }
}
