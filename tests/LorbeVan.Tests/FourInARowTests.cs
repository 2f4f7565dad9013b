using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

public class FourInARowTests
{
    private static Dictionary<string, object> Api(string email, params object[] pairs)
    {
        var data = new Dictionary<string, object>();
        for (int i = 0; i < pairs.Length; i += 2) data[(string)pairs[i]] = pairs[i + 1];
        return Call(email, data, false);
    }

    // Off the UI context, so that waiting for the request cannot block its own continuation.
    private static Dictionary<string, object> Call(string email, Dictionary<string, object> data, bool login)
    {
        return System.Threading.Tasks.Task.Run(() => P4Hub.Api(email, data, login)).GetAwaiter().GetResult();
    }

    // Signs in as the login dialog does: the games-login request, then the saved token.
    private static string SignIn(string name)
    {
        string email = name + Guid.NewGuid().ToString("N").Substring(0, 6) + "@lorbevan.example";
        var data = Call(email, new Dictionary<string, object> { { "email", email }, { "password", "secret" } }, true);
        P4Hub.SaveToken(email, (string)data["token"]);
        return email;
    }

    private static Dictionary<string, object> Saved(string email)
    {
        string path = Path.Combine(Games.Dir, "p4-" + email.Replace("@", "_") + ".state.json");
        return File.Exists(path) ? new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path)) : null;
    }

    private static int Revision(string email) { var s = Saved(email); return s == null ? -1 : Convert.ToInt32(s["revision"]); }

    [Fact]
    public void TwoContactsPlayAGameThroughTheirWindowsToAWin()
    {
        Games.Dir = Programs.TempDir();
        Ui.Install();
        string host = SignIn("host"), guest = SignIn("guest");
        using (var hostWindow = new P4Window(host, guest, null))
        {
            hostWindow.Show();
            Assert.True(Ui.Pump(() => Saved(host) != null));
            Assert.Equal("waiting", Saved(host)["status"]);
            string id = (string)Saved(host)["id"];
            using (var guestWindow = new P4Window(guest, host, Api(guest, "op", "state", "id", id)))
            {
                guestWindow.Show();
                Assert.True(Ui.Pump(() => guestWindow.Controls["Accept"].Visible));
                ((Button)guestWindow.Controls["Accept"]).PerformClick();
                Assert.True(Ui.Pump(() => Saved(guest) != null && (string)Saved(guest)["status"] == "playing"));
                foreach (int column in new[] { 0, 1, 0, 1, 0, 1, 0 })
                {
                    bool hostTurn = (string)Api(host, "op", "state", "id", id)["turn"] == host;
                    P4Window window = hostTurn ? hostWindow : guestWindow;
                    string player = hostTurn ? host : guest;
                    var button = (Button)window.Controls["Column" + column];
                    Assert.True(Ui.Pump(() => button.Enabled));
                    int before = Revision(player);
                    button.PerformClick();
                    Assert.True(Ui.Pump(() => Revision(player) > before));
                }
                var final = Saved(host);
                Assert.Equal("finished", final["status"]);
                Assert.Equal(host, final["winner"]);
                Assert.Equal(host, final["turn"]);
                Assert.Equal(new object[] { 1, 2, 0 }, ((System.Collections.ArrayList)final["board"]).Cast<object>().Skip(35).Take(3).ToArray());
            }
        }
    }

    [Fact]
    public void MovesOutOfTurnOrOnAStaleBoardAreRefused()
    {
        Games.Dir = Programs.TempDir();
        string host = SignIn("host"), guest = SignIn("guest");
        string id = (string)Api(host, "op", "create", "peer", guest)["id"];
        Assert.Equal("La partie n'est pas en cours.", Assert.Throws<Exception>(() => Api(host, "op", "move", "id", id, "column", 0, "revision", 0)).Message);
        Assert.Equal(1, Convert.ToInt32(Api(guest, "op", "accept", "id", id)["revision"]));
        Assert.Equal("Ce n'est pas votre tour.", Assert.Throws<Exception>(() => Api(guest, "op", "move", "id", id, "column", 0, "revision", 1)).Message);
        Assert.Equal("La partie a change, rechargez-la.", Assert.Throws<Exception>(() => Api(host, "op", "move", "id", id, "column", 0, "revision", 0)).Message);
        Assert.Equal(2, Convert.ToInt32(Api(host, "op", "move", "id", id, "column", 0, "revision", 1)["revision"]));
    }

    [Fact]
    public void TheGamesLoopOpensOneWindowForAnInvitationAndItsAcceptStartsTheGame()
    {
        string home = Programs.TempDir();
        Games.Dir = Directory.CreateDirectory(Path.Combine(home, "LorbeVan", "Games")).FullName;
        string host = SignIn("host"), guest = SignIn("guest");
        File.WriteAllText(Path.Combine(Games.Dir, "account.txt"), guest);
        string id = (string)Api(host, "op", "create", "peer", guest)["id"];
        // "Puissance 4 — LorbeVan · <guest>"; the test host's locale may not pass on the other characters.
        string title = "^Puissance 4 .+ LorbeVan .+ " + guest + "$";
        using (Process games = Programs.Start(Programs.Bin("LorbeVanGames", "LorbeVanGames.exe"), "", home))
        {
            try
            {
                string window = Desktop.Wait(title);
                Desktop.Click(window, 18 + 60, 500 + 14);
                Assert.True(Ui.Pump(() => (string)Api(guest, "op", "state", "id", id)["status"] == "playing"));
                Assert.Equal(window, Ui.Window(title));
            }
            finally { games.Kill(); }
        }
    }
}
