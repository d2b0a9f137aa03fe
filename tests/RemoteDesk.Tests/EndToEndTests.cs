using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace RemoteDesk.Tests
{
    /// <summary>A B300 host release made by the stand-in publisher from this build, once for the class.</summary>
    public sealed class StandInRelease : IDisposable
    {
        internal readonly string Folder = Support.Temp();
        internal readonly Dictionary<string, string> Tools;

        public StandInRelease()
        {
            Support.Shell($"stubs/publisher/publish.sh B300 host '{Folder}'");
            string stubs = Path.Combine(Support.Root, "stubs");
            Tools = new Dictionary<string, string>
            {
                { "PATH", Path.Combine(stubs, "expand") + ":" + Environment.GetEnvironmentVariable("PATH") },
                { "LD_LIBRARY_PATH", Path.Combine(stubs, "out", "lib") },
                { "WINTRUST_CAFILE", Path.Combine(stubs, "out", "keys", "codesign.pem") },
            };
        }

        private Process server;

        /// <summary>Serves a copy of the release, changed first by before and after the start by after, in place of the last one served, once that one has exited.</summary>
        internal int Serve(Action<string> before = null, Action<string> after = null)
        {
            Stop();
            string copy = Support.Temp();
            foreach (string name in new[] { "RemoteDeskCppSetup.exe", "release.json", "notes.txt" }) Support.Copy(Path.Combine(Folder, name), Path.Combine(copy, name));
            before?.Invoke(copy);
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            server = Support.Start("python3", $"stubs/server/update_server.py '{copy}' {port}", null, Support.Root);
            server.ErrorDataReceived += (s, e) => { };
            server.BeginErrorReadLine();
            Assert.StartsWith("listening", server.StandardOutput.ReadLine());
            after?.Invoke(copy);
            return port;
        }

        private void Stop()
        {
            if (server != null && !server.HasExited) { server.Kill(); server.WaitForExit(); }
            server?.Dispose();
        }

        public void Dispose()
        {
            Stop();
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) hklm.DeleteSubKeyTree(@"SOFTWARE\Covalence\RemoteAccess", false);
            Support.ClearAgent();
        }
    }

    /// <summary>The user check and the host check and install against the stand-in server, publisher, expand.exe, WinVerifyTrust and service.</summary>
    public class EndToEndTests : IClassFixture<StandInRelease>
    {
        private readonly StandInRelease release;
        public EndToEndTests(StandInRelease release) { this.release = release; }

        private static string State => Path.Combine(Support.Agent, "update-state.json");

        /// <summary>A host service install of the given version with its protected device token; returns the service.</summary>
        private string Host(int port, string installed)
        {
            Support.ClearAgent();
            Directory.CreateDirectory(Support.Agent);
            string secret = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes("{\"token\":\"device-token-0123456789\"}"), null, DataProtectionScope.LocalMachine));
            File.WriteAllText(Path.Combine(Support.Agent, "config.json"), $"{{\"proxyMode\":\"manual\",\"proxyServer\":\"127.0.0.1:{port}\",\"secretsDpapi\":\"{secret}\"}}");
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = hklm.CreateSubKey(@"SOFTWARE\Covalence\RemoteAccess")) key.SetValue("MachineHostEdition", 1, RegistryValueKind.DWord);
            Support.Shell("rm -rf /usr/share/RemoteDeskCppUpdates");
            return Path.Combine(Support.InstallFolder(installed, Path.Combine(release.Folder, "payload", "RemoteDeskCpp.exe"), "host"), "RemoteDeskCpp.exe");
        }

        private int Service(string service, string arguments) => Support.Run(service, arguments, release.Tools, Path.GetDirectoryName(service));

        [Fact]
        public void UserCheckWithBothTokensEndsInTheLicenceRefusal()
        {
            int port = release.Serve();
            string home = Support.Temp(), folder = Support.InstallFolder("B250");
            var user = Support.User(home, $"{{\"proxyMode\":\"manual\",\"proxyServer\":\"127.0.0.1:{port}\",\"token\":\"device-token-0123456789\",\"userToken\":\"user-token-0123456789\"}}");
            Assert.Equal(0, Support.Run("mono", $"'{folder}/RemoteDeskUpdater.exe'", user));
            var state = Support.ReadJson(Path.Combine(home, "data", "RemoteDeskCpp", "update-state.json"));
            Assert.Equal("idle", state["phase"]);
            Assert.StartsWith("Las actualizaciones requieren una sesión válida y una licencia activa.", (string)state["message"]);
        }

        [Fact]
        public void HostCheckThroughTheServiceFindsTheRelease()
        {
            int port = release.Serve();
            Assert.Equal(0, Service(Host(port, "B250"), "--host-check"));
            var state = Support.ReadJson(State);
            Assert.Equal("available", state["phase"]);
            Assert.Equal("B300", state["version"]);
            Assert.Equal(File.ReadAllText(Path.Combine(release.Folder, "notes.txt")), state["message"]);
        }

        [Fact]
        public void HostInstallVerifiesThePackageAndStartsTheSetup()
        {
            int port = release.Serve();
            Assert.Equal(0, Service(Host(port, "B250"), "--host-install B300"));
            Assert.Equal("installing", Support.ReadJson(State)["phase"]);
            // The setup, started with --apply-host-update, leaves its own result. Here it is an error:
            // Install stops at the Program Files rule, or Mono gives up at once on waiting for a
            // process that is not its child.
            string progress = Path.Combine(Support.Agent, "host-update-progress.json");
            Assert.True(Support.WaitFor(() => (string)Support.ReadJson(progress)["phase"] != "installing"));
            Assert.Equal("error", Support.ReadJson(progress)["phase"]);
        }

        [Fact]
        public void HostInstallRefusesWhatDoesNotMatchTheSignedRelease()
        {
            Action<string> flip = copy =>
            {
                string setup = Path.Combine(copy, "RemoteDeskCppSetup.exe");
                byte[] bytes = File.ReadAllBytes(setup);
                bytes[bytes.Length - 64] ^= 1;
                File.WriteAllBytes(setup, bytes);
            };
            var cases = new[]
            {
                (before: (Action<string>)null, after: flip, installed: "B250", code: 1, message: "El SHA-256 del instalador no coincide."),
                (before: flip, after: (Action<string>)null, installed: "B250", code: 1, message: "El servidor no coincide con la publicación firmada."),
                (before: (Action<string>)null, after: (Action<string>)null, installed: "B300", code: 0, message: "No hay actualizaciones publicadas."),
            };
            foreach (var test in cases)
            {
                int port = release.Serve(test.before, test.after);
                Assert.Equal(test.code, Service(Host(port, test.installed), "--host-install B300"));
                Assert.Equal(test.message, Support.ReadJson(State)["message"]);
            }
        }
    }
}
