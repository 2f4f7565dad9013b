using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

public class InstallerTests
{
    [Fact]
    public void VerifyExtractsThePayloadAndChecksEveryManifestFile()
    {
        string dir = Programs.TempDir();
        string exe = Path.Combine(dir, "LorbeVanSetup.exe");
        File.Copy(Programs.Bin("LorbeVanSetup", "LorbeVanSetup.exe"), exe);
        Assert.Equal(0, Programs.Run(exe, "--verify"));
        string log = File.ReadAllText(Path.Combine(dir, "setup-verify.log"));
        Assert.StartsWith("PASS", log);
        string target = log.Substring(log.IndexOf("; ") + 2);
        var manifest = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(target, "manifest.json")));
        Assert.Contains("LorbeVanMessenger.exe", manifest.Keys);
        Assert.Contains("distribution.json", manifest.Keys);
        foreach (var entry in manifest) Assert.Equal(entry.Value, Programs.Hash(Path.Combine(target, entry.Key)));
        Directory.Delete(target, true);
    }

    [Fact]
    public void UpdateRefusesToOverwriteAFileTheInstallDoesNotOwn()
    {
        string dir = Programs.TempDir();
        string root = Programs.Tree(Path.Combine(dir, "root"), new Dictionary<string, string> { { "a.txt", "old" } });
        string stage = Programs.Tree(Path.Combine(dir, "stage"), new Dictionary<string, string> { { "a.txt", "new" }, { "notes.txt", "shipped" } });
        File.WriteAllText(Path.Combine(root, "notes.txt"), "mine");
        var error = Assert.Throws<IOException>(() => UpdateSupport.Apply(root, stage, () => { }));
        Assert.Contains("notes.txt", error.Message);
        Assert.Equal("mine", File.ReadAllText(Path.Combine(root, "notes.txt")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(root, "a.txt")));
    }

    [Fact]
    public void UpdateWhoseRegistrationFailsRestoresThePreviousFiles()
    {
        string dir = Programs.TempDir();
        string root = Programs.Tree(Path.Combine(dir, "root"), new Dictionary<string, string> { { "a.txt", "old" } });
        string oldManifest = File.ReadAllText(Path.Combine(root, "manifest.json"));
        string stage = Programs.Tree(Path.Combine(dir, "stage"), new Dictionary<string, string> { { "a.txt", "new" }, { "sub/b.txt", "added" } });
        int registered = 0;
        Assert.Throws<IOException>(() => UpdateSupport.Apply(root, stage, () => { if (registered++ == 0) throw new InvalidOperationException("register"); }));
        Assert.Equal(2, registered);
        Assert.Equal("old", File.ReadAllText(Path.Combine(root, "a.txt")));
        Assert.False(File.Exists(Path.Combine(root, "sub", "b.txt")));
        Assert.Equal(oldManifest, File.ReadAllText(Path.Combine(root, "manifest.json")));
        UpdateSupport.Verify(root);
    }

    [Fact]
    public void VerifyRejectsAnAlteredFile()
    {
        string root = Programs.Tree(Path.Combine(Programs.TempDir(), "root"), new Dictionary<string, string> { { "a.txt", "shipped" } });
        UpdateSupport.Verify(root);
        File.WriteAllText(Path.Combine(root, "a.txt"), "changed");
        var error = Assert.Throws<IOException>(() => UpdateSupport.Verify(root));
        Assert.Contains("a.txt", error.Message);
    }
}
