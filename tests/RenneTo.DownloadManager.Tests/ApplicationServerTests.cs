/*
 * Drives a full download manager, built by DownloadManagerStart, from the outside over TCP, as a
 * partner app would. Each test opens its own instance and connections. A connection must pass the
 * SetPublicAppId handshake before its other commands are answered. One package server, started
 * lazily on port 5180 and shared by the tests, supplies a course file and the download manager's
 * version lists. Replies are read back by type from their metadata; pushed notifications are
 * collected and searched by command and download task id.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using RenneTo.DownloadManager.Common.Logging;
using RenneTo.DownloadManager.Communication.Client;
using RenneTo.DownloadManager.Communication.Extensions;
using RenneTo.DownloadManager.Communication.Models;
using RenneTo.DownloadManager.Communication.Models.Commands;
using RenneTo.DownloadManager.Domain.Communication;
using RenneTo.DownloadManager.Domain.Communication.ApplicationClient;
using RenneTo.DownloadManager.Domain.Entities;
using RenneTo.DownloadManager.Repository.EntityFramework.Base;
using RenneTo.DownloadManager.Utils.Helpers;
using Xunit;
using static RenneTo.DownloadManager.Tests.DownloadManagerStart;

namespace RenneTo.DownloadManager.Tests
{
    /// <summary>
    /// A partner app on PribevioTcpClient talking to the download manager's ApplicationServerHostedService.
    /// </summary>
    public class ApplicationServerTests
    {
        /// <summary>
        /// The handshake reports this file as the app's path, so Info writes it before building the
        /// info.
        /// </summary>
        private static readonly string Game = Path.Combine(Root, "game.exe");

        /// <summary>
        /// The defaults make a handshake the seeded app accepts. Each refusal case overrides a
        /// single field.
        /// </summary>
        private static SetPublicAppIdInfo Info(string appId = "ZalrelorPlay", string version = "1.0", string dll = "v1.0.0.0")
        {
            File.WriteAllText(Game, "game");
            // Starts a process and waits for it to exit, so the handshake reports the id of a
            // process that has already ended.
            using var exited = Process.Start("true");
            exited.WaitForExit();
            return new SetPublicAppIdInfo { PublicAppId = appId, PublicAppVersion = version, DllVersion = dll, PublicAppPath = Game, PublicAppProcessId = exited.Id };
        }

        /// <summary>
        /// A null info sends SetPublicAppId with no metadata at all. Every reply, including a
        /// refusal, must carry a result with the download manager's version. The helper returns the
        /// reply's success flag together with the connection result.
        /// </summary>
        private static (bool success, ConnectionResult result) Handshake(PribevioTcpClient client, SetPublicAppIdInfo info)
        {
            var reply = info == null ? client.SendAndWait(new RemoteCommand(CommandType.SetPublicAppId.ToString())) : Ask(client, CommandType.SetPublicAppId.ToString(), info);
            Assert.True(reply.TryFromMetadata(out SetPublicAppIdResult result));
            Assert.Equal(Constants.ApplicationVersion, result.DMVersion);
            return (reply.Success(), result.ConnectionResult);
        }

        [Fact]
        public void StartUp_RunsAsTheAppOrdersIt_AndStopEndsTheServer()
        {
            var start = new DownloadManagerStart();
            // Startup seeds the database from populate.json. The two application ids, sorted, show
            // that seeding finished before the constructor returned.
            var applications = start.Host.Services.GetRequiredService<IContext>().Set<ApplicationEntity>().Select(x => x.PublicApplicationId).OrderBy(x => x).ToList();
            Assert.Equal(new[] { "DownloadManager", "ZalrelorPlay" }, applications);
            // RegisterApp records the running executable's path. Under a test runner, that is the
            // runner's own executable.
            Assert.Equal(Process.GetCurrentProcess().MainModule.FileName,
                File.ReadAllText(Path.Combine(ProgramDataRegistrationHelper.RegistrationDirectory, "DownloadManagerPath.txt")));

            var disconnected = new ManualResetEventSlim();
            var client = start.Connect();
            client.ConnectionChanged += (sender, connected) => { if (!connected) disconnected.Set(); };
            Assert.True(Handshake(client, Info()).success);

            // Dispose stops the host and then the clients it made, so this client must report
            // being disconnected within 10 s. start has no using block because it is disposed
            // partway through the test.
            start.Dispose();
            Assert.True(disconnected.Wait(10_000));
            client.Stop();
            var logFile = LoggingHelper.GetFilePath();
            LoggingHelper.Shutdown();
            var log = File.ReadAllText(logFile);
            // The log must contain the startup banner with the version, and the TCP start line
            // with this run's port.
            Assert.Contains("*** PRIBEVIO DownloadManager " + Constants.ApplicationVersion + " ***", log);
            Assert.Contains("started: 127.0.0.1:" + start.Tcp.Port, log);
        }

        [Fact]
        public void SetPublicAppId_AcceptsASeededApp_AndRefusesEachBadHandshake()
        {
            using var start = new DownloadManagerStart();
            // Nothing but the handshake is accepted first.
            var early = Ask(start.Connect(), CommandType.RequestQueueStatus.ToString(), new RequestQueueStatusInfo());
            // Before a handshake, a command fails with a plain error text instead of a typed
            // result.
            Assert.Equal((false, "Invalid client"), (early.Success(), early.Error()));

            // Each refused handshake uses a new connection. The cases cover missing metadata, a
            // blank id, the download manager's own id in lower case, an empty app version, empty,
            // non-version and unmatched dll versions, an unseeded id, and app version 0.9.
            Assert.Equal((false, ConnectionResult.InvalidMetadataError), Handshake(start.Connect(), null));
            Assert.Equal((false, ConnectionResult.InvalidApplicationIdError), Handshake(start.Connect(), Info(appId: " ")));
            Assert.Equal((false, ConnectionResult.InvalidApplicationIdError), Handshake(start.Connect(), Info(appId: "downloadmanager")));
            Assert.Equal((false, ConnectionResult.InvalidApplicationVersionError), Handshake(start.Connect(), Info(version: "")));
            Assert.Equal((false, ConnectionResult.InvalidDllVersionError), Handshake(start.Connect(), Info(dll: "")));
            Assert.Equal((false, ConnectionResult.InvalidDllVersionError), Handshake(start.Connect(), Info(dll: "latest")));
            Assert.Equal((false, ConnectionResult.InvalidDllVersionError), Handshake(start.Connect(), Info(dll: "v1.0.1.2")));
            Assert.Equal((false, ConnectionResult.InvalidApplicationIdError), Handshake(start.Connect(), Info(appId: "Unknown")));
            Assert.Equal((false, ConnectionResult.InvalidApplicationIdError), Handshake(start.Connect(), Info(version: "0.9")));

            var app = start.Connect();
            // A dll version equal to the running download manager's version is accepted.
            Assert.Equal((true, ConnectionResult.Success), Handshake(app, Info(dll: Constants.ApplicationVersion)));
            // While the first connection is still up, a second connection that claims the same app
            // is refused.
            Assert.Equal((false, ConnectionResult.InvalidApplicationIdError), Handshake(start.Connect(), Info()));
            var status = Ask(app, CommandType.RequestGameStatus.ToString(), new RequestGameStatusInfo { Argument = "now" });
            // ToLogString serves as the assertion message, so a failure shows the whole reply.
            Assert.True(status.TryFromMetadata(out RequestGameStatusResult _), status.ToLogString());
        }
    
        /// <summary>
        /// The package server the shipped populate.json points at, serving a course and the
        /// download manager's version lists; 100 KB/s, so a download lasts long enough to pause.
        /// One for all tests: the download manager keeps its connections to it open.
        /// </summary>
        private static readonly Lazy<PackageServer.PackageServer> Packages = new Lazy<PackageServer.PackageServer>(() =>
        {
            // A new folder for each run keeps files from earlier runs out. The course descriptor
            // points at the course file on this same server at port 5180.
            var folder = Path.Combine(Root, "packages-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "courses"));
            File.WriteAllText(Path.Combine(folder, "courses", "course-1.json"), "{\"URL\": \"http://127.0.0.1:5180/courses/course-1.crs\"}");
            // 800,000 bytes at 100,000 bytes per second take about 8 s, which leaves time to
            // pause, cancel and move tasks while the download runs.
            File.WriteAllBytes(Path.Combine(folder, "courses", "course-1.crs"), Enumerable.Range(0, 800_000).Select(i => (byte)i).ToArray());
            File.WriteAllText(Path.Combine(folder, "dm.json"), "[{\"Version\": \"v1.0.2.0\", \"ProductUpdateID\": \"dm-2\"}]");
            File.WriteAllText(Path.Combine(folder, "dminstaller.json"), "[{\"Version\": \"1.1\", \"ProductUpdateID\": \"dminstaller-2\"}]");
            Zip(Path.Combine(folder, "dminstaller-2.zip"), "DMInstaller.exe", "installer 1.1");
            var server = new PackageServer.PackageServer(folder, 5180, 100_000);
            server.Start();
            return server;
        });

        /// <summary>
        /// Polls every 200 ms for up to 60 s. Each pass scans a snapshot of everything received and
        /// takes nothing out, so arrival order does not matter and one notification can match more
        /// than one call. A match needs the command name and a JObject metadata value whose
        /// DownloadTaskId equals the task id.
        /// </summary>
        private static IRemoteNotification Next(BlockingCollection<IRemoteNotification> received, CommandType command, Guid taskId)
        {
            for (var end = DateTime.Now.AddSeconds(60); DateTime.Now < end; Thread.Sleep(200))
            {
                var found = received.ToArray().FirstOrDefault(x => x.Command == command.ToString()
                    && x.Metadata.Values.OfType<Newtonsoft.Json.Linq.JObject>().Any(info => (Guid?)info["DownloadTaskId"] == taskId));
                if (found != null) return found;
            }

            throw new TimeoutException($"{command} for {taskId} never came");
        }

        [Fact]
        public void QueueCommands_DriveTheDownloads_AndTheAppIsToldOfEachStep()
        {
            // Reading Value starts the shared package server before the download manager is built.
            _ = Packages.Value;
            using var start = new DownloadManagerStart();
            var received = new BlockingCollection<IRemoteNotification>();
            var app = start.Connect(received);
            Assert.True(Handshake(app, Info()).success);
            var folder = Path.Combine(Root, "courses-" + Guid.NewGuid().ToString("N"));
            // Download queues a package into a new folder and returns its task id, or Guid.Empty
            // if the reply has no result. Command reports only whether a command succeeded.
            Guid Download(PackageType type = PackageType.Course, string packageId = "course-1") => Ask(app, CommandType.DownloadPackage.ToString(), new DownloadPackageInfo
            {
                PackageType = type, PublicAppId = "ZalrelorPlay", PublicPackageId = packageId, Title = packageId, Version = "1.0", FolderPathToInstallPackage = folder
            }).TryFromMetadata(out DownloadPackageResult result) ? result.DownloadTaskId : Guid.Empty;
            bool Command<TInfo>(CommandType command, TInfo info) where TInfo : IMetadataKey => Ask(app, command.ToString(), info).Success();

            var first = Download();
            var second = Download();
            Assert.True(Ask(app, CommandType.RequestQueueStatus.ToString(), new RequestQueueStatusInfo()).TryFromMetadata(out RequestQueueStatusResult queue));
            // Both tasks are queued in the order they were requested.
            Assert.Equal(new[] { first, second }, queue.Items.Select(x => x.DownloadTaskId));

            // The first task starts. Pausing it lets the second one start, and after the second is
            // cancelled the first resumes.
            Next(received, CommandType.PackageDownloadStarted, first);
            Assert.True(Command(CommandType.PauseDownloadTask, new PauseDownloadTaskInfo { DownloadTaskId = first }));
            Next(received, CommandType.PackageDownloadPaused, first);
            Next(received, CommandType.PackageDownloadStarted, second);
            Assert.True(Command(CommandType.CancelDownloadTask, new CancelDownloadTaskInfo { DownloadTaskId = second }));
            Next(received, CommandType.PackageDownloadCanceled, second);
            Assert.True(Command(CommandType.ResumeDownloadTask, new ResumeDownloadTaskInfo { DownloadTaskId = first }));
            Next(received, CommandType.PackageDownloadResumed, first);

            // A task moved to the top takes over the download.
            var third = Download();
            // The third task joins the queue behind the other two. Moving it to the top makes it
            // start even though the first task is running again.
            Assert.True(Command(CommandType.MoveTopDownloadTask, new MoveTopDownloadTaskInfo { DownloadTaskId = third }));
            Next(received, CommandType.PackageDownloadStarted, third);
            Assert.True(Command(CommandType.CancelDownloadTask, new CancelDownloadTaskInfo { DownloadTaskId = third }));
            Next(received, CommandType.PackageDownloadCanceled, third);

            // After the download, the manager asks the app whether it may install, and it installs
            // only after the app answers ready. The installed course file has all 800,000 bytes.
            Next(received, CommandType.PackageDownloaded, first);
            Next(received, CommandType.WaitApplicationReadyToInstallPackage, first);
            Assert.True(Ask(app, CommandType.ApplicationReadyToInstallPackage.ToString(), new ApplicationReadyToInstallPackageInfo { DownloadTaskId = first })
                .TryFromMetadata(out ApplicationReadyToInstallPackageResult ready) && ready.Success);
            Next(received, CommandType.PackageInstalled, first);
            Assert.Equal(800_000, new FileInfo(Path.Combine(folder, "course-1.crs")).Length);

            // A game update whose version list the server does not have.
            var failed = Download(PackageType.GameUpdate, "no-list");
            // The failure arrives as a PackageDownloadError notification, and its ErrorMessage
            // holds a message key rather than text.
            Assert.True(Next(received, CommandType.PackageDownloadError, failed).TryFromMetadata(out PackageDownloadErrorInfo error));
            Assert.Equal("PackageSource_EmptyData_Error", error.ErrorMessage);
        }

        [Fact]
        public void DMCheckUpdates_AndDMInstallerCheckUpdates_AnswerAClient()
        {
            _ = Packages.Value;
            using var start = new DownloadManagerStart();
            var app = start.Connect();
            Assert.True(Handshake(app, Info()).success);
            // The installer path is registered, but only its folder exists. The installer check
            // fetches the 1.1 package and places DMInstaller.exe at that path, as the final read
            // shows.
            var installer = Path.Combine(Root, "installer", "DMInstaller.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(installer));
            File.WriteAllText(Path.Combine(ProgramDataRegistrationHelper.RegistrationDirectory, "DownloadManagerInstallerPath.txt"), installer);

            Assert.True(Ask(app, CommandType.DMCheckUpdates.ToString(), new DMCheckUpdatesInfo { ActualVersion = Constants.ApplicationVersion })
                .TryFromMetadata(out DMCheckUpdatesResult check));
            Assert.Equal((true, "v1.0.2.0", null), (check.NeedUpdate, check.NewVersion, check.GetError()));

            Assert.True(Ask(app, CommandType.DMInstallerCheckUpdates.ToString(), new DMInstallerCheckUpdatesInfo())
                .TryFromMetadata(out DMInstallerCheckUpdatesResult installerCheck));
            Assert.True(installerCheck.Success, installerCheck.Error);
            Assert.Equal("installer 1.1", File.ReadAllText(installer));
        }
}
}
