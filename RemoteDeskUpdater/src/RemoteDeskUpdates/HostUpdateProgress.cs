using System; using System.Collections.Generic; using System.IO; using System.Text; using System.Text.RegularExpressions;

namespace RemoteDeskUpdates {
/// <summary>
/// The host update's progress, shared by the updater, the setup and the notice window through one
/// file beside the host config. Phases: checking, downloading, verifying, installing, busy,
/// connection, error, complete.
/// </summary>
internal static class HostUpdateProgress {
    static readonly System.Web.Script.Serialization.JavaScriptSerializer Json=new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=4096};
    internal static string FilePath=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"RemoteDeskCpp","Agent","host-update-progress.json");
    internal static bool ValidVersion(string version)=>version!=null && Regex.IsMatch(version,"^B[1-9][0-9]{0,7}$");
    /// <summary>
    /// Written to a unique temp file and then replaced or moved into place, so a reader never sees
    /// a partly written file. Failures are ignored: progress never stops an update.
    /// </summary>
    internal static void Report(string version,string phase,int percent) {
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));string temporary=FilePath+"."+Guid.NewGuid().ToString("N");
            File.WriteAllText(temporary,Json.Serialize(new Dictionary<string,object>{{"version",version},{"phase",phase},{"percent",Math.Max(0,Math.Min(100,percent))},{"updatedAt",DateTimeOffset.UtcNow.ToUnixTimeSeconds()}}),new UTF8Encoding(false));
            if(File.Exists(FilePath)) File.Replace(temporary,FilePath,null); else File.Move(temporary,FilePath);
        } catch {}
    }
    /// <summary>
    /// The last phase and percent reported for this version, or null when none was.
    /// </summary>
    internal static Tuple<string,int> Read(string version) {
        try { var value=Json.DeserializeObject(File.ReadAllText(FilePath,Encoding.UTF8)) as Dictionary<string,object>; return value!=null && Convert.ToString(value["version"])==version ? Tuple.Create(Convert.ToString(value["phase"]),Convert.ToInt32(value["percent"])) : null; }
        catch { return null; }
    }
}
}
