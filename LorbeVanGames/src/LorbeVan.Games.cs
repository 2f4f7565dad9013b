/*
 * Runs a background loop that, every 800 ms, finds visible conversation windows of an msnmsgr
 * process whose executable lies under Root. It locates each window's "Jeux" button through the
 * accessibility tree and lays a borderless child form with its own "Jeux" button over it. The
 * panels map holds one overlay per window, which each tick repositions and which is hidden or
 * disposed once its window goes. The overlay's menu opens the solo game in this process or passes
 * the contact from the window title to P4Hub. Main also offers command-line modes for a self-test,
 * the solo game and a P4Window.
 */
using Accessibility;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// Attaches a games launcher button to MSN conversation windows and runs the launcher loop.
internal class Games
{
    /// <summary>
    /// Root is also the folder an msnmsgr executable must live under for its windows to get an
    /// overlay.
    /// </summary>
    public static string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorbeVan");
    public static string Dir = Path.Combine(Root, "Games");
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc cb, IntPtr p);
    [DllImport("user32.dll")] private static extern bool EnumChildWindows(IntPtr h, EnumProc cb, IntPtr p);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint id);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr h);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr h);
    [DllImport("user32.dll")] private static extern bool ScreenToClient(IntPtr h, ref POINT p);
    [DllImport("user32.dll")] private static extern IntPtr SetParent(IntPtr child, IntPtr parent);
    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr h, int i);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr h, int i, int v);
    [DllImport("user32.dll")] private static extern bool SetLayeredWindowAttributes(IntPtr h, uint key, byte alpha, uint flags);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int cmd);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int w, int height, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr h, StringBuilder n, int size);
    [DllImport("oleacc.dll")] private static extern int AccessibleObjectFromWindow(IntPtr h, uint id, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out IAccessible a);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr h, StringBuilder s, int n);
    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X; public int Y; }
    private delegate bool EnumProc(IntPtr h, IntPtr p);
    /// <summary>
    /// Returns the text between the last '&lt;' and the last '&gt;' of the window title, so "Name
    /// &lt;abc&gt;" gives "abc". If no such pair exists, it returns "".
    /// </summary>
    private static string Peer(IntPtr h)
    {
        StringBuilder b = new StringBuilder(512);
        GetWindowText(h, b, 512);
        string title = b.ToString();
        int start = title.LastIndexOf("<");
        int end = title.LastIndexOf(">");
        return start >= 0 && end > start ? title.Substring(start + 1, end - start - 1) : "";
    }

    // Matches the visible, enabled "Jeux" push button and returns its screen bounds.
    private static bool Match(IAccessible a, object i, out Rectangle r)
    {
        r = Rectangle.Empty;
        try
        {
            // Role 43 is a push button. The mask rejects the invisible and offscreen state bits.
            // Child id 0 means the object itself, and other ids mean its simple elements.
            if (a.get_accName(i) != "Jeux" || Convert.ToInt32(a.get_accRole(i)) != 43 || (Convert.ToInt32(a.get_accState(i)) & 0x18000) != 0) return false;
            int x, y, w, h;
            a.accLocation(out x, out y, out w, out h, i);
            // accLocation gives screen coordinates. Hits of 15 pixels or less in either direction
            // are ignored.
            if (w > 15 && h > 15)
            {
                r = new Rectangle(x, y, w, h);
                return true;
            }
        }
        catch { }
        return false;
    }

    // Recurses through child accessibility objects, up to a depth of 20, looking for the games button.
    private static bool Walk(IAccessible a, int depth, out Rectangle r)
    {
        r = Rectangle.Empty;
        if (depth > 20) return false;
        if (Match(a, 0, out r)) return true;
        int count;
        try { count = a.accChildCount; } catch { return false; }
        for (int i = 1; i <= count; i++)
        {
            try
            {
                object child = a.get_accChild(i);
                IAccessible c = child as IAccessible;
                // Children that are full accessible objects are searched recursively. Simple
                // elements, and children whose lookup throws, are tested through the parent with
                // their child id.
                if (c != null) { if (Walk(c, depth + 1, out r)) return true; }
                else if (Match(a, i, out r)) return true;
            }
            catch { if (Match(a, i, out r)) return true; }
        }
        return false;
    }
    /// <summary>
    /// Keyed by conversation window handle, so a window never gets a second overlay.
    /// </summary>
    private static Dictionary<IntPtr, MenuButton> panels = new Dictionary<IntPtr, MenuButton>();
    private static Rectangle Locate(IntPtr root)
    {
        Rectangle found = Rectangle.Empty;
        EnumChildWindows(root, (h, p) =>
        {
            if (!IsWindowVisible(h)) return true;
            StringBuilder cls = new StringBuilder(100);
            GetClassName(h, cls, 100);
            // Only visible DirectUIHWND children are searched. The first one holding the button
            // stops the enumeration by returning false.
            if (cls.ToString() != "DirectUIHWND") return true;
            Guid iid = typeof(IAccessible).GUID;
            IAccessible acc;
            // 0xFFFFFFFC asks for the window's client accessible object.
            if (AccessibleObjectFromWindow(h, 0xFFFFFFFC, ref iid, out acc) == 0)
            {
                Rectangle r;
                if (Walk(acc, 0, out r)) { found = r; return false; }
            }
            return true;
        }, IntPtr.Zero);
        // Rectangle.Empty when no child window holds the button.
        return found;
    }

    // Places a child button over the games button of each visible conversation window and hides buttons whose window is gone.
    private static void Tick()
    {
        HashSet<IntPtr> valid = new HashSet<IntPtr>();
        EnumWindows((h, p) =>
        {
            if (!IsWindowVisible(h) || IsIconic(h)) return true;
            uint pid;
            GetWindowThreadProcessId(h, out pid);
            try
            {
                // Any exception while reading the process, such as one that has already exited,
                // makes the window be skipped.
                using (Process proc = Process.GetProcessById((int)pid))
                if (proc.ProcessName != "msnmsgr" || !proc.MainModule.FileName.StartsWith(Root, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { return true; }
            Rectangle r = Locate(h);
            if (r.IsEmpty) return true;
            POINT pt = new POINT { X = r.X, Y = r.Y };
            // The overlay is a child window, so the button's screen position must be turned into
            // client coordinates of the conversation window.
            ScreenToClient(h, ref pt);
            MenuButton panel;
            if (!panels.TryGetValue(h, out panel))
            {
                panel = new MenuButton(h);
                SetParent(panel.Handle, h);
                // Index -20 is the extended style. The layered flag, followed by full alpha 255,
                // leaves the overlay opaque.
                SetWindowLong(panel.Handle, -20, GetWindowLong(panel.Handle, -20) | 0x00080000);
                SetLayeredWindowAttributes(panel.Handle, 0, 255, 2);
                panels[h] = panel;
            }
            valid.Add(h);
            // The 0x0010 flag and show command 4 place and show the overlay without taking focus
            // from the conversation.
            SetWindowPos(panel.Handle, IntPtr.Zero, pt.X, pt.Y, r.Width, r.Height, 0x0010);
            panel.Show();
            ShowWindow(panel.Handle, 4);
            // Overwritten on every attach, so the file only shows the last window placed.
            File.WriteAllText(Path.Combine(Dir, "attached.log"), DateTime.UtcNow.ToString("o") + " hwnd=" + h + " rect=" + r);
            return true;
        }, IntPtr.Zero);
        List<IntPtr> dead = new List<IntPtr>();
        foreach (KeyValuePair<IntPtr, MenuButton> item in panels)
            if (!valid.Contains(item.Key)) { item.Value.Hide(); if (!IsWindow(item.Key)) { item.Value.Dispose(); dead.Add(item.Key); } }
        foreach (IntPtr k in dead) panels.Remove(k);
    }

    private class MenuButton : Form
    {
        public Button Button; protected override bool ShowWithoutActivation { get { return true; } }
        /// <summary>
        /// root is captured by the Connect Four menu item, so the contact is read from the window
        /// title at click time.
        /// </summary>
        public MenuButton(IntPtr root)
        {
            TopLevel = false; FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            Button = new Button { Text = "Jeux", Dock = DockStyle.Fill, BackColor = Color.FromArgb(237, 244, 251), FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8F) }; Button.FlatAppearance.BorderSize = 0; Controls.Add(Button);
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Tetris · Solo", null, (s, e) =>
            {
                TetrisWindow t = new TetrisWindow(); t.Show(); t.Activate(); File.WriteAllText(Path.Combine(Dir, "last-launch.log"), DateTime.UtcNow.ToString("o"));
            });
            menu.Items.Add("Puissance 4 · Contre ce contact", null, (s, e) => { P4Hub.Open(Peer(root)); });
            Button.Click += (s, e) => menu.Show(Button, new Point(0, Button.Height));
        }
    }

    [STAThread]
    static void Main(string[] args)
    {
        Directory.CreateDirectory(Dir);
        // The self-test writes its log and sets exit code 0 on success, or 1 on failure after
        // writing the exception to self-test.log.
        if (args.Length > 0 && args[0] == "--self-test") { try { Test(); Environment.ExitCode = 0; } catch (Exception e) { File.WriteAllText(Path.Combine(Dir, "self-test.log"), e.ToString()); Environment.ExitCode = 1; } return; }
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();
        if (args.Length > 0 && args[0] == "--play") { Application.Run(new TetrisWindow()); return; }
        // Needs exactly three arguments: the flag and two strings for P4Window.
        if (args.Length == 3 && args[0] == "--p4") { Application.Run(new P4Window(args[1], args[2], null)); return; }
        // P4Hub's awaits come back to this thread through this context; Application.Run installs it
        // on Windows, Mono's does not.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // The session-local mutex is held for the whole message loop, so a second launcher started
        // in the same session exits at once.
        bool created; using (new Mutex(true, "Local\\QuanoDex", out created)) { if (!created) return; P4Hub.Start();
            // An exception in Tick only overwrites error.log, so the timer keeps running.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 800 }; timer.Tick += (s, e) => { try { Tick(); } catch (Exception ex) { File.WriteAllText(Path.Combine(Dir, "error.log"), ex.ToString()); } }; timer.Start(); Application.Run(); }
    }

    // Self-test checks line clearing, rotations, the ghost position, dropping and bounds.
    static void Test()
    {
        Blocks g = new Blocks();
        // Rows 18 and 19 are full, and a single block at (17,3) must fall to row 19 once both rows
        // clear.
        for (int y = 18; y < 20; y++) for (int x = 0; x < 10; x++) g.Board[y, x] = 1;
        g.Board[17, 3] = 2;
        if (g.Clear() != 2 || g.Board[19, 3] != 2) throw new Exception("Line clear");
        // Every kind in every rotation must give four distinct cells.
        for (int k = 0; k < 7; k++) for (int r = 0; r < 4; r++) if (new HashSet<Point>(Blocks.Cells(k, r)).Count != 4) throw new Exception("Rotation");
        g = new Blocks(); int ghost = g.Ghost(); if (ghost <= 0) throw new Exception("Ghost");
        // After a hard drop on an empty board, exactly the four cells of one piece must be locked
        // and the game must not be over.
        g.Drop(); int locked = 0; foreach (int c in g.Board) if (c > 0) locked++; if (locked != 4 || g.Over) throw new Exception("Drop");
        if (g.Fits(-5, 0, 0)) throw new Exception("Bounds");
        File.WriteAllText(Path.Combine(Dir, "self-test.log"), DateTime.UtcNow.ToString("o") + " PASS: line clear, rotations, ghost, drop, bounds");
    }
}
