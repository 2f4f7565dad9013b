/*
 * Embeds a small news panel into the "Zone Quoi de neuf" area of visible msnmsgr windows that run
 * from under the LorbeVan folder, and rotates community posts fetched from a configured URL
 * through it. A one-second UI timer calls Tick, which starts a throttled background Refresh and
 * then walks the top-level windows. For each matching window, Tick finds the zone by searching its
 * DirectUIHWND children's accessibility trees, then reparents and positions a panel over it. The
 * static items, status and rotation fields pass data from Refresh to Tick. Both run on the UI
 * thread, so they need no locking.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Accessibility;

internal class CommunityNews {
    /// <summary>
    /// Holds config and logs, and is also the prefix that the host executable's path must start
    /// with.
    /// </summary>
    static string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorbeVan");
    static string Dir = Path.Combine(Root, "Community-News");
    static JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// Keyed by the host top-level window handle, so each host window gets at most one panel,
    /// reused across ticks.
    /// </summary>
    static Dictionary<IntPtr, NewsPanel> panels = new Dictionary<IntPtr, NewsPanel>();
    /// <summary>
    /// Refresh replaces the whole list instead of editing it, so Tick always reads a complete list.
    /// </summary>
    static List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();
    static string status = "Chargement des actualités…";
    static bool fetching;
    /// <summary>
    /// MinValue lets the first Refresh pass its 15-second throttle at once.
    /// </summary>
    static DateTime fetched = DateTime.MinValue;
    static DateTime rotated = DateTime.UtcNow;
    static int rotation;

    delegate bool EnumProc(IntPtr h, IntPtr p);

    [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr h, int i);
    [DllImport("user32.dll")] static extern int SetWindowLong(IntPtr h, int i, int v);
    [DllImport("user32.dll")] static extern bool SetLayeredWindowAttributes(IntPtr h, uint key, byte alpha, uint flags);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int cmd);
    [DllImport("user32.dll")] static extern bool UpdateWindow(IntPtr h);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb, IntPtr p);
    [DllImport("user32.dll")] static extern bool EnumChildWindows(IntPtr h, EnumProc cb, IntPtr p);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint id);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] static extern bool IsWindow(IntPtr h);
    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr h);

    [StructLayout(LayoutKind.Sequential)]
    struct POINT { public int X; public int Y; }

    [DllImport("user32.dll")] static extern bool ScreenToClient(IntPtr h, ref POINT p);
    [DllImport("user32.dll")] static extern IntPtr SetParent(IntPtr child, IntPtr parent);
    [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int w, int height, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr h, StringBuilder n, int size);
    [DllImport("oleacc.dll")] static extern int AccessibleObjectFromWindow(IntPtr h, uint id, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out IAccessible a);

    /// <summary>
    /// TopLevel is false so the form can become a child window of another process's window.
    /// </summary>
    class NewsPanel : Form {
        public LinkLabel Title, Body;
        public NewsPanel() {
            TopLevel = false; FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(247, 247, 249);
            Title = new LinkLabel { Text = "Actualités de la communauté", LinkBehavior = LinkBehavior.HoverUnderline, LinkColor = Color.FromArgb(53, 69, 138), Font = new Font("Segoe UI", 9) };
            Body = new LinkLabel { LinkColor = Color.FromArgb(91, 91, 102), LinkBehavior = LinkBehavior.HoverUnderline, Font = new Font("Segoe UI", 8), AutoEllipsis = true };
            Title.Click += delegate { Open(); };
            Body.Click += delegate { Open(); };
            Controls.Add(Title); Controls.Add(Body);
            // Math.Max keeps the labels at least 10 pixels wide even when the panel is narrower
            // than 20 pixels.
            Resize += delegate {
                Title.SetBounds(10, 2, Math.Max(10, Width - 20), 19);
                Body.SetBounds(10, 21, Math.Max(10, Width - 20), Math.Max(16, Height - 23));
            };
        }
        protected override bool ShowWithoutActivation { get { return true; } }
    }

    static void Open() { Process.Start(new ProcessStartInfo("https://community-portal.example/communaute/") { UseShellExecute = true }); }

    /// <summary>
    /// Matches only an element named exactly "Zone Quoi de neuf" whose state has neither the
    /// invisible nor the offscreen bit, and which is wider than 100 and at least 30 high. Any COM
    /// failure counts as no match. The rectangle comes from accLocation, so it is in screen
    /// coordinates.
    /// </summary>
    static bool CheckZone(IAccessible a, object id, out Rectangle r) {
        r = Rectangle.Empty;
        try {
            if (a.get_accName(id) != "Zone Quoi de neuf" || (Convert.ToInt32(a.get_accState(id)) & 0x18000) != 0) return false;
            int x, y, width, height; a.accLocation(out x, out y, out width, out height, id);
            if (width > 100 && height >= 30) { r = new Rectangle(x, y, width, height); return true; }
        } catch { }
        return false;
    }

    /// <summary>
    /// Depth-first search that stops below depth 18. Children that are accessible objects are
    /// searched recursively. Children that are simple elements, or whose lookup throws, are checked
    /// through the parent by their index.
    /// </summary>
    static bool FindZone(IAccessible a, int depth, out Rectangle r) {
        r = Rectangle.Empty;
        if (depth > 18) return false;
        if (CheckZone(a, 0, out r)) return true;
        int count; try { count = a.accChildCount; } catch { return false; }
        for (int i = 1; i <= count; i++) {
            try { var child = a.get_accChild(i) as IAccessible; if (child != null) { if (FindZone(child, depth + 1, out r)) return true; } else if (CheckZone(a, i, out r)) return true; }
            catch { if (CheckZone(a, i, out r)) return true; }
        }
        return false;
    }

    /// <summary>
    /// Only visible DirectUIHWND descendants are queried, through their client accessible object.
    /// Returning false from the callback stops the enumeration at the first match, and
    /// Rectangle.Empty means no zone was found.
    /// </summary>
    static Rectangle Locate(IntPtr root) {
        Rectangle found = Rectangle.Empty;
        EnumChildWindows(root, delegate(IntPtr h, IntPtr p) {
            if (!IsWindowVisible(h)) return true;
            var n = new StringBuilder(100); GetClassName(h, n, 100);
            if (n.ToString() != "DirectUIHWND") return true;
            Guid guid = typeof(IAccessible).GUID; IAccessible a;
            if (AccessibleObjectFromWindow(h, 0xfffffffc, ref guid, out a) == 0) {
                Rectangle r; if (FindZone(a, 0, out r)) { found = r; return false; }
            }
            return true;
        }, IntPtr.Zero);
        return found;
    }

    /// <summary>
    /// Returns true only if a TCP connection to the local port completes within 250 ms. A timeout
    /// or any exception gives false.
    /// </summary>
    static bool Port() {
        try { using (var c = new TcpClient()) { var r = c.BeginConnect("127.0.0.1", 18083, null, null); if (!r.AsyncWaitHandle.WaitOne(250)) return false; c.EndConnect(r); return true; } }
        catch { return false; }
    }

    /// <summary>
    /// Tick calls this every second, but the flag and the timestamp limit it to one fetch in flight
    /// and one start every 15 seconds. The timestamp is set before the await, so failed fetches are
    /// throttled too.
    /// </summary>
    static async void Refresh() {
        if (fetching || (DateTime.UtcNow - fetched).TotalSeconds < 15) return;
        fetching = true; fetched = DateTime.UtcNow;
        try {
            string body = await Task.Run(delegate {
                // The config is reread on each fetch and must contain "url" and "key" strings.
                var config = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Dir, "config.json")));
                var request = (HttpWebRequest)WebRequest.Create((string)config["url"]);
                request.Proxy = null; request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                request.Timeout = 8000; request.ReadWriteTimeout = 8000;
                request.Headers["X-SV-News-Key"] = (string)config["key"];
                using (WebResponse response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) return reader.ReadToEnd();
            });
            // The body must be a JSON object whose "items" array holds objects. Any other shape
            // throws a cast or key exception and ends up in the catch.
            var news = Json.Deserialize<Dictionary<string, object>>(body);
            var loaded = new List<Dictionary<string, object>>();
            foreach (object o in (System.Collections.IEnumerable)news["items"]) loaded.Add((Dictionary<string, object>)o);
            items = loaded;
            File.Delete(Path.Combine(Dir, "last-error.log"));
            status = items.Count == 0 ? "Aucune nouvelle publication. Ouvrir la communauté." : "";
            File.WriteAllText(Path.Combine(Dir, "last-refresh.log"), DateTime.UtcNow.ToString("o") + " items=" + items.Count);
        } catch (Exception exception) {
            // On failure, previously loaded items stay on screen, and the error text appears only
            // when nothing was ever loaded.
            if (items.Count == 0) status = "Actualités indisponibles · Ouvrir la communauté";
            File.WriteAllText(Path.Combine(Dir, "last-error.log"),
                DateTime.UtcNow.ToString("o") + " " + exception.GetType().Name);
        } finally { fetching = false; }
    }

    static void Tick() {
        Refresh();
        // The index advances once per 10 seconds. With 3 items and rotation 7, item 7 % 3 = 1 is
        // shown.
        if ((DateTime.UtcNow - rotated).TotalSeconds >= 10) { rotation++; rotated = DateTime.UtcNow; }
        var valid = new HashSet<IntPtr>();
        EnumWindows(delegate(IntPtr h, IntPtr p) {
            if (!IsWindowVisible(h) || IsIconic(h)) return true;
            uint pid; GetWindowThreadProcessId(h, out pid);
            // Windows whose process can't be opened or inspected, for example because of access
            // rights, are skipped.
            try { using (var process = Process.GetProcessById((int)pid)) if (process.ProcessName != "msnmsgr" || !process.MainModule.FileName.StartsWith(Root, StringComparison.OrdinalIgnoreCase)) return true; }
            catch { return true; }
            Rectangle zone = Locate(h); if (zone.IsEmpty) return true;
            // A child window is positioned relative to its parent's client area, so the screen
            // rectangle is converted first.
            var point = new POINT { X = zone.X, Y = zone.Y }; ScreenToClient(h, ref point);
            NewsPanel panel;
            if (!panels.TryGetValue(h, out panel)) {
                // Reading Handle creates the native window, which SetParent then moves under the
                // host.
                panel = new NewsPanel(); IntPtr ph = panel.Handle; SetParent(ph, h);
                // Adds the layered extended style and sets full opacity with the alpha flag.
                SetWindowLong(ph, -20, GetWindowLong(ph, -20) | 0x00080000);
                SetLayeredWindowAttributes(ph, 0, 255, 2);
                panels[h] = panel;
            }
            valid.Add(h);
            File.WriteAllText(Path.Combine(Dir, "attached.log"), DateTime.UtcNow.ToString("o") + " hwnd=" + h + " zone=" + zone.ToString());
            // Repositioned every tick without activation, so the panel follows the zone when the
            // host moves or resizes it.
            SetWindowPos(panel.Handle, IntPtr.Zero, point.X, point.Y, zone.Width, zone.Height, 0x0010);
            panel.Show(); ShowWindow(panel.Handle, 4); panel.Invalidate(true); UpdateWindow(panel.Handle);
            // Reading items.Count on every tick means an empty list falls back to the status text.
            if (items.Count > 0) {
                var item = items[rotation % items.Count];
                panel.Body.Text = Convert.ToString(item["author"]) + " : " + Convert.ToString(item["text"]);
            } else panel.Body.Text = status;
            return true;
        }, IntPtr.Zero);

        // A panel whose zone wasn't found this tick is hidden but kept. It is disposed only once
        // its host window no longer exists, and removal is deferred because the dictionary can't
        // change while it is being enumerated.
        var remove = new List<IntPtr>();
        foreach (var item in panels) {
            if (valid.Contains(item.Key)) continue;
            item.Value.Hide();
            if (!IsWindow(item.Key)) { item.Value.Dispose(); remove.Add(item.Key); }
        }
        foreach (IntPtr h in remove) panels.Remove(h);
    }

    [STAThread] static void Main() {
        bool owner;
        // The named mutex allows a single running instance per session, and a second copy exits at
        // once.
        using (var mutex = new Mutex(true, "Local\\SyveRel", out owner)) {
            if (!owner) return;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            var ticker = new System.Windows.Forms.Timer { Interval = 1000 };
            ticker.Tick += delegate {
                // Any exception from a tick overwrites ui-error.log, and the timer keeps running.
                try { Tick(); } catch (Exception error) { File.WriteAllText(Path.Combine(Dir, "ui-error.log"), error.ToString()); }
            };
            ticker.Start();
            // Runs a message loop with no main form, so the process lives until it is terminated.
            Application.Run();
        }
    }
}
