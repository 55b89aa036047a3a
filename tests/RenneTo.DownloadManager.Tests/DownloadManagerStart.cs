/*
 * Builds and starts a download manager host for tests. It uses the shipped appsettings.json, with
 * the database file and TCP port overridden in memory. The constructor runs the startup steps in
 * order: migrate the database, seed it, register the app, then start the hosted services. The TCP
 * server therefore accepts clients once the constructor returns. Connect, Ask and Zip are helpers
 * the tests share. Clients made with Connect are tracked and stopped in Dispose after the host
 * shuts down.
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
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NLog.Web;
using RenneTo.DownloadManager.Business.Managers;
using RenneTo.DownloadManager.Business.Managers.Handlers;
using RenneTo.DownloadManager.Business.Registrations;
using RenneTo.DownloadManager.Common;
using RenneTo.DownloadManager.Common.Logging;
using RenneTo.DownloadManager.Communication.Client;
using RenneTo.DownloadManager.Communication.Extensions;
using RenneTo.DownloadManager.Communication.Models.Commands;
using RenneTo.DownloadManager.Communication.Models.Settings;
using RenneTo.DownloadManager.Registrations;
using RenneTo.DownloadManager.Repository.EntityFramework.Base;
using RenneTo.DownloadManager.Repository.Registrations;
using RenneTo.DownloadManager.Utils.Extensions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenneTo.DownloadManager.Tests
{
    /// <summary>
    /// The download manager started the way App.OnStartup starts it, from the appsettings.json and
    /// populate.json it ships with; only the database file and the TCP port are moved to this run's
    /// own. Its package sources point at a package server on 127.0.0.1:5180.
    /// </summary>
    public sealed class DownloadManagerStart : IDisposable
    {
        /// <summary>
        /// Root is unique to each test process and holds everything the tests write.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "dm-app-tests-" + Environment.ProcessId);
        public IHost Host { get; }
        public SettingsTcpClient Tcp { get; }
        private readonly List<PribevioTcpClient> _clients = new List<PribevioTcpClient>();

        /// <summary>
        /// Runs before any instance is built, so code that reads the programdata environment
        /// variable finds a folder under Root.
        /// </summary>
        static DownloadManagerStart()
        {
            Environment.SetEnvironmentVariable("programdata", Path.Combine(Root, "programdata"));
        }

        public DownloadManagerStart()
        {
            // Port 0 asks the OS for a free loopback port. Stopping the probe releases the port
            // for the server that the host starts.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Tcp = new SettingsTcpClient { IpAddress = "127.0.0.1", Port = ((IPEndPoint)probe.LocalEndpoint).Port, SendAndWaitTimeoutSeconds = 30 };
            probe.Stop();

            LoggingHelper.Init(FilePaths.LogDir, "DownloadManager", Constants.ApplicationVersion);
            Host = new HostBuilder()
                .ConfigureAppConfiguration((x, configurationBuilder) =>
                {
                    configurationBuilder.SetBasePath(x.HostingEnvironment.ContentRootPath);
                    configurationBuilder.AddJsonFile("appsettings.json", false);
                    // The in-memory values are added after the JSON file, so they override the
                    // shipped connection string and port. A new Guid file name keeps each
                    // instance's database apart.
                    configurationBuilder.AddInMemoryCollection(new Dictionary<string, string>
                    {
                        ["ConnectionStrings:DownloadManagerDatabase"] = Path.Combine(Root, Guid.NewGuid() + ".db"),
                        ["SettingsTcp:Port"] = Tcp.Port.ToString()
                    });
                })
                .ConfigureServices((x, services) =>
                {
                    services.AddSettings(x.Configuration);
                    services.AddHostedServices();
                    services.AddBusiness();
                    services.AddRepository();
                })
                .ConfigureLogging(builder => builder.ClearProviders().SetMinimumLevel(LogLevel.Debug))
                .UseNLog()
                .Build();

            var logger = Host.Services.GetRequiredService<ILogger<DownloadManagerStart>>();
            // Migration must come before seeding, and both must come before StartAsync. Wait
            // blocks the constructor on each step in turn.
            Host.Services.GetRequiredService<IContext>().Migrate();
            Host.Services.GetRequiredService<IPopulateDatabaseManager>().PopulateDatabase().LogIfError(logger, true, "PopulateDatabase").Wait();
            Host.Services.GetRequiredService<IWindowsRegistrationHandler>().RegisterApp().LogIfError(logger, true, "RegisterApp").Wait();
            Host.StartAsync().Wait();
        }

        /// <summary>A partner app connected over TCP, recording what the download manager sends it.</summary>
        public PribevioTcpClient Connect(BlockingCollection<IRemoteNotification> received = null)
        {
            var client = new PribevioTcpClient(NullLogger<PribevioTcpClient>.Instance);
            // Recording is optional; without a collection, pushed notifications are not kept.
            if (received != null) client.MessageReceived += received.Add;
            // A failed connect fails the test here. The client is tracked so that Dispose stops
            // it.
            Assert.True(client.StartOnce(Tcp));
            _clients.Add(client);
            return client;
        }

        public static IRemoteNotification Ask<TInfo>(PribevioTcpClient client, string command, TInfo info) where TInfo : IMetadataKey
        {
            // Attaches the info as metadata and blocks until the reply comes back.
            return client.SendAndWait(new RemoteCommand(command).AddMetadata(info));
        }

        public static void Zip(string path, string entry, string text)
        {
            // Create mode writes a new archive with one text entry. The writer is disposed before
            // the archive, so the entry is flushed before the archive is finalized.
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
            writer.Write(text);
        }

        public void Dispose()
        {
            // The host gets 5 s to stop before it is disposed. The clients are stopped last, after
            // the server side has stopped.
            Host.StopAsync(TimeSpan.FromSeconds(5)).Wait();
            Host.Dispose();
            _clients.ForEach(x => x.Stop());
        }
    }
}
