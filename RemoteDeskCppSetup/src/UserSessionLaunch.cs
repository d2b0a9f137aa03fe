using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace RemoteDeskCppSetup {
/// <summary>
/// From LocalSystem, starts a program as the user of the active console session, with that user's
/// environment, on the interactive desktop.
/// </summary>
static class UserSessionLaunch {
 [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] struct StartupInfo{public int Size;public string Reserved,Desktop,Title;public int X,Y,Width,Height,CountX,CountY,FillAttribute,Flags;public short ShowWindow,Reserved2;public IntPtr Reserved3,Input,Output,Error;}
 [StructLayout(LayoutKind.Sequential)] struct ProcessInformation{public IntPtr Process,Thread;public int ProcessId,ThreadId;}
 [DllImport("kernel32.dll")] static extern uint WTSGetActiveConsoleSessionId();
 [DllImport("wtsapi32.dll",SetLastError=true)] static extern bool WTSQueryUserToken(uint session,out IntPtr token);
 [DllImport("advapi32.dll",SetLastError=true)] static extern bool DuplicateTokenEx(IntPtr token,uint access,IntPtr attributes,int level,int type,out IntPtr duplicate);
 [DllImport("userenv.dll",SetLastError=true)] static extern bool CreateEnvironmentBlock(out IntPtr environment,IntPtr token,bool inherit);
 [DllImport("userenv.dll")] static extern bool DestroyEnvironmentBlock(IntPtr environment);
 [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern bool CreateProcessAsUser(IntPtr token,string application,string commandLine,IntPtr processAttributes,IntPtr threadAttributes,bool inherit,uint flags,IntPtr environment,string directory,ref StartupInfo startup,out ProcessInformation information);
 [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);

 internal static void Start(string exe){
  IntPtr token=IntPtr.Zero,primary=IntPtr.Zero,environment=IntPtr.Zero;
  try{
   // 0x02000000 is MAXIMUM_ALLOWED; 2 and 1 are SecurityImpersonation and TokenPrimary.
   if(!WTSQueryUserToken(WTSGetActiveConsoleSessionId(),out token)||!DuplicateTokenEx(token,0x02000000,IntPtr.Zero,2,1,out primary))throw new Win32Exception();
   if(!CreateEnvironmentBlock(out environment,primary,false))throw new Win32Exception();
   var startup=new StartupInfo{Size=Marshal.SizeOf<StartupInfo>(),Desktop="winsta0\\default"};
   // 0x400 is CREATE_UNICODE_ENVIRONMENT, the form CreateEnvironmentBlock returns.
   if(!CreateProcessAsUser(primary,exe,"\""+exe+"\"",IntPtr.Zero,IntPtr.Zero,false,0x400,environment,Path.GetDirectoryName(exe),ref startup,out var started))throw new Win32Exception();
   CloseHandle(started.Thread);CloseHandle(started.Process);
  }finally{
   if(environment!=IntPtr.Zero)DestroyEnvironmentBlock(environment);
   if(primary!=IntPtr.Zero)CloseHandle(primary);
   if(token!=IntPtr.Zero)CloseHandle(token);
  }
 }
}
}
