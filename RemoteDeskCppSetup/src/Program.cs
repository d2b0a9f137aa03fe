using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using RemoteDeskUpdates;

namespace RemoteDeskCppSetup {
static class Program {
 /// <summary>
 /// No arguments opens the setup window. --apply-update and --apply-host-update install the version
 /// that the updater or the broker verified, once the process that started them has exited;
 /// --uninstall is the command registered in the uninstall key.
 /// </summary>
 [STAThread]
 static int Main(string[] args){
  // The host update runs under the service with no desktop, so the window library starts only after it.
  if(args.Length==5&&args[0]=="--apply-host-update")return ApplyHostUpdate(args);
  Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
  if(args.Length==0){Application.Run(new SetupForm());return 0;}
  if(args.Length==1&&args[0]=="--uninstall"){string error=Installer.Uninstall();MessageBox.Show(error.Length==0?"Covalence Remote Access se desinstaló de este equipo.":error,"Desinstalar Covalence Remote Access",MessageBoxButtons.OK,error.Length==0?MessageBoxIcon.Information:MessageBoxIcon.Error);return error.Length==0?0:1;}
  if(args.Length!=5||args[0]!="--apply-update"||!UpdateArguments(args,out int updaterPid,out string version))return 1;
  int result=1;
  Application.Run(new UpdateProgressForm("Actualización de Covalence Remote Access",progress=>{string error=Apply(updaterPid,version,progress);result=error.Length==0?0:1;return error;},()=>Installer.LaunchUserApp(Path.Combine(Installer.ReadInstallLocation(),"RemoteDeskCpp.exe"))));
  Installer.DeleteSetupAfterExit();
  return result;
 }
 static bool UpdateArguments(string[] args,out int updaterPid,out string version){
  version=args[4];updaterPid=0;
  return args[1]=="--wait-pid"&&args[3]=="--target-version"&&int.TryParse(args[2],NumberStyles.None,CultureInfo.InvariantCulture,out updaterPid)&&HostUpdateProgress.ValidVersion(version);
 }
 /// <summary>
 /// The host update has no window: each step goes to the progress file that the notice reads.
 /// </summary>
 static int ApplyHostUpdate(string[] args){
  if(!UpdateArguments(args,out int updaterPid,out string version))return 1;
  string error=Apply(updaterPid,version,new Reporter(p=>HostUpdateProgress.Report(version,"installing",p.Item1)));
  HostUpdateProgress.Report(version,error.Length==0?"complete":"error",error.Length==0?100:0);
  Installer.DeleteSetupAfterExit();
  return error.Length==0?0:1;
 }
 static string Apply(int updaterPid,string version,IProgress<(int,string)> progress){
  try{Installer.WaitForUpdaterExit(updaterPid);}catch(TimeoutException ex){return ex.Message;}
  return Installer.Install(Installer.ReadInstallLocation(),false,progress,version);
 }
 /// <summary>
 /// Reports on the installing thread itself, so that no step arrives after the final phase.
 /// </summary>
 sealed class Reporter:IProgress<(int,string)>{readonly Action<(int,string)> report;internal Reporter(Action<(int,string)> report){this.report=report;}public void Report((int,string) value)=>report(value);}
}
}
