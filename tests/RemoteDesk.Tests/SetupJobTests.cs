/*
 * Checks the setup program's Installer type, called directly and through its executable under
 * Mono, on the refusals, update paths, registry reads and helpers that can run on this machine.
 * Each test builds the machine state it needs, such as a held named mutex, an emptied agent folder
 * or a registry key. It removes that state again in a finally block or at its end, because these
 * tests share machine-wide state with the others.
 */
extern alias Setup;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;
using Installer = Setup::RemoteDeskCppSetup.Installer;

namespace RemoteDesk.Tests
{
    /// <summary>The setup's jobs as far as they run here, and the rules they rest on.</summary>
    public class SetupJobTests
    {
        /// <summary>
        /// The key that BootAccessFollowsRequestedThenEnabled deletes and rebuilds in the 64-bit
        /// view of the local machine hive before each registry read.
        /// </summary>
        private const string AgentKey = @"SOFTWARE\NexusRemoteDesk\Agent";
        /// <summary>
        /// A Progress with no handler attached, passed wherever Install wants a progress sink, so
        /// its reports go nowhere.
        /// </summary>
        private static readonly IProgress<(int, string)> Ignore = new Progress<(int, string)>();

        [Fact]
        public void InstallRefusesARootFolderAndASecondInstaller()
        {
            // Install reports its outcome as returned text rather than an exception, so each
            // refusal is checked by comparing strings.
            Assert.Equal("La carpeta elegida no es válida.", Installer.Install("/", true, Ignore));
            using (var held = new ManualResetEventSlim())
            using (var release = new ManualResetEventSlim())
            {
                // A separate thread takes the same global named mutex and holds it until released.
                // A mutex has to be released by the thread that owns it, so that thread also does
                // the release.
                var holder = new Thread(() =>
                {
                    using (var mutex = new Mutex(true, @"Global\RemoteDeskCpp.Installation")) { held.Set(); release.Wait(); mutex.ReleaseMutex(); }
                });
                holder.Start();
                // Install must not run before the mutex is actually held, or the check would not
                // see a second installer.
                held.Wait();
                // Setting release and then joining in finally frees and disposes the mutex even
                // when the assertion fails, so later tests can take it.
                try { Assert.Equal("Ya hay otro instalador de Covalence Remote Access en curso.", Installer.Install(Support.Temp(), true, Ignore)); }
                finally { release.Set(); holder.Join(); }
            }
        }

        [Fact]
        public void InteractiveInstallAndUserUpdateStayInTheirWindows()
        {
            // The user update cannot install here, so its window shows the error until it is closed.
            foreach (string arguments in new[] { "", " --apply-update --wait-pid 0 --target-version B300" })
                using (var window = Support.Start("mono", $"'{Path.Combine(Support.Bin, "RemoteDeskCppSetup.exe")}'" + arguments))
                {
                    // Still running after three seconds counts as staying in its window. Neither
                    // run ends on its own here, so Kill always ends it.
                    try { Assert.False(window.WaitForExit(3000)); }
                    finally { window.Kill(); }
                }
        }

        [Fact]
        public void HostUpdateEndsInPhaseErrorWhenTheFolderCannotTakeIt()
        {
            // Removes earlier files so that the progress file read below can only have been
            // written by this run.
            Support.ClearAgent();
            // A wait-pid of 0 gives nothing to wait for. The expected result is exit code 1 and
            // host-update-progress.json naming B300 with phase "error".
            Assert.Equal(1, Support.Run("mono", $"'{Path.Combine(Support.Bin, "RemoteDeskCppSetup.exe")}' --apply-host-update --wait-pid 0 --target-version B300"));
            var progress = Support.ReadJson(Path.Combine(Support.Agent, "host-update-progress.json"));
            Assert.Equal("B300", progress["version"]);
            Assert.Equal("error", progress["phase"]);
            // A wait-pid that is not a number also ends with exit code 1.
            Assert.Equal(1, Support.Run("mono", $"'{Path.Combine(Support.Bin, "RemoteDeskCppSetup.exe")}' --apply-host-update --wait-pid x --target-version B300"));
            Support.ClearAgent();
        }

        [Fact]
        public void UninstallSaysWhenNothingIsInstalled() =>
            Assert.Equal("Covalence Remote Access no está instalado en este equipo.", Installer.Uninstall());

        [Fact]
        public void BootAccessFollowsRequestedThenEnabled()
        {
            // Opening the 64-bit view explicitly puts the key in the same place whatever the
            // bitness of the test host.
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                try
                {
                    hklm.DeleteSubKeyTree(AgentKey, false);
                    // With the key absent, the choice reads as true.
                    Assert.True(Installer.ReadBootAccessChoice());
                    using (var key = hklm.CreateSubKey(AgentKey))
                    {
                        // Requested stored as the string "1" does not count as a request: the
                        // choice reads false. Only the DWord 1 set below makes it true.
                        key.SetValue("Enabled", 0, RegistryValueKind.DWord);
                        key.SetValue("Requested", "1", RegistryValueKind.String);
                        Assert.False(Installer.ReadBootAccessChoice());
                        Assert.Equal("Acceso antes del login desactivado por elección del usuario.", Installer.ReadBootAccessStatus());
                        key.SetValue("Requested", 1, RegistryValueKind.DWord);
                        Assert.True(Installer.ReadBootAccessChoice());
                        Assert.StartsWith("Acceso desde el encendido preparado.", Installer.ReadBootAccessStatus());
                        // With Enabled at 1 the status reports access as on even though Requested
                        // is now 0, so Enabled decides the status text.
                        key.SetValue("Enabled", 1, RegistryValueKind.DWord);
                        key.SetValue("Requested", 0, RegistryValueKind.DWord);
                        Assert.Equal("Acceso antes de iniciar sesión en Windows activado.", Installer.ReadBootAccessStatus());
                    }
                }
                finally { hklm.DeleteSubKeyTree(AgentKey, false); }
            }
        }

        [Fact]
        public void InstallLocationLosesOnlyTrailingSeparators()
        {
            // Only trailing separators go, so "/opt/Covalence//" keeps its inner slashes, and null
            // gives an empty string.
            Assert.Equal("/opt/Covalence", Installer.NormalizeInstallLocation("/opt/Covalence//"));
            Assert.Equal("", Installer.NormalizeInstallLocation(null));
        }

        [Fact]
        public void WaitForUpdaterExitReturnsOnceTheUpdaterIsGone()
        {
            // Each of these three calls must return without hanging: pid 0, this process's own id,
            // and the id of a process that has already ended.
            Installer.WaitForUpdaterExit(0);
            Installer.WaitForUpdaterExit(Process.GetCurrentProcess().Id);
            int gone;
            // The true command exits at once, and its id is kept after disposal as a pid with
            // nothing left running.
            using (var ended = Process.Start("true")) { ended.WaitForExit(); gone = ended.Id; }
            Installer.WaitForUpdaterExit(gone);
            // An elapsed time of at least 900 ms shows the call waited for sleep 1 to end. The
            // 30-second ceiling catches a call that never notices the exit.
            var clock = Stopwatch.StartNew();
            using (var updater = Process.Start("sleep", "1")) Installer.WaitForUpdaterExit(updater.Id);
            Assert.InRange(clock.ElapsedMilliseconds, 900, 30000);
        }
    }
}
