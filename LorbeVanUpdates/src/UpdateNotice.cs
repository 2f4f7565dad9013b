/*
 * Checks a remote JSON feed for a newer beta of the messenger and, if one is found, shows a small
 * notice in the bottom-right corner that offers to open the download page. Main reads the
 * installed version from distribution.json beside the executable, compares it with the fetched
 * feed through UpdateCheck.Newer, and only then builds the form. A state file records the
 * announced version and UTC day, so one version is shown at most once per day. Any failure ends
 * the program without a message.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class UpdateCheck
{
    public const string Feed = "https://vendor.example/downloads/messenger-latest.json";
    public const string Page = "https://vendor.example/messenger-telecharger.php";

    /// <summary>
    /// Accepts only three dot-separated numbers of one to five digits followed by "-beta"; that
    /// five-character suffix is cut off before building the Version, so "0.2.3-beta" becomes 0.2.3.
    /// </summary>
    public static Version Parse(string value)
    {
        if (value == null || !Regex.IsMatch(value, @"^\d{1,5}\.\d{1,5}\.\d{1,5}-beta$"))
            throw new FormatException("Version invalide.");
        return new Version(value.Substring(0, value.Length - 5));
    }

    /// <summary>
    /// Returns the feed's version string only when it is strictly greater than current, otherwise
    /// null. Missing keys or a product, channel or protocol mismatch throw before any comparison.
    /// </summary>
    public static string Newer(string json, string current)
    {
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        // Caps the JSON at 16 KiB, the same limit Fetch applies to the download.
        serializer.MaxJsonLength = 16 * 1024;
        var data = serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(json);
        if (Convert.ToString(data["product"]) != "LorbeVan Messenger" || Convert.ToString(data["channel"]) != "beta" || Convert.ToInt32(data["protocol"]) != 1)
            throw new FormatException("Canal incompatible.");
        string version = Convert.ToString(data["version"]);
        return Parse(version).CompareTo(Parse(current)) > 0 ? version : null;
    }

    public static string Fetch()
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Feed);
        request.Timeout = 5000;
        request.ReadWriteTimeout = 5000;
        // A 3xx reply is not followed and so fails the status check below.
        request.AllowAutoRedirect = false;
        request.UserAgent = "LorbeVan-Messenger-UpdateCheck/1";
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
        {
            // ContentLength is -1 when the server sends no length, which passes here; the read
            // loop then enforces the limit on the bytes actually received.
            if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > 16384)
                throw new IOException("Reponse invalide.");
            using (Stream stream = response.GetResponseStream())
            using (MemoryStream body = new MemoryStream())
            {
                byte[] buffer = new byte[4096];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Checked before writing, so the body never exceeds 16384 bytes; 16000 stored
                    // plus a 4096-byte read throws.
                    if (body.Length + read > 16384) throw new IOException("Reponse trop longue.");
                    body.Write(buffer, 0, read);
                }
                // Invalid UTF-8 throws instead of being replaced.
                return new UTF8Encoding(false, true).GetString(body.ToArray());
            }
        }
    }
}

internal class UpdateNotice : Form
{
    /// <summary>
    /// The notice appears without taking focus from the window the user is typing in.
    /// </summary>
    protected override bool ShowWithoutActivation { get { return true; } }

    public UpdateNotice(string version)
    {
        Text = "Mise à jour LorbeVan";
        ClientSize = new System.Drawing.Size(430, 205);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.Manual;
        Rectangle area = Screen.PrimaryScreen.WorkingArea;
        // Sits 20 pixels inside the bottom-right corner of the primary screen's working area,
        // which excludes the taskbar.
        Location = new Point(area.Right - Width - 20, area.Bottom - Height - 20);
        BackColor = Color.FromArgb(23,27,47);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10F);
        var title = new Label { Text = "Une nouvelle version est disponible", Font = new Font("Segoe UI", 14F, FontStyle.Bold), Bounds = new Rectangle(20,20,390,50) };
        var body = new Label { Text = "LorbeVan Messenger " + version + "\nVous pouvez continuer votre conversation.\nL'installation reste à votre choix.", Bounds = new Rectangle(22,78,385,65) };
        var later = new Button { Text = "Plus tard", Bounds = new Rectangle(22,155,100,32), FlatStyle = FlatStyle.Flat };
        var download = new Button { Text = "Télécharger la mise à jour", Bounds = new Rectangle(155,155,250,32), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(115,65,182) };
        later.Click += delegate { Close(); };
        // If the page can't be opened, the form stays open and a message box gives the address.
        download.Click += delegate { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(UpdateCheck.Page) { UseShellExecute = true }); Close(); } catch { MessageBox.Show("Ouvrez vendor.example/messenger-telecharger.php pour télécharger la mise à jour.", "LorbeVan"); } };
        Controls.AddRange(new Control[] { title, body, later, download });
    }

    [STAThread]
    static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        // With "--render-preview <path>", draws a sample notice to an image at that path and exits
        // without network access.
        if (args.Length == 2 && args[0] == "--render-preview")
        {
            using (UpdateNotice n = new UpdateNotice("0.2.3-beta"))
            {
                // DoEvents lets the form lay out and paint before DrawToBitmap captures it.
                n.Show(); Application.DoEvents();
                using (Bitmap bitmap = new Bitmap(n.Width, n.Height)) { n.DrawToBitmap(bitmap, new Rectangle(0,0,bitmap.Width,bitmap.Height)); bitmap.Save(args[1]); }
            }
            return;
        }
        bool created;
        // The named Local mutex lets one instance per session continue; later instances return at
        // once.
        using (System.Threading.Mutex mutex = new System.Threading.Mutex(true, @"Local\LorbeVanUpdateNotice", out created))
        {
            if (!created) return;
            try
            {
                var root = AppDomain.CurrentDomain.BaseDirectory;
                var serializer = new JavaScriptSerializer();
                var metadata = serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(File.ReadAllText(Path.Combine(root, "distribution.json")));
                string current = Convert.ToString(metadata["version"]);
                string latest = UpdateCheck.Newer(UpdateCheck.Fetch(), current);
                if (latest == null) return;
                var statePath = Path.Combine(root, "update-notice-state.json");
                // An unreadable or malformed state file is ignored and the notice is shown.
                if (File.Exists(statePath))
                {
                    try
                    {
                        var state = new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string,string>>(File.ReadAllText(statePath));
                        if (state["version"] == latest && state["day"] == DateTime.UtcNow.ToString("yyyy-MM-dd")) return;
                    }
                    catch { }
                }
                // The state is written before the form runs, so closing it at once still counts as
                // shown; a failed write is ignored.
                try { File.WriteAllText(statePath, new JavaScriptSerializer().Serialize(new System.Collections.Generic.Dictionary<string,string>{{"version",latest},{"day",DateTime.UtcNow.ToString("yyyy-MM-dd")}})); } catch { }
                Application.Run(new UpdateNotice(latest));
            }
            catch { }
        }
    }
}
