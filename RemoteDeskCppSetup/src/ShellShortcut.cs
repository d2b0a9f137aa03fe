/*
 * Creates a shortcut file that opens the target with the target's folder as its working directory.
 * Save sets both on the shell link object, writes the file through its IPersistFile interface, and
 * then releases the COM object even when a step throws.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace RemoteDeskCppSetup {
/// <summary>
/// Saves a .lnk through the shell's COM link object. Only the slots called are typed; the others
/// keep the interface's order.
/// </summary>
static class ShellShortcut {
 [ComImport,Guid("00021401-0000-0000-C000-000000000046")] class ShellLink{}
 [ComImport,InterfaceType(ComInterfaceType.InterfaceIsIUnknown),Guid("000214F9-0000-0000-C000-000000000046")]
 interface IShellLinkW{
  void GetPath();void GetIDList();void SetIDList();void GetDescription();void SetDescription();void GetWorkingDirectory();
  void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)]string directory);
  void GetArguments();void SetArguments();void GetHotkey();void SetHotkey();void GetShowCmd();void SetShowCmd();void GetIconLocation();void SetIconLocation();void SetRelativePath();void Resolve();
  /// <summary>
  /// SetPath is declared after Resolve, so removing or reordering any placeholder above would shift
  /// this call onto a different native method.
  /// </summary>
  void SetPath([MarshalAs(UnmanagedType.LPWStr)]string file);
 }
 internal static void Save(string shortcutPath,string target){
  var link=(IShellLinkW)new ShellLink();
  try{
   link.SetPath(target);
   link.SetWorkingDirectory(Path.GetDirectoryName(target));
   ((IPersistFile)link).Save(shortcutPath,true);
  }finally{Marshal.ReleaseComObject(link);}
 }
}
}
