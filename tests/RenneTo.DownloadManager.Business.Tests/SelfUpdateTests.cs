/*
 * Runs the download manager's self-update command inside a DownloadManagerHost, without any TCP
 * link. The test writes version lists and zipped packages into the host's package folder, then
 * sends DMCheckUpdates commands through the registered IRemoteCommandProcessor. Check wraps each
 * call: it asserts that the reply succeeded and carries a DMCheckUpdatesResult, then returns that
 * result. The test checks the version comparison first, then registers an installer path and sets
 * ForceInstall, so the same command unpacks the installer package and starts it.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using RenneTo.DownloadManager.Business.Managers.RemoteCommandHandlers.Base;
using RenneTo.DownloadManager.Communication.Extensions;
using RenneTo.DownloadManager.Communication.Models;
using RenneTo.DownloadManager.Communication.Models.Commands;
using RenneTo.DownloadManager.Domain.Communication.ApplicationClient;
using RenneTo.DownloadManager.Utils.Helpers;
using Xunit;

namespace RenneTo.DownloadManager.Business.Tests
{
    /// <summary>
    /// The download manager's own update check against a version list on the package server.
    /// </summary>
    public class SelfUpdateTests
    {
        /// <summary>
        /// Builds the command from the enum name and attaches the info as metadata. The test fails
        /// if the reply is unsuccessful or has no typed result. With forceInstall left at false, a
        /// call only compares versions.
        /// </summary>
        private static async Task<DMCheckUpdatesResult> Check(DownloadManagerHost host, string actualVersion, bool forceInstall = false)
        {
            var command = new RemoteCommand(CommandType.DMCheckUpdates.ToString()).AddMetadata(new DMCheckUpdatesInfo { ActualVersion = actualVersion, ForceInstall = forceInstall });
            var reply = await host.Get<IRemoteCommandProcessor>().ProcessCommand(command);
            Assert.True(reply.Success());
            Assert.True(reply.TryFromMetadata(out DMCheckUpdatesResult result));
            return result;
        }

        [Fact]
        public async Task DMCheckUpdates_ComparesVersions_AndWithForceInstallStartsTheInstaller()
        {
            using var host = new DownloadManagerHost();
            host.WriteList("dm", ("v1.0.2.0-g1234567", "dm-2"));
            host.WriteList("dminstaller", ("1.0.2.0", "dminstaller-2"));
            DownloadManagerHost.Zip(Path.Combine(host.Packages, "dm-2.zip"), ("DownloadManager.dll", "v2"));
            DownloadManagerHost.Zip(Path.Combine(host.Packages, "dminstaller-2.zip"), ("notes.txt", "installer v2"));

            var newer = await Check(host, "v1.0.1.1-gbc02987");
            Assert.True(newer.NeedUpdate);
            Assert.Equal("v1.0.2.0-g1234567", newer.NewVersion);
            Assert.False((await Check(host, "1.0.2.0")).NeedUpdate);
            Assert.False((await Check(host, "1.0.3")).NeedUpdate);
            // A null actual version still gives a successful reply; the problem is reported
            // through the result's Error key.
            Assert.Equal("PackageSource_VersionNotFound_Error", (await Check(host, null)).Error);

            // The installer is another program: a script stand-in registered where the code looks for it.
            var installer = Path.Combine(host.Folder, "installer", "DMInstaller.sh");
            Directory.CreateDirectory(Path.GetDirectoryName(installer));
            // The script writes its arguments to started.txt beside itself, so the test can read
            // how it was started. It needs the user execute bit to be run.
            File.WriteAllText(installer, "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/started.txt\"\n");
            File.SetUnixFileMode(installer, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            Directory.CreateDirectory(ProgramDataRegistrationHelper.RegistrationDirectory);
            File.WriteAllText(Path.Combine(ProgramDataRegistrationHelper.RegistrationDirectory, "DownloadManagerInstallerPath.txt"), installer);

            var result = await Check(host, "1.0.1.1", forceInstall: true);
            Assert.True(result.DMInstaller.Success);
            // The installer package is unzipped into the registered installer's folder before it
            // starts, so notes.txt lands next to the script.
            Assert.Equal("installer v2", File.ReadAllText(Path.Combine(host.Folder, "installer", "notes.txt")));
            var started = Path.Combine(host.Folder, "installer", "started.txt");
            // The installer runs as a separate process, so its output file is polled every 100 ms
            // for up to 10 seconds rather than expected at once.
            for (var end = DateTime.Now.AddSeconds(10); !File.Exists(started) && DateTime.Now < end;) await Task.Delay(100);
            // The arguments carry this test's process id, a temp file path that names the new dm
            // version, and a FolderToInstall key.
            Assert.Matches($"ProcessId={Environment.ProcessId} UpdateFilePath=.*dm_v1.0.2.0-g1234567_.*temp FolderToInstall=", File.ReadAllText(started));
            // Waiting for the installer's window works on Windows only.
            Assert.Equal(OperatingSystem.IsWindows() ? null : "InstallerStartFail", result.DM.Error);
        }
    }
}
