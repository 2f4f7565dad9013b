/*
 * Registers the messenger's components for the current user and removes them again. Register first
 * loads four native DLLs from the Contacts-Test folder and calls each one's DllRegisterServer
 * while HKEY_CLASSES_ROOT is redirected to the user's own Software\Classes key. It then writes the
 * Contacts local server and the managed WinkControl class into both the 64-bit and WOW6432Node
 * views. Shortcuts adds Start menu and desktop links through the WScript.Shell COM object.
 * RemoveOwned reverses this by deleting every CLSID whose server path lies under the install root,
 * plus the ProgId, AppID, shortcuts and uninstall entry.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
internal static class InstallSupport
{
 /// <summary>
 /// CLSID of the Contacts out-of-process server, linked to App through its AppID value.
 /// </summary>
 private const string Contact="{380689D0-AFAA-47E6-B80E-A33436FE314B}";
 /// <summary>
 /// CLSID of the managed WinkControl; RemoveOwned also compares the ProgId's CLSID against it.
 /// </summary>
 private const string Wink="{2AAAF269-D2D6-45E9-A314-44770A5F054E}";
 private const string App="{774BECA1-8DA2-4471-95F5-C45407B37B94}";
 [DllImport("advapi32.dll")] private static extern int RegOverridePredefKey(IntPtr key,IntPtr replacement);
 [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] private static extern IntPtr LoadLibrary(string path);
 [DllImport("kernel32.dll",CharSet=CharSet.Ansi)] private static extern IntPtr GetProcAddress(IntPtr h,string name);
 [DllImport("kernel32.dll")] private static extern bool FreeLibrary(IntPtr h);
 [DllImport("kernel32.dll",CharSet=CharSet.Unicode)] private static extern bool SetDllDirectory(string p);
 /// <summary>
 /// Signature of DllRegisterServer: takes no arguments and returns an HRESULT, where a negative
 /// value means failure.
 /// </summary>
 [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int RegisterDll();
 /// <summary>
 /// CreateSubKey opens the path or creates it if missing; an empty name writes the key's default
 /// value as REG_SZ.
 /// </summary>
 private static void Set(RegistryKey baseKey,string path,string name,string value)
 { using(RegistryKey k=baseKey.CreateSubKey(path)){k.SetValue(name,value,RegistryValueKind.String);} }
 public static void Register(string root)
 {
  string dir=Path.Combine(root,"Contacts-Test");
  // Lets the DLLs loaded below find their dependencies in the same folder; the finally block
  // resets it with null.
  SetDllDirectory(dir);
  // COM classes and the Contacts service are always per-user; keep HKLM intact.
  using(RegistryKey hive=RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,RegistryView.Registry32))
  using(RegistryKey key=hive.CreateSubKey(@"Software\Classes"))
  {
   // 0x80000000 is the predefined HKEY_CLASSES_ROOT handle, so HKCR writes made by the DLLs'
   // self-registration land in this per-user 32-bit key.
   if(RegOverridePredefKey(new IntPtr(unchecked((int)0x80000000)),key.Handle.DangerousGetHandle())!=0)
    throw new IOException("Enregistrement utilisateur impossible.");
   // The finally undoes the override and the DLL directory even if a DLL fails, so later registry
   // access in the process sees the real HKCR.
   try{
   // The first failing DLL stops the loop, and any DLLs after it stay unregistered.
   foreach(string n in new[]{"conproxy.dll","consync.dll","lmcdata.dll","abssm.dll"})
   {
    // The error code is read straight after LoadLibrary, which is why its import sets
    // SetLastError.
    IntPtr module=LoadLibrary(Path.Combine(dir,n)); if(module==IntPtr.Zero) throw new IOException(n+" : chargement impossible ("+Marshal.GetLastWin32Error()+").");
    try{ IntPtr proc=GetProcAddress(module,"DllRegisterServer"); if(proc==IntPtr.Zero) throw new IOException(n+" : enregistrement absent.");
    // ThrowExceptionForHR turns a negative HRESULT into the matching managed exception; the module
    // is freed either way.
    int r=((RegisterDll)Marshal.GetDelegateForFunctionPointer(proc,typeof(RegisterDll))).Invoke(); if(r<0) Marshal.ThrowExceptionForHR(r);
    } finally { FreeLibrary(module); }
   }
   } finally { RegOverridePredefKey(new IntPtr(unchecked((int)0x80000000)),IntPtr.Zero); SetDllDirectory(null); }
  }
  string winkPath=Path.Combine(root,@"WinkControl-Overlay-InteropFix\LorbeVan.WinkControl.dll");
  string asmName=AssemblyName.GetAssemblyName(winkPath).FullName;
  string version=AssemblyName.GetAssemblyName(winkPath).Version.ToString();
  // Opened in the 64-bit view so that the explicit WOW6432Node path reaches the 32-bit registry;
  // every entry below is written to both views.
  using(RegistryKey k=RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,RegistryView.Registry64))
  foreach(string view in new[]{@"Software\Classes\",@"Software\Classes\WOW6432Node\"})
  {
   string c=view+@"CLSID\"+Contact;
   Set(k,c,"AppID",App);
   // The default value quotes the exe path so spaces in root survive, while ServerExecutable keeps
   // it unquoted; RemoveOwned strips a leading quote before comparing.
   Set(k,c+@"\LocalServer32","",@""""+Path.Combine(dir,"wlcomm.exe")+@"""");
   Set(k,c+@"\LocalServer32","ServerExecutable",Path.Combine(dir,"wlcomm.exe"));
   Set(k,view+@"AppID\"+App,"","LorbeVan Contacts");
   string w=view+@"CLSID\"+Wink;
   Set(k,w,"","LorbeVan WinkControl");
   // An empty Control subkey; only its existence is needed.
   using(k.CreateSubKey(w+@"\Control")){}
   Set(k,w+@"\ProgId","","LorbeVan.WinkControlOverlay");
   // Identical values go under InprocServer32 and under a subkey named after the assembly version;
   // CodeBase is a file URI, which is why RemoveOwned also compares against the URI form of root.
   foreach(string ip in new[]{w+@"\InprocServer32",w+@"\InprocServer32\"+version})
   { Set(k,ip,"","mscoree.dll"); Set(k,ip,"ThreadingModel","Both"); Set(k,ip,"Class","LorbeVan.Winks.WinkControl");
    Set(k,ip,"Assembly",asmName); Set(k,ip,"RuntimeVersion","v4.0.30319"); Set(k,ip,"CodeBase",new Uri(winkPath).AbsoluteUri); }
   Set(k,view+@"LorbeVan.WinkControlOverlay\CLSID","",Wink);
  }
 }
 public static void Shortcuts(string root)
 {
  string dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"LorbeVan");
  Directory.CreateDirectory(dir); CreateLink(Path.Combine(dir,"LorbeVan Messenger.lnk"),root);
  CreateLink(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
             "LorbeVan Messenger.lnk"),root);
 }
 /// <summary>
 /// Late-bound through dynamic so no interop assembly is needed; both COM objects are released
 /// after Save.
 /// </summary>
 private static void CreateLink(string path,string root)
 { dynamic shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
   dynamic link=shell.CreateShortcut(path);
   link.TargetPath=Path.Combine(root,"LorbeVanMessenger.exe");
   link.WorkingDirectory=root;
   link.Description="LorbeVan Messenger";
   link.IconLocation=Path.Combine(root, @"Messenger-LorbeVan\msnmsgr.exe");
   link.Save(); Marshal.FinalReleaseComObject(link); Marshal.FinalReleaseComObject(shell); }
 public static void RemoveOwned(string root)
 {
  string rootPrefix=root.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
  string rootPrefixUrl=new Uri(rootPrefix).AbsoluteUri;
  using(RegistryKey hive=RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,RegistryView.Registry64))
   foreach(string view in new[]{@"Software\Classes\",@"Software\Classes\WOW6432Node\"})
   {
    using(RegistryKey cls=hive.OpenSubKey(view+"CLSID",true))
    {
     if(cls!=null)
      foreach(string clsid in cls.GetSubKeyNames())
      {
       bool belongs=false;
       foreach(string serverKey in new[]{@"\LocalServer32",@"\InprocServer32"})
       using(RegistryKey server=cls.OpenSubKey(clsid+serverKey))
       {
        if(server!=null) foreach(string value in new[]{"","CodeBase","ServerExecutable"})
        {
         // A missing value converts to an empty string, which matches neither prefix.
         string path=Convert.ToString(server.GetValue(value));
         if(path.TrimStart('"').StartsWith(rootPrefix,StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(rootPrefixUrl,StringComparison.OrdinalIgnoreCase)) belongs=true;
        }
       }
       // GetSubKeyNames returned an array, so deleting keys inside the loop does not disturb the
       // iteration.
       if(belongs) cls.DeleteSubKeyTree(clsid,false);
      }
    }
    // The ProgId is deleted only while it still maps to Wink.
    using(RegistryKey progId=hive.OpenSubKey(view+@"LorbeVan.WinkControlOverlay\CLSID"))
     if(progId!=null && Convert.ToString(progId.GetValue(""))==Wink)
      hive.DeleteSubKeyTree(view+@"LorbeVan.WinkControlOverlay",false);
    hive.DeleteSubKeyTree(view+@"AppID\"+App,false);
   }
  foreach(string file in new[]{
   Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
     "LorbeVan Messenger.lnk"),
   Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),
     @"LorbeVan\LorbeVan Messenger.lnk")})
  { try { File.Delete(file); } catch {} }
  // The false argument makes a missing uninstall key a no-op, as with the other deletions here.
  Registry.CurrentUser.DeleteSubKeyTree(
    @"Software\Microsoft\Windows\CurrentVersion\Uninstall\LorbeVanMessenger",false);
 }
}
