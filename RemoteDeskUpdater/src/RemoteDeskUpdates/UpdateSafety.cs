/*
 * Guards an update of the installed agent: it checks that a package's edition matches the machine
 * and the installation, creates staging and install folders with fixed ACLs, reads build numbers
 * written as B plus digits, and checks files against Authenticode, publisher key hashes and
 * SHA-256 digests. BoundedPipeFrame sends and receives length-prefixed UTF-8 messages over a pipe,
 * with one deadline for each message. ReleaseAuthorization checks an RSA-signed JSON envelope
 * against an embedded trust root and then exposes its fields. Its VerifyPackage and
 * VerifyExtractedFiles hold downloaded and expanded files to those fields through UpdateSafety's
 * hashing and publisher checks. The checks report failure by throwing instead of returning a
 * status.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Security.AccessControl; using System.Security.Cryptography; using System.Security.Principal; using System.Text; using System.Text.RegularExpressions; using Microsoft.Win32; using System.Runtime.InteropServices;

namespace RemoteDeskUpdates {
internal static class UpdateSafety {
    /// <summary>
    /// Returns zero when the file's signature passes for the given action. VerifyAuthenticode calls
    /// it twice per file: once to verify and once to close the state.
    /// </summary>
    [DllImport("wintrust.dll", ExactSpelling=true)]
    static extern uint WinVerifyTrust(IntPtr hwnd,ref Guid action,ref TrustData data);
    /// <summary>
    /// Managed mirror of the structure WinVerifyTrust reads. The fields must keep this order and
    /// sequential layout because the native side reads them by offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct TrustData { public uint Size; public IntPtr Policy; public IntPtr Sip; public uint UiChoice; public uint Revocation; public uint UnionChoice; public IntPtr File; public uint StateAction; public IntPtr State; public IntPtr Url; public uint Flags; public uint Context; public IntPtr Signature; }
    /// <summary>
    /// File description pointed to by TrustData.File. Path is marshalled as a native wide string,
    /// which VerifyAuthenticode must free with DestroyStructure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] struct TrustFile { public uint Size; [MarshalAs(UnmanagedType.LPWStr)] public string Path; public IntPtr File; public IntPtr Subject; }
    /// <summary>
    /// Upper bound of 100 MiB, used both for an authorized package size and for an embedded
    /// cabinet's declared size.
    /// </summary>
    internal const long MaxPackageBytes = 104857600;
    /// <summary>
    /// Throws unless the requested edition, full or host, agrees with any preserved machine
    /// identity and with the edition recorded in an existing installation. Example: a host package
    /// on a machine that has an agent config file and no MachineHostEdition value gives machine
    /// "full" and is refused.
    /// </summary>
    internal static void AssertEditionCompatible(string folder,string edition) {
        if(edition!="full" && edition!="host") throw new InvalidOperationException("Edición inválida.");
        bool installed=File.Exists(Path.Combine(folder,"RemoteDeskCpp.exe"));
        // The product key is read from the 64-bit registry view. When the key is missing, both
        // registry flags read as zero.
        using(RegistryKey d=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Covalence\RemoteAccess")) {
            // An identity exists when the agent's config.json is in the common application data
            // folder or PreservedUserEnrollment is 1. Either one alone is enough.
            bool identity=File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"RemoteDeskCpp","Agent","config.json")) || Convert.ToInt32(d==null?0:d.GetValue("PreservedUserEnrollment",0) ?? 0)==1;
            string machine=Convert.ToInt32(d==null?0:d.GetValue("MachineHostEdition",0) ?? 0)==1 ? "host" : "full";
            if(identity && edition!=machine) throw new InvalidOperationException("Este equipo conserva una identidad de otra edición. Se requiere una conversión autorizada; no se modificó su identidad.");
        }
        // The identity check runs even on a fresh install. The marker check below applies only
        // once the agent executable is present.
        if(!installed) return;
        string markerPath=Path.Combine(folder,"RemoteDeskEdition.txt");string old="full";
        // A missing marker means a full install. A reparse point or a file over 16 bytes is
        // refused before reading, so the read cannot follow a link. The content is compared as
        // read, without trimming, so a trailing newline fails the match.
        if(File.Exists(markerPath)) { if((File.GetAttributes(markerPath)&FileAttributes.ReparsePoint)!=0 || new FileInfo(markerPath).Length>16) throw new InvalidOperationException("No se pudo confirmar la edición instalada."); old=File.ReadAllText(markerPath); }
        if(old!=edition) throw new InvalidOperationException("El paquete corresponde a otra edición de Covalence. No se modificó la instalación ni la identidad del equipo.");
    }
    /// <summary>
    /// Creates a new, uniquely named work folder under the shared updates root, owned by
    /// Administrators, with full control for SYSTEM and Administrators only. Purpose is limited to
    /// Broker or Installer, so only two prefixes can be formed.
    /// </summary>
    internal static string ProtectedStaging(string purpose) {
        if(purpose!="Broker" && purpose!="Installer") throw new InvalidOperationException("Directorio inválido.");
        string root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"RemoteDeskCppUpdates");
        var system=new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null);var admins=new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null);
        // SetAccessRuleProtection(true,false) blocks inheritance and drops inherited rules. Only
        // the two rules added below then apply, to the folder and, through the inheritance flags,
        // to everything created inside it.
        var security=new DirectorySecurity();security.SetAccessRuleProtection(true,false);security.SetOwner(admins);
        foreach(var sid in new[]{system,admins}) security.AddAccessRule(new FileSystemAccessRule(sid,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
        if(Directory.Exists(root)) {
            // An existing root is checked before its ACL is replaced. A reparse point is refused
            // so the ACL change cannot land on a link target.
            if((File.GetAttributes(root)&FileAttributes.ReparsePoint)!=0) throw new InvalidOperationException("Directorio de actualización inseguro.");
            var owner=Directory.GetAccessControl(root).GetOwner(typeof(SecurityIdentifier));
            // The owner must be SYSTEM or Administrators. An owner equal to the current user is
            // accepted only when that user runs as an administrator.
            if(!owner.Equals(system) && !owner.Equals(admins)) { var current=WindowsIdentity.GetCurrent(); if(!new WindowsPrincipal(current).IsInRole(WindowsBuiltInRole.Administrator) || !owner.Equals(current.User)) throw new InvalidOperationException("Propietario inesperado del directorio de actualización."); }
            // The ACL is rewritten on every call, so rules added to the root since the last run
            // are removed.
            Directory.SetAccessControl(root,security);
        } else Directory.CreateDirectory(root,security);
        // The Guid in N format gives 32 hex digits without dashes, for example Installer- followed
        // by 32 hex digits. The work folder is given the same ACL directly rather than relying on
        // inheritance.
        string work=Path.Combine(root,purpose+"-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(work,security);return work;
    }
    internal static void ValidateInstallFolder(string folder) {
        string programs=Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)).TrimEnd('\\')+"\\";
        // The folder must be a direct child of Program Files. With Program Files at C:\Program
        // Files, C:\Program Files\Agent passes, while C:\Program Files\A\B and C:\Program Files
        // itself fail. The prefix keeps its trailing backslash so a sibling such as C:\Program
        // FilesX does not match.
        if(!folder.StartsWith(programs,StringComparison.OrdinalIgnoreCase) || folder.Length<=programs.Length || !string.Equals(Path.GetDirectoryName(folder),programs.TrimEnd('\\'),StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("El servicio debe instalarse dentro de Archivos de programa, en una carpeta protegida por Windows.");
        // Walks from the folder up to Program Files itself (length programs.Length-1, with no
        // trailing backslash) and refuses any existing level that is a reparse point. Levels that
        // do not exist yet are skipped.
        for(string p=folder;p!=null&&p.Length>=programs.Length-1;p=Path.GetDirectoryName(p)) if(Directory.Exists(p)&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0) throw new InvalidOperationException("La carpeta de instalación no puede contener enlaces o redirecciones.");
    }
    /// <summary>
    /// Validates the folder first, then builds a protected ACL: owner Administrators, full control
    /// for SYSTEM and Administrators, and read and execute for Users. All rules propagate to child
    /// folders and files.
    /// </summary>
    internal static void SecureInstallDirectory(string folder) {
        ValidateInstallFolder(folder);
        var s=new DirectorySecurity();s.SetAccessRuleProtection(true,false);var admins=new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null);s.SetOwner(admins);
        foreach(var entry in new[]{WellKnownSidType.LocalSystemSid,WellKnownSidType.BuiltinAdministratorsSid,WellKnownSidType.BuiltinUsersSid}) {
            var sid=new SecurityIdentifier(entry,null);s.AddAccessRule(new FileSystemAccessRule(sid,entry==WellKnownSidType.BuiltinUsersSid?FileSystemRights.ReadAndExecute:FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));}
        // An existing folder has its ACL replaced in place; otherwise the folder is created with
        // it.
        if(Directory.Exists(folder)) Directory.SetAccessControl(folder,s);else Directory.CreateDirectory(folder,s);
    }
    /// <summary>
    /// Deletes first because Copy is called with overwrite false, which throws when the destination
    /// exists.
    /// </summary>
    internal static void ReplaceInstalledFile(string source,string destination) {
        if(File.Exists(destination)) File.Delete(destination);
        File.Copy(source,destination,false);
    }
    internal static string ReadAuthorizationFile(string path) {
        // Rejects files over 4096 bytes, checked on the open stream before reading, which matches
        // the release envelope limit in ReleaseAuthorization.Read. The strict UTF-8 decoder throws
        // on invalid bytes instead of substituting characters.
        using(var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)) { if(input.Length>4096) throw new InvalidOperationException("Autorización fuera de límite."); using(var r=new StreamReader(input,new UTF8Encoding(false,true))) return r.ReadToEnd(); }
    }
    /// <summary>
    /// Trims, upper-cases, requires B plus one to eight digits, and returns the number. Example: "
    /// b253 " returns 253 and B0 returns 0. Eight digits always fit in an int.
    /// </summary>
    internal static int Build(string version) {
        version=version.Trim().ToUpperInvariant();int b;
        if(!Regex.IsMatch(version,"^B[0-9]{1,8}$") || !int.TryParse(version.Substring(1),NumberStyles.None,CultureInfo.InvariantCulture,out b)) throw new InvalidOperationException("La versión debe tener formato B seguido de un número.");
        return b;
    }
    /// <summary>
    /// Returns the highest build among the version marker, the agent's ProductVersion and the
    /// uninstall entry's DisplayVersion, written as B plus the number. The marker and the
    /// executable must exist. The other two sources count only when non-empty, and a present value
    /// that is not in B form throws through Build. Example: marker B250 and ProductVersion B253
    /// give B253.
    /// </summary>
    internal static string InstalledVersion(string folder) {
        string marker=Path.Combine(folder,"RemoteDeskVersion.txt");
        if(!File.Exists(marker)) throw new InvalidOperationException("No se pudo determinar la versión instalada. Reinstalá el cliente actualizado.");
        int b=Build(File.ReadAllText(marker));
        string agent=Path.Combine(folder,"RemoteDeskCpp.exe");
        if(!File.Exists(agent)) throw new InvalidOperationException("No se encontró el cliente instalado.");
        string product=System.Diagnostics.FileVersionInfo.GetVersionInfo(agent).ProductVersion ?? "";
        if(product.Length>0) b=Math.Max(b,Build(product));
        using(RegistryKey k=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64).OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\RemoteDeskCpp")) {
            // The uninstall entry counts only when its InstallLocation matches this folder,
            // ignoring case, after trailing backslashes are trimmed. A missing InstallLocation is
            // replaced by the full path of ".".
            if(k!=null && string.Equals(Path.GetFullPath(Convert.ToString(k.GetValue("InstallLocation","."))).TrimEnd('\\'),Path.GetFullPath(folder).TrimEnd('\\'),StringComparison.OrdinalIgnoreCase)) { string version=Convert.ToString(k.GetValue("DisplayVersion"))??""; if(version.Length>0) b=Math.Max(b,Build(version)); }
        }
        return "B"+b.ToString(CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Returns 64 lowercase hex digits without separators, which is the form ReleaseAuthorization
    /// compares with ordinal equality.
    /// </summary>
    internal static string Sha256(string path) {
        using(SHA256 sha=SHA256.Create()) using(FileStream stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();
    }
    /// <summary>
    /// Checks the candidate's Authenticode signature, then requires its signing certificate to
    /// carry the same public key as the reference file's certificate. Only the candidate goes
    /// through WinVerifyTrust here.
    /// </summary>
    internal static void VerifyPublisher(string candidate,string reference) {
        if(!VerifyAuthenticode(candidate)) throw new InvalidOperationException("La firma del paquete no es válida para Windows.");
        using(var expected=new System.Security.Cryptography.X509Certificates.X509Certificate2(System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(reference)))
        using(var actual=new System.Security.Cryptography.X509Certificates.X509Certificate2(System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(candidate))) {
            if(!string.Equals(expected.GetPublicKeyString(),actual.GetPublicKeyString(),StringComparison.Ordinal)) throw new InvalidOperationException("La actualización tiene una clave de editor diferente. Requiere una instalación manual.");
        }
    }
    /// <summary>
    /// Checks the Authenticode signature, then hashes the signing certificate's public key bytes
    /// with SHA-256. The lowercase hex result must equal expected exactly, so an uppercase expected
    /// value never matches.
    /// </summary>
    internal static void VerifyPublisherHash(string candidate,string expected) {
        if(!VerifyAuthenticode(candidate)) throw new InvalidOperationException("La firma del editor no es válida para Windows.");
        using(var cert=new System.Security.Cryptography.X509Certificates.X509Certificate2(System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(candidate)))
        using(var sha=SHA256.Create()) {
            var actual=BitConverter.ToString(sha.ComputeHash(cert.GetPublicKey())).Replace("-","").ToLowerInvariant();
            if(!string.Equals(actual,expected,StringComparison.Ordinal)) throw new InvalidOperationException("El editor del archivo no es el autorizado por la firma de publicación.");
        }
    }
    /// <summary>
    /// Finds the single cabinet embedded in the package and copies it to the inspection folder. It
    /// then extracts only the version marker with expand.exe from the system folder and returns the
    /// marker's build. Both temporary files are deleted in the finally block whether or not this
    /// succeeds.
    /// </summary>
    internal static string PackageVersion(string package,string inspectionFolder) {
        byte[] buffer=File.ReadAllBytes(package);int start=-1,length=0;
        // Stops 36 bytes before the end so that every header field read below lies inside the
        // buffer.
        for(int i=0;i<=buffer.Length-36;i++) {
            if(buffer[i]==0x4D&&buffer[i+1]==0x53&&buffer[i+2]==0x43&&buffer[i+3]==0x46) {
                // Reads the declared total size at offset 8 and the value at offset 16, named
                // folders.
                uint size=BitConverter.ToUInt32(buffer,i+8),folders=BitConverter.ToUInt32(buffer,i+16);
                // A match counts only if the bytes at offsets 24 and 25 equal 3 and 1 and the
                // value at offset 4 is zero. The size must also be between 36 and MaxPackageBytes
                // and fit in the rest of the buffer, and folders must lie inside that size. Other
                // matches are treated as ordinary data and skipped.
                if(buffer[i+24]==3 && buffer[i+25]==1 && size>=36 && size<=MaxPackageBytes && i+size<=buffer.Length && folders>=36 && folders<size && BitConverter.ToUInt32(buffer,i+4)==0) {
                    // A second valid header after the first throws. After a match the index jumps
                    // past the whole cabinet (the loop adds the final 1), so bytes inside it are
                    // not examined. The checked cast works on a size already capped at
                    // MaxPackageBytes.
                    if(start>=0) throw new InvalidOperationException("El paquete contiene más de un gabinete de instalación.");start=i;length=checked((int)size);i+=length-1;
                }
            }
        }
        if(start<0) throw new InvalidOperationException("El paquete no contiene el gabinete de RemoteDesk.");
        string inner=Path.Combine(inspectionFolder,"version.cab");string marker=Path.Combine(inspectionFolder,"RemoteDeskVersion.txt");
        try {
            using(FileStream output=File.Create(inner)) output.Write(buffer,start,length);
            string expand=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"expand.exe");
            // The paths are quoted so that spaces survive. -F limits extraction to the version
            // marker, which is written into the inspection folder.
            using(var p=System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(expand,"\""+inner+"\" -F:RemoteDeskVersion.txt \""+inspectionFolder+"\""){UseShellExecute=false,CreateNoWindow=true})) {
                // Waits up to 30 seconds. On a timeout or a failed start, the process is killed
                // when possible and the method throws.
                if(p==null || !p.WaitForExit(30000)) { try { if(p!=null)p.Kill(); } catch {} throw new InvalidOperationException("No se pudo leer la versión del paquete a tiempo."); }
                // The marker is accepted only after a zero exit code, and only if it exists and is
                // at most 32 bytes long.
                if(p.ExitCode!=0 || !File.Exists(marker) || new FileInfo(marker).Length>32) throw new InvalidOperationException("El paquete no incluye una versión válida.");
                return "B"+Build(File.ReadAllText(marker)).ToString(CultureInfo.InvariantCulture);
            }
        } finally { try{File.Delete(inner);}catch{} try{File.Delete(marker);}catch{} }
    }
    /// <summary>
    /// Returns true only when WinVerifyTrust reports zero for the file passed in Path.
    /// </summary>
    static bool VerifyAuthenticode(string path) {
        var action=new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
        // The path string is marshalled into unmanaged memory. The outer finally frees the string
        // with DestroyStructure and then the block itself, in that order.
        var file=new TrustFile{Size=(uint)Marshal.SizeOf<TrustFile>(),Path=path};
        IntPtr fileInfo=Marshal.AllocHGlobal(Marshal.SizeOf<TrustFile>());
        try {
            Marshal.StructureToPtr(file,fileInfo,false);
            var data=new TrustData{Size=(uint)Marshal.SizeOf<TrustData>(),UiChoice=2,UnionChoice=1,File=fileInfo,Revocation=1,Flags=0x2080,StateAction=1};
            // The finally block repeats the call with StateAction 2 so that the state the first
            // call stored in data.State is released even when verification fails. Its result is
            // ignored.
            try { return WinVerifyTrust(IntPtr.Zero,ref action,ref data)==0; }
            finally { data.StateAction=2; WinVerifyTrust(IntPtr.Zero,ref action,ref data); }
        } finally { Marshal.DestroyStructure<TrustFile>(fileInfo); Marshal.FreeHGlobal(fileInfo); }
    }
}

/// <summary>
/// A frame is a 4-byte length in the machine's byte order followed by 1 to 16 KiB of UTF-8.
/// Example: on a little-endian machine, "ok" is sent as 02 00 00 00 followed by 6F 6B.
/// </summary>
internal static class BoundedPipeFrame {
    internal const int MaxBytes=16*1024;
    /// <summary>
    /// One stopwatch covers both the length read and the body read, so timeout bounds the whole
    /// message rather than each read. A length below 1 or above MaxBytes throws before any buffer
    /// of that size is allocated.
    /// </summary>
    internal static string Read(System.IO.Pipes.PipeStream pipe,int timeout=5000) { if(timeout<=0) throw new ArgumentOutOfRangeException("timeout"); var clock=System.Diagnostics.Stopwatch.StartNew(); int n=BitConverter.ToInt32(ReadBytes(pipe,4,clock,timeout),0); if(n<1||n>MaxBytes) throw new InvalidDataException("Mensaje del actualizador fuera de límite.");return Utf8.GetString(ReadBytes(pipe,n,clock,timeout)); }
    static byte[] ReadBytes(System.IO.Pipes.PipeStream pipe,int size,System.Diagnostics.Stopwatch clock,int timeout) {
        byte[] result=new byte[size];int offset=0;
        // Pipe reads can return fewer bytes than requested, so the loop continues until size bytes
        // have arrived. A zero-byte read means the other end closed, and it throws
        // EndOfStreamException.
        while(offset<size) { var task=pipe.ReadAsync(result,offset,size-offset);Wait(pipe,task,clock,timeout);int read=task.GetAwaiter().GetResult();if(read==0) throw new EndOfStreamException("El actualizador cerró la comunicación.");offset+=read; }
        return result;
    }
    /// <summary>
    /// The encoded length is checked before anything is written, so an empty or oversized value
    /// sends nothing. The length and the body share one deadline.
    /// </summary>
    internal static void Write(System.IO.Pipes.PipeStream pipe,string value,int timeout=5000) { if(timeout<=0) throw new ArgumentOutOfRangeException("timeout");byte[] data=Utf8.GetBytes(value);if(data.Length<1||data.Length>MaxBytes) throw new InvalidDataException("Mensaje del actualizador fuera de límite.");byte[] size=BitConverter.GetBytes(data.Length);var clock=System.Diagnostics.Stopwatch.StartNew();Wait(pipe,pipe.WriteAsync(size,0,size.Length),clock,timeout);Wait(pipe,pipe.WriteAsync(data,0,data.Length),clock,timeout); }
    /// <summary>
    /// The remaining time is the timeout minus the time already spent. If that time is used up or
    /// the operation is still pending, the pipe is disposed and TimeoutException is thrown.
    /// Otherwise GetResult rethrows any failure of the operation itself.
    /// </summary>
    static void Wait(System.IO.Pipes.PipeStream pipe,System.Threading.Tasks.Task operation,System.Diagnostics.Stopwatch clock,int timeout) { long remaining=timeout-clock.ElapsedMilliseconds;if(remaining<=0 || !operation.Wait((int)remaining)) { pipe.Dispose();throw new TimeoutException("Se agotó el tiempo de comunicación con el actualizador."); }operation.GetAwaiter().GetResult(); }
    /// <summary>
    /// No BOM, and throwOnInvalidBytes set to true, so a malformed frame throws rather than
    /// decoding with replacement characters.
    /// </summary>
    static readonly UTF8Encoding Utf8=new UTF8Encoding(false,true);
}

/// <summary>
/// The constructor is private, so every instance comes from Read, after the signature and fields
/// have passed.
/// </summary>
internal sealed class ReleaseAuthorization {
    /// <summary>
    /// Caps the JSON text length and nesting depth for the envelope, the trust root and the
    /// payload.
    /// </summary>
    static readonly System.Web.Script.Serialization.JavaScriptSerializer Json=new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=65536,RecursionLimit=12};
    readonly Dictionary<string,object> data;
    internal string Version{get{return Text(data,"version");}}
    internal string Hash{get{return Text(data,"sha256");}}
    internal long Size{get{return Number(data,"sizeBytes");}}
    internal string PublisherHash{get{return Text(data,"publisherKeySha256");}}
    /// <summary>
    /// A payload without an edition means full; when an edition is present, Read allows only host.
    /// </summary>
    internal string Edition{get{return data.ContainsKey("edition")?Text(data,"edition"):"full";}}
    ReleaseAuthorization(Dictionary<string,object> value) { data=value; }
    /// <summary>
    /// Checks in this order: envelope size and shape, signature length, trust root, key id, an RSA
    /// SHA-256 signature over the raw payload bytes, the payload's fields, and then its dates.
    /// Purpose release allows a smaller envelope and one fewer payload field than other purposes.
    /// </summary>
    internal static ReleaseAuthorization Read(string envelope,string purpose="release") {
        // The envelope may be 128 to 4096 characters for release and up to 65536 characters
        // otherwise.
        if(envelope.Length<128 || envelope.Length>(purpose=="release"?4096:65536)) Fail(); var wrapper=Object(envelope);
        if(Number(wrapper,"schema")!=1 || wrapper.Count!=4) Fail();
        byte[] payload=Convert.FromBase64String(Text(wrapper,"payload")),signature=Convert.FromBase64String(Text(wrapper,"signature"));
        // 384 bytes is the signature length for a 3072-bit RSA key, the key size enforced below.
        if(payload.Length>48000 || signature.Length!=384) Fail();
        // The trust root is an embedded resource, so the keys come from the assembly and not from
        // the downloaded envelope.
        using(Stream resource=typeof(ReleaseAuthorization).Assembly.GetManifestResourceStream("Covalence.release-trust.json")??throw new InvalidOperationException("Falta la raíz de confianza de publicaciones."))
        using(var root=new StreamReader(resource,new UTF8Encoding(false,true))) {
            var trust=Object(root.ReadToEnd()); if(Number(trust,"schema")!=1 || Text(trust,"product")!="covalence-remote-access") Fail();
            string keyId=Text(wrapper,"keyId");
            // A revoked id fails even if the same id is also listed under keys.
            foreach(object revoked in (System.Collections.IEnumerable)trust["revoked"]) if(Convert.ToString(revoked,CultureInfo.InvariantCulture)==keyId) Fail();
            // The key id must match exactly one key; a duplicated id in the trust root fails.
            Dictionary<string,object> candidate=null; foreach(Dictionary<string,object> key in (System.Collections.IEnumerable)trust["keys"]) if(Text(key,"id")==keyId) { if(candidate!=null) Fail(); candidate=key; }
            if(candidate==null) throw new InvalidOperationException("La publicación no está autorizada por una clave de Covalence conocida.");
            // The key is held only in memory (PersistKeyInCsp false). VerifyData checks a PKCS#1
            // v1.5 signature over the payload bytes exactly as they were sent.
            using(var rsa=new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp=false;rsa.ImportParameters(new RSAParameters{Modulus=Convert.FromBase64String(Text(candidate,"modulus")),Exponent=Convert.FromBase64String(Text(candidate,"exponent"))}); if(rsa.KeySize!=3072 || !rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),signature)) throw new InvalidOperationException("La autorización de publicación tiene una firma inválida."); }
            // The payload is decoded as strict UTF-8. An edition field may only say host, and only
            // for builds 253 or later.
            var data=Object(new UTF8Encoding(false,true).GetString(payload)); bool hasEdition=data.ContainsKey("edition"); if(hasEdition && (Text(data,"edition")!="host" || UpdateSafety.Build(Text(data,"version"))<253)) Fail();
            // For release the payload must have exactly 11 members, the ten checked here plus
            // expiresAt, 12 for other purposes, and one more when edition is present. The version
            // regex forbids a leading zero, and the build must reach the key's minBuild. The size
            // must lie between 4096 bytes and MaxPackageBytes.
            if(data.Count!=(purpose=="release"?11:12)+(hasEdition?1:0) || Number(data,"schema")!=1 || Text(data,"purpose")!=purpose || Text(data,"product")!="covalence-remote-access" || Text(data,"channel")!="stable" || Text(data,"platform")!="windows-x64" || !Regex.IsMatch(Text(data,"version"),"^B[1-9][0-9]{0,7}$") || UpdateSafety.Build(Text(data,"version"))<Number(candidate,"minBuild") || !Regex.IsMatch(Text(data,"sha256"),"^[a-f0-9]{64}$") || !Regex.IsMatch(Text(data,"publisherKeySha256"),"^[a-f0-9]{64}$") || Number(data,"sizeBytes")<4096 || Number(data,"sizeBytes")>UpdateSafety.MaxPackageBytes) Fail();
            DateTime issued=Date(data,"issuedAt"),expires=Date(data,"expiresAt"),now=DateTime.UtcNow;
            // Allows 5 minutes of clock skew on issuedAt. Expiry must be in the future, after
            // issue and no more than 180 days later, and both dates must fall within the key's
            // notBefore to notAfter window. Example: issuedAt 10:00:00Z is accepted once the local
            // UTC clock reads 09:55:00 or later.
            if(issued>now.AddMinutes(5) || expires<=now || expires<=issued || expires>issued.AddDays(180) || issued<Date(candidate,"notBefore") || expires>Date(candidate,"notAfter")) throw new InvalidOperationException("La autorización de publicación venció o su fecha no es válida. Revisá el reloj y descargá una publicación vigente.");
            return new ReleaseAuthorization(data);
        }
    }
    /// <summary>
    /// Compares the length first, so a file of the wrong size is not hashed, then compares the
    /// lowercase SHA-256 hex.
    /// </summary>
    internal void VerifyFile(string path) { if(new FileInfo(path).Length!=Size || UpdateSafety.Sha256(path)!=Hash) throw new InvalidOperationException("El archivo no coincide con la publicación autorizada."); }
    /// <summary>
    /// Checks the signed authorization first, then the file's size and digest, then its
    /// Authenticode signature and publisher key hash.
    /// </summary>
    internal static ReleaseAuthorization VerifyPackage(string path,string envelope) { var release=Read(envelope);release.VerifyFile(path);UpdateSafety.VerifyPublisherHash(path,release.PublisherHash);return release; }
    /// <summary>
    /// Requires the extracted folder to hold exactly the signed inventory. Every listed file must
    /// be present with matching size and digest, the required names must be listed, and the host
    /// rules must hold. Nothing unlisted may be present, and the three executables must be signed
    /// by the authorized publisher key.
    /// </summary>
    internal void VerifyExtractedFiles(string folder) {
        var expected=new HashSet<string>(StringComparer.OrdinalIgnoreCase);int count=0;
        foreach(object item in (System.Collections.IEnumerable)data["files"]) {
            // The inventory is read from the files member; more than 256 entries fail.
            if(++count>256) Fail();var d=(Dictionary<string,object>)item; string name=Text(d,"name");
            // Each entry must have exactly three members. The name must start with a letter or
            // digit, may be up to 128 characters, cannot contain path separators, and must be
            // unique ignoring case, so Path.Combine below stays inside folder.
            if(d.Count!=3 || !Regex.IsMatch(name,"^[A-Za-z0-9][A-Za-z0-9._-]{0,127}$") || !expected.Add(name) || !Regex.IsMatch(Text(d,"sha256"),"^[a-f0-9]{64}$")) Fail();
            string path=Path.Combine(folder,name);
            // Reparse points are refused so that a listed name cannot point elsewhere. Size is
            // compared before hashing.
            if(!File.Exists(path) || (File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0 || new FileInfo(path).Length!=Number(d,"sizeBytes") || UpdateSafety.Sha256(path)!=Text(d,"sha256")) throw new InvalidOperationException("El contenido del instalador no coincide con su inventario firmado: "+name);
        }
        foreach(string required in new[]{"RemoteDeskCpp.exe","RemoteDeskUiAccess.exe","RemoteDeskUpdater.exe","RemoteDeskVersion.txt"}) if(!expected.Contains(required)) Fail();
        // A host payload must list the edition marker, the marker must contain exactly host, and
        // sciter.dll must not be listed.
        if(Edition=="host" && (!expected.Contains("RemoteDeskEdition.txt")||expected.Contains("sciter.dll")||File.ReadAllText(Path.Combine(folder,"RemoteDeskEdition.txt"))!="host")) Fail();
        // Any top-level entry that is not in the inventory fails, as does any directory or reparse
        // point, so the folder holds nothing the signature does not cover.
        foreach(string entry in Directory.EnumerateFileSystemEntries(folder,"*",SearchOption.TopDirectoryOnly))
            if(!expected.Contains(Path.GetFileName(entry)) || (File.GetAttributes(entry)&(FileAttributes.Directory|FileAttributes.ReparsePoint))!=0) Fail();
        // Each of the three executables must have a valid Authenticode signature whose certificate
        // key hashes to the payload's publisherKeySha256.
        foreach(string executable in new[]{"RemoteDeskCpp.exe","RemoteDeskUiAccess.exe","RemoteDeskUpdater.exe"}) UpdateSafety.VerifyPublisherHash(Path.Combine(folder,executable),PublisherHash);
    }
    /// <summary>
    /// Parses JSON and requires an object at the top level; arrays and scalars throw.
    /// </summary>
    static Dictionary<string,object> Object(string value) { var parsed=Json.DeserializeObject(value) as Dictionary<string,object>; if(parsed==null) throw new InvalidOperationException("Autorización de publicación inválida.");return parsed; }
    /// <summary>
    /// Missing or non-string values read as empty text, and the caller's comparisons or regexes
    /// then reject them.
    /// </summary>
    static string Text(Dictionary<string,object> value,string name) { object item;return value.TryGetValue(name,out item) && item is string ?(string)item:""; }
    /// <summary>
    /// Accepts the serializer's int, long or decimal values only when they are whole, non-negative
    /// and within long. The return after Fail exists only to satisfy the compiler. Example: 4096
    /// passes, while 4096.5 and -1 fail.
    /// </summary>
    static long Number(Dictionary<string,object> value,string name) { object item;if(!value.TryGetValue(name,out item) || !(item is int || item is long || item is decimal)) {Fail();return 0;} decimal n=Convert.ToDecimal(item,CultureInfo.InvariantCulture);if(n!=decimal.Truncate(n)||n<0||n>long.MaxValue)Fail();return (long)n; }
    /// <summary>
    /// Requires yyyy-MM-ddTHH:mm:ss with a literal Z and returns the time as UTC. Fractional
    /// seconds and offsets fail.
    /// </summary>
    static DateTime Date(Dictionary<string,object> value,string name) { DateTime parsed;if(!DateTime.TryParseExact(Text(value,name),"yyyy-MM-dd'T'HH:mm:ss'Z'",CultureInfo.InvariantCulture,DateTimeStyles.AdjustToUniversal|DateTimeStyles.AssumeUniversal,out parsed))Fail();return parsed; }
    static void Fail() { throw new InvalidOperationException("La autorización de publicación no tiene un formato o alcance válido."); }
}
}
