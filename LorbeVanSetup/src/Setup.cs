/*
 * Installs or updates a desktop messenger client under the user's local application data folder,
 * through a Windows Forms dialog. Clicking the button runs Install, which checks a server health
 * endpoint and then either extracts the embedded payload.zip straight into the install folder or,
 * for an existing distributed install, into a temporary staging folder passed to
 * UpdateSupport.Apply. Extract writes the archive entries and then checks the SHA-256 hashes
 * listed in the extracted manifest.json. Prerequisites installs the Visual C++ runtime and
 * WebView2 when their checks fail. A per-user uninstall registry entry is written last, and Main
 * with --verify runs only the extraction check.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Collections.Generic;

internal class Setup : Form
{
    /// <summary>
    /// Install folder shared by the dialog, Install and the registry entry; being under
    /// LocalApplicationData, it is per user.
    /// </summary>
    private static string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorbeVan");
    private Label status = new Label();
    private Button install = new Button();
    private ProgressBar progress = new ProgressBar();
    private CheckBox launch = new CheckBox();

    /// <summary>
    /// Builds a fixed-size dialog; status, progress, launch and install are fields because Install
    /// updates them while it runs.
    /// </summary>
    public Setup()
    {
        Text = "Installer LorbeVan Messenger — Bêta 0.2.2";
        ClientSize = new Size(560, 350);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(19, 23, 43);
        ForeColor = Color.White;
        var title = new Label { Text = "LorbeVan Messenger", Font = new Font("Segoe UI", 22, FontStyle.Bold), Bounds = new Rectangle(24, 20, 510, 44) };
        var detail = new Label { Text = "Installation Windows 10 / 11 pour votre compte utilisateur.\nConnexion à lorbevan.example en HTTPS, sans clé SSH personnelle.\nVersion bêta : les appels audio et vidéo restent indisponibles.", Bounds = new Rectangle(26, 80, 510, 70), Font = new Font("Segoe UI", 10) };
        status.SetBounds(26, 165, 510, 56);
        status.Text = "Destination : " + Root + "\nLes composants Microsoft manquants pourront être installés.";
        progress.SetBounds(26, 229, 508, 15);
        launch.Text = "Ouvrir Messenger après l'installation";
        launch.Checked = true;
        launch.SetBounds(26, 260, 360, 24);
        install.Text = "Installer / mettre à jour";
        install.SetBounds(302, 296, 232, 32);
        install.BackColor = Color.FromArgb(124, 74, 192);
        install.FlatStyle = FlatStyle.Flat;
        install.Click += Install;
        Controls.AddRange(new Control[] { title, detail, status, progress, launch, install });
    }

    /// <summary>
    /// Extraction fails on any file that already exists, because each file is opened with
    /// FileMode.CreateNew, so the target must be empty or new; Install guarantees this by using a
    /// fresh staging folder for updates.
    /// </summary>
    private static void Extract(string target)
    {
        Directory.CreateDirectory(target);
        string fullTarget = Path.GetFullPath(target) + Path.DirectorySeparatorChar;
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
            foreach (var entry in archive.Entries)
            {
                string destination = Path.GetFullPath(Path.Combine(target, entry.FullName));
                // Rejects any entry whose resolved path falls outside the target, such as "../x"
                // or an absolute name. The trailing separator on fullTarget stops a sibling like
                // "LorbeVan2" from passing the prefix test.
                if (!destination.StartsWith(fullTarget, StringComparison.OrdinalIgnoreCase)) throw new IOException("Chemin d'installation invalide.");
                // Entry names ending in "/" are directory entries; for files the parent folder is
                // created first, since archives need not list their folders.
                if (entry.FullName.EndsWith("/")) Directory.CreateDirectory(destination); else { Directory.CreateDirectory(Path.GetDirectoryName(destination)); using (var input = entry.Open()) using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write)) input.CopyTo(output); }
            }
        // The manifest maps relative paths to lowercase hex SHA-256 values; a missing manifest or
        // listed file makes File.ReadAllText or File.OpenRead throw, and the caller treats that as
        // a failed install.
        var manifest = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(target, "manifest.json")));
        using (SHA256 sha = SHA256.Create())
            foreach (var item in manifest)
            {
                string path = Path.GetFullPath(Path.Combine(target, item.Key));
                if (!path.StartsWith(fullTarget, StringComparison.OrdinalIgnoreCase)) throw new IOException("Manifest invalide.");
                // BitConverter gives "AB-CD-…", so dashes are removed and the text lowered before
                // comparing with the manifest value.
                using (var input = File.OpenRead(path)) { string hash = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant(); if (hash != item.Value) throw new IOException("Fichier altéré : " + item.Key); }
            }
    }

    /// <summary>
    /// Loads the WebView2 Core assembly shipped in the extracted folder and calls
    /// GetAvailableBrowserVersionString(null) by reflection; a non-empty version string means the
    /// runtime is present, and any load or call failure counts as absent.
    /// </summary>
    private static bool HasWebView(string root)
    {
        try { Assembly sdk = Assembly.LoadFrom(Path.Combine(root, "WinkControl-Overlay-InteropFix\\Microsoft.Web.WebView2.Core.dll")); Type type = sdk.GetType("Microsoft.Web.WebView2.Core.CoreWebView2Environment"); MethodInfo method = type.GetMethod("GetAvailableBrowserVersionString"); object[] arguments = new object[] { null }; return !string.IsNullOrEmpty((string)method.Invoke(null, arguments)); }
        catch { return false; }
    }

    /// <summary>
    /// Looks for side-by-side folders of the x86 VC90 runtime, taking the fourth
    /// underscore-separated field as the version:
    /// "x86_microsoft.vc90.crt_abc_9.0.30729.9518_none_xyz" yields 9.0.30729.9518, which passes the
    /// minimum compared against.
    /// </summary>
    private static bool HasVc90()
    {
        string[] candidates = Directory.GetDirectories(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "WinSxS"), "x86_microsoft.vc90.crt_*");
        foreach (string candidate in candidates)
        {
            string[] parts = Path.GetFileName(candidate).Split('_');
            Version version; if (parts.Length > 3 && Version.TryParse(parts[3], out version) && version.CompareTo(new Version(9, 0, 30729, 6161)) >= 0) return true;
        }
        return false;
    }

    private static void Prerequisites(string root)
    {
        // Verb "runas" only takes effect with UseShellExecute true, so the runtime installer runs
        // elevated; exit code 3010 means success with a pending restart and is accepted.
        if (!HasVc90()) { var process = Process.Start(new ProcessStartInfo(Path.Combine(root, "Prerequisites\\vcredist_x86.exe"), "/q /norestart") { UseShellExecute = true, Verb = "runas" }); process.WaitForExit(); if (process.ExitCode != 0 && process.ExitCode != 3010) throw new IOException("Le composant Visual C++ n'a pas pu être installé."); }
        // The WebView2 bootstrapper's exit code is not read; success is judged by running the same
        // check again afterwards.
        if (!HasWebView(root)) { var process = Process.Start(new ProcessStartInfo(Path.Combine(root, "Prerequisites\\MicrosoftEdgeWebview2Setup.exe"), "/silent /install") { UseShellExecute = false, CreateNoWindow = true }); process.WaitForExit(); if (!HasWebView(root)) throw new IOException("WebView2 doit être installé pour les clins d'œil. Réessayez après l'installation de ce composant Microsoft."); }
    }

    /// <summary>
    /// Async void event handler, so all failures must be caught here; the controls are disabled
    /// first so a second click cannot start a parallel run.
    /// </summary>
    private async void Install(object sender, EventArgs args)
    {
        install.Enabled = false; launch.Enabled = false; progress.Style = ProgressBarStyle.Marquee;
        // Set only when this run creates the install, so the catch block never moves aside a
        // folder that existed before.
        bool created = false;
        try
        {
            bool existing = Directory.Exists(Root) && Directory.GetFileSystemEntries(Root).Length > 0;
            if (existing)
            {
                // A non-empty folder without distribution.json is refused rather than overwritten.
                if (!File.Exists(Path.Combine(Root, "distribution.json"))) throw new IOException("Installation de developpement conservee. Cette mise a jour concerne les installations distribuees.");
                // Reading MainModule throws Win32Exception for processes it cannot access and
                // InvalidOperationException for ones that have exited; those are skipped, while
                // the IOException thrown inside the same try is not caught and aborts the update.
                foreach (var running in Process.GetProcesses())
                    try { if (running.MainModule.FileName.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Fermez Messenger et ses modules avant la mise a jour."); } catch (System.ComponentModel.Win32Exception) { } catch (InvalidOperationException) { }
                bool confirmed = MessageBox.Show("Mettre a jour Messenger ? Les fichiers du programme seront sauvegardes. Vos donnees personnelles seront conservees.", "Mise a jour LorbeVan", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
                // Declining restores the controls and returns before any file or registry change.
                if (!confirmed) { install.Enabled = true; launch.Enabled = true; progress.Style = ProgressBarStyle.Continuous; return; }
            }
            status.Text = "Vérification du serveur LorbeVan…";
            // Runs on a worker thread so the dialog stays responsive; a response without a
            // "protocol" value of 1, including a missing key, throws and ends the install in the
            // catch block.
            await Task.Run(() => { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; using (WebClient client = new WebClient()) { string response = client.DownloadString("https://lorbevan.example/messenger-client-api.php?service=health"); var payload = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(response); if (Convert.ToInt32(payload["protocol"]) != 1) throw new IOException("Version du serveur incompatible."); } });
            // An update is extracted in a staging folder first. It replaces the
            // existing folder only after the new files and the final checksum
            // verification have both completed successfully.
            if (existing)
            {
                // A new GUID per run keeps the stage folder empty, as Extract requires.
                string stage = Path.Combine(Path.GetTempPath(), "LorbeVan-Update-" + Guid.NewGuid().ToString("N"));
                try
                {
                    status.Text = "Verification de la nouvelle version."; await Task.Run(() => Extract(stage));
                    status.Text = "Verification des composants Microsoft."; await Task.Run(() => Prerequisites(stage));
                    // The text returned by Apply is kept in last-update-backup.txt; Register and
                    // Shortcuts are handed to Apply as a callback instead of being called here.
                    status.Text = "Sauvegarde et mise a jour des fichiers."; string backup = UpdateSupport.Apply(Root, stage, () => { InstallSupport.Register(Root); InstallSupport.Shortcuts(Root); }); File.WriteAllText(Path.Combine(Root, "last-update-backup.txt"), backup);
                }
                finally { try { Directory.Delete(stage, true); } catch { } }
            }
            else
            {
                // Register and Shortcuts run on the UI thread after the worker-thread steps
                // finish.
                created = true; status.Text = "Extraction et verification des fichiers."; await Task.Run(() => Extract(Root));
                status.Text = "Installation des composants Microsoft."; await Task.Run(() => Prerequisites(Root));
                status.Text = "Enregistrement des composants."; InstallSupport.Register(Root); InstallSupport.Shortcuts(Root);
            }
            // Written under HKCU, so no elevation is needed; SetValue with an int stores NoModify
            // and NoRepair as DWORD values of 1.
            using (var uninstall = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\LorbeVanMessenger"))
            { uninstall.SetValue("DisplayName", "LorbeVan Messenger (bêta)"); uninstall.SetValue("DisplayVersion", "0.2.2-beta"); uninstall.SetValue("Publisher", "LorbeVan"); uninstall.SetValue("InstallLocation", Root); uninstall.SetValue("DisplayIcon", Path.Combine(Root, "Messenger-LorbeVan\\msnmsgr.exe")); uninstall.SetValue("UninstallString", "\"" + Path.Combine(Root, "LorbeVanMessenger.exe") + "\" --uninstall"); uninstall.SetValue("URLInfoAbout", "https://lorbevan.example/"); uninstall.SetValue("NoModify", 1); uninstall.SetValue("NoRepair", 1); }
            // The Install handler is removed before Close is attached, so the final click only
            // closes the dialog.
            progress.Style = ProgressBarStyle.Continuous; progress.Value = 100; status.Text = "Installation terminée. Utilisez votre compte LorbeVan Messenger.\nUn raccourci est disponible sur le Bureau et dans le menu Démarrer."; install.Text = "Fermer"; install.Click -= Install; install.Click += delegate { Close(); }; install.Enabled = true;
            if (launch.Checked) Process.Start(Path.Combine(Root, "LorbeVanMessenger.exe"));
        }
        catch (Exception ex)
        {
            progress.Style = ProgressBarStyle.Continuous; status.Text = ex.Message; install.Enabled = true; launch.Enabled = true;
            // The partial install is renamed with a 14-digit local timestamp suffix, so the next
            // run finds no folder and does a fresh install; cleanup errors are ignored so the
            // message still appears.
            if (created) { try { InstallSupport.RemoveOwned(Root); Directory.Move(Root, Root + ".installation-incomplete-" + DateTime.Now.ToString("yyyyMMddHHmmss")); } catch { } }
            MessageBox.Show(ex.Message, "Installation non terminée", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Windows Forms needs a single-threaded apartment for its UI thread.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "--verify")
        {
            // Verification mode leaves its temporary folder in place and records the path in the
            // log, reporting 0 for success and 1 for failure through the exit code.
            string target = Path.Combine(Path.GetTempPath(), "LorbeVan-Setup-Verify-" + Guid.NewGuid().ToString("N"));
            try { Extract(target); File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setup-verify.log"), "PASS extraction and SHA256 integrity; " + target); Environment.ExitCode = 0; }
            catch (Exception ex) { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setup-verify.log"), ex.ToString()); Environment.ExitCode = 1; }
            return;
        }
        Application.EnableVisualStyles();
        Application.Run(new Setup());
    }
}
