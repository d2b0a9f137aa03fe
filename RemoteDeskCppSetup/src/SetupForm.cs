using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RemoteDeskCppSetup {
/// <summary>
/// The setup window: the page setup.html, run by the WebBrowser, calls SetupBridge through
/// window.external, and the form answers through the page's functions.
/// </summary>
sealed class SetupForm:Form {
 readonly WebBrowser browser=new WebBrowser{Dock=DockStyle.Fill,AllowWebBrowserDrop=false,IsWebBrowserContextMenuEnabled=false,WebBrowserShortcutsEnabled=false,ScrollBarsEnabled=false};
 bool installing,installed,launchAfter;
 string folder;
 internal SetupForm(){
  Text="Instalación de Covalence Remote Access";ClientSize=new Size(640,440);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;StartPosition=FormStartPosition.CenterScreen;
  folder=Installer.ReadInstallLocation();
  if(folder.Length==0)folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"Covalence Remote Access");
  browser.ObjectForScripting=new SetupBridge(this);
  browser.DocumentCompleted+=(s,e)=>Script("setFolder",folder);
  using(var page=typeof(SetupForm).Assembly.GetManifestResourceStream("RemoteDeskCppSetup.setup.html"))using(var reader=new StreamReader(page))browser.DocumentText=reader.ReadToEnd();
  Controls.Add(browser);
 }
 void Script(string name,params object[] values)=>browser.Document?.InvokeScript(name,values);
 internal void BrowseDestination(){
  if(installing||installed)return;
  using(var dialog=new FolderBrowserDialog{Description="Elegí la carpeta de instalación de Covalence Remote Access.",SelectedPath=folder})
   if(dialog.ShowDialog(this)==DialogResult.OK){folder=dialog.SelectedPath;Script("setFolder",folder);}
 }
 internal void StartInstall(string folder,bool desktopShortcut,bool launchAfter,bool bootAccess){
  if(installing||installed)return;
  installing=true;this.folder=folder;this.launchAfter=launchAfter;
  var progress=new Progress<(int,string)>(p=>Script("setProgress",p.Item1,p.Item2));
  Task.Run(()=>Installer.Install(folder,desktopShortcut,progress,null,bootAccess)).ContinueWith(t=>{
   installing=false;installed=t.Result.Length==0;
   Script("showResult",installed,installed?Installer.ReadBootAccessStatus():t.Result);
  },TaskScheduler.FromCurrentSynchronizationContext());
 }
 internal void FinishSetup(){
  if(installing)return;
  if(installed&&launchAfter)Installer.LaunchUserApp(Path.Combine(Path.GetFullPath(folder),"RemoteDeskCpp.exe"));
  Close();
 }
 internal void CancelSetup(){if(!installing)Close();}
 /// <summary>
 /// The window stays open while the install runs.
 /// </summary>
 protected override void OnFormClosing(FormClosingEventArgs e){if(installing)e.Cancel=true;base.OnFormClosing(e);}
}
}
