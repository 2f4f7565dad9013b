/*
 * Runs NowPlaying.ps1 from the executable's own folder in a hosted PowerShell session and records
 * failures in startup-error.log there.
 */
using System;
using System.IO;
using System.Management.Automation;

class StartNowPlaying {
    static void Main() {
        string dir = Path.GetDirectoryName(typeof(StartNowPlaying).Assembly.Location);
        try {
            using (PowerShell ps = PowerShell.Create()) {
                ps.AddScript(File.ReadAllText(Path.Combine(dir, "NowPlaying.ps1")));
                ps.Invoke();
                // Error-stream records and thrown exceptions both overwrite the log; a clean run
                // leaves any earlier log untouched.
                if (ps.HadErrors) {
                    var errors = new System.Text.StringBuilder();
                    foreach (var error in ps.Streams.Error) errors.AppendLine(error.ToString());
                    File.WriteAllText(Path.Combine(dir, "startup-error.log"), errors.ToString());
                }
            }
        } catch (Exception ex) {
            File.WriteAllText(Path.Combine(dir, "startup-error.log"), ex.ToString());
        }
    }
}
