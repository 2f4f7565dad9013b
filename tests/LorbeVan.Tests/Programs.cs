using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs the built programs the way their users do (under Mono here) and lays out test folders.
internal static class Programs
{
    public static string Bin(string name, string file)
    {
        return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", name, file));
    }

    public static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "lorbevan-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static Process Start(string exe, string args, string dataHome = null)
    {
        var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        if (dataHome != null) info.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
        return Process.Start(info);
    }

    public static int Run(string exe, string args, string dataHome = null, int seconds = 60)
    {
        using (Process process = Start(exe, args, dataHome))
        {
            if (!process.WaitForExit(seconds * 1000)) { process.Kill(); throw new TimeoutException(exe + " " + args); }
            return process.ExitCode;
        }
    }

    public static string Hash(string path)
    {
        using (var sha = SHA256.Create()) using (var input = File.OpenRead(path))
            return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
    }

    // Writes the files, a distribution.json and a manifest.json listing them all with their SHA-256.
    public static string Tree(string root, Dictionary<string, string> files)
    {
        Directory.CreateDirectory(root);
        var all = new Dictionary<string, string>(files) { { "distribution.json", "{\"product\":\"LorbeVan Messenger\",\"version\":\"0.2.2-beta\"}" } };
        var manifest = new Dictionary<string, string>();
        foreach (var file in all)
        {
            string path = Path.Combine(root, file.Key);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, file.Value, Encoding.UTF8);
            manifest[file.Key] = Hash(path);
        }
        File.WriteAllText(Path.Combine(root, "manifest.json"), new JavaScriptSerializer().Serialize(manifest));
        return root;
    }
}

// Runs the UI's awaited work on the test's own thread, the way Application.Run would.
internal static class Ui
{
    public static void Install()
    {
        System.Threading.SynchronizationContext.SetSynchronizationContext(new System.Windows.Forms.WindowsFormsSynchronizationContext());
    }

    public static bool Pump(Func<bool> until, int seconds = 20)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        while (!until())
        {
            if (DateTime.UtcNow > end) return false;
            System.Windows.Forms.Application.DoEvents();
            System.Threading.Thread.Sleep(20);
        }
        return true;
    }

    public static string Window(string name)
    {
        using (var search = Process.Start(new ProcessStartInfo("xdotool", "search --onlyvisible --name \"" + name + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
        {
            string found = search.StandardOutput.ReadToEnd().Trim();
            search.WaitForExit();
            return found;
        }
    }
}

internal static class Desktop
{
    // Waits for a visible window whose title matches the pattern and gives the first one's id.
    public static string Wait(string title)
    {
        string window = "";
        Assert.True(Ui.Pump(() => (window = Ui.Window(title).Split('\n')[0]) != "", 30), "no window " + title);
        return window;
    }

    // Answers the first window whose title matches the pattern with a key press, as a user would.
    public static void Answer(string title, string key)
    {
        string window = Wait(title);
        Xdotool("windowfocus " + window);
        Xdotool("key " + key);
    }

    // Clicks at a place given in the window's own coordinates.
    public static void Click(string window, int x, int y)
    {
        Xdotool("mousemove --window " + window + " " + x + " " + y + " click 1");
    }

    private static void Xdotool(string args)
    {
        using (var run = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false })) run.WaitForExit();
    }
}
