using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;

namespace RemoteDeskCppSetup {
/// <summary>
/// The service control manager through advapi32. Every failure is thrown as a Win32Exception.
/// </summary>
static class ServiceManager {
 const uint ManagerAll=0xF003F,ServiceAll=0xF01FF,OwnProcess=0x10,AutoStart=2,ErrorNormal=1;
 const int Stopped=1,Running=4,DoesNotExist=1060,NotActive=1062,AlreadyRunning=1056,MarkedForDelete=1072,RequestTimeout=1053,Aborted=1067;
 [StructLayout(LayoutKind.Sequential)] struct Status{public uint Type,State,Accepted,ExitCode,SpecificExitCode,CheckPoint,WaitHint;}
 [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] struct Description{public string Text;}
 [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern IntPtr OpenSCManager(string machine,string database,uint access);
 [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern IntPtr OpenService(IntPtr manager,string name,uint access);
 [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern IntPtr CreateService(IntPtr manager,string name,string display,uint access,uint type,uint start,uint error,string binary,string group,IntPtr tag,string dependencies,string account,string password);
 [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern bool ChangeServiceConfig(IntPtr service,uint type,uint start,uint error,string binary,string group,IntPtr tag,string dependencies,string account,string password,string display);
 [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode,EntryPoint="ChangeServiceConfig2W")] static extern bool ChangeServiceConfig2(IntPtr service,uint level,ref Description info);
 [DllImport("advapi32.dll",SetLastError=true)] static extern bool ControlService(IntPtr service,uint control,out Status status);
 [DllImport("advapi32.dll",SetLastError=true)] static extern bool QueryServiceStatus(IntPtr service,out Status status);
 [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern bool StartService(IntPtr service,int count,string[] args);
 [DllImport("advapi32.dll",SetLastError=true)] static extern bool DeleteService(IntPtr service);
 [DllImport("advapi32.dll",SetLastError=true)] static extern bool CloseServiceHandle(IntPtr handle);

 internal static void StopIfInstalled(string name)=>Use(name,(manager,service)=>{
  if(service==IntPtr.Zero)return;
  if(!ControlService(service,1,out _)&&Marshal.GetLastWin32Error() is int error&&error!=NotActive)throw new Win32Exception(error);
  WaitFor(service,Stopped);
 });
 /// <summary>
 /// An automatic own-process service running as LocalSystem, with the quoted executable as its
 /// binary.
 /// </summary>
 internal static void InstallOrUpdate(string name,string displayName,string exe,string description)=>Use(name,(manager,service)=>{
  string binary="\""+exe+"\"";
  IntPtr created=IntPtr.Zero;
  if(service==IntPtr.Zero){created=service=CreateService(manager,name,displayName,ServiceAll,OwnProcess,AutoStart,ErrorNormal,binary,null,IntPtr.Zero,null,null,null);if(service==IntPtr.Zero)throw new Win32Exception();}
  try{
   if(created==IntPtr.Zero&&!ChangeServiceConfig(service,OwnProcess,AutoStart,ErrorNormal,binary,null,IntPtr.Zero,null,"LocalSystem",null,displayName))throw new Win32Exception();
   var text=new Description{Text=description};
   if(!ChangeServiceConfig2(service,1,ref text))throw new Win32Exception();
  }finally{if(created!=IntPtr.Zero)CloseServiceHandle(created);}
 });
 internal static void Start(string name)=>Use(name,(manager,service)=>{
  if(service==IntPtr.Zero)throw new Win32Exception(DoesNotExist);
  if(!StartService(service,0,null)&&Marshal.GetLastWin32Error() is int error&&error!=AlreadyRunning)throw new Win32Exception(error);
  WaitFor(service,Running);
 });
 /// <summary>
 /// An absent service, or one already marked for deletion, is not an error.
 /// </summary>
 internal static void Delete(string name)=>Use(name,(manager,service)=>{
  if(service!=IntPtr.Zero&&!DeleteService(service)&&Marshal.GetLastWin32Error() is int error&&error!=MarkedForDelete)throw new Win32Exception(error);
 });
 /// <summary>
 /// Opens the manager and the service (zero when it does not exist) for one call, and closes both.
 /// </summary>
 static void Use(string name,Action<IntPtr,IntPtr> action){
  IntPtr manager=OpenSCManager(null,null,ManagerAll);
  if(manager==IntPtr.Zero)throw new Win32Exception();
  try{
   IntPtr service=OpenService(manager,name,ServiceAll);
   if(service==IntPtr.Zero&&Marshal.GetLastWin32Error() is int error&&error!=DoesNotExist)throw new Win32Exception(error);
   try{action(manager,service);}finally{if(service!=IntPtr.Zero)CloseServiceHandle(service);}
  }finally{CloseServiceHandle(manager);}
 }
 /// <summary>
 /// Waits up to 30 seconds for the state; a service that stops while starting fails at once.
 /// </summary>
 static void WaitFor(IntPtr service,uint state){
  for(int i=0;i<120;i++){
   if(!QueryServiceStatus(service,out var status))throw new Win32Exception();
   if(status.State==state)return;
   if(state==Running&&status.State==Stopped&&i>0)throw new Win32Exception(Aborted);
   Thread.Sleep(250);
  }
  throw new Win32Exception(RequestTimeout);
 }
}
}
