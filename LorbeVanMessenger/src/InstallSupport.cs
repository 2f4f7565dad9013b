using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
internal static class InstallSupport {
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]private delegate int RegisterDll();
    const string Contact="{380689D0-AFAA-47E6-B80E-A33436FE314B}", Wink="{2AAAF269-D2D6-45E9-A314-44770A5F054E}", App="{774BECA1-8DA2-4471-95F5-C45407B37B94}";
    [DllImport("advapi32.dll")]static extern int RegOverridePredefKey(nint key, nint replacement);
    [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)]static extern nint LoadLibrary(string path);
    [DllImport("kernel32.dll",CharSet=CharSet.Ansi)]static extern nint GetProcAddress(nint h,string name);
    [DllImport("kernel32.dll")]static extern bool FreeLibrary(nint h);
    [DllImport("kernel32.dll",CharSet=CharSet.Unicode)]static extern bool SetDllDirectory(string p);
    static void Set(RegistryKey baseKey,string path,string name,string value){using(RegistryKey k=baseKey.CreateSubKey(path))k.SetValue(name,value,RegistryValueKind.String);}
    public static void Register(string root){
        string apps=Path.Combine(root,"Contacts-Test"); SetDllDirectory(apps);
        using(RegistryKey hk=RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,RegistryView.Registry32))
        using(RegistryKey cls=hk.CreateSubKey(@"Software\Classes")){
            if(RegOverridePredefKey(new IntPtr(unchecked((int)0x80000000)),cls.Handle.DangerousGetHandle())!=0)throw new IOException("Enregistrement utilisateur impossible.");
            try{foreach(string m in new[]{"conproxy.dll","consync.dll","lmcdata.dll","abssm.dll"}){
                nint module=LoadLibrary(Path.Combine(apps,m)); if(module==IntPtr.Zero)throw new IOException(m+" : chargement impossible ("+Marshal.GetLastWin32Error()+")."); try{
                nint proc=GetProcAddress(module,"DllRegisterServer"); if(proc==IntPtr.Zero)throw new IOException(m+" : enregistrement absent.");
                var register=(RegisterDll)Marshal.GetDelegateForFunctionPointer(proc,typeof(RegisterDll)); int result=register(); if(result<0)Marshal.ThrowExceptionForHR(result);
                }finally{FreeLibrary(module);}
            }}finally{RegOverridePredefKey(new IntPtr(unchecked((int)0x80000000)),IntPtr.Zero);SetDllDirectory(null);}
        }
        string assemblyPath=Path.Combine(root,@"WinkControl-Overlay-InteropFix\LorbeVan.WinkControl.dll");
        string fullName=System.Reflection.AssemblyName.GetAssemblyName(assemblyPath).FullName;string version=System.Reflection.AssemblyName.GetAssemblyName(assemblyPath).Version.ToString();
        using(RegistryKey hk=RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,RegistryView.Registry64))
        foreach(string view in new[]{@"Software\Classes\",@"Software\Classes\WOW6432Node\"}){
            string contact=view+@"CLSID\"+Contact;
            Set(hk,contact,"AppID",App);Set(hk,contact+@"\LocalServer32","","\""+Path.Combine(apps,"wlcomm.exe")+"\"");Set(hk,contact+@"\LocalServer32","ServerExecutable",Path.Combine(apps,"wlcomm.exe"));
            Set(hk,view+@"AppID\"+App,"","LorbeVan Contacts");
            string win=view+@"CLSID\"+Wink;Set(hk,win,"","LorbeVan WinkControl");using(RegistryKey control=hk.CreateSubKey(win+@"\Control")){}Set(hk,win+@"\ProgId","","LorbeVan.WinkControlOverlay");foreach(string key in new[]{win+@"\InprocServer32",win+@"\InprocServer32\"+version}){
                Set(hk,key,"","mscoree.dll");Set(hk,key,"ThreadingModel","Both");Set(hk,key,"Class","LorbeVan.Winks.WinkControl");Set(hk,key,"Assembly",fullName);Set(hk,key,"RuntimeVersion","v4.0.30319");Set(hk,key,"CodeBase",new Uri(assemblyPath).AbsoluteUri);}
            Set(hk,view+@"LorbeVan.WinkControlOverlay\CLSID","",Wink);
        }
    }
    public static void Shortcuts(string root){
        string start=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"LorbeVan");Directory.CreateDirectory(start);
        CreateLink(Path.Combine(start,"LorbeVan Messenger.lnk"),root);CreateLink(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"LorbeVan Messenger.lnk"),root);
    }
    static void CreateLink(string path,string root){
        dynamic shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));dynamic link=shell.CreateShortcut(path);
        link.TargetPath=Path.Combine(root,"MiveTra.exe");link.WorkingDirectory=root;link.Description="LorbeVan Messenger";link.IconLocation=Path.Combine(root,@"Messenger-LorbeVan\msnmsgr.exe");link.Save();
        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
    }
    public static void RemoveOwned(string root){
        string normalizedRoot=root.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        string normalizedUri=new Uri(normalizedRoot).AbsoluteUri;
        using(RegistryKey hk=RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,RegistryView.Registry64))foreach(string view in new[]{@"Software\Classes\",@"Software\Classes\WOW6432Node\"}) {
            using(RegistryKey clsid=hk.OpenSubKey(view+"CLSID",true)){
                if(clsid!=null)foreach(string id in clsid.GetSubKeyNames()){
                    bool owned=false;
                    foreach(string suffix in new[]{@"\LocalServer32",@"\InprocServer32"})using(RegistryKey child=clsid.OpenSubKey(id+suffix)){
                        if(child!=null)foreach(string value in new[]{"","CodeBase","ServerExecutable"}){
                            string candidate=Convert.ToString(child.GetValue(value));
                            if(candidate.TrimStart('"').StartsWith(normalizedRoot,StringComparison.OrdinalIgnoreCase)||candidate.StartsWith(normalizedUri,StringComparison.OrdinalIgnoreCase))owned=true;
                        }
                    }
                    if(owned)clsid.DeleteSubKeyTree(id,false);
                }
            }
            using(RegistryKey wink=hk.OpenSubKey(view+@"LorbeVan.WinkControlOverlay\CLSID")){
                if(wink!=null&&Convert.ToString(wink.GetValue(""))==Wink)hk.DeleteSubKeyTree(view+@"LorbeVan.WinkControlOverlay",false);
            }
            hk.DeleteSubKeyTree(view+@"AppID\"+App,false);
        }
        foreach(string link in new[]{Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"LorbeVan Messenger.lnk"),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),@"LorbeVan\LorbeVan Messenger.lnk")})
            try { File.Delete(link); } catch { }
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\MiveTra",false);
    }
}
