/*
 * Sends now-playing track details to messenger windows and reads the current track from a media
 * player window. Publish cleans the fields, joins them into one UTF-16 string with literal
 * backslash-zero separators and delivers it by WM_COPYDATA.
 */
using System;
using System.IO;
using System.Management.Automation;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

public class SVNowPlayingBridge {
    [DllImport("user32.dll", EntryPoint="FindWindowEx", CharSet=CharSet.Unicode)]
    private static extern IntPtr FindWindowEx(IntPtr p, IntPtr after, string cls, string title);
    [DllImport("user32.dll", EntryPoint="GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(IntPtr h, out uint id);
    [DllImport("user32.dll", EntryPoint="SendMessageTimeout", CharSet=CharSet.Unicode)]
    private static extern IntPtr SendMessageTimeout(IntPtr h, uint m, IntPtr w, ref Copy data, uint flags, uint timeout, out IntPtr result);
    [DllImport("user32.dll", EntryPoint="SendMessageTimeoutW")]
    private static extern IntPtr SendSimple(IntPtr h, uint m, IntPtr w, IntPtr l, uint flags, uint timeout, out IntPtr result);
    [DllImport("user32.dll", EntryPoint="GetWindowText", CharSet=CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr h, StringBuilder s, int len);
    /// <summary>
    /// Laid out as the Win32 COPYDATASTRUCT: identifier value, payload size in bytes, payload
    /// pointer.
    /// </summary>
    private struct Copy { public IntPtr Data; public int Size; public IntPtr Text; }
    /// <summary>
    /// Turns the two-character backslash-zero separator, real nulls and line breaks into spaces so
    /// no field can split the payload, then cuts to 180 characters.
    /// </summary>
    private static string Clean(string s) {
        s = (s ?? "").Replace("\\0", " ").Replace("\0", " ").Replace("\r", " ").Replace("\n", " ");
        return s.Length > 180 ? s.Substring(0, 180) : s;
    }
    public static int Publish(string title, string artist, string album, bool playing) {
        title = Clean(title); artist = Clean(artist); album = Clean(album);
        // A blank artist leaves only the title slot in the format field.
        string format = string.IsNullOrWhiteSpace(artist) ? "{0}" : "{0} - {1}";
        string value = "\\0Music\\0" + (playing ? "1" : "0") + "\\0" + format + "\\0" + title + "\\0" + artist + "\\0" + album + "\\0\\0\\0";
        IntPtr text = Marshal.StringToHGlobalUni(value); int count = 0;
        try {
            // Size counts UTF-16 bytes plus the terminator, so a 10-character value gives 22.
            var copy = new Copy { Data = (IntPtr)0x547, Size = (value.Length + 1) * 2, Text = text };
            // Walks every top-level window of this class; a window whose lookup or send throws is
            // skipped.
            for (IntPtr h = IntPtr.Zero; (h = FindWindowEx(IntPtr.Zero, h, "MsnMsgrUIManager", null)) != IntPtr.Zero;) {
                uint pid; GetWindowThreadProcessId(h, out pid); IntPtr result;
                try {
                    string path = System.Diagnostics.Process.GetProcessById((int)pid).MainModule.FileName;
                    string expected = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorbeVan\\Messenger-LorbeVan\\msnmsgr.exe");
                    // Only processes running the expected executable path, compared
                    // case-insensitively, get the message; a nonzero return within 1200 ms counts
                    // as delivered.
                    if (string.Equals(path, expected, StringComparison.OrdinalIgnoreCase) && SendMessageTimeout(h, 0x4a, IntPtr.Zero, ref copy, 2, 1200, out result) != IntPtr.Zero) count++;
                } catch {}
            }
        } finally { Marshal.FreeHGlobal(text); }
        return count;
    }
    public static string Winamp() {
        IntPtr h = FindWindowEx(IntPtr.Zero, IntPtr.Zero, "Winamp v1.x", null);
        if (h == IntPtr.Zero) return "";
        IntPtr running;
        // Returns empty unless the player answers this WM_USER query within 500 ms with exactly 1.
        if (SendSimple(h, 0x0400, IntPtr.Zero, (IntPtr)104, 2, 500, out running) == IntPtr.Zero || running.ToInt32() != 1) return "";
        // Drops a trailing hyphen or en dash plus the player name, so "Song - Winamp" becomes
        // "Song".
        var title = new StringBuilder(512); GetWindowText(h, title, 512); return Regex.Replace(title.ToString(), "\\s*[-–]\\s*Winamp.*$", "").Trim();
    }
}
