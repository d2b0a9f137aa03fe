/*
 * Checks the update safety rules end to end by calling the real helpers against temporary folders,
 * the 64-bit HKLM registry view and an anonymous pipe. Release authorization tests sign JSON
 * payloads through Support.Envelope and check each kind of rejection by a fragment of its
 * exception message. The install and edition tests create marker files and registry entries one by
 * one, so each assertion sees only the state built before it. The registry and agent-folder
 * changes are undone in finally blocks.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Text;
using Microsoft.Win32;
using RemoteDeskUpdates;
using Xunit;

namespace RemoteDesk.Tests
{
    /// <summary>The rules in UpdateSafety.cs that every update job rests on.</summary>
    public class ReleaseRuleTests
    {
        /// <summary>
        /// Dates are relative to the current UTC time: issuedAt is now minus issuedDaysAgo and
        /// expiresAt is now plus validDays minus issuedDaysAgo. For example, issuedDaysAgo 40 with
        /// the default 30 gives an expiry ten days in the past.
        /// </summary>
        private static string Payload(string purpose = "release", int issuedDaysAgo = 0, int validDays = 30) =>
            "{\"schema\":1,\"purpose\":\"" + purpose + "\",\"product\":\"covalence-remote-access\",\"channel\":\"stable\",\"platform\":\"windows-x64\",\"version\":\"B300\"," +
            "\"sha256\":\"" + new string('a', 64) + "\",\"sizeBytes\":5000,\"publisherKeySha256\":\"" + new string('b', 64) + "\"," +
            "\"issuedAt\":\"" + DateTime.UtcNow.AddDays(-issuedDaysAgo).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) + "\"," +
            "\"expiresAt\":\"" + DateTime.UtcNow.AddDays(validDays - issuedDaysAgo).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) + "\"}";

        [Fact]
        public void BuildReadsOnlyTheBNumberForm()
        {
            // Surrounding spaces and a lower-case prefix are accepted. A bare number, a missing
            // number, a nine-digit number, a decimal and an empty string all throw.
            Assert.Equal(42, UpdateSafety.Build(" b42 "));
            foreach (string bad in new[] { "42", "B", "B123456789", "B4.2", "" })
                Assert.Throws<InvalidOperationException>(() => UpdateSafety.Build(bad));
        }

        [Fact]
        public void ReleaseAuthorizationAcceptsOnlyAGoodEnvelopeSignedByATrustedKey()
        {
            string payload = Payload(), good = Support.Envelope(payload);
            var release = ReleaseAuthorization.Read(good, "release");
            Assert.Equal("B300", release.Version);
            Assert.Equal(5000, release.Size);
            // The payload has no edition field, so this expects Edition to come back as "full".
            Assert.Equal("full", release.Edition);
            // Swaps in the base64 of a payload whose size is 6000 but keeps the original
            // signature, so only the signature check can reject it.
            string tampered = good.Replace(Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)), Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.Replace("5000", "6000"))));
            Assert.Contains("firma inválida", Assert.Throws<InvalidOperationException>(() => ReleaseAuthorization.Read(tampered)).Message);
            // The second argument to Envelope picks the signing key identifier. Both a badly
            // formed identifier and an unknown one are rejected, with different messages.
            Assert.Contains("formato o alcance", Assert.Throws<InvalidOperationException>(() => ReleaseAuthorization.Read(Support.Envelope(Payload(), "standin-2025"))).Message);
            Assert.Contains("clave de Covalence conocida", Assert.Throws<InvalidOperationException>(() => ReleaseAuthorization.Read(Support.Envelope(Payload(), "unknown"))).Message);
            Assert.Contains("venció", Assert.Throws<InvalidOperationException>(() => ReleaseAuthorization.Read(Support.Envelope(Payload(issuedDaysAgo: 40)))).Message);
            // This payload is freshly issued with a 200-day lifetime, yet it is still expected to
            // fail as expired, so the allowed validity window is bounded.
            Assert.Contains("venció", Assert.Throws<InvalidOperationException>(() => ReleaseAuthorization.Read(Support.Envelope(Payload(validDays: 200)))).Message);
            // The second argument to Read is the expected purpose, and the payload says "release".
            Assert.Contains("formato o alcance", Assert.Throws<InvalidOperationException>(() => ReleaseAuthorization.Read(good, "payload")).Message);
            // Adds an edition of "host" and changes the version to B252, and expects a format or
            // scope rejection.
            Assert.Contains("formato o alcance", Assert.Throws<InvalidOperationException>(() => ReleaseAuthorization.Read(Support.Envelope(Payload().Replace("\"B300\"", "\"B300\",\"edition\":\"host\"").Replace("B300", "B252")))).Message);
        }

        [Fact]
        public void InstalledVersionIsTheHighestOfMarkerAndMatchingUninstallEntry()
        {
            string folder = Support.Temp();
            // With an empty folder there is no version marker. With only the marker there is still
            // no client executable, so both calls throw.
            Assert.Contains("versión instalada", Assert.Throws<InvalidOperationException>(() => UpdateSafety.InstalledVersion(folder)).Message);
            File.WriteAllText(Path.Combine(folder, "RemoteDeskVersion.txt"), "B250\n");
            Assert.Contains("cliente instalado", Assert.Throws<InvalidOperationException>(() => UpdateSafety.InstalledVersion(folder)).Message);
            File.WriteAllText(Path.Combine(folder, "RemoteDeskCpp.exe"), "");
            const string key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RemoteDeskCpp";
            // Registry64 makes the test write the same uninstall key whatever the bitness of the
            // test process.
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                try
                {
                    // An entry with no InstallLocation, or with one pointing elsewhere, is ignored
                    // and the marker's B250 wins. Once the location matches the folder, the higher
                    // B260 is returned.
                    using (var entry = hklm.CreateSubKey(key)) entry.SetValue("DisplayVersion", "B260");
                    Assert.Equal("B250", UpdateSafety.InstalledVersion(folder));
                    using (var entry = hklm.CreateSubKey(key)) entry.SetValue("InstallLocation", folder + "/elsewhere");
                    Assert.Equal("B250", UpdateSafety.InstalledVersion(folder));
                    using (var entry = hklm.CreateSubKey(key)) entry.SetValue("InstallLocation", folder);
                    Assert.Equal("B260", UpdateSafety.InstalledVersion(folder));
                }
                finally { hklm.DeleteSubKeyTree(key, false); }
            }
        }

        [Fact]
        public void EditionMustMatchTheMachineIdentityAndTheInstalledMarker()
        {
            string folder = Support.Temp();
            Assert.Throws<InvalidOperationException>(() => UpdateSafety.AssertEditionCompatible(folder, "lite"));
            // Clears the agent folder, writes an empty config.json and deletes the machine
            // identity key. This is the state in which "host" is refused.
            Support.ClearAgent();
            Directory.CreateDirectory(Support.Agent);
            File.WriteAllText(Path.Combine(Support.Agent, "config.json"), "{}");
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) hklm.DeleteSubKeyTree(@"SOFTWARE\Covalence\RemoteAccess", false);
            try
            {
                Assert.Contains("identidad de otra edición", Assert.Throws<InvalidOperationException>(() => UpdateSafety.AssertEditionCompatible(folder, "host")).Message);
                File.WriteAllText(Path.Combine(folder, "RemoteDeskCpp.exe"), "");
                // With the executable present and no edition marker, "full" passes. After a marker
                // saying "full" is written, the same call is expected to throw.
                UpdateSafety.AssertEditionCompatible(folder, "full");
                File.WriteAllText(Path.Combine(folder, "RemoteDeskEdition.txt"), "full\n");
                Assert.Contains("otra edición de Covalence", Assert.Throws<InvalidOperationException>(() => UpdateSafety.AssertEditionCompatible(folder, "full")).Message);
            }
            finally { Support.ClearAgent(); }
        }

        [Fact]
        public void AuthorizationFileIsBoundedStrictUtf8()
        {
            string file = Path.Combine(Support.Temp(), "release.json");
            // These bytes are "{", then "á" as its two-byte UTF-8 sequence, then "}".
            File.WriteAllBytes(file, new byte[] { 0x7B, 0xC3, 0xA1, 0x7D });
            Assert.Equal("{á}", UpdateSafety.ReadAuthorizationFile(file));
            // 0xC3 followed by 0x7D is an incomplete UTF-8 sequence. ThrowsAny accepts any
            // exception derived from ArgumentException.
            File.WriteAllBytes(file, new byte[] { 0x7B, 0xC3, 0x7D });
            Assert.ThrowsAny<ArgumentException>(() => UpdateSafety.ReadAuthorizationFile(file));
            // 4097 bytes is over the file size cap, so the call throws even though the content is
            // valid text.
            File.WriteAllText(file, new string(' ', 4097));
            Assert.Throws<InvalidOperationException>(() => UpdateSafety.ReadAuthorizationFile(file));
        }

        [Fact]
        public void PipeFramesKeepTheirBounds()
        {
            using (var server = new AnonymousPipeServerStream(PipeDirection.Out))
            using (var client = new AnonymousPipeClientStream(PipeDirection.In, server.ClientSafePipeHandle))
            {
                BoundedPipeFrame.Write(server, "¿listo?");
                Assert.Equal("¿listo?", BoundedPipeFrame.Read(client));
                Assert.Throws<InvalidDataException>(() => BoundedPipeFrame.Write(server, ""));
                // 'ñ' takes two UTF-8 bytes, so MaxBytes/2+1 of them exceed MaxBytes.
                Assert.Throws<InvalidDataException>(() => BoundedPipeFrame.Write(server, new string('ñ', BoundedPipeFrame.MaxBytes / 2 + 1)));
                // Writes a raw four-byte length header larger than MaxBytes, which Read must
                // reject from the header alone.
                server.Write(BitConverter.GetBytes(BoundedPipeFrame.MaxBytes + 1), 0, 4);
                Assert.Throws<InvalidDataException>(() => BoundedPipeFrame.Read(client));
                // Nothing more has been written to the pipe, so a read with a 200 ms limit times
                // out.
                Assert.Throws<TimeoutException>(() => BoundedPipeFrame.Read(client, 200));
            }
        }
    }
}
