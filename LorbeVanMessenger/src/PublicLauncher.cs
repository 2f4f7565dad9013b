using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal class PublicLauncher
{
  [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr h);
  [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int c);
  private static string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorbeVan");
  private static bool Port(int port) {
    try { using (TcpClient client = new TcpClient()) { IAsyncResult r = client.BeginConnect(IPAddress.Loopback, port, null, null); if (!r.AsyncWaitHandle.WaitOne(300)) return false; client.EndConnect(r); return true; } } catch { return false; }
  }
  private static void Start(string relative, string args = "") {
    string path = Path.Combine(Root, relative);
    if (!File.Exists(path)) return;
    ProcessStartInfo pi = new ProcessStartInfo(path, args); pi.WorkingDirectory = Path.GetDirectoryName(path); pi.UseShellExecute = false; pi.CreateNoWindow = true; Process.Start(pi);
  }
  private static void Remove() {
    if (!File.Exists(Path.Combine(Root, "distribution.json"))) throw new IOException("Cette installation ne peut pas être désinstallée par cet outil.");
    foreach (Process p in Process.GetProcesses()) {
      try { if (p.Id != Process.GetCurrentProcess().Id && p.MainModule.FileName.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) { p.Kill(); p.WaitForExit(3000); } } catch {}
    }
    InstallSupport.RemoveOwned(Root);
    JavaScriptSerializer serializer = new JavaScriptSerializer();
    Dictionary<string,string> manifest = serializer.Deserialize<Dictionary<string,string>>(File.ReadAllText(Path.Combine(Root, "manifest.json")));
    foreach (string relative in manifest.Keys) {
      string path = Path.GetFullPath(Path.Combine(Root, relative));
      if (path.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) { try { File.Delete(path); } catch {} }
    }
    try { File.Delete(Path.Combine(Root, "manifest.json")); File.Delete(Path.Combine(Root, "distribution.json")); } catch {}
    MessageBox.Show("LorbeVan Messenger est désinstallé. Les données de votre compte ont été conservées.", "LorbeVan");
  }
  [STAThread]
  private static void Main(string[] args) {
    Application.EnableVisualStyles();
    try {
      if (args.Length > 0 && args[0] == "--remove") { Remove(); return; }
      if (args.Length > 0 && args[0] == "--uninstall") {
        if (MessageBox.Show("Désinstaller LorbeVan Messenger et fermer ses fenêtres ?", "LorbeVan", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        string copy = Path.Combine(Path.GetTempPath(), "LorbeVan-Uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
        File.Copy(Application.ExecutablePath, copy); Process.Start(copy, "--remove"); return;
      }
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
      try { Start("LorbeVanUpdates.exe", ""); } catch {}
      foreach (Process p in Process.GetProcessesByName("msnmsgr")) {
        try {
          if (p.MainModule.FileName.Equals(Path.Combine(Root, "Messenger-LorbeVan\\msnmsgr.exe"), StringComparison.OrdinalIgnoreCase)) {
            ShowWindow(p.MainWindowHandle, 9); SetForegroundWindow(p.MainWindowHandle); return;
          }
        } catch {}
      }
      if (!Port(1863) || !Port(1864)) {
        if (Port(1863) || Port(1864)) throw new IOException("Un autre service Messenger utilise la liaison locale. Fermez-le avant de lancer LorbeVan.");
        Start("LorbeVanTransport.exe", "");
        for (int i = 0; i < 40 && (!Port(1863) || !Port(1864)); i++) Thread.Sleep(150);
        if (!Port(1863) || !Port(1864)) throw new IOException("La liaison LorbeVan n'a pas démarré.");
      }
      string expected = Path.Combine(Root, "Contacts-Test\\wlcomm.exe");
      bool serviceRunning = false;
      foreach (Process p in Process.GetProcessesByName("wlcomm")) {
        string path = p.MainModule.FileName;
        if (!path.Equals(expected, StringComparison.OrdinalIgnoreCase)) throw new IOException("Fermez l'autre version de Messenger avant de lancer LorbeVan.");
        serviceRunning = true;
      }
      if (!serviceRunning) { Start("Contacts-Test\\wlcomm.exe", "-Embedding"); Thread.Sleep(600); }
      Start("Messenger-LorbeVan\\msnmsgr.exe", "");
      Start("Community-News\\LorbeVanCommunityNews.exe", "");
      Start("Now-Playing\\LorbeVanNowPlaying.exe", "");
      Start("Games\\LorbeVanGames.exe", "");
    } catch (Exception exception) {
      MessageBox.Show(exception.Message, "LorbeVan Messenger", MessageBoxButtons.OK, MessageBoxIcon.Error);
      Environment.ExitCode = 1;
    }
  }
}
