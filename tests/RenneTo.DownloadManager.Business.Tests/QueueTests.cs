/*
 * Runs the download queue end to end on a DownloadManagerHost. The tests cover seeding,
 * downloading and installing courses and game updates, pausing, resuming, reprioritising and
 * canceling, an install run racing a queue pass, a DMUpdate with nothing new, a run stopped by its
 * token, game requests without a game, and package source failures. Tasks move only when a test
 * calls the dispatcher's ProcessNextTaskInQueue, usually through RunUntil. Two tests need no host:
 * one checks FileDownloadClient resuming against the raw HTTP responder Serve, and one checks a
 * notification handler given a notification without metadata.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using RenneTo.DownloadManager.Business.Download;
using RenneTo.DownloadManager.Business.Managers;
using RenneTo.DownloadManager.Business.Managers.Applications;
using RenneTo.DownloadManager.Business.Managers.RemoteCommandHandlers.Base;
using RenneTo.DownloadManager.Business.Managers.PackageSourceHandlers.Base.PribevioRepository;
using RenneTo.DownloadManager.Business.Managers.ProcessHandlers;
using RenneTo.DownloadManager.Communication.Extensions;
using RenneTo.DownloadManager.Communication.Models;
using RenneTo.DownloadManager.Communication.Models.Commands;
using RenneTo.DownloadManager.Domain.Communication;
using RenneTo.DownloadManager.Domain.Communication.ApplicationClient;
using RenneTo.DownloadManager.Domain.Entities;
using RenneTo.DownloadManager.Domain.Enums;
using RenneTo.DownloadManager.Domain.Extensions;
using RenneTo.DownloadManager.Domain.Models;
using RenneTo.DownloadManager.Repository.EntityFramework;
using RenneTo.DownloadManager.Repository.EntityFramework.Base;
using Xunit;

namespace RenneTo.DownloadManager.Business.Tests
{
    /// <summary>
    /// The download queue as AddBusiness and AddRepository join it. Tests in one class run one at
    /// a time, which the shared populate.json needs.
    /// </summary>
    public class QueueTests
    {
        /// <summary>
        /// Queues a task for the Game app through the new-task handler. The returned task's
        /// DownloadTaskId is what the tests track, and a null version asks for the newest one.
        /// </summary>
        private static Task<DownloadTask> Queue(DownloadManagerHost host, PackageType type, string packageId, string version, string folder) =>
            host.Get<INewDownloadTaskHandler>().Handle(new NewDownloadTask
            {
                PackageType = type, PublicAppId = "Game", PublicPackageId = packageId, Title = packageId, Version = version, FolderPathToInstallPackage = folder
            });

        [Fact]
        public async Task Database_IsMigratedAndSeededFromThePopulateFile_Once()
        {
            using var host = new DownloadManagerHost();
            // A second start seeds nothing more.
            await host.Get<IPopulateDatabaseManager>().PopulateDatabase();

            // Include loads each application's package sources in the same query. The ids are
            // sorted so the check does not depend on the order the database returns them in.
            var applications = host.Get<IContext>().Set<ApplicationEntity>().Include(x => x.PackageSources).ToList();
            Assert.Equal(new[] { "DownloadManager", "Game" }, applications.Select(x => x.PublicApplicationId).OrderBy(x => x));
            // Game carries exactly the Course and GameUpdate sources from populate.json.
            Assert.Equal(2, applications.Single(x => x.PublicApplicationId == "Game").PackageSources.Count);
            // The stored InfoUrl and DownloadUrl still hold their bracketed placeholders.
            var source = await host.Get<IPribevioRepositoryHelper>().GetPackageSource("ZalrelorPlayPackageSourceGameUpdate");
            Assert.Equal(host.BaseUrl + "[[PUBLIC_PACKAGE_ID]].json", source.InfoUrl);
            Assert.Equal(host.BaseUrl + "[[PRODUCT_UPDATE_ID]].zip", source.DownloadUrl);
        }

        [Fact]
        public async Task CourseAndGameUpdate_AreDownloadedAndInstalled()
        {
            using var host = new DownloadManagerHost();
            host.ConnectGame();
            var dispatcher = host.Get<ITaskDispatcher>();
            var courses = Path.Combine(host.Folder, "courses");
            var course = await Queue(host, PackageType.Course, "course-1", "1.0", courses);
            // Half of the course came down in an earlier run: the rest is fetched from there on.
            var partial = PackageReferenceExtensions.PrepareTargetPath("Game", "course-1", "1.0", course.DownloadTaskId);
            // Writes the first 150,000 of the 300,000 bytes to the task's temporary download path
            // before the queue first runs it.
            File.WriteAllBytes(partial, DownloadManagerHost.Bytes(300_000).Take(150_000).ToArray());

            // After downloading, the task stays in this state until the app confirms it is ready
            // to install.
            await host.RunUntil(course.DownloadTaskId, x => x == TaskState.WaitApplicationReadyToInstallPackage);
            // Confirming a waiting task returns (true, null).
            Assert.Equal((true, null), await dispatcher.ApplicationReadyToInstallPackage(course.DownloadTaskId, null));
            // The wait ends at Completed or any state ordered after it in the enum, and the assert
            // then demands Completed itself.
            Assert.Equal(TaskState.Completed, await host.RunUntil(course.DownloadTaskId, x => x >= TaskState.Completed));
            Assert.Equal(DownloadManagerHost.Bytes(300_000), File.ReadAllBytes(Path.Combine(courses, "course-1.crs")));
            // The temporary file is removed once the course is installed.
            Assert.False(File.Exists(partial));

            var game = Path.Combine(host.Folder, "game");
            Directory.CreateDirectory(game);
            // No version asked: the newest in the list.
            var update = await Queue(host, PackageType.GameUpdate, "game-1", null, game);
            await host.RunUntil(update.DownloadTaskId, x => x == TaskState.WaitApplicationReadyToInstallPackage);
            Assert.True((await dispatcher.ApplicationReadyToInstallPackage(update.DownloadTaskId, false)).success);
            Assert.Equal(TaskState.Completed, await host.RunUntil(update.DownloadTaskId, x => x >= TaskState.Completed));
            Assert.Equal("v2", File.ReadAllText(Path.Combine(game, "bin", "game.dll")));
            // Installing the update also stores the new version on the application.
            Assert.Equal("2.0", (await host.Get<IApplicationRepository>().GetApplicationEntity("Game")).Version);

            // Each task sends these four notifications in order, course first and then the update,
            // and nothing else reaches AppSide.Send here.
            Assert.Equal(new[]
            {
                CommandType.PackageDownloadStarted, CommandType.PackageDownloaded, CommandType.WaitApplicationReadyToInstallPackage, CommandType.PackageInstalled,
                CommandType.PackageDownloadStarted, CommandType.PackageDownloaded, CommandType.WaitApplicationReadyToInstallPackage, CommandType.PackageInstalled
            }.Select(x => x.ToString()), host.App.Commands());
            // The history rows ordered by ChangedAt give every state the update went through, from
            // Created to Completed.
            var history = host.Get<IContext>().Set<DownloadTaskHistoryEntity>().Where(x => x.DownloadTaskId == update.DownloadTaskId)
                .OrderBy(x => x.ChangedAt).Select(x => x.NewState).ToList();
            Assert.Equal(new[]
            {
                TaskState.Created, TaskState.Queued, TaskState.PackageReference, TaskState.Downloading, TaskState.Downloaded,
                TaskState.WaitApplicationReadyToInstallPackage, TaskState.InstallPackage, TaskState.Completed
            }, history);
            // Installing is allowed only while the task waits for it.
            Assert.False((await dispatcher.ApplicationReadyToInstallPackage(update.DownloadTaskId, null)).success);
        }

        /// <summary>Repository calls pass through; the queue pass's read of the install task waits on Hold.</summary>
        public class HeldInstallRead : DispatchProxy
        {
            /// <summary>
            /// Inner is the real repository that every call is forwarded to.
            /// </summary>
            public IDownloadTaskRepository Inner;
            public Func<DownloadTask, Task> Hold;

            /// <summary>
            /// Forwards every call by reflection. Only GetNextQueueInstallTask is wrapped, and only
            /// while Hold is set; its result is cast to Task&lt;DownloadTask&gt;.
            /// </summary>
            protected override object Invoke(MethodInfo method, object[] args)
            {
                var result = method.Invoke(Inner, args);
                return method.Name == nameof(IDownloadTaskRepository.GetNextQueueInstallTask) && Hold != null ? Held((Task<DownloadTask>)result) : result;
            }

            /// <summary>
            /// Awaits the real read, then Hold, and then returns the same task object even if its
            /// state has moved on in the database meanwhile.
            /// </summary>
            private async Task<DownloadTask> Held(Task<DownloadTask> read)
            {
                var task = await read;
                await Hold(task);
                return task;
            }
        }

        [Fact]
        public async Task InstallRun_FinishingWhileAQueuePassHoldsItsOldRead_IsNotRunAgain()
        {
            Func<DownloadTask, Task> hold = null;
            // Registered after the program's own registrations, so every resolve of the repository
            // yields a new proxy around a new DownloadTaskRepository. The Hold lambda reads the
            // captured hold when it is called, which lets the test arm it later.
            using var host = new DownloadManagerHost(configure: services => services.AddTransient(provider =>
            {
                var proxy = DispatchProxy.Create<IDownloadTaskRepository, HeldInstallRead>();
                ((HeldInstallRead)(object)proxy).Inner = ActivatorUtilities.CreateInstance<DownloadTaskRepository>(provider);
                ((HeldInstallRead)(object)proxy).Hold = task => hold?.Invoke(task) ?? Task.CompletedTask;
                return proxy;
            }));
            host.ConnectGame();
            var course = await Queue(host, PackageType.Course, "course-1", "1.0", Path.Combine(host.Folder, "courses"));
            await host.RunUntil(course.DownloadTaskId, x => x == TaskState.WaitApplicationReadyToInstallPackage);
            // The course is now set to install, so the next queue pass reads it in InstallPackage.
            await host.Get<ITaskDispatcher>().ApplicationReadyToInstallPackage(course.DownloadTaskId, null);

            // This pass reads the task while it installs, and goes on only once its install run is over.
            hold = async task =>
            {
                // Cleared first, so only the first read is held and later reads go straight
                // through.
                hold = null;
                Assert.Equal(TaskState.InstallPackage, task.CurrentState);
                // Blocks until the install run has sent PackageInstalled, then gives it 500 ms
                // more to finish, so the pass goes on holding a stale InstallPackage copy.
                host.App.WaitFor(CommandType.PackageInstalled.ToString());
                await Task.Delay(500);
            };
            await host.Get<ITaskDispatcher>().ProcessNextTaskInQueue();
            // Leaves time for a second install run, if one were started from the stale copy, to
            // change state or send notifications.
            await Task.Delay(1000);

            Assert.Equal(TaskState.Completed, await host.Get<IDownloadTaskRepository>().GetTaskState(course.DownloadTaskId));
            // No notification follows the first PackageInstalled.
            Assert.Equal(CommandType.PackageInstalled.ToString(), host.App.Commands().Last());
        }

        [Fact]
        public async Task DMUpdateWithNothingNew_IsStoredFinished_AndTheNextTaskIsDownloaded()
        {
            using var host = new DownloadManagerHost();
            host.ConnectGame();
            host.WriteList("dm", ("1.0.1.1", "dm-1"));
            var update = await host.Get<INewDownloadTaskHandler>().Handle(new NewDownloadTask
            {
                PackageType = PackageType.DMUpdate, PublicAppId = "DownloadManager", PublicPackageId = "dm", Title = "dm", Version = "1.0.1.1"
            });
            var course = await Queue(host, PackageType.Course, "course-1", "1.0", Path.Combine(host.Folder, "courses"));

            // The update must end Completed, and the course queued behind it must still download
            // and reach the install wait.
            Assert.Equal(TaskState.Completed, await host.RunUntil(update.DownloadTaskId, x => x >= TaskState.Completed));
            await host.RunUntil(course.DownloadTaskId, x => x == TaskState.WaitApplicationReadyToInstallPackage);
        }

        [Fact]
        public async Task Tasks_ArePausedResumedMovedToTopAndCanceled()
        {
            // At 100,000 bytes per second the 300,000-byte course takes about three seconds, which
            // leaves time to act while it downloads.
            using var host = new DownloadManagerHost(bytesPerSecond: 100_000);
            host.ConnectGame();
            var dispatcher = host.Get<ITaskDispatcher>();
            var folder = Path.Combine(host.Folder, "courses");
            var first = await Queue(host, PackageType.Course, "course-1", "1.0", folder);
            // The three tasks share one package, but each has its own task id and so its own
            // temporary path.
            var second = await Queue(host, PackageType.Course, "course-1", "1.0", folder);
            var third = await Queue(host, PackageType.Course, "course-1", "1.0", folder);

            await host.RunUntil(first.DownloadTaskId, x => x == TaskState.Downloading);
            // About 150,000 bytes have arrived by now, so the pause lands mid-file.
            await Task.Delay(1500);
            await dispatcher.PauseDownloadTask(first.DownloadTaskId);
            // The paused task steps aside for the next one.
            await host.RunUntil(second.DownloadTaskId, x => x == TaskState.Downloading);
            // The paused task stays in the queue items with IsPaused set.
            Assert.True((await host.Get<IDownloadTaskRepository>().GetQueueItems()).Single(x => x.DownloadTaskId == first.DownloadTaskId).IsPaused);

            // A waiting task moved to the top takes over.
            await dispatcher.ChangeTaskPriority(third.DownloadTaskId);
            await host.RunUntil(third.DownloadTaskId, x => x == TaskState.Downloading);
            // The dispatcher now reports the moved task as the active download.
            Assert.Equal(third.DownloadTaskId, dispatcher.ActiveDownloadTaskId);

            // The active task canceled: its partial file goes and the app is told.
            await dispatcher.CancelDownloadTask(third.DownloadTaskId);
            Assert.Equal(TaskState.Canceled, await host.RunUntil(third.DownloadTaskId, x => x == TaskState.Canceled));
            // The canceled task's temporary file is gone.
            Assert.False(File.Exists(PackageReferenceExtensions.PrepareTargetPath("Game", "course-1", "1.0", third.DownloadTaskId)));
            // The canceled task is listed among the history items.
            Assert.Contains(third.DownloadTaskId, (await host.Get<IDownloadTaskRepository>().GetHistoryItems()).Select(x => x.DownloadTaskId));

            // The paused one resumes where it stopped once moved to the top.
            await dispatcher.ResumeDownloadTask(first.DownloadTaskId);
            await host.RunUntil(first.DownloadTaskId, x => x == TaskState.WaitApplicationReadyToInstallPackage);
            await dispatcher.ApplicationReadyToInstallPackage(first.DownloadTaskId, null);
            await host.RunUntil(first.DownloadTaskId, x => x == TaskState.Completed);
            // first downloaded the whole file across its pause, so the installed course matches
            // byte for byte.
            Assert.Equal(DownloadManagerHost.Bytes(300_000), File.ReadAllBytes(Path.Combine(folder, "course-1.crs")));

            Assert.Contains(host.App.Received, x => x.Command == CommandType.PackageDownloadPaused.ToString() && Is(x, first.DownloadTaskId));
            Assert.Contains(host.App.Received, x => x.Command == CommandType.PackageDownloadResumed.ToString() && Is(x, first.DownloadTaskId));
            // second was paused when third moved to the top and took over.
            Assert.Contains(host.App.Received, x => x.Command == CommandType.PackageDownloadPaused.ToString() && Is(x, second.DownloadTaskId));
            Assert.Contains(host.App.Received, x => x.Command == CommandType.PackageDownloadCanceled.ToString() && Is(x, third.DownloadTaskId));
        }

        [Fact]
        public async Task CourseFromAUrlWithAQuery_IsInstalledUnderItsFileName()
        {
            using var host = new DownloadManagerHost();
            host.ConnectGame();
            // The course URL carries a query, but the file must still be installed as
            // course-1.crs.
            File.WriteAllText(Path.Combine(host.Packages, "course-1.json"), new JObject { ["Name"] = "Course 1", ["Version"] = "1.0", ["URL"] = host.BaseUrl + "course-1.crs?v=1" }.ToString());
            var courses = Path.Combine(host.Folder, "courses");
            var course = await Queue(host, PackageType.Course, "course-1", "1.0", courses);

            await host.RunUntil(course.DownloadTaskId, x => x == TaskState.WaitApplicationReadyToInstallPackage);
            await host.Get<ITaskDispatcher>().ApplicationReadyToInstallPackage(course.DownloadTaskId, null);
            Assert.Equal(TaskState.Completed, await host.RunUntil(course.DownloadTaskId, x => x >= TaskState.Completed));
            Assert.Equal(DownloadManagerHost.Bytes(300_000), File.ReadAllBytes(Path.Combine(courses, "course-1.crs")));
        }

        [Fact]
        public async Task RunStoppedByItsToken_EndsAndLeavesTheTaskWhereItWas()
        {
            using var host = new DownloadManagerHost();
            host.ConnectGame();
            // The game starts again after the update, but never reports back.
            var gameExe = Path.Combine(host.Folder, "game.exe");
            // An executable shell script that exits straight away stands in for the game that is
            // restarted after installing.
            File.WriteAllText(gameExe, "#!/bin/sh\n");
            File.SetUnixFileMode(gameExe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var game = Path.Combine(host.Folder, "game");
            Directory.CreateDirectory(game);
            var update = await host.Get<INewDownloadTaskHandler>().Handle(new NewDownloadTask
            {
                PackageType = PackageType.GameUpdate, PublicAppId = "Game", PublicPackageId = "game-1", Title = "game-1", FolderPathToInstallPackage = game, RestartAfterInstall = true
            });
            // A first run with no stop token takes the update through its early states.
            await host.Get<ITaskProcessor>().Start(await host.Get<IDownloadTaskRepository>().GetDownloadTask(update.DownloadTaskId), CancellationToken.None);
            var task = await host.Get<IDownloadTaskRepository>().GetDownloadTask(update.DownloadTaskId);
            // The state is forced to InstallPackage, so the next run starts at the install step
            // and waits for the restarted game.
            await host.Get<IDownloadTaskRepository>().UpdateTaskState(task, TaskState.InstallPackage);

            // Stopped while it waits for the game, as the queue stops a run that another task displaces.
            using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            // The token cancels after 2 seconds, while the run is waiting.
            var run = host.Get<ITaskProcessor>().Start(await host.Get<IDownloadTaskRepository>().GetDownloadTask(update.DownloadTaskId), stop.Token);
            // WhenAny returns the run itself only if it ended before the 30-second delay did.
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(30))));
            // A stopped run writes no new state and keeps the downloaded file at TargetPath.
            Assert.Equal(TaskState.InstallPackage, await host.Get<IDownloadTaskRepository>().GetTaskState(update.DownloadTaskId));
            Assert.True(File.Exists(task.TargetPath));
        }

        [Fact]
        public async Task GameRequests_WithNoGameConnected_GiveNoAnswer_AndFailuresReachTheCaller()
        {
            using var host = new DownloadManagerHost();
            var applicationManager = host.Get<IApplicationManager>();
            // A game that does not answer in time: the server's wait for the command's client throws.
            host.App.Answer = command => throw new TimeoutException($"No response from {command.Client.IpPort}");
            // With no game connected, both requests return null.
            Assert.Null(await applicationManager.SendRequestGameStatusCommand("Game", "status"));
            Assert.Null(await applicationManager.SendRequestFsTrackingCommand("Game", "tracking"));

            host.ConnectGame();
            // Once a game is connected, the exception thrown by Answer reaches the caller of
            // RequestGameStatuses.
            await Assert.ThrowsAsync<TimeoutException>(() => applicationManager.RequestGameStatuses());
        }

        /// <summary>
        /// Counts the calls to its typed handler, which lets the test see whether the base class
        /// passed a notification on to it.
        /// </summary>
        private class DownloadedNotificationHandler : RemoteNotificationHandlerBase<PackageDownloadedInfo>
        {
            public int Calls;

            public DownloadedNotificationHandler() : base(NullLogger.Instance)
            {
            }

            public override Task ProcessNotification(PackageDownloadedInfo command)
            {
                Calls++;
                return Task.CompletedTask;
            }
        }

        [Fact]
        public async Task NotificationWithoutItsMetadata_IsNotHandled()
        {
            var handler = new DownloadedNotificationHandler();
            // The notification is built with NotificationSuccess and carries no
            // PackageDownloadedInfo in its metadata, so the typed handler must never be called.
            await handler.ProcessNotification(new RemoteCommand(CommandType.PackageDownloaded.ToString()).NotificationSuccess());
            Assert.Equal(0, handler.Calls);
        }

        /// <summary>
        /// Serves body once per connection on 127.0.0.1: "ignores ranges" sends all of it with 200,
        /// "no HEAD" fails HEAD and honours GET ranges.
        /// </summary>
        private static async Task Serve(TcpListener listener, byte[] body, string server)
        {
            // Accepts one connection after another until the listener is stopped, at which point
            // AcceptTcpClientAsync throws and this discarded task ends faulted.
            while (true)
            {
                using var connection = await listener.AcceptTcpClientAsync();
                var stream = connection.GetStream();
                var request = "";
                var buffer = new byte[4096];
                // read starts at 1 so the loop runs at least once. It reads until the blank line
                // that ends the headers, or until the peer closes the connection.
                for (int read = 1; read > 0 && !request.Contains("\r\n\r\n"); request += Encoding.ASCII.GetString(buffer, 0, read))
                {
                    read = await stream.ReadAsync(buffer);
                }

                // Only an open-ended range of the form "bytes=N-" is recognised.
                var range = Regex.Match(request, @"Range: bytes=(\d+)-");
                // With 20,000 bytes on disk and "Range: bytes=20000-", "no HEAD" answers 206 with
                // bytes 20000-49999/50000 and a length of 30,000. "ignores ranges" ignores the
                // range, sets from to 0 and sends all 50,000 bytes with 200.
                var from = server != "ignores ranges" && range.Success ? int.Parse(range.Groups[1].Value) : 0;
                var head = request.StartsWith("HEAD")
                    ? server == "no HEAD" ? "500 Error\r\nContent-Length: 0" : $"200 OK\r\nContent-Length: {body.Length}"
                    : server == "ignores ranges" ? $"200 OK\r\nContent-Length: {body.Length}" : $"206 Partial Content\r\nContent-Range: bytes {from}-{body.Length - 1}/{body.Length}\r\nContent-Length: {body.Length - from}";
                // Connection: close makes each request use its own connection, which matches the
                // one request handled per accept.
                await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {head}\r\nConnection: close\r\n\r\n"));
                // Only GET gets a body, starting at from; HEAD gets the headers alone.
                if (request.StartsWith("GET")) await stream.WriteAsync(body.AsMemory(from));
            }
        }

        [Theory]
        [InlineData("ignores ranges")]
        [InlineData("no HEAD")]
        public async Task PartialDownload_IsResumedToTheWholeFile(string server)
        {
            var body = DownloadManagerHost.Bytes(50_000);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _ = Serve(listener, body, server);
            var target = Path.Combine(DownloadManagerHost.Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DownloadManagerHost.Root);
            // The first 20,000 of the 50,000 bytes are already on disk, as left by an interrupted
            // download.
            File.WriteAllBytes(target, body.Take(20_000).ToArray());
            var client = new FileDownloadClient(NullLogger<FileDownloadClient>.Instance)
            {
                SourceUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/package.zip", TargetPath = target
            };

            try
            {
                Assert.True(await client.Start());
                Assert.Equal(body, File.ReadAllBytes(target));
                // ContentLength must be the whole 50,000 even when the server sent only the
                // remaining 30,000 with 206.
                Assert.Equal((body.Length, true), (client.ContentLength, client.Done));
            }
            finally
            {
                // Stopping the listener also ends the Serve loop.
                listener.Stop();
            }
        }

        /// <summary>
        /// Looks in every metadata value for a DownloadTaskId property by reflection. Values
        /// without that property give null and never match.
        /// </summary>
        private static bool Is(RenneTo.DownloadManager.Communication.Models.Commands.ICommand notification, Guid taskId) =>
            notification.Metadata.Values.Any(x => Equals(x.GetType().GetProperty("DownloadTaskId")?.GetValue(x), taskId));

        /// <summary>
        /// "no DownloadUrl" leaves the GameUpdate data without a DownloadUrl, "empty list" points
        /// InfoUrl at "[]", 9.9 is not in the list, 4.0 has an empty ProductUpdateID, and 3.0 names
        /// a zip the server does not have.
        /// </summary>
        [Theory]
        [InlineData("2.0", "no DownloadUrl", "PackageSource_Configuration_Error")]
        [InlineData("2.0", "empty list", "PackageSource_EmptyData_Error")]
        [InlineData("9.9", null, "PackageSource_VersionNotFound_Error")]
        [InlineData("4.0", null, "PackageSource_MetadataNotFound_Error")]
        [InlineData("3.0", null, "FileNotFoundError")]
        public async Task PackageSourceAndDownloadFailures_EndTheTaskAndTellTheApp(string version, string source, string error)
        {
            // A null function keeps the default GameUpdate data from Populate.
            using var host = new DownloadManagerHost(source switch
            {
                "no DownloadUrl" => url => new { InfoUrl = url + "[[PUBLIC_PACKAGE_ID]].json" },
                "empty list" => url => new { InfoUrl = url + "empty.json", DownloadUrl = url + "[[PRODUCT_UPDATE_ID]].zip" },
                _ => null
            });
            host.ConnectGame();
            var game = Path.Combine(host.Folder, "game");
            Directory.CreateDirectory(game);
            var task = await Queue(host, PackageType.GameUpdate, "game-1", version, game);

            // Waits for any state whose name ends in "Error", whichever of the failures it is.
            await host.RunUntil(task.DownloadTaskId, x => x.ToString().EndsWith("Error"));
            var notified = host.App.WaitFor(CommandType.PackageDownloadError.ToString());
            // The PackageDownloadError notification must carry a PackageDownloadErrorInfo, whose
            // message and task id are then compared.
            Assert.True(notified.TryFromMetadata(out PackageDownloadErrorInfo info));
            Assert.Equal((error, task.DownloadTaskId), (info.ErrorMessage, info.DownloadTaskId));
        }
    }
}
