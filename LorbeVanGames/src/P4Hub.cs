/*
 * Keeps a games account signed in on disk and polls a remote games service for pending
 * invitations, opening a window for each. Login either reuses an existing token file for the email
 * or shows a modal dialog that posts the credentials, then saves the returned token encrypted and
 * records the email as the default account. Api runs a blocking JSON POST on a thread-pool task
 * and adds the stored token as a bearer header except when logging in. Start's timer rereads the
 * default email on every tick, so polling does nothing until a login has written both files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Drawing;

internal class P4Hub
{
    static bool polling;
    static Timer timer;
    /// <summary>
    /// Keyed by invitation id; each entry is removed when its window closes.
    /// </summary>
    static readonly Dictionary<string, P4Window> windows = new Dictionary<string, P4Window>();
    /// <summary>
    /// Ids are never removed, so an invitation opens at most one window per process run, even after
    /// that window is closed.
    /// </summary>
    static readonly HashSet<string> seen = new HashSet<string>();
    /// <summary>
    /// Any read failure, such as a missing file, yields an empty string, which callers treat as not
    /// signed in.
    /// </summary>
    public static string DefaultEmail { get { try { return File.ReadAllText(Path.Combine(Games.Dir, "account.txt")).Trim().ToLowerInvariant(); } catch { return ""; } } }
    /// <summary>
    /// The name uses the uppercase hex SHA-256 of the lowercased email, so "A@x" and "a@x" share
    /// one 64-character token file.
    /// </summary>
    public static string TokenPath(string email) { using (var h = SHA256.Create()) { return Path.Combine(Games.Dir, "session-" + BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(email.ToLowerInvariant()))).Replace("-", "") + ".bin"); } }
    /// <summary>
    /// Encrypted with DPAPI under the current Windows user, so only that user can decrypt it; an
    /// existing file is overwritten.
    /// </summary>
    public static void SaveToken(string email, string token) { File.WriteAllBytes(TokenPath(email), ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser)); }
    /// <summary>
    /// Throws if the file is missing or was encrypted by another user; inside Api the exception
    /// surfaces through the returned task.
    /// </summary>
    static string Token(string email) { return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(TokenPath(email)), null, DataProtectionScope.CurrentUser)); }
    static bool Port() { try { using (var c = new TcpClient()) { var r = c.BeginConnect("127.0.0.1", 18085, null, null); if (!r.AsyncWaitHandle.WaitOne(500)) return false; c.EndConnect(r); return true; } } catch { return false; } }
    public static async Task<Dictionary<string, object>> Api(string email, Dictionary<string, object> data, bool login = false)
    {
        return await Task.Run(() =>
        {
            var serializer = new JavaScriptSerializer();
            var request = (HttpWebRequest)WebRequest.Create("https://lorbevan.example/messenger-client-api.php?service=" + (login ? "games-login" : "games"));
            request.Method = "POST";
            request.Proxy = null;
            request.Timeout = 5000;
            request.ReadWriteTimeout = 5000;
            request.ContentType = "application/json";
            if (!login) request.Headers["X-SV-Game-Authorization"] = "Bearer " + Token(email);
            var bytes = Encoding.UTF8.GetBytes(serializer.Serialize(data));
            request.ContentLength = bytes.Length;
            using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            string text;
            try { using (var response = request.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream())) text = reader.ReadToEnd(); }
            catch (WebException ex)
            {
                // With no HTTP response at all (timeout, unreachable host), only a generic message
                // is raised.
                if (ex.Response == null) throw new Exception("Serveur de jeux injoignable.");
                // Expects a JSON error body with an "error" key; any other body makes the
                // deserialize or key lookup throw its own exception instead.
                using (var reader = new StreamReader(ex.Response.GetResponseStream())) { var error = serializer.Deserialize<Dictionary<string, object>>(reader.ReadToEnd()); throw new Exception(Convert.ToString(error["error"])); }
            }
            return serializer.Deserialize<Dictionary<string, object>>(text);
        });
    }
    public static bool Login(ref string email)
    {
        // The token file merely existing counts as signed in; the token is not checked against the
        // server here.
        if (!String.IsNullOrEmpty(email) && File.Exists(TokenPath(email))) return true;
        using (var form = new Form { Text = "Connexion aux jeux LorbeVan", ClientSize = new Size(370, 205), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen, MaximizeBox = false, MinimizeBox = false })
        {
            var mail = new TextBox { Text = email, Bounds = new Rectangle(15, 39, 340, 25) };
            var pass = new TextBox { UseSystemPasswordChar = true, Bounds = new Rectangle(15, 96, 340, 25) };
            var ok = new Button { Text = "Se connecter", Bounds = new Rectangle(225, 155, 130, 30) };
            var status = new Label { Bounds = new Rectangle(15, 127, 340, 25), ForeColor = Color.DarkRed };
            form.Controls.AddRange(new Control[] { new Label { Text = "Compte LorbeVan Messenger", Bounds = new Rectangle(15, 15, 340, 20) }, mail, new Label { Text = "Mot de passe Messenger", Bounds = new Rectangle(15, 72, 340, 20) }, pass, ok, status });
            ok.Click += async (sender, e) =>
            {
                // Disabling the button blocks duplicate submissions while the request is pending;
                // finally re-enables it and clears the password on success and failure alike.
                ok.Enabled = false;
                try
                {
                    var address = mail.Text.Trim().ToLowerInvariant();
                    var data = await Api(address, new Dictionary<string, object> { { "email", address }, { "password", pass.Text } }, true);
                    SaveToken(address, (string)data["token"]);
                    File.WriteAllText(Path.Combine(Games.Dir, "account.txt"), address);
                    // Tag carries the normalized address out of the dialog so the caller can
                    // update its ref parameter.
                    form.Tag = address;
                    form.DialogResult = DialogResult.OK;
                    form.Close();
                }
                catch (Exception exception) { status.Text = exception.Message; }
                finally { ok.Enabled = true; pass.Clear(); }
            };
            form.AcceptButton = ok;
            if (form.ShowDialog() != DialogResult.OK) return false;
            email = (string)form.Tag;
            return true;
        }
    }
    public static void Open(string peer)
    {
        string email = DefaultEmail;
        if (!Login(ref email)) return;
        var w = new P4Window(email, peer, null); w.Show(); w.Activate();
    }
    public static void Start()
    {
        timer = new Timer { Interval = 2000 };
        timer.Tick += async (s, e) =>
        {
            // Ticks fire every 2 seconds, but a request can take up to the 5-second timeouts, so
            // this flag skips ticks while one is in flight.
            if (polling) return;
            string email = DefaultEmail;
            if (String.IsNullOrEmpty(email) || !File.Exists(TokenPath(email))) return;
            polling = true;
            try
            {
                // The tick handler runs on the UI thread, so after the await the windows below are
                // created on that thread.
                var data = await Api(email, new Dictionary<string, object> { { "op", "list" } }, false);
                foreach (var raw in (System.Collections.IEnumerable)data["games"])
                {
                    var invitation = (Dictionary<string, object>)raw;
                    string id = (string)invitation["id"];
                    // Only invitations that are waiting, addressed to this email and not yet seen
                    // get a window.
                    if ((string)invitation["status"] != "waiting" || (string)invitation["guest"] != email || seen.Contains(id)) continue;
                    seen.Add(id);
                    var w = new P4Window(email, (string)invitation["host"], invitation);
                    windows[id] = w;
                    w.FormClosed += (a, b) => windows.Remove(id);
                    w.Show();
                }
            }
            catch (Exception exception) { File.WriteAllText(Path.Combine(Games.Dir, "p4-network.log"), DateTime.UtcNow.ToString("o") + " " + exception.GetType().Name); }
            finally { polling = false; }
        };
        timer.Start();
    }
}
