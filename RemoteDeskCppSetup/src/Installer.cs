/*
 * Installs, updates and removes the remote access client on this machine. Install holds a global
 * mutex while it checks the embedded cabinet against the embedded release authorization for size,
 * hash, edition and version. It then extracts the cabinet into protected staging, stops the old
 * service and app, copies the files, and registers the service, shortcuts, SAS policy, firewall
 * rules, boot access and uninstall key. Uninstall finds the folder through that uninstall key's
 * InstallLocation and reverses these steps. Both return an empty string on success, or a message
 * built by Failure from any exception caught inside their try blocks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;
using RemoteDeskUpdates;

namespace RemoteDeskCppSetup {
static class Installer {
 const string ServiceName="RemoteDeskSvc";
 const string DisplayName="Covalence Remote Access";
 const string UninstallKey=@"Software\Microsoft\Windows\CurrentVersion\Uninstall\RemoteDeskCpp";
 const string SasPolicyKey=@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
 const string SasPolicyValue="SoftwareSASGeneration";
 /// <summary>
 /// DWORD written under the uninstall key only when ConfigureSecureAttentionPolicy creates
 /// SoftwareSASGeneration itself, so Uninstall removes that policy value only when this installer
 /// added it.
 /// </summary>
 const string SasPolicyMarker="RemoteDeskConfiguredSasPolicy";
 const string ServiceDescription="Covalence Remote Access: acceso desde el encendido, puente de escritorio y actualizaciones.";
 const string FirewallRuleName="RemoteDesk";
 [DllImport("shell32.dll", ExactSpelling=true)] static extern void SHChangeNotify(uint eventId, uint flags, IntPtr item1, IntPtr item2);

 /// <summary>
 /// A non-null targetVersion marks a noninteractive update: the package must match it, the
 /// installed build must be strictly older, a version file must already exist, existing shortcuts
 /// are kept, and shortcut errors become a progress message instead of a failure. A null bootAccess
 /// falls back to the choice stored in the registry.
 /// </summary>
 public static string Install(string folder,bool desktopShortcut,IProgress<(int,string)> progress,string targetVersion=null,bool? bootAccess=null,string provisioningProfile=null){
  using var mutex=new System.Threading.Mutex(false,@"Global\RemoteDeskCpp.Installation");
  bool owned=false;
  // WaitOne(0) does not block, so a second installer fails at once; an abandoned mutex means the
  // previous holder died, and this process now owns it.
  try{owned=mutex.WaitOne(0);}catch(System.Threading.AbandonedMutexException){owned=true;}
  if(!owned)return "Ya hay otro instalador de Covalence Remote Access en curso.";
  string staging="";
  try{
   // Trimming the trailing separator turns "C:\" into "C:", length 2, so drive roots are rejected
   // while "C:\A" (length 4) passes; CloseRunningApp later compares directories against this
   // trimmed form.
   folder=Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
   if(folder.Length<4)throw new InvalidOperationException("La carpeta elegida no es válida.");
   UpdateSafety.ValidateInstallFolder(folder);
   string appExe=Path.Combine(folder,"RemoteDeskCpp.exe");
   using var auth=Assembly.GetExecutingAssembly().GetManifestResourceStream("Covalence.payload.authorization.json")??throw new InvalidOperationException("El instalador no contiene una autorización de publicación.");
   // Strict UTF-8 (throwOnInvalidBytes) makes a corrupt authorization resource throw instead of
   // being read with replacement characters.
   using var authReader=new StreamReader(auth,new System.Text.UTF8Encoding(false,true));
   var expected=ReleaseAuthorization.Read(authReader.ReadToEnd(),"payload");
   UpdateSafety.AssertEditionCompatible(folder,expected.Edition);
   string setupPath=Process.GetCurrentProcess().MainModule.FileName;
   // The setup executable stays open with read-only sharing while its publisher hash is checked
   // and it is later copied into the folder, so no other process can open it for writing in that
   // window.
   using(var setupLock=new FileStream(setupPath,FileMode.Open,FileAccess.Read,FileShare.Read)){
    UpdateSafety.VerifyPublisherHash(setupPath,expected.PublisherHash);
    string setupAuthorizationPath=setupPath+".release.json";
    ReleaseAuthorization setupAuthorization=null;
    // The sidecar authorization is optional; when present it must verify against this executable
    // and name the same edition as the embedded one.
    if(File.Exists(setupAuthorizationPath)){
     setupAuthorization=ReleaseAuthorization.VerifyPackage(setupPath,UpdateSafety.ReadAuthorizationFile(setupAuthorizationPath));
     if(setupAuthorization.Edition!=expected.Edition)throw new InvalidOperationException("El instalador y su contenido son de ediciones distintas.");
    }
    progress.Report((5,"Preparando los archivos de instalación…"));
    staging=UpdateSafety.ProtectedStaging("Installer");
    string cabinet=Path.Combine(staging,"payload.cab");
    try{
     using(var payload=Assembly.GetExecutingAssembly().GetManifestResourceStream("RemoteDeskCppSetup.payload.cab")??throw new InvalidOperationException("El instalador no contiene los archivos de Covalence Remote Access.")){
      // The size is checked against the signed value before anything is written to staging; the
      // full check follows in VerifyFile.
      if(payload.Length!=expected.Size)throw new InvalidOperationException("El gabinete no coincide con la publicación firmada.");
      using(var output=new FileStream(cabinet,FileMode.CreateNew,FileAccess.Write,FileShare.None))payload.CopyTo(output);
     }
     expected.VerifyFile(cabinet);
     ExpandCabinet(cabinet,staging);
    }finally{try{File.Delete(cabinet);}catch{}}
    expected.VerifyExtractedFiles(staging);
    string stagedVersionFile=Path.Combine(staging,"RemoteDeskVersion.txt");
    if(!File.Exists(stagedVersionFile))throw new InvalidOperationException("El paquete no contiene la versión del cliente.");
    // The version is rebuilt as "B" followed by the integer from UpdateSafety.Build, so it
    // compares as a string with the Version fields of both authorizations.
    string releaseVersion="B"+UpdateSafety.Build(File.ReadAllText(stagedVersionFile).Trim()).ToString();
    if(releaseVersion!=expected.Version||(setupAuthorization!=null&&releaseVersion!=setupAuthorization.Version))throw new InvalidOperationException("La versión no coincide con la autorización firmada.");
    // An update run without a sidecar authorization is accepted only for release B241.
    if(targetVersion!=null&&setupAuthorization==null&&releaseVersion!="B241")throw new InvalidOperationException("La actualización requiere su autorización de publicación firmada.");
    string fileVersion=FileVersionInfo.GetVersionInfo(Path.Combine(staging,"RemoteDeskCpp.exe")).ProductVersion??"";
    // An executable with no ProductVersion skips this check instead of failing.
    if(fileVersion.Length>0&&UpdateSafety.Build(fileVersion)!=UpdateSafety.Build(releaseVersion))throw new InvalidOperationException("La versión del ejecutable no coincide con el paquete.");
    if(targetVersion!=null&&UpdateSafety.Build(targetVersion)!=UpdateSafety.Build(releaseVersion))throw new InvalidOperationException("La versión solicitada no coincide con la incluida en el paquete.");
    if(File.Exists(Path.Combine(folder,"RemoteDeskVersion.txt"))){
     int installed=UpdateSafety.Build(UpdateSafety.InstalledVersion(folder));
     int next=UpdateSafety.Build(releaseVersion);
     // Downgrades always fail; a same-build reinstall is allowed only manually. Example: installed
     // 240 and package 241 passes, while package 240 with a targetVersion is rejected.
     if(next<installed||(targetVersion!=null&&next==installed))throw new InvalidOperationException("El instalador no es posterior a la versión instalada. No se modificó la instalación.");
    }else if(targetVersion!=null)throw new InvalidOperationException("No se pudo confirmar la versión instalada. Usá el instalador manual.");
    progress.Report((20,"Deteniendo el servicio anterior…"));
    // The service and the app are stopped before copying so the old binaries are not held open
    // while they are replaced.
    ServiceManager.StopIfInstalled(ServiceName);
    progress.Report((30,"Cerrando la aplicación para actualizar los archivos…"));
    CloseRunningApp(folder);
    progress.Report((45,"Copiando Covalence Remote Access…"));
    UpdateSafety.SecureInstallDirectory(folder);
    foreach(string source in Directory.EnumerateFiles(staging,"*",SearchOption.AllDirectories)){
     // The relative path is the source path with the staging prefix and one separator removed.
     string relative=source.Substring(staging.TrimEnd(Path.DirectorySeparatorChar).Length+1);
     // The version file is copied only at the end, so if a later step throws the folder still
     // reports the old build to the next update check.
     if(string.Equals(relative,"RemoteDeskVersion.txt",StringComparison.OrdinalIgnoreCase))continue;
     string dest=Path.Combine(folder,relative);
     Directory.CreateDirectory(Path.GetDirectoryName(dest));
     UpdateSafety.ReplaceInstalledFile(source,dest);
    }
    if(!File.Exists(appExe))throw new InvalidOperationException("No se encontró RemoteDeskCpp.exe en el paquete.");
    // An explicit profile path wins; otherwise a RemoteDeskProvisioning.json beside the setup
    // executable is used if it exists.
    string setupProfile=provisioningProfile??Path.Combine(Path.GetDirectoryName(setupPath),"RemoteDeskProvisioning.json");
    if(File.Exists(setupProfile)){
     string copiedProfile=Path.Combine(folder,"RemoteDeskProvisioning.json");
     if(!Path.GetFullPath(setupProfile).Equals(Path.GetFullPath(copiedProfile),StringComparison.OrdinalIgnoreCase))UpdateSafety.ReplaceInstalledFile(setupProfile,copiedProfile);
     // The default profile gets a delete right for Users; an explicitly supplied one gets a
     // protected ACL, with inheritance removed and full control for SYSTEM and Administrators
     // only.
     if(provisioningProfile==null)AllowUserDeleteProvisioningProfile(copiedProfile);
     else{
      var profileSecurity=new System.Security.AccessControl.FileSecurity();profileSecurity.SetAccessRuleProtection(true,false);
      foreach(WellKnownSidType sid in new[]{WellKnownSidType.LocalSystemSid,WellKnownSidType.BuiltinAdministratorsSid}){
       profileSecurity.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new SecurityIdentifier(sid,null),System.Security.AccessControl.FileSystemRights.FullControl,System.Security.AccessControl.AccessControlType.Allow));
      }
      File.SetAccessControl(copiedProfile,profileSecurity);
     }
    }
    progress.Report((60,"Registrando el servicio como LocalSystem…"));
    ServiceManager.InstallOrUpdate(ServiceName,DisplayName,appExe,ServiceDescription);
    progress.Report((76,"Creando accesos directos…"));
    bool noninteractiveUpdate=targetVersion!=null;
    try{
     string publisherFolder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),"Covalence");
     Directory.CreateDirectory(publisherFolder);
     // The edition picks the shortcut name, and Uninstall deletes both names.
     string shortcutName=expected.Edition=="host"?"Covalence Host.lnk":"Covalence Remote Access.lnk";
     string startShortcut=Path.Combine(publisherFolder,shortcutName);
     string desktopShortcutPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),shortcutName);
     // En actualizaciones silenciosas los accesos ya existen: omitirlos evita
     // que el transporte COM de Windows aborte el motor antes de copiar la versión.
     if(!noninteractiveUpdate||!File.Exists(startShortcut))CreateShortcut(startShortcut,appExe);
     // Unticking the desktop option removes an existing desktop shortcut only in interactive
     // installs; updates leave it as it is.
     if(desktopShortcut){if(!noninteractiveUpdate||!File.Exists(desktopShortcutPath))CreateShortcut(desktopShortcutPath,appExe);}else if(!noninteractiveUpdate)TryDelete(desktopShortcutPath);
     // Retira accesos directos de instalaciones anteriores.
     TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),"RemoteDesk.lnk"));
     TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),"RemoteDesk","RemoteDesk.lnk"));
    }catch(Exception ex)when(noninteractiveUpdate&&(ex is COMException||ex is IOException||ex is UnauthorizedAccessException)){
     progress.Report((77,string.Format("Windows no pudo actualizar un acceso directo (0x{0:X8}). Continuando…",ex.HResult)));
    }
    progress.Report((87,"Registrando Covalence Remote Access en Aplicaciones instaladas…"));
    string selfExe=Path.Combine(folder,"RemoteDeskCppSetup.exe");
    // The setup copies itself into the folder so the uninstall string points at a stable path;
    // this is skipped when it already runs from there.
    if(!Path.GetFullPath(setupPath).Equals(Path.GetFullPath(selfExe),StringComparison.OrdinalIgnoreCase))UpdateSafety.ReplaceInstalledFile(setupPath,selfExe);
    progress.Report((92,"Configurando Ctrl+Alt+Supr remoto…"));
    ConfigureSecureAttentionPolicy();
    progress.Report((94,"Permitiendo Covalence Remote Access en el firewall (conexión directa LAN)…"));
    ConfigureFirewall(appExe);
    progress.Report((95,"Preparando el acceso desde el encendido…"));
    // El valor solicitado de Host vive en el registro propiedad de LocalSystem.
    // No usar HKCU/WindowsIdentity aquí: con Session=0 leería la sesión 0 y podría desactivar
    // un acceso que fue activado por el instalador localmente.
    bool bootRequested=expected.Edition=="host"? true : bootAccess ?? ReadBootAccessChoice();
    ConfigureBootAccess(appExe,bootRequested);
    progress.Report((96,"Iniciando el servicio…"));
    ServiceManager.Start(ServiceName);
    UpdateSafety.ReplaceInstalledFile(stagedVersionFile,Path.Combine(folder,"RemoteDeskVersion.txt"));
    // The uninstall key is written after the service has started, and its InstallLocation is what
    // Uninstall and ReadInstallLocation read later.
    RegisterUninstaller(selfExe,appExe,releaseVersion);
    NotifyShellIconsChanged();
    progress.Report((100,"Instalación finalizada."));
    return string.Empty;
   }
  }catch(Exception x){
   return Failure(x);
  }finally{
   // Staging cleanup is best effort, and the mutex is released on every path after it was
   // acquired.
   try{if(Directory.Exists(staging))Directory.Delete(staging,true);}catch{}
   mutex.ReleaseMutex();
  }
 }

 /// <summary>
 /// Undoes Install: the service, the running app, the firewall rules, the SAS policy value only
 /// where this installer's marker says it added it, the shortcuts, the files (the running setup
 /// once it exits) and the uninstall key. Returns "" or a user-facing message, as Install does.
 /// </summary>
 public static string Uninstall(){
  try{
   string folder=ReadInstallLocation();
   if(folder.Length==0)throw new InvalidOperationException("Covalence Remote Access no está instalado en este equipo.");
   ServiceManager.StopIfInstalled(ServiceName);
   ServiceManager.Delete(ServiceName);
   CloseRunningApp(folder);
   RemoveFirewallRules();
   using(var hklm=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64)){
    bool addedSas;
    // The marker counts only as a DWORD equal to 1; a missing key or any other type leaves the SAS
    // policy untouched.
    using(var u=hklm.OpenSubKey(UninstallKey))addedSas=u?.GetValue(SasPolicyMarker) is int marker&&marker==1;
    if(addedSas)using(var k=hklm.OpenSubKey(SasPolicyKey,true))k?.DeleteValue(SasPolicyValue,false);
   }
   string publisherFolder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),"Covalence");
   foreach(string name in new[]{"Covalence Host.lnk","Covalence Remote Access.lnk"}){TryDelete(Path.Combine(publisherFolder,name));TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),name));}
   // The publisher Start menu folder is removed only when nothing else remains in it.
   try{if(Directory.Exists(publisherFolder)&&!Directory.EnumerateFileSystemEntries(publisherFolder).Any())Directory.Delete(publisherFolder);}catch{}
   string setup=Process.GetCurrentProcess().MainModule.FileName;
   // Everything in the install folder is deleted except the running setup, which cannot delete its
   // own image.
   if(Directory.Exists(folder))foreach(string entry in Directory.EnumerateFileSystemEntries(folder)){
    if(string.Equals(Path.GetFullPath(entry),Path.GetFullPath(setup),StringComparison.OrdinalIgnoreCase))continue;
    if(Directory.Exists(entry))Directory.Delete(entry,true);else File.Delete(entry);
   }
   Registry.LocalMachine.DeleteSubKeyTree(UninstallKey,false);
   NotifyShellIconsChanged();
   // When the setup lives inside the removed folder, a background script deletes it once this
   // process exits.
   if(string.Equals(Path.GetDirectoryName(Path.GetFullPath(setup)),Path.GetFullPath(folder),StringComparison.OrdinalIgnoreCase))DeleteSetupAfterExit();
   return string.Empty;
  }catch(Exception x){
   return Failure(x);
  }
 }
 /// <summary>
 /// Win32 errors, typically from service control, get advice to retry as administrator appended;
 /// other exceptions return their message unchanged.
 /// </summary>
 static string Failure(Exception x)=>x is Win32Exception?(x.Message+"\n\nComprobá que el servicio no esté bloqueado y volvé a ejecutar el instalador como administrador."):x.Message;

 /// <summary>
 /// A DWORD Requested value wins, then a DWORD Enabled value; with no key, or neither value stored
 /// as a DWORD, boot access defaults to on.
 /// </summary>
 internal static bool ReadBootAccessChoice(){
  // LocalSystem puede leer este valor tanto después de elevarse como si el trabajo ya
  // está en ejecución en LocalSystem. Esto mantiene la decisión desde el encendido.
  using(var hklm=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64)){
   using(var state=hklm.OpenSubKey(@"SOFTWARE\NexusRemoteDesk\Agent")){
    if(state?.GetValue("Requested") is int requested)return requested==1;
    if(state?.GetValue("Enabled") is int enabled)return enabled==1;
    return true;
   }
  }
 }

 /// <summary>
 /// Returns one of three messages: active when Enabled is 1, otherwise prepared or disabled
 /// according to ReadBootAccessChoice.
 /// </summary>
 internal static string ReadBootAccessStatus(){
  using(var hklm=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64)){
   using(var state=hklm.OpenSubKey(@"SOFTWARE\NexusRemoteDesk\Agent")){
    if(state?.GetValue("Enabled") is int enabled&&enabled==1)return "Acceso antes de iniciar sesión en Windows activado.";
    return ReadBootAccessChoice()
      ?"Acceso desde el encendido preparado. Covalence Remote Access completará la activación cuando el equipo tenga una identidad autorizada."
      :"Acceso antes del login desactivado por elección del usuario.";
   }
  }
 }


 /// <summary>
 /// Records the request first, so ReadBootAccessChoice reflects it even if the agent step fails,
 /// then runs the installed app with --configure-installed-agent 1 or 0.
 /// </summary>
 static void ConfigureBootAccess(string executable,bool enabled){
  using(var hklm=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64))
  using(var state=hklm.CreateSubKey(@"SOFTWARE\NexusRemoteDesk\Agent",true))
   state.SetValue("Requested",enabled?1:0,RegistryValueKind.DWord);
  using var process=Process.Start(new ProcessStartInfo(executable,"--configure-installed-agent "+(enabled?"1":"0")){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Path.GetDirectoryName(executable)})??throw new InvalidOperationException("No se pudo preparar el agente de inicio.");
  // A run that exceeds 60 seconds is killed and the install continues; a nonzero exit code fails
  // only when disabling.
  if(!process.WaitForExit(60000)){try{process.Kill();process.WaitForExit(5000);}catch{}}
  else if(!enabled&&process.ExitCode!=0)throw new InvalidOperationException("No se pudo desactivar el acceso desde el encendido.");
 }

 public static void LaunchUserApp(string appExe){
  try{
   // Under SYSTEM the app is started through UserSessionLaunch; otherwise explorer.exe is asked to
   // open it. Launch errors are ignored.
   if(WindowsIdentity.GetCurrent().IsSystem) UserSessionLaunch.Start(appExe);
   else Process.Start(new ProcessStartInfo("explorer.exe","\""+appExe+"\""){UseShellExecute=true});
  }catch{}
 }
 static void CloseRunningApp(string folder){
             // Both process names are checked, but only processes whose executable directory
             // equals the trimmed folder are closed.
             foreach(var p in Process.GetProcessesByName("RemoteDeskCpp").Concat(Process.GetProcessesByName("RemoteDeskUiAccess"))) using(p){ try{
                    string current=Path.GetDirectoryName(Path.GetFullPath(p.MainModule?.FileName??""));
                    if(!string.Equals(current,folder,StringComparison.OrdinalIgnoreCase))continue;
                }catch(InvalidOperationException) {
  continue;
}catch(Win32Exception) {
  continue;
}
  try{p.CloseMainWindow();}catch{}
  // Each process gets 4 seconds to exit after its main window is asked to close, then is killed
  // and given 5 more seconds.
  try{if(!p.WaitForExit(4000)){p.Kill();p.WaitForExit(5000);}}catch(InvalidOperationException){}
}
}
 /// <summary>
 /// Returns "" when the key or the value is missing or reading fails, which Uninstall reports as
 /// not installed.
 /// </summary>
 internal static string ReadInstallLocation(){try{using(var key=Registry.LocalMachine.OpenSubKey(UninstallKey)) return NormalizeInstallLocation(Convert.ToString(key?.GetValue("InstallLocation")));}catch{return "";}}
 internal static string NormalizeInstallLocation(string location)=>(location??"").TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
 /// <summary>
 /// Ids of zero or less and this process's own id return at once; a process that no longer exists
 /// raises ArgumentException, which is ignored; a still-running updater after 60 seconds throws.
 /// </summary>
 internal static void WaitForUpdaterExit(int processId){if(processId<=0||processId==Process.GetCurrentProcess().Id)return;try{using var updater=Process.GetProcessById(processId);if(!updater.WaitForExit(60000))throw new TimeoutException("El actualizador no se cerró; no se modificaron los archivos instalados.");}catch(ArgumentException){}}
 /// <summary>
 /// The temp PowerShell script polls up to 120 times every 500 ms, 60 seconds in all, for this
 /// process to exit, then deletes the executable and itself; single quotes are doubled for the
 /// PowerShell literal.
 /// </summary>
 internal static void DeleteSetupAfterExit(){try{string exe=Process.GetCurrentProcess().MainModule?.FileName??"";if(string.IsNullOrWhiteSpace(exe))return;string cleanup=Path.Combine(Path.GetTempPath(),"RemoteDeskCppUpdateCleanup-"+Guid.NewGuid().ToString("N")+".ps1");string escaped=exe.Replace("'","''");int ownerProcessId=Process.GetCurrentProcess().Id;File.WriteAllText(cleanup,$"$target = '{escaped}'\n$owner = {ownerProcessId}\nfor ($i = 0; $i -lt 120 -and (Get-Process -Id $owner -ErrorAction SilentlyContinue); $i++) {{ Start-Sleep -Milliseconds 500 }}\nRemove-Item -LiteralPath $target -Force -ErrorAction SilentlyContinue\nRemove-Item -LiteralPath $PSCommandPath -Force -ErrorAction SilentlyContinue\n");Process.Start(new ProcessStartInfo("powershell.exe","-NoProfile -WindowStyle Hidden -ExecutionPolicy Bypass -File \""+cleanup+"\"") {UseShellExecute=false,CreateNoWindow=true});}catch{}}
 /// <summary>
 /// NoModify and NoRepair leave only removal in Installed Apps, which runs the setup with
 /// --uninstall.
 /// </summary>
 static void RegisterUninstaller(string setupExe,string appExe,string releaseVersion){
  using var k=Registry.LocalMachine.CreateSubKey(UninstallKey,true)??throw new InvalidOperationException("No se pudo registrar el desinstalador.");
  k.SetValue("DisplayName",DisplayName,RegistryValueKind.String);
  k.SetValue("DisplayVersion",releaseVersion,RegistryValueKind.String);
  k.SetValue("Publisher","COVALENCE",RegistryValueKind.String);
  k.SetValue("DisplayIcon",appExe,RegistryValueKind.String);
  k.SetValue("UninstallString","\""+setupExe+"\" --uninstall",RegistryValueKind.String);
  k.SetValue("InstallLocation",Path.GetDirectoryName(appExe),RegistryValueKind.String);
  k.SetValue("NoModify",1,RegistryValueKind.DWord);
  k.SetValue("NoRepair",1,RegistryValueKind.DWord);
 }
 static void ConfigureSecureAttentionPolicy(){
  // Agrega el mínimo necesario a la política de Windows, conservando cualquier valor existente.
  using var hklm=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64);
  using var k=(hklm.OpenSubKey(SasPolicyKey,true)??hklm.CreateSubKey(SasPolicyKey,true))??throw new InvalidOperationException("No se pudo abrir la política SAS de Windows.");
  // Any existing value, of any type, is kept as it is and no marker is written, so Uninstall will
  // not remove it.
  if(k.GetValue(SasPolicyValue,null,RegistryValueOptions.DoNotExpandEnvironmentNames)!=null)return;
  k.SetValue(SasPolicyValue,1,RegistryValueKind.DWord);
  using var u=(hklm.OpenSubKey(UninstallKey,true)??hklm.CreateSubKey(UninstallKey,true))??throw new InvalidOperationException("No se pudo registrar la restauración de la política SAS.");
  u.SetValue(SasPolicyMarker,1,RegistryValueKind.DWord);
 }
 static void AllowUserDeleteProvisioningProfile(string profilePath){
  try{
   // S-1-5-32-545 is the built-in Users group; (D) grants it only the delete right on the copied
   // profile.
   var start=new ProcessStartInfo("icacls.exe","\""+profilePath+"\" /grant *S-1-5-32-545:(D)"){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
   using var icacls=Process.Start(start);
   if(icacls!=null&&!icacls.WaitForExit(10000)){try{icacls.Kill();}catch{}}
  }catch{}
 }
 /// <summary>
 /// For each executable that exists, its old rules are deleted before inbound and outbound TCP and
 /// UDP allow rules are added, so repeated installs do not pile up duplicates. All errors are
 /// ignored.
 /// </summary>
 static void ConfigureFirewall(string appExe){
  try{
   string dir=Path.GetDirectoryName(appExe);
   var programs=new[]{appExe,Path.Combine(dir,"RemoteDeskUiAccess.exe")};
   foreach(var program in programs){
   if(!File.Exists(program))continue;
   RunNetsh("advfirewall firewall delete rule name=\""+FirewallRuleName+"\" program=\""+program+"\"");
   RunNetsh("advfirewall firewall add rule name=\""+FirewallRuleName+"\" dir=in action=allow program=\""+program+"\" protocol=TCP enable=yes profile=any");
   RunNetsh("advfirewall firewall add rule name=\""+FirewallRuleName+"\" dir=out action=allow program=\""+program+"\" protocol=TCP enable=yes profile=any");
   RunNetsh("advfirewall firewall add rule name=\""+FirewallRuleName+"\" dir=in action=allow program=\""+program+"\" protocol=UDP enable=yes profile=any");
   RunNetsh("advfirewall firewall add rule name=\""+FirewallRuleName+"\" dir=out action=allow program=\""+program+"\" protocol=UDP enable=yes profile=any");
   }
   // A rule name used by older installs is removed.
   RunNetsh("advfirewall firewall delete rule name=\"RemoteDesk P2P UDP\"");
   RemoveBlockingRules(programs);
  }catch{}
 }
 internal static void RemoveFirewallRules(){
  // Sólo elimina reglas propias identificadas por nombre; no modifica otras aplicaciones.
  try{
   // Deleting by name alone removes the rules for every program that carries this rule name.
   RunNetsh("advfirewall firewall delete rule name=\""+FirewallRuleName+"\"");
   RunNetsh("advfirewall firewall delete rule name=\"RemoteDesk P2P UDP\"");
  }catch{}
 }
 static void RemoveBlockingRules(string[] exes){
   foreach(string exe in exes) try{
    if(!File.Exists(exe))continue;
    string escaped=exe.Replace("'","''");
    // Removes every block rule whose application filter names exactly this executable path;
    // PowerShell's -eq compares without regard to case.
    var start=new ProcessStartInfo("powershell.exe","-NoProfile -ExecutionPolicy Bypass -Command \"Get-NetFirewallRule -Action Block -ErrorAction SilentlyContinue | Where-Object { ($_ | Get-NetFirewallApplicationFilter -ErrorAction SilentlyContinue).Program -eq '"+escaped+"' } | Remove-NetFirewallRule -ErrorAction SilentlyContinue\""){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
    using var p=Process.Start(start);
    if(p==null)continue;
    if(!p.WaitForExit(20000))try{p.Kill();}catch{}
   }catch{}
  }
 /// <summary>
 /// Waits up to 15 seconds, then kills netsh; failures, including a missing netsh, are ignored.
 /// </summary>
 static void RunNetsh(string args){try{var start=new ProcessStartInfo("netsh.exe",args){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};using var p=Process.Start(start);if(p==null)return;if(!p.WaitForExit(15000))try{p.Kill();}catch{}}catch{}}
 static void CreateShortcut(string shortcutPath,string target)=>ShellShortcut.Save(shortcutPath,target);
 static void TryDelete(string path){try{if(File.Exists(path))File.Delete(path);}catch{}}
 /// <summary>
 /// 0x08000000 is SHCNE_ASSOCCHANGED, which makes Explorer refresh its icons.
 /// </summary>
 static void NotifyShellIconsChanged()=>SHChangeNotify(0x08000000,0,IntPtr.Zero,IntPtr.Zero);
 /// <summary>
 /// Uses expand.exe from the System32 folder, reads both output streams before waiting for exit,
 /// and throws with that output when the exit code is not zero.
 /// </summary>
 static void ExpandCabinet(string cabinet,string destination){Directory.CreateDirectory(destination);var start=new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"expand.exe"),"-F:* \""+cabinet+"\" \""+destination+"\"") {UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true}; using var p=Process.Start(start)??throw new InvalidOperationException("Windows no pudo extraer el paquete CAB.");string log=p.StandardOutput.ReadToEnd()+p.StandardError.ReadToEnd(); p.WaitForExit(); if(p.ExitCode!=0)throw new InvalidOperationException("No se pudo extraer el paquete de Covalence Remote Access. "+log.Trim());}
}
}
