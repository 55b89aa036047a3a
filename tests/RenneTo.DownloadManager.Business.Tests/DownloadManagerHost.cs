/*
 * Builds a separate download manager for each test. It makes a fresh folder under a temp root that
 * is unique to the process, starts a local package server that serves a course file, a zipped
 * update and version lists, and builds a service provider from the program's own registrations
 * with AppSide standing in for the partner app. The constructor writes populate.json, migrates the
 * database and seeds it, all under a static lock. Tests then connect the game with ConnectGame,
 * advance the queue with RunUntil and read what was sent from App. Dispose stops the server and
 * then the provider.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using RenneTo.DownloadManager.Business.Managers;
using RenneTo.DownloadManager.Business.Managers.Applications;
using RenneTo.DownloadManager.Business.Registrations;
using RenneTo.DownloadManager.Common;
using RenneTo.DownloadManager.Communication.Extensions;
using RenneTo.DownloadManager.Communication.Models.Commands;
using RenneTo.DownloadManager.Communication.Models.ConnectedClients;
using RenneTo.DownloadManager.Domain.Communication.ApplicationClient;
using RenneTo.DownloadManager.Domain.Enums;
using RenneTo.DownloadManager.Repository.EntityFramework;
using RenneTo.DownloadManager.Repository.EntityFramework.Base;
using RenneTo.DownloadManager.Repository.Registrations;
using Xunit;

namespace RenneTo.DownloadManager.Business.Tests
{
    /// <summary>
    /// The services as AddBusiness and AddRepository join them, on a database file of their own,
    /// seeded from a populate.json whose package sources point at a package server on 127.0.0.1.
    /// The partner app's side of the TCP link is <see cref="AppSide"/>.
    /// </summary>
    public sealed class DownloadManagerHost : IDisposable
    {
        /// <summary>
        /// The process id in the name keeps separate test processes apart, and every host's Folder
        /// and the programdata variable live under this root.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "dm-tests-" + Environment.ProcessId);
        /// <summary>
        /// populate.json is written to FilePaths.AppDir, which is one path for every host in the
        /// process, so writing the file and seeding from it must not overlap between hosts.
        /// </summary>
        private static readonly object PopulateLock = new object();
        private readonly PackageServer.PackageServer _server;

        public string BaseUrl => _server.BaseUrl;
        public AppSide App { get; } = new AppSide();
        public ServiceProvider Services { get; }
        public string Folder { get; }
        /// <summary>What the package server serves.</summary>
        public string Packages { get; }

        /// <summary>
        /// Runs once before the first host is built, so all hosts in the process share one
        /// programdata directory.
        /// </summary>
        static DownloadManagerHost()
        {
            // %programdata% holds the temporary downloads and the installer registration.
            Environment.SetEnvironmentVariable("programdata", Path.Combine(Root, "programdata"));
        }

        /// <summary>
        /// gameUpdate gives the game's GameUpdate source data from the server's URL; bytesPerSecond
        /// slows the server; configure changes the services after the program's registrations.
        /// </summary>
        public DownloadManagerHost(Func<string, object> gameUpdate = null, int bytesPerSecond = 0, Action<IServiceCollection> configure = null)
        {
            // A new GUID folder per host keeps each host's database file, packages and game files
            // apart.
            Folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Packages = Path.Combine(Folder, "packages");
            Directory.CreateDirectory(Packages);
            File.WriteAllText(Path.Combine(Folder, "game.exe"), "game");
            _server = new PackageServer.PackageServer(Packages, FreePort(), bytesPerSecond);
            _server.Start();
            // The course is 300,000 bytes of the Bytes pattern, so tests can compare the installed
            // file with Bytes(300_000).
            File.WriteAllBytes(Path.Combine(Packages, "course-1.crs"), Bytes(300_000));
            File.WriteAllText(Path.Combine(Packages, "empty.json"), "[]");
            Zip(Path.Combine(Packages, "update-2.zip"), ("bin/game.dll", "v2"));
            // Of these entries only update-2 has a zip on the server. "3.0" names a product update
            // with no file, and "4.0" has an empty ProductUpdateID; the failure tests pick these
            // versions.
            WriteList("game-1", ("2.0", "update-2"), ("1.0", "update-1"), ("3.0", "missing"), ("4.0", ""));
            // The Course source's ApiUrl template ends in ".json", and this is the file it is
            // meant to reach for package id course-1.
            File.WriteAllText(Path.Combine(Packages, "course-1.json"), new JObject { ["Name"] = "Course 1", ["Version"] = "1.0", ["URL"] = BaseUrl + "course-1.crs" }.ToString());

            var services = new ServiceCollection();
            // The database file sits inside Folder, so each host gets a database of its own.
            services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["ConnectionStrings:DownloadManagerDatabase"] = Path.Combine(Folder, "dm.db")
            }).Build());
            services.AddLogging();
            // Whatever the download manager sends to the app ends up in App.Received, and the
            // tests assert on that.
            services.AddSingleton<IApplicationServerManager>(App);
            services.AddBusiness();
            services.AddRepository();
            // Runs after AddBusiness and AddRepository, so a service registered here wins when
            // GetRequiredService resolves it, because the last registration is the one returned.
            configure?.Invoke(services);
            Services = services.BuildServiceProvider();

            lock (PopulateLock)
            {
                // The order matters: the file must exist before PopulateDatabase reads it, and
                // Migrate creates the tables that the seeding fills.
                File.WriteAllText(Path.Combine(FilePaths.AppDir, "populate.json"), Populate(gameUpdate).ToString());
                Services.GetRequiredService<IContext>().Migrate();
                Services.GetRequiredService<IPopulateDatabaseManager>().PopulateDatabase().Wait();
            }
        }

        /// <summary>
        /// Seeds two applications: Game with a Course source and a GameUpdate source, and
        /// DownloadManager with its two update sources. A gameUpdate function replaces the
        /// GameUpdate source's Data, and if it is absent or returns null the default
        /// InfoUrl/DownloadUrl pair is used. The bracketed placeholders are stored as written.
        /// </summary>
        private JObject Populate(Func<string, object> gameUpdate) => JObject.FromObject(new
        {
            Applications = new object[]
            {
                new
                {
                    PublicApplicationId = "Game", Version = "1.0", Path = Path.Combine(Folder, "game.exe"),
                    PackageSources = new object[]
                    {
                        new { PackageType = "Course", PublicPackageSourceId = "ZalrelorPlayPackageSourceCourse", Data = new { ApiUrl = BaseUrl + "{0}.json" } },
                        new
                        {
                            PackageType = "GameUpdate", PublicPackageSourceId = "ZalrelorPlayPackageSourceGameUpdate",
                            Data = gameUpdate?.Invoke(BaseUrl) ?? new { InfoUrl = BaseUrl + "[[PUBLIC_PACKAGE_ID]].json", DownloadUrl = BaseUrl + "[[PRODUCT_UPDATE_ID]].zip" }
                        }
                    }
                },
                new
                {
                    PublicApplicationId = "DownloadManager", Version = "1.0.1.1",
                    PackageSources = new object[]
                    {
                        new { PackageType = "DMUpdate", PublicPackageSourceId = "DMUpdatePackageSource", Data = new { InfoUrl = BaseUrl + "dm.json?ProductID=dm", DownloadUrl = BaseUrl + "[[PRODUCT_UPDATE_ID]].zip" } },
                        new { PackageType = "DMInstallerUpdate", PublicPackageSourceId = "DMInstallerUpdatePackageSource", Data = new { InfoUrl = BaseUrl + "dminstaller.json?ProductID=dminstaller", DownloadUrl = BaseUrl + "[[PRODUCT_UPDATE_ID]].zip" } }
                    }
                }
            }
        });

        /// <summary>A version list as the repository serves it, newest first.</summary>
        public void WriteList(string name, params (string version, string productUpdateId)[] versions)
        {
            File.WriteAllText(Path.Combine(Packages, name + ".json"),
                new JArray(versions.Select(v => new JObject { ["Version"] = v.version, ["ProductUpdateID"] = v.productUpdateId })).ToString());
        }

        /// <summary>
        /// Resolves from the root provider, so a transient service comes back as a new instance on
        /// each call.
        /// </summary>
        public T Get<T>() => Services.GetRequiredService<T>();

        /// <summary>The game connects as the handshake does; its process has already exited.</summary>
        public void ConnectGame(string version = "1.0")
        {
            // Runs the Unix "true" command and waits for it to end, so the process id handed over
            // belongs to a process that has already exited.
            using var exited = System.Diagnostics.Process.Start("true");
            exited.WaitForExit();
            // ClientConnected must accept the handshake, otherwise the test fails here.
            Assert.True(Get<IApplicationManager>().ClientConnected(new ConnectedClient { IpPort = "127.0.0.1:50000" }, new SetPublicAppIdInfo
            {
                PublicAppId = "Game", PublicAppVersion = version, PublicAppPath = Path.Combine(Folder, "game.exe"), PublicAppProcessId = exited.Id
            }));
        }

        /// <summary>Runs the queue loop's step until the task reaches the state.</summary>
        public async Task<TaskState> RunUntil(Guid taskId, Func<TaskState, bool> reached, int seconds = 30)
        {
            var dispatcher = Get<ITaskDispatcher>();
            var state = TaskState.None;
            // Polls every 200 ms until the deadline. Each round runs one dispatcher step and then
            // reads the state.
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; await Task.Delay(200))
            {
                await dispatcher.ProcessNextTaskInQueue();
                // A repository of its own each time: a context keeps what it read once.
                state = await Get<IDownloadTaskRepository>().GetTaskState(taskId);
                if (reached(state)) return state;
            }

            // The message shows the last state read, or None if no round ran.
            throw new TimeoutException($"Task {taskId} stayed in {state}");
        }

        /// <summary>
        /// Byte i is i*7 mod 251, for example i=40 gives 280 % 251 = 29. The values stay within
        /// 0..250, so a resume at the wrong offset shows up as different content unless the shift
        /// is a multiple of 251.
        /// </summary>
        public static byte[] Bytes(int count) => Enumerable.Range(0, count).Select(i => (byte)(i * 7 % 251)).ToArray();

        public static void Zip(string path, params (string name, string text)[] entries)
        {
            // ZipArchiveMode.Create cannot open a file that already exists, so an old archive is
            // removed first; File.Delete does nothing if there is no file.
            File.Delete(path);
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            foreach (var (name, text) in entries)
            {
                // Each entry's writer is disposed before the next entry is created, because an
                // archive in Create mode allows only one open entry at a time.
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(text);
            }
        }

        /// <summary>
        /// Binding to port 0 lets the OS choose a free port, which is read and then released for
        /// the package server to use.
        /// </summary>
        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            // The server goes first and then the provider, which disposes the singletons and the
            // database context.
            _server.Dispose();
            Services.Dispose();
        }
    }

    /// <summary>
    /// The partner app at the other end of the TCP link: records what the download manager sends it.
    /// </summary>
    public class AppSide : IApplicationServerManager
    {
        /// <summary>
        /// Notifications are only added and enumerated, never taken out, so WaitFor and Commands
        /// see all of them in the order they arrived.
        /// </summary>
        public BlockingCollection<IRemoteClientNotification> Received { get; } = new BlockingCollection<IRemoteClientNotification>();

        /// <summary>
        /// Reports every send as successful, whatever the notification is.
        /// </summary>
        public Task<bool> Send(IRemoteClientNotification notification)
        {
            Received.Add(notification);
            return Task.FromResult(true);
        }

        /// <summary>How the app answers a command: by default with success.</summary>
        public Func<IRemoteClientCommand, IRemoteNotification> Answer { get; set; } = command => new RemoteCommand(command.Command).NotificationSuccess();

        /// <summary>
        /// Does not record the command in Received. It returns whatever Answer gives, and an
        /// exception thrown by Answer reaches the caller.
        /// </summary>
        public IRemoteNotification SendAndWait(IRemoteClientCommand command) => Answer(command);

        /// <summary>The first notification of the command, waiting for it to come.</summary>
        public IRemoteClientNotification WaitFor(string command)
        {
            // Polls every 100 ms for up to 10 seconds. Nothing is consumed, so repeated calls
            // return the same first match.
            for (var end = DateTime.Now.AddSeconds(10); DateTime.Now < end; System.Threading.Thread.Sleep(100))
            {
                var found = Received.FirstOrDefault(x => x.Command == command);
                if (found != null) return found;
            }

            throw new TimeoutException(command + " never came");
        }

        /// <summary>The commands received so far, in order.</summary>
        public List<string> Commands() => Received.Select(x => x.Command).ToList();
    }
}
