using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Xunit;

public class LauncherTests
{
    // Mono keeps the registry under ~/.mono/registry, one folder a key.
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\LorbeVanMessenger";
    // The contacts service's AppID key, which registration writes in both registry views.
    private static readonly string[] AppIdKeys = { @"Software\Classes\AppID\{774BECA1-8DA2-4471-95F5-C45407B37B94}", @"Software\Classes\WOW6432Node\AppID\{774BECA1-8DA2-4471-95F5-C45407B37B94}" };

    private static string Stored(string key) { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".mono", "registry", "CurrentUser", key.ToLowerInvariant().Replace('\\', '/')); }

    // Lays the built payload into a new XDG_DATA_HOME, as the installer lays it into LocalApplicationData.
    private static string Install()
    {
        string home = Programs.TempDir(), root = Path.Combine(home, "LorbeVan");
        using (var zip = ZipFile.OpenRead(Programs.Bin("..", "payload.zip")))
            foreach (var entry in zip.Entries)
            {
                string path = Path.Combine(root, entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                if (entry.Name != "") using (var input = entry.Open()) using (var output = File.Create(path)) input.CopyTo(output);
            }
        return home;
    }

    private static string Launcher(string home) { return Path.Combine(home, "LorbeVan", "LorbeVanMessenger.exe"); }

    // The command lines of the running processes started from the install.
    private static List<KeyValuePair<int, string>> Running(string home)
    {
        var found = new List<KeyValuePair<int, string>>();
        foreach (string dir in Directory.GetDirectories("/proc"))
        {
            int pid;
            if (!int.TryParse(Path.GetFileName(dir), out pid)) continue;
            try { string line = File.ReadAllText(Path.Combine(dir, "cmdline")).Replace('\0', ' '); if (line.Contains(Path.Combine(home, "LorbeVan"))) found.Add(new KeyValuePair<int, string>(pid, line)); } catch { }
        }
        return found;
    }

    private static void EndAll(string home)
    {
        foreach (var process in Running(home)) try { System.Diagnostics.Process.GetProcessById(process.Key).Kill(); } catch { }
        Ui.Pump(() => Running(home).Count == 0, 10);
    }

    private static bool Answers(int port) { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } }

    [Fact]
    public void LaunchStartsTheTransportAndEveryProgramOnce()
    {
        string home = Install(), root = Path.Combine(home, "LorbeVan");
        var seen = new HashSet<string>();
        bool watching = true;
        var watcher = new Thread(() => { while (Volatile.Read(ref watching)) { foreach (var p in Running(home)) lock (seen) seen.Add(p.Value); Thread.Sleep(5); } }) { IsBackground = true };
        watcher.Start();
        try
        {
            Assert.Equal(0, Programs.Run(Launcher(home), "", home));
            Assert.True(Answers(1863) && Answers(1864));
            Assert.True(Ui.Pump(() => File.Exists(Path.Combine(root, "Community-News", "last-refresh.log")), 30));
            Assert.EndsWith(" items=3", File.ReadAllText(Path.Combine(root, "Community-News", "last-refresh.log")));
            Assert.True(Ui.Pump(() => File.Exists(Path.Combine(root, "update-notice-state.json")), 30));
            Volatile.Write(ref watching, false); watcher.Join();
            foreach (string program in new[] { "LorbeVanUpdates.exe", "LorbeVanTransport.exe", "msnmsgr.exe", "LorbeVanCommunityNews.exe", "LorbeVanNowPlaying.exe", "LorbeVanGames.exe" })
                Assert.Contains(seen, line => line.Contains(program));

            Assert.Equal(0, Programs.Run(Launcher(home), "", home));
            Assert.Single(Running(home), p => p.Value.Contains("LorbeVanTransport.exe"));
        }
        finally { Volatile.Write(ref watching, false); EndAll(home); }
    }

    [Fact]
    public void LaunchStopsWhenAnotherServiceHoldsAMessengerPort()
    {
        string home = Install();
        var other = new TcpListener(IPAddress.Loopback, 1864);
        other.Start();
        try
        {
            using (var launcher = Programs.Start(Launcher(home), "", home))
            {
                Desktop.Answer("^LorbeVan Messenger$", "Return");
                Assert.True(launcher.WaitForExit(20000));
                Assert.Equal(1, launcher.ExitCode);
            }
            Assert.DoesNotContain(Running(home), p => p.Value.Contains("LorbeVanTransport.exe"));
        }
        finally { other.Stop(); EndAll(home); }
    }

    [Fact]
    public void RemoveDeletesTheInstallsFilesAndUninstallEntryAndKeepsTheRest()
    {
        string home = Install(), root = Path.Combine(home, "LorbeVan");
        var manifest = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(root, "manifest.json")));
        File.WriteAllText(Path.Combine(root, "Games", "tetris-best.txt"), "4200");
        using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey)) { key.SetValue("DisplayName", "LorbeVan Messenger (bêta)"); key.Flush(); }
        foreach (string appId in AppIdKeys) using (var key = Registry.CurrentUser.CreateSubKey(appId)) { key.SetValue("", "LorbeVan Contacts"); key.Flush(); }
        string stored = Stored(UninstallKey);
        Assert.True(Directory.Exists(stored) && AppIdKeys.All(appId => Directory.Exists(Stored(appId))));
        using (var remove = Programs.Start(Launcher(home), "--remove", home))
        {
            Desktop.Answer("^LorbeVan$", "Return");
            Assert.True(remove.WaitForExit(20000));
            Assert.Equal(0, remove.ExitCode);
        }
        foreach (string file in manifest.Keys) Assert.False(File.Exists(Path.Combine(root, file)), file);
        Assert.False(File.Exists(Path.Combine(root, "manifest.json")));
        Assert.Equal("4200", File.ReadAllText(Path.Combine(root, "Games", "tetris-best.txt")));
        Assert.False(Directory.Exists(stored));
        foreach (string appId in AppIdKeys) Assert.False(Directory.Exists(Stored(appId)), appId);

        File.WriteAllText(Path.Combine(root, "manifest.json"), "{\"Games/tetris-best.txt\":\"\"}");
        using (var refused = Programs.Start(Programs.Bin("LorbeVanMessenger", "LorbeVanMessenger.exe"), "--remove", home))
        {
            Desktop.Answer("^LorbeVan Messenger$", "Return");
            Assert.True(refused.WaitForExit(20000));
            Assert.Equal(1, refused.ExitCode);
        }
        Assert.True(File.Exists(Path.Combine(root, "Games", "tetris-best.txt")));
    }

    [Fact]
    public void UninstallAnsweredNoChangesNothing()
    {
        string home = Install(), root = Path.Combine(home, "LorbeVan");
        int files = Directory.GetFiles(root, "*", SearchOption.AllDirectories).Length;
        int copies = Directory.GetFiles(Path.GetTempPath(), "LorbeVan-Uninstall-*").Length;
        using (var uninstall = Programs.Start(Launcher(home), "--uninstall", home))
        {
            Desktop.Answer("^LorbeVan$", "n");
            Assert.True(uninstall.WaitForExit(20000));
            Assert.Equal(0, uninstall.ExitCode);
        }
        Assert.Equal(files, Directory.GetFiles(root, "*", SearchOption.AllDirectories).Length);
        Assert.Equal(copies, Directory.GetFiles(Path.GetTempPath(), "LorbeVan-Uninstall-*").Length);
    }
}
