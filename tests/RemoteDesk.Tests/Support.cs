/*
 * Starts the built programs under Mono with a chosen environment and working folder, builds
 * throwaway install folders and user profiles under the temp path, and reads the JSON the programs
 * leave. Bin is the test output folder that holds the built executables. Root is the solution
 * folder, found by climbing up from Bin. Agent is the machine-wide folder whose files ClearAgent
 * empties. Shell runs bash from Root, and Copy and Envelope go through it, so their commands
 * resolve relative paths from the solution folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// The jobs share the machine's folders, registry and named objects, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RemoteDesk.Tests
{
    /// <summary>Starting the programs under Mono as their users do, and reading what they leave.</summary>
    internal static class Support
    {
        internal static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Up climbs parent folders until one holds RemoteDesk.slnx, so the test output must sit
        /// somewhere below the solution folder.
        /// </summary>
        internal static readonly string Root = Up(Bin);
        /// <summary>
        /// The machine-wide agent folder under common application data.
        /// HostUpdateEndsInPhaseErrorWhenTheFolderCannotTakeIt reads host-update-progress.json from
        /// it.
        /// </summary>
        internal static readonly string Agent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RemoteDeskCpp", "Agent");
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>
        /// TrimEnd matters because BaseDirectory ends in a separator, and GetDirectoryName("/a/b/")
        /// returns "/a/b" rather than its parent "/a".
        /// </summary>
        private static string Up(string folder) => File.Exists(Path.Combine(folder, "RemoteDesk.slnx")) ? folder : Up(Path.GetDirectoryName(folder.TrimEnd('/')));

        internal static string Temp()
        {
            // A GUID in "N" format, 32 hex digits with no dashes, makes every folder unique, so no
            // two tests share an install or home folder.
            string folder = Path.Combine(Path.GetTempPath(), "remotedesk-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>An install folder: the built updater, the service (or an empty stand-in file) and the version marker.</summary>
        internal static string InstallFolder(string version, string service = null, string edition = null)
        {
            string folder = Temp();
            Copy(Path.Combine(Bin, "RemoteDeskUpdater.exe"), Path.Combine(folder, "RemoteDeskUpdater.exe"));
            // With no service given, an empty file still gives the folder a RemoteDeskCpp.exe.
            if (service == null) File.WriteAllText(Path.Combine(folder, "RemoteDeskCpp.exe"), "");
            else Copy(service, Path.Combine(folder, "RemoteDeskCpp.exe"));
            // The updater tests later read this marker, for example "B250", back as
            // installedVersion.
            File.WriteAllText(Path.Combine(folder, "RemoteDeskVersion.txt"), version);
            if (edition != null) File.WriteAllText(Path.Combine(folder, "RemoteDeskEdition.txt"), edition);
            return folder;
        }

        /// <summary>Copies with cp, mode included: Mono's File.Copy can spin for ever in the test host.</summary>
        internal static void Copy(string from, string to) => Shell($"cp '{from}' '{to}'");

        /// <summary>A user whose config and state live in their own folders; Mono's trusted certificates stay the machine user's.</summary>
        internal static Dictionary<string, string> User(string home, string config)
        {
            // The config goes to home/config/RemoteDeskCpp/config.json. The XDG variables returned
            // below point config at home/config and data at home/data, which is where
            // update-state.json later appears.
            Directory.CreateDirectory(Path.Combine(home, "config", "RemoteDeskCpp"));
            File.WriteAllText(Path.Combine(home, "config", "RemoteDeskCpp", "config.json"), config);
            string certificates = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono");
            // The link puts the machine user's .mono folder inside the new config home, so Mono
            // run as this user still finds the same certificates.
            if (Directory.Exists(certificates)) Shell($"ln -s '{certificates}' '{home}/config/.mono'");
            return new Dictionary<string, string> { { "XDG_CONFIG_HOME", Path.Combine(home, "config") }, { "XDG_DATA_HOME", Path.Combine(home, "data") } };
        }

        internal static Process Start(string file, string arguments, IDictionary<string, string> environment = null, string folder = null)
        {
            // Output and error are redirected so the child's output stays out of the test log, and
            // the working folder defaults to Bin.
            var start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = folder ?? Bin };
            // Only the given variables are overridden; the rest of the environment is inherited
            // from the test host.
            foreach (var pair in environment ?? new Dictionary<string, string>()) start.EnvironmentVariables[pair.Key] = pair.Value;
            return Process.Start(start);
        }

        /// <summary>Runs to the end and returns the exit code.</summary>
        internal static int Run(string file, string arguments, IDictionary<string, string> environment = null, string folder = null)
        {
            using (var process = Start(file, arguments, environment, folder))
            {
                // Both streams are drained in the background and the tasks are dropped. Without
                // reading them, a child that fills a pipe buffer would block and never exit.
                process.StandardOutput.ReadToEndAsync();
                process.StandardError.ReadToEndAsync();
                // A two-minute limit turns a hang into a failure that names the command, instead
                // of stalling the run.
                Assert.True(process.WaitForExit(120000), file + " " + arguments + " did not end");
                return process.ExitCode;
            }
        }

        internal static string Shell(string command)
        {
            // Backslashes are doubled before quotes are escaped, so the backslashes added for
            // quotes are not doubled again. For example, a"b reaches bash -c as "a\"b".
            using (var process = Start("bash", "-c \"" + command.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"", null, Root))
            {
                string output = process.StandardOutput.ReadToEnd(), error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // A nonzero exit fails the test with the command and its standard error.
                Assert.True(process.ExitCode == 0, command + ": " + error);
                return output;
            }
        }

        /// <summary>
        /// Values come back typed as object, so callers cast them, as with (string) for phase.
        /// </summary>
        internal static Dictionary<string, object> ReadJson(string path) => Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));

        internal static bool WaitFor(Func<bool> condition, int milliseconds = 30000)
        {
            // Polls every 100 ms until the deadline, 30 seconds by default. A final check
            // afterwards still counts a condition that turned true during the last sleep.
            for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < milliseconds; Thread.Sleep(100))
                if (condition()) return true;
            return condition();
        }

        internal static void ClearAgent()
        {
            // Deletes only the files directly inside Agent and leaves any subfolders alone. A
            // missing folder is simply skipped.
            if (Directory.Exists(Agent)) foreach (string file in Directory.GetFiles(Agent)) File.Delete(file);
        }

        /// <summary>The envelope that the stand-in publisher signs for this payload.</summary>
        internal static string Envelope(string payload, string keyId = "standin-2026")
        {
            // The payload goes to a fresh temp folder. The script's standard output, including any
            // trailing newline, is returned as the envelope.
            string file = Path.Combine(Temp(), "payload.json");
            File.WriteAllText(file, payload);
            return Shell($"stubs/publisher/envelope.sh '{file}' {keyId}");
        }
    }
}
