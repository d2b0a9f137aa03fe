using System;
using System.Diagnostics;
using System.IO;

namespace RemoteDeskUpdater
{
    /// <summary>
    /// The host mode's place on the machine and the check that only the host service starts it.
    /// </summary>
    internal static class HostAutomaticUpdate
    {
        internal static string StatePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RemoteDeskCpp", "Agent", "update-state.json");

        /// <summary>
        /// The process must be running and its image must be RemoteDeskCpp.exe in this updater's
        /// own folder. A process id that no longer exists throws ArgumentException.
        /// </summary>
        internal static void AssertHostService(int processId)
        {
            string service = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RemoteDeskCpp.exe"));
            using (var process = Process.GetProcessById(processId))
            {
                if (process.HasExited || !string.Equals(Path.GetFullPath(process.MainModule?.FileName ?? ""), service, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("El proceso indicado no es el servicio Host de Evriro Remote Access.");
            }
        }
    }
}
