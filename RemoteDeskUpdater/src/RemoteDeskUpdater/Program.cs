/*
 * Checks a server for a newer release of the installed program and, when asked to install,
 * downloads it, checks it and starts its installer, either for the signed-in user or for a
 * machine-wide host service. Main reads the command-line arguments and picks one path: a host
 * progress or notice window, a host check or install tied to a service process id, a broker mode,
 * or the per-user check or install guarded by a session mutex. Run wraps CheckAndApply and turns
 * any exception into a returned message, a log line and a saved state record. CheckAndApply reads
 * proxy and credential settings from a config file and fetches the release manifest through
 * GetJson. It compares the manifest with the parsed authorization, then re-reads the config and
 * the manifest just before starting the installer. The static machineHost flag, set only in the
 * host branch before Run, selects the paths, endpoints, credential scope and progress reports used
 * everywhere after it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Net;
using System.Text;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace RemoteDeskUpdater
{
    internal static class Program
    {
        /// <summary>
        /// Base address put in front of every relative path in GetJson and Download; both requests
        /// turn off automatic redirects.
        /// </summary>
        private const string ServerUrl = "https://remotedesk-updates.example";
        /// <summary>
        /// Set by CheckAndApply from the config before any request; null makes requests connect
        /// directly without a proxy.
        /// </summary>
        private static IWebProxy configuredProxy;
        /// <summary>
        /// True only in the --host-check/--host-install branch, after AssertHostService accepts the
        /// service pid; it switches endpoints, config and state paths, the DPAPI scope and progress
        /// reporting to the host variants.
        /// </summary>
        private static bool machineHost;
        /// <summary>
        /// Service process id from --service-pid; it is checked again just before the host
        /// installer is started.
        /// </summary>
        private static int machineServicePid;
        /// <summary>
        /// Host and user builds use separate manifest routes; the download-path check in
        /// CheckAndApply expects the matching prefix.
        /// </summary>
        private static string LatestPath => machineHost ? "/api/host-updates/latest" : "/api/updates/latest";
        /// <summary>
        /// Directory of the running executable with no trailing separator; it serves as the install
        /// folder for version and edition checks and as the installer's working directory.
        /// </summary>
        private static string Folder => AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        /// <summary>
        /// User runs keep their state under local application data and host runs use
        /// HostAutomaticUpdate's path; Log writes updater.log into the same directory.
        /// </summary>
        private static string StatePath => machineHost
            ? HostAutomaticUpdate.StatePath
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RemoteDeskCpp", "update-state.json");
        /// <summary>
        /// The 65536 limit matches the character cap GetJson puts on manifests; it also bounds
        /// config files, decrypted credentials and the state JSON that go through this serializer.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 65536 };

        [STAThread]
        static int Main(string[] args)
        {
            // Progress-window mode needs exactly three arguments and a version accepted by
            // ValidVersion. The last argument must be a plain digit string, because
            // NumberStyles.None rejects signs and spaces; for example "4242" is passed on to
            // HostUpdateNotice as 4242.
            if (args.Length == 3 && args[0] == "--host-progress" &&
                RemoteDeskUpdates.HostUpdateProgress.ValidVersion(args[1]) &&
                long.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out long hostProgressProcess))
            {
                // Visual-style and text-rendering defaults must be set before any window is
                // created, so they come before the notice is built.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                using (var hostProgress = new HostUpdateNotice(args[1], hostProgressProcess)) Application.Run(hostProgress);
                return 0;
            }
            // Host check or install; any failure here, including a bad pid or a service check that
            // throws, exits with 1.
            if (args.Length != 0 && (args[0] == "--host-check" || args[0] == "--host-install"))
            {
                try
                {
                    bool install = args[0] == "--host-install";
                    // The argument shape is fixed. A check takes exactly "--host-check
                    // --service-pid <pid>". An install takes "--host-install --service-pid <pid>
                    // --expected-version <version>", and the version's Build must be positive.
                    // Anything else exits with 1 before any state is written.
                    if (args.Length != (install ? 5 : 3) || args[1] != "--service-pid" || (install &&
                        (args[3] != "--expected-version" || RemoteDeskUpdates.UpdateSafety.Build(args[4]) <= 0)))
                        return 1;
                    // int.Parse throws on a non-numeric pid, and the catch below turns that into
                    // exit code 1.
                    machineServicePid = int.Parse(Argument(args, "--service-pid"), CultureInfo.InvariantCulture);
                    HostAutomaticUpdate.AssertHostService(machineServicePid);
                    // Set only after the service check passes, so every later choice of path,
                    // endpoint and DPAPI scope uses the host variant.
                    machineHost = true;
                    // The Global mutex lets one host run proceed at a time across the machine. A
                    // caller that does not get ownership returns 1 without calling Run, because of
                    // short-circuit evaluation. Otherwise it exits 0 only when Run returns an
                    // empty error.
                    using (var mutex = new Mutex(true, "Global\\Evriro.HostAutomaticUpdate", out bool owner))
                        return owner && Run(install, install ? args[4] : "", null).Length == 0 ? 0 : 1;
                }
                catch { return 1; }
            }
            // The host notice window opens only when the expected build is strictly above the
            // installed build and the install folder's edition is compatible with "host"; any
            // exception exits with 1.
            if (args.Length == 3 && args[0] == "--host-notice" && args[1] == "--expected-version")
            {
                try
                {
                    if (RemoteDeskUpdates.UpdateSafety.Build(args[2]) <= RemoteDeskUpdates.UpdateSafety.Build(RemoteDeskUpdates.UpdateSafety.InstalledVersion(Folder))) return 1;
                    RemoteDeskUpdates.UpdateSafety.AssertEditionCompatible(Folder, "host");
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // Unlike the progress mode, the notice gets null as its second argument.
                    using (var notice = new HostUpdateNotice(args[2], null)) Application.Run(notice);
                    return 0;
                }
                catch { return 1; }
            }
            // Broker mode is recognised anywhere in the arguments. If --service-pid is missing,
            // Argument returns "", int.Parse throws, and the error is logged before exiting with
            // 1.
            if (args.Contains("--broker"))
            {
                try
                {
                    UpdateBroker.Run(int.Parse(Argument(args, "--service-pid"), CultureInfo.InvariantCulture));
                    return 0;
                }
                catch (Exception ex) { Log("Broker de actualización: " + ex.Message); return 1; }
            }
            // The Local\ prefix scopes the mutex to the logon session, so only one user check or
            // install runs per session; a second instance exits with 2.
            using (var mutex = new Mutex(true, "Local\\RemoteDeskCppUpdateCheck", out bool owner))
            {
                if (!owner) return 2;
                // The form calls this lambda with its own progress reporter and gets back Run's
                // error string, where empty means success. result is captured by the closure and
                // read only after Application.Run returns. The third argument is an empty
                // callback.
                if (args.Contains("--install"))
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    int result = 0;
                    Application.Run(new RemoteDeskUpdates.UpdateProgressForm(
                        "Actualización de Evriro Remote Access",
                        progress =>
                        {
                            string error = Run(true, Argument(args, "--expected-version"), progress);
                            result = error.Length == 0 ? 0 : 1;
                            return error;
                        },
                        () => { }));
                    return result;
                }
                // A plain check never installs and always exits 0; its failures show up only
                // through Log and State.
                Run(false, "", null);
                return 0;
            }
        }

        /// <summary>
        /// Never throws: it returns "" on success, or the message that was logged and saved as the
        /// "error" state.
        /// </summary>
        private static string Run(bool install, string expectedVersion, IProgress<(int Percent, string Text)> progress)
        {
            // Host installs start their progress channel in the "checking" phase at 2 percent.
            if (machineHost && install) RemoteDeskUpdates.HostUpdateProgress.Report(expectedVersion, "checking", 2);
            try
            {
                CheckAndApply(install, expectedVersion, progress);
                return "";
            }
            catch (Exception error)
            {
                // The code treats native error 1223 as a cancelled Windows authorization prompt,
                // which the runas start in CheckAndApply can raise, and shows a retry hint instead
                // of the raw message.
                string message = error is Win32Exception ux && ux.NativeErrorCode == 1223
                    ? "La instalación se canceló en la autorización de Windows. Podés volver a intentarlo desde Ajustes."
                    : error.Message;
                Log("Actualizador: " + message);
                State("error", "", message);
                // Host installs report a WebException as phase "connection" and any other failure
                // as "error", both at 0 percent.
                if (machineHost && install) RemoteDeskUpdates.HostUpdateProgress.Report(
                    expectedVersion, error is WebException ? "connection" : "error", 0);
                return message;
            }
        }

        /// <summary>
        /// Used when nothing newer can be installed. It reports success if the installed build
        /// already reaches the expected one. For example, installed build 12 with expected 12
        /// reports "complete" at 100, while 11 with expected 12 reports "error" at 0.
        /// </summary>
        private static void ReportInstalledHost(string installed, string expected)
        {
            bool completed = RemoteDeskUpdates.UpdateSafety.Build(installed) >= RemoteDeskUpdates.UpdateSafety.Build(expected);
            RemoteDeskUpdates.HostUpdateProgress.Report(expected, completed ? "complete" : "error", completed ? 100 : 0);
        }

        /// <summary>
        /// Runs its steps in order: config, proxy, credentials, account, manifest, comparison with
        /// the authorization, version gate, download, file checks, a final re-check, then the
        /// launch. It returns normally when there is nothing to do and throws on any failure, which
        /// Run handles.
        /// </summary>
        private static void CheckAndApply(
            bool install, string expectedVersion, IProgress<(int Percent, string Text)> progress)
        {
            State("checking", "", "Buscando actualizaciones…");
            // The host reads the machine-wide agent config and user runs read the roaming per-user
            // config.
            string configPath = machineHost
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RemoteDeskCpp", "Agent", "config.json")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RemoteDeskCpp", "config.json");
            // The config must be a JSON object; a missing file or bad JSON throws and reaches Run.
            var config = Json.DeserializeObject(File.ReadAllText(configPath, Encoding.UTF8)) as
                Dictionary<string, object> ?? throw new InvalidOperationException("La configuración local de Evriro Remote Access no es válida.");
            // configuredProxy is static, so this reassignment on every call decides the proxy for
            // every request that follows.
            string proxyMode = ReadString(config, "proxyMode");
            if (proxyMode == "direct") configuredProxy = null;
            else if (proxyMode == "manual")
            {
                string server = ReadString(config, "proxyServer");
                if (server.Length >= 256 || !Uri.TryCreate("http://" + server, UriKind.Absolute, out var proxyUri) || proxyUri.UserInfo.Length > 0 ||
                    proxyUri.AbsolutePath != "/" || proxyUri.Query.Length > 0 || proxyUri.Fragment.Length > 0 || proxyUri.Port < 1)
                    throw new InvalidOperationException("La dirección del proxy configurado no es válida.");
                configuredProxy = new WebProxy(proxyUri);
            }
            else if (proxyMode.Length == 0 || proxyMode == "system") configuredProxy = WebRequest.GetSystemWebProxy();
            else throw new InvalidOperationException("El modo de proxy configurado no es válido.");
            // Item1 is the device token and Item2 the user token; host runs always get "" as the
            // user token.
            var credentials = Credentials(config);
            string token = credentials.Item1;
            string userToken = credentials.Item2;
            // User runs need a user token of at least 16 characters before the device token is
            // checked. AccountRequired only records "idle" for a check and throws for an install.
            if (!machineHost && userToken.Length < 16)
            {
                AccountRequired(install, "Iniciá sesión con una cuenta activa para consultar actualizaciones.");
                return;
            }
            if (token.Length < 16)
            {
                // Host installs throw at once. Host checks go through AccountRequired with install
                // false, so they only record "idle".
                if (machineHost && install) throw new InvalidOperationException("Registrá este equipo para consultar actualizaciones.");
                AccountRequired(install, "Registrá este equipo para consultar actualizaciones.");
                return;
            }
            // This process-wide setting replaces the allowed protocol set with TLS 1.2 for every
            // request made afterwards.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // User runs confirm an active account before asking for the manifest. A false result
            // means the reason has already been recorded.
            if (!machineHost && !VerifyActiveAccount(userToken, install)) return;
            string installedVersion = RemoteDeskUpdates.UpdateSafety.InstalledVersion(Folder);
            // The installed version is sent URL-escaped in the current query parameter.
            var latest = GetJson(LatestPath + "?current=" + Uri.EscapeDataString(installedVersion), token, userToken);
            // Even with no release published, a host install reports whether the installed build
            // already meets the expected one.
            if (!Available(latest))
            {
                State("latest", "", "No hay actualizaciones publicadas.");
                if (machineHost && install) ReportInstalledHost(installedVersion, expectedVersion);
                return;
            }
            // ReleaseAuthorization.Read parses the authorization string under the "release" label.
            // Its edition must suit the install folder, and its version, hash and size must equal
            // the manifest's own fields, or the run stops.
            string authorization = ReadString(latest, "authorization");
            var release = RemoteDeskUpdates.ReleaseAuthorization.Read(authorization, "release");
            RemoteDeskUpdates.UpdateSafety.AssertEditionCompatible(Folder, release.Edition);
            // The version is trimmed and upper-cased before it is compared with release.Version.
            // sha256 is compared as-is here and lower-cased later. A missing sizeBytes key throws
            // from the dictionary indexer.
            string version = ReadString(latest, "version").Trim().ToUpperInvariant();
            if (version != release.Version || ReadString(latest, "sha256") != release.Hash ||
                Convert.ToInt64(latest["sizeBytes"], CultureInfo.InvariantCulture) != release.Size) throw new InvalidOperationException("El servidor no coincide con la publicación firmada.");
            // Only a strictly higher build is an update candidate; earlier or
            // identical releases must not downgrade or disturb the install.
            if (RemoteDeskUpdates.UpdateSafety.Build(version) <=
                RemoteDeskUpdates.UpdateSafety.Build(installedVersion))
            {
                Log("Versión publicada " + version + " descartada: instalada " + installedVersion + ".");
                State("latest", "", "Tenés la versión más reciente disponible.");
                if (machineHost && install) ReportInstalledHost(installedVersion, expectedVersion);
                return;
            }
            // Checks save the "available" state with the release notes and stop here; only
            // installs continue.
            State("available", version, ReadString(latest, "notes"));
            if (!install) return;
            // The build the user or service approved must equal the build now offered. For
            // example, if build 41 was expected and the server now offers 42, the run throws
            // instead of installing a release nobody chose.
            if (RemoteDeskUpdates.UpdateSafety.Build(expectedVersion) != RemoteDeskUpdates.UpdateSafety.Build(version))
                throw new InvalidOperationException("La versión publicada cambió. Revisá la actualización disponible y volvé a elegir Instalar.");
            // An active remote session blocks the install. Host runs report "busy" and return, so
            // Run returns "" and the exit code is 0. User runs throw, so the progress form shows
            // the message.
            if (ActiveSession(latest))
            {
                if (machineHost) RemoteDeskUpdates.HostUpdateProgress.Report(version, "busy", 0);
                State("available", version, "Cerrá las conexiones remotas antes de actualizar.");
                if (machineHost) return;
                throw new InvalidOperationException("Cerrá las conexiones remotas antes de actualizar. La actualización sigue disponible.");
            }
            // The hash is lower-cased and must be exactly 64 hex digits. The size must lie between
            // 4096 bytes and MaxPackageBytes, which also bounds the progress arithmetic in
            // Download.
            string hash = ReadString(latest, "sha256").ToLowerInvariant();
            if (!Regex.IsMatch(hash, "^[0-9a-f]{64}$")) throw new InvalidOperationException("El servidor no entregó un SHA-256 válido.");
            long size = Convert.ToInt64(latest["sizeBytes"], CultureInfo.InvariantCulture);
            if (size < 4096 || size > RemoteDeskUpdates.UpdateSafety.MaxPackageBytes) throw new InvalidOperationException("Tamaño del instalador fuera del límite permitido.");
            string download = ReadString(latest, "downloadUrl");
            // The download path must be exactly the relative route for this version, such as
            // "/api/updates/" + version + "/download". Download prepends ServerUrl to it, so the
            // manifest cannot name another host.
            if (download != (machineHost ? "/api/host-updates/" : "/api/updates/") + version + "/download")
                throw new InvalidOperationException("La ruta de descarga no pertenece al servidor Evriro Remote Access.");
            // Host runs stage files in the directory ProtectedStaging("Broker") returns. User runs
            // use a fresh GUID-named temp folder, which also keeps FileMode.CreateNew in Download
            // from meeting an existing file.
            string directory = machineHost
                ? RemoteDeskUpdates.UpdateSafety.ProtectedStaging("Broker")
                : Path.Combine(Path.GetTempPath(), "RemoteDeskCppUpdate-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            string installerPath = Path.Combine(directory, "RemoteDeskCppUpdate.exe");
            // Records whether an installer process was launched. The finally block deletes the
            // staging folder only when none was, leaving it in place for a running installer.
            bool started = false;
            try
            {
                if (progress != null) progress.Report((5, "Descargando " + version + "…"));
                if (machineHost) RemoteDeskUpdates.HostUpdateProgress.Report(version, "downloading", 5);
                Download(download, token, userToken, installerPath, size, progress, version);
                // The installer stays open with FileShare.Read through the checks and the launch.
                // Other processes may read it, but cannot write to it or delete it, between the
                // hash check and Process.Start.
                using (File.Open(installerPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The authorization is written next to the installer as
                    // <installer>.release.json in UTF-8 without a BOM, and is held open under the
                    // same read-only sharing.
                    string releasePath = installerPath + ".release.json";
                    File.WriteAllText(releasePath, authorization, new UTF8Encoding(false));
                    using (File.Open(releasePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        if (progress != null) progress.Report((72, "Verificando el paquete…"));
                        if (machineHost) RemoteDeskUpdates.HostUpdateProgress.Report(version, "verifying", 72);
                        // The checks run in this order. The file's SHA-256 must match the
                        // manifest, then VerifyPackage checks it against the authorization. Then
                        // the version from PackageVersion must equal the published build and be
                        // above the installed build, which is read again here.
                        if (!string.Equals(hash, RemoteDeskUpdates.UpdateSafety.Sha256(installerPath), StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException("El SHA-256 del instalador no coincide.");
                        RemoteDeskUpdates.ReleaseAuthorization.VerifyPackage(installerPath, authorization);
                        string packageVersion = RemoteDeskUpdates.UpdateSafety.PackageVersion(installerPath, directory);
                        if (RemoteDeskUpdates.UpdateSafety.Build(packageVersion) != RemoteDeskUpdates.UpdateSafety.Build(version) ||
                            RemoteDeskUpdates.UpdateSafety.Build(packageVersion) <= RemoteDeskUpdates.UpdateSafety.Build(RemoteDeskUpdates.UpdateSafety.InstalledVersion(Folder)))
                            throw new InvalidOperationException("La versión real del instalador no coincide o no es posterior a la instalada.");
                        // The config is read again so that a sign-out or account switch during the
                        // download stops the install.
                        var currentConfig = Json.DeserializeObject(File.ReadAllText(configPath, Encoding.UTF8)) as Dictionary<string, object> ??
                            throw new InvalidOperationException("No se pudo verificar la cuenta antes de instalar.");
                        var current = Credentials(currentConfig);
                        if (current.Item2 != userToken || current.Item1 != token)
                            throw new InvalidOperationException("La cuenta cambió o cerraste sesión. Volvé a elegir Actualizar desde el cliente.");
                        // Passing install true makes AccountRequired throw when the account is no
                        // longer active.
                        if (!machineHost && !VerifyActiveAccount(userToken, true)) return;
                        // A second manifest fetch just before launch. The release must still be
                        // available with no active session, and its version, hash and
                        // authorization string must match what was checked; otherwise the install
                        // is postponed.
                        var finalLatest = GetJson(LatestPath + "?current=" + Uri.EscapeDataString(installedVersion), token, userToken);
                        if (!Available(finalLatest) || ActiveSession(finalLatest) ||
                            !string.Equals(ReadString(finalLatest, "version"), version, StringComparison.OrdinalIgnoreCase) ||
                            !string.Equals(ReadString(finalLatest, "sha256"), hash, StringComparison.OrdinalIgnoreCase) ||
                            ReadString(finalLatest, "authorization") != authorization)
                            throw new InvalidOperationException("Cambió la actualización publicada o se abrió una conexión. La instalación quedó pospuesta.");
                        if (progress != null) progress.Report((90, "Preparando instalación…"));
                        // The result is discarded; only an exception from parsing the
                        // authorization again can stop the launch.
                        RemoteDeskUpdates.ReleaseAuthorization.Read(authorization, "release");
                        if (machineHost)
                        {
                            // The host service is checked again right before launch. The installer
                            // then runs with no shell and no window, and gets this process id to
                            // wait on and the target version.
                            HostAutomaticUpdate.AssertHostService(machineServicePid);
                            RemoteDeskUpdates.HostUpdateProgress.Report(version, "installing", 76);
                            var start = new ProcessStartInfo(installerPath,
                                $"--apply-host-update --wait-pid {Process.GetCurrentProcess().Id} --target-version {version}")
                            {
                                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Folder,
                            };
                            // Disposing the Process object only frees its handle, so the installer
                            // keeps running. started is set only after Process.Start returned a
                            // process.
                            using (var process = Process.Start(start))
                            {
                                if (process == null) throw new InvalidOperationException("No se pudo iniciar la actualización del Host.");
                                started = true;
                            }
                        }
                        else
                        {
                        // User runs first hand the installer path, version, hash and authorization
                        // to UpdateBroker.TryInstall. Only when it returns false is the installer
                        // started with the runas verb, which opens the Windows elevation prompt;
                        // declining it raises the Win32Exception that Run handles.
                        if (UpdateBroker.TryInstall(installerPath, version, hash, authorization))
                        {
                            Log("Instalación aprobada " + installedVersion + " -> " + version + "; servicio validado, sin nueva elevación.");
                        }
                        else
                        {
                            Log("Servicio de actualización no disponible; se requiere autorización inicial de Windows.");
                            int updaterPid = Process.GetCurrentProcess().Id;
                            // --wait-pid passes this updater's own process id to the installer.
                            var start = new ProcessStartInfo(installerPath,
                                $"--apply-update --wait-pid {updaterPid} --target-version {version}")
                            {
                                UseShellExecute = true, Verb = "runas", WorkingDirectory = Folder,
                            };
                            using (var process = Process.Start(start))
                            {
                                if (process == null) throw new InvalidOperationException("Windows no pudo iniciar el instalador.");
                                started = true;
                            }
                        }
                        }
                        // The "installing" state is saved only after an installer has started, by
                        // either route.
                        State("installing", version, "Instalando " + version + "…");
                        if (progress != null) progress.Report((100, "Iniciando actualización…"));
                    }
                }
            }
            finally
            {
                // Deletion errors are swallowed so that a cleanup failure never replaces the
                // exception already being thrown.
                if (!started)
                {
                    try { Directory.Delete(directory, true); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// A missing key means false. Convert.ToBoolean accepts a bool or the strings
        /// "True"/"False", and throws on other values, which ends the run.
        /// </summary>
        private static bool Available(Dictionary<string, object> value) =>
            value.TryGetValue("available", out object available) && Convert.ToBoolean(available);

        private static bool ActiveSession(Dictionary<string, object> value) =>
            value.TryGetValue("sessionActive", out object active) && Convert.ToBoolean(active);

        /// <summary>
        /// Returns the value after the first occurrence of name, or "" when the name is absent or
        /// last. For example, ["--install","--expected-version","1.2"] gives "1.2", while
        /// ["--expected-version"] gives "".
        /// </summary>
        private static string Argument(string[] args, string name)
        {
            int index = Array.IndexOf(args, name);
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : "";
        }

        /// <summary>
        /// Decodes secretsDpapi from Base64 and unprotects it with DPAPI, in machine scope for the
        /// host and user scope otherwise. The decrypted JSON supplies token and, for user runs
        /// only, userToken. Host runs require this field.
        /// </summary>
        private static Tuple<string, string> Credentials(Dictionary<string, object> config)
        {
            string protectedCredentials = ReadString(config, "secretsDpapi");
            if (machineHost && protectedCredentials.Length == 0)
                throw new InvalidOperationException("Falta la credencial protegida del Host.");
            // Plaintext fallback when no protected credentials are stored.
            if (protectedCredentials.Length == 0)
                return Tuple.Create(ReadString(config, "token"), ReadString(config, "userToken"));
            byte[] protectedBytes = ProtectedData.Unprotect(
                Convert.FromBase64String(protectedCredentials), null,
                machineHost ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser);
            try
            {
                var credentials = Json.DeserializeObject(Encoding.UTF8.GetString(protectedBytes)) as Dictionary<string, object> ??
                    throw new InvalidOperationException("Las credenciales protegidas no son válidas.");
                return Tuple.Create(ReadString(credentials, "token"), machineHost ? "" : ReadString(credentials, "userToken"));
            }
            finally { Array.Clear(protectedBytes, 0, protectedBytes.Length); }
        }

        /// <summary>
        /// Records "idle" with the message. Only installs throw, so plain checks end quietly with
        /// the reason saved.
        /// </summary>
        private static void AccountRequired(bool install, string message)
        {
            State("idle", "", message);
            if (install) throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Calls the managed-devices endpoint with the user token as bearer. A 401, 402 or 403
        /// means no valid session or licence. Any other failure propagates to Run.
        /// </summary>
        private static bool VerifyActiveAccount(string userToken, bool install)
        {
            try { GetJson("/api/devices/managed?limit=1", userToken); return true; }
            catch (WebException ex) when (ex.Response is HttpWebResponse response &&
                (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.PaymentRequired || response.StatusCode == HttpStatusCode.Forbidden))
            {
                ex.Response?.Dispose();
                AccountRequired(install, "Las actualizaciones requieren una sesión válida y una licencia activa. Iniciá sesión o renová tu cuenta.");
                return false;
            }
        }

        /// <summary>
        /// Sends a GET with the bearer token, 15-second timeouts and no redirects. The user-token
        /// header is added only when it is non-empty.
        /// </summary>
        private static Dictionary<string, object> GetJson(string path, string token, string userToken = "")
        {
            var request = (HttpWebRequest)WebRequest.Create(ServerUrl + path);
            request.Proxy = configuredProxy;
            request.Method = "GET";
            request.AllowAutoRedirect = false;
            request.Accept = "application/json";
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
            if (userToken.Length > 0) request.Headers["X-RemoteDesk-User-Token"] = userToken;
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                // The cap is enforced twice. A declared length over 65536 is rejected up front.
                // Because ContentLength can be -1, the body is also read into a 65537-character
                // buffer, so a 70000-character body stops at 65537 and throws.
                if (response.ContentLength > 65536) throw new InvalidOperationException("Manifiesto fuera del límite permitido.");
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    char[] buffer = new char[65537];
                    int count = 0;
                    while (count < buffer.Length)
                    {
                        int read = reader.Read(buffer, count, buffer.Length - count);
                        if (read <= 0) break;
                        count += read;
                    }
                    if (count > 65536) throw new InvalidOperationException("Manifiesto fuera del límite permitido.");
                    return Json.DeserializeObject(new string(buffer, 0, count)) as
                        Dictionary<string, object> ?? throw new InvalidOperationException("El servidor respondió un manifiesto inválido.");
                }
            }
        }

        /// <summary>
        /// Streams the installer into a file created with CreateNew. It rejects a non-200 status
        /// and any declared length other than the published size.
        /// </summary>
        private static void Download(string path, string token, string userToken, string destination, long size,
            IProgress<(int Percent, string Text)> progress, string version)
        {
            var request = (HttpWebRequest)WebRequest.Create(ServerUrl + path);
            request.Proxy = configuredProxy;
            request.AllowAutoRedirect = false;
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            request.Headers["X-RemoteDesk-User-Token"] = userToken;
            request.Timeout = 60000;
            request.ReadWriteTimeout = 60000;
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode != HttpStatusCode.OK || (response.ContentLength >= 0 && response.ContentLength != size))
                    throw new InvalidOperationException("Tamaño o respuesta de descarga inválidos.");
                using (var input = response.GetResponseStream())
                using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[131072];
                    long copied = 0;
                    int read;
                    int lastReported = -1;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        copied += read;
                        // Stops as soon as the running total passes the published size, before
                        // that chunk is written.
                        if (copied > size) throw new InvalidOperationException("La descarga excedió el tamaño publicado.");
                        output.Write(buffer, 0, read);
                        // Maps downloaded bytes onto 5 to 70 percent. For example, with size
                        // 1000000 and copied 500000, the result is 5 + 32 = 37. Progress is
                        // reported only when this whole-number value changes.
                        int percent = 5 + (int)((copied * 65L) / size);
                        if (percent != lastReported)
                        {
                            lastReported = percent;
                            if (progress != null) progress.Report((percent, "Descargando " + version + "…"));
                            if (machineHost) RemoteDeskUpdates.HostUpdateProgress.Report(version, "downloading", percent);
                        }
                    }
                    // Flush(true) pushes the data to disk before the length check. A short body
                    // throws, and the partial file goes when the caller's finally deletes the
                    // folder.
                    output.Flush(true);
                    if (copied != size) throw new InvalidOperationException("La descarga quedó incompleta.");
                }
            }
        }

        /// <summary>
        /// Writes the state JSON to a temporary sibling file, then swaps it in. The message is cut
        /// to 4096 characters and the installed version is read on a best-effort basis. Failures
        /// are only logged, so saving state never aborts an update.
        /// </summary>
        private static void State(string phase, string version, string message)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StatePath));
                string temporary = StatePath + "." + Guid.NewGuid().ToString("N");
                string installed;
                try { installed = RemoteDeskUpdates.UpdateSafety.InstalledVersion(Folder); }
                catch { installed = ""; }
                var value = new Dictionary<string, object>
                {
                    { "phase", phase },
                    { "version", version },
                    { "message", message.Substring(0, Math.Min(message.Length, 4096)) },
                    { "installedVersion", installed },
                    { "updatedAt", DateTimeOffset.UtcNow.ToUnixTimeSeconds() },
                };
                File.WriteAllText(temporary, Json.Serialize(value), new UTF8Encoding(false));
                // File.Replace with no backup overwrites an existing state file; the first write
                // uses File.Move.
                if (File.Exists(StatePath)) File.Replace(temporary, StatePath, null);
                else File.Move(temporary, StatePath);
            }
            catch (Exception ex) { Log("No se pudo guardar el aviso de actualización: " + ex.Message); }
        }

        /// <summary>
        /// Returns "" for a missing key or a null value, and formats other values invariantly; for
        /// example, 4096 becomes "4096".
        /// </summary>
        private static string ReadString(Dictionary<string, object> values, string key) =>
            values.TryGetValue(key, out object value) ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? "" : "";

        /// <summary>
        /// Appends a line stamped with local time to updater.log beside the state file. Every error
        /// is swallowed, so logging can never hide the failure being reported.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                string folder = Path.GetDirectoryName(StatePath);
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, "updater.log"),
                    "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + message + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }
    }
}
