/*
 * Runs the built updater under Mono with a throwaway profile and install folder, and checks its
 * exit codes and the update-state.json it leaves. It also drives the host progress window and the
 * broker fallback in-process. Each profile's config holds a device token but no user token, so
 * every check ends on the message asking the user to sign in. HostUpdateProgress.Report and
 * HostUpdateNotice share the machine-wide agent folder, so that test empties it before and after.
 */
extern alias Updater;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using Progress = Updater::RemoteDeskUpdates.HostUpdateProgress;

namespace RemoteDesk.Tests
{
    /// <summary>The updater's jobs as far as they run without the stand-in server.</summary>
    public class UpdaterJobTests
    {
        /// <summary>
        /// Direct proxy mode and a device token only, with no user token.
        /// </summary>
        private const string DeviceOnly = "{\"proxyMode\":\"direct\",\"token\":\"device-token-0123456789\"}";

        [Fact]
        public void CheckWithoutUserTokenEndsIdleWithItsMessage()
        {
            string home = Support.Temp(), folder = Support.InstallFolder("B250");
            // The missing user token still gives exit code 0, and the state ends in phase idle
            // rather than error.
            Assert.Equal(0, Support.Run("mono", $"'{folder}/RemoteDeskUpdater.exe'", Support.User(home, DeviceOnly)));
            var state = Support.ReadJson(Path.Combine(home, "data", "RemoteDeskCpp", "update-state.json"));
            Assert.Equal("idle", state["phase"]);
            Assert.Equal("Iniciá sesión con una cuenta activa para consultar actualizaciones.", state["message"]);
            Assert.Equal("B250", state["installedVersion"]);
        }

        [Fact]
        public void InstallKeepsItsWindowOpenWithTheResult()
        {
            string home = Support.Temp(), folder = Support.InstallFolder("B250");
            string state = Path.Combine(home, "data", "RemoteDeskCpp", "update-state.json");
            // With --install, the same missing token ends in phase error, and the window stays
            // open to show it.
            using (var process = Support.Start("mono", $"'{folder}/RemoteDeskUpdater.exe' --install --expected-version B300", Support.User(home, DeviceOnly)))
            {
                try
                {
                    // Polls for up to 30 seconds until the state file exists and reports phase
                    // error.
                    Assert.True(Support.WaitFor(() => File.Exists(state) && (string)Support.ReadJson(state)["phase"] == "error"));
                    Assert.Equal("Iniciá sesión con una cuenta activa para consultar actualizaciones.", Support.ReadJson(state)["message"]);
                    // The window shows the message until the user closes it.
                    Assert.False(process.WaitForExit(2000));
                }
                finally { process.Kill(); }
            }
        }

        [Fact]
        public void HostModesRunOnlyForTheServiceAndNewerBuilds()
        {
            string folder = Support.InstallFolder("B250");
            string updater = $"'{folder}/RemoteDeskUpdater.exe'";
            // The test's own pid is passed as the service pid. It is not the service, so
            // host-check and host-install both refuse with exit code 1. B0 is also older than the
            // installed B250.
            int self = Process.GetCurrentProcess().Id;
            Assert.Equal(1, Support.Run("mono", $"{updater} --host-check --service-pid {self}"));
            Assert.Equal(1, Support.Run("mono", $"{updater} --host-install --service-pid {self} --expected-version B0"));
            // Without a host edition marker, the notice exits 1 even for the newer B251. Once
            // RemoteDeskEdition.txt says host, the B251 notice stays open.
            Assert.Equal(1, Support.Run("mono", $"{updater} --host-notice --expected-version B250"));
            Assert.Equal(1, Support.Run("mono", $"{updater} --host-notice --expected-version B251"));
            File.WriteAllText(Path.Combine(folder, "RemoteDeskEdition.txt"), "host");
            using (var notice = Support.Start("mono", $"{updater} --host-notice --expected-version B251"))
            {
                try { Assert.False(notice.WaitForExit(3000)); }
                finally { notice.Kill(); }
            }
        }

        [Fact]
        public void HostProgressFollowsTheReportsWhileTheProcessRuns()
        {
            Support.ClearAgent();
            // The report is written before the window is built, and the label and bar already show
            // it at construction: downloading at 40.
            Progress.Report("B300", "downloading", 40);
            // The window watches the sleep process. After that process is killed and complete is
            // reported, the label is expected to change.
            using (var sleeper = Process.Start("sleep", "30"))
            using (var notice = new Updater::RemoteDeskUpdater.HostUpdateNotice("B300", sleeper.Id))
            {
                var status = notice.Controls.OfType<Label>().Single();
                Assert.Equal("Descargando B300…", status.Text);
                Assert.Equal(40, notice.Controls.OfType<ProgressBar>().Single().Value);
                sleeper.Kill();
                sleeper.WaitForExit();
                Progress.Report("B300", "complete", 100);
                // DoEvents runs pending window messages on this thread, so the label can update
                // while the loop polls for up to five seconds.
                Assert.True(Support.WaitFor(() => { Application.DoEvents(); return status.Text.Contains("se actualizó a B300"); }, 5000));
            }
            // A version with no report, watched with pid 0, gives the no-information message.
            using (var other = new Updater::RemoteDeskUpdater.HostUpdateNotice("B301", 0))
                Assert.Equal("No hay información de la actualización B301.", other.Controls.OfType<Label>().Single().Text);
            Support.ClearAgent();
        }

        [Fact]
        public void BrokerAbsentLetsTheUpdaterFallBack() =>
            Assert.False(Updater::RemoteDeskUpdater.UpdateBroker.TryInstall("/nonexistent/RemoteDeskCppUpdate.exe", "B300", new string('a', 64), "{}"));
    }
}
