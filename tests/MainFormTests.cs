/*
 * Opens MainForm on a game folder and calls its private handlers by name, as a user's clicks
 * would. Because the form works in the background, each outcome is awaited with Stub.Until. The
 * injected Stub fixture gives the folder of published game files and the log of requests the
 * server saw, which is read under its lock. Session, Cfg.GameDir and the language are global, so
 * tests clear or set them before opening a form.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The main window's jobs, driven through MainForm as a user's clicks reach its methods.
[Collection("stub")]
public class MainFormTests
{
    readonly Stub stub;
    public MainFormTests(Stub stub) { this.stub = stub; }

    /// <summary>
    /// Cfg.GameDir is set before the form is built so that the form's first check uses this folder.
    /// </summary>
    static MainForm Open(string gameDir)
    {
        Cfg.GameDir = gameDir;
        var f = new MainForm(false);
        f.Show();
        return f;
    }
    /// <summary>
    /// The state is compared by name, for example "Install", "Ready" or "Playing".
    /// </summary>
    static string State(MainForm f) { return Stub.Get<object>(f, "state").ToString(); }

    [Fact]
    public void BeginShowsServerStatusAndNews()
    {
        using (MainForm f = Open(Stub.Temp()))
        {
            Assert.True(Stub.Until(() => Stub.Get<List<Dictionary<string, object>>>(f, "news").Count > 0));
            Assert.True(Stub.Get<bool>(f, "serverOnline"));
            Assert.True(Stub.Get<int>(f, "players") >= 0);
            // The first news item's slug depends on the language, because news is requested per
            // language.
            Assert.Equal(L.En ? "season-3" : "sezon-3", Json.S(Stub.Get<List<Dictionary<string, object>>>(f, "news")[0], "slug"));
        }
    }

    [Fact]
    public void CheckOffersInstallAndTheButtonInstallsEveryPublishedFile()
    {
        // An empty folder has every published file missing, so the form offers Install and lists a
        // download size.
        string dir = Stub.Temp();
        using (MainForm f = Open(dir))
        {
            Assert.True(Stub.Until(() => State(f) == "Install"));
            Assert.StartsWith(L.S("İndirilecek: ", "To download: "), Stub.Get<string>(f, "detailText"));
            Stub.Call(f, "OnPlay");
            Assert.True(Stub.Until(() => State(f) == "Ready"));
            // Substring keeps the leading separator of the relative path. For example,
            // "/tmp/pub/Data/a.pak" under "/tmp/pub" becomes "/Data/a.pak", which is then appended
            // to dir.
            foreach (string p in Directory.GetFiles(stub.Published, "*", SearchOption.AllDirectories))
                Assert.Equal(File.ReadAllBytes(p), File.ReadAllBytes(dir + p.Substring(stub.Published.Length)));
            // A new check finds nothing pending: the cache was saved.
            Stub.Call(f, "CheckGame");
            Assert.True(Stub.Until(() => State(f) == "Ready" && Stub.Get<string>(f, "statusText") == L.S("Oyun güncel", "Game is up to date")));
        }
    }

    [Fact]
    public void CheckOffersAnUpdateWhenTheGameIsThereButDiffers()
    {
        string dir = Stub.Installed();
        // Changing one published file's content in an installed folder is enough to move the state
        // to Update.
        File.WriteAllText(Path.Combine(dir, "Data/b.txt"), "changed");
        using (MainForm f = Open(dir))
            Assert.True(Stub.Until(() => State(f) == "Update"));
    }

    [Fact]
    public void RepairRefetchesAFileTheCacheCallsGood()
    {
        string dir = Stub.Installed(), pak = Path.Combine(dir, "Data/a.pak");
        // Overwrites two bytes in place at offset 70000; FileMode.Open keeps the file's length, so
        // only content differs.
        using (var s = new FileStream(pak, FileMode.Open)) { s.Position = 70000; s.WriteByte(0); s.WriteByte(1); }
        // The cache is told the damaged file is good, as when bytes change behind its back.
        var st = new FileState(dir);
        // Marking the damaged file against its current FileInfo makes the cached check trust it,
        // so the form settles on Ready.
        st.Mark(Manifest.Fetch().Files.First(m => m.Path == "Data/a.pak"), new FileInfo(pak));
        st.Save();
        using (MainForm f = Open(dir))
        {
            Assert.True(Stub.Until(() => State(f) == "Ready"));
            // An Updater built with true as its last argument finds three files pending, even
            // though the form's own check ended in Ready.
            Assert.Equal(3, new Updater(Stub.Get<Manifest>(f, "manifest"), dir, true).Pending().Count);
            Stub.Call(f, "StartUpdate", true);
            Assert.True(Stub.Until(() => State(f) == "Ready"));
        }
        // The repaired file must match the published bytes exactly.
        Assert.Equal(File.ReadAllBytes(Path.Combine(stub.Published, "Data/a.pak")), File.ReadAllBytes(pak));
    }

    [Fact]
    public void ClosingTheWindowCancelsARunningDownload()
    {
        // Not in a using block, because Close itself ends the form while the download it started
        // is still running.
        MainForm f = Open(Stub.Temp());
        Assert.True(Stub.Until(() => State(f) == "Install"));
        Stub.Call(f, "OnPlay");
        f.Close();
        Assert.True(Stub.Get<Updater>(f, "updater").Cancel);
    }

    [Fact]
    public void SignInAsksForTheSecondFactorThenShowsTheAccount()
    {
        // Starts signed out, so the login panel is shown.
        Session.Clear();
        using (MainForm f = Open(Stub.Temp()))
        {
            Label msg = Stub.Get<Label>(f, "loginMsg");
            HButton button = Stub.Get<HButton>(f, "loginBtn");
            Stub.Get<HInput>(f, "userIn").Box.Text = "alpha@example.com";
            Stub.Get<HInput>(f, "passIn").Box.Text = "pack456";
            // An empty code gets totp_required and a wrong one gets bad_totp. Each time the shown
            // text must equal Net.Message for that 401 error, and the code field must stay
            // visible.
            foreach (var step in new[] { new[] { "", "totp_required" }, new[] { "000000", "bad_totp" } })
            {
                Stub.Get<HInput>(f, "totpIn").Box.Text = step[0];
                Stub.Call(f, "DoLogin");
                // The button is enabled again only after the request has finished.
                Assert.True(Stub.Until(() => button.Enabled));
                Assert.Equal(Net.Message(new ApiError(401, step[1], null)), msg.Text);
                Assert.True(Stub.Get<HInput>(f, "totpIn").Visible);
            }
            Stub.Get<HInput>(f, "totpIn").Box.Text = "246810";
            Stub.Call(f, "DoLogin");
            Assert.True(Stub.Until(() => Stub.Get<Panel>(f, "userPanel").Visible));
            // The session is stored and comes back at the next start.
            Session.Token = Session.User = null;
            Session.Load();
            Assert.Equal("alpha", Session.User);
            Stub.Call(f, "DoLogout");
            Assert.True(Stub.Get<Panel>(f, "loginPanel").Visible);
            Session.Load();
            Assert.Null(Session.Token);
            // The server writes its log from its own threads, so the log is read under its lock
            // and polled until the logout request shows up.
            Assert.True(Stub.Until(() => { lock (stub.Log) return stub.Log.Contains("POST /v1/launcher/logout -> 200"); }));
        }
    }

    [Fact]
    public void PlayNeedsASessionThenStartsTheGameWithTheTicket()
    {
        string dir = Stub.Installed();
        Session.Clear();
        using (MainForm f = Open(dir))
        {
            Assert.True(Stub.Until(() => State(f) == "Ready"));
            Stub.Call(f, "OnPlay");
            // With no session, OnPlay shows this message in the login panel.
            Assert.Equal(L.S("Oynamak için önce giriş yap.", "Sign in first to play."), Stub.Get<Label>(f, "loginMsg").Text);

            // A token the server does not know makes the ticket request fail with 401.
            Session.Save("no-such-token", "hound");
            using (Stub.Answer(DialogResult.No)) Stub.Call(f, "OnPlay");
            // The server answers 401: the session is dropped.
            Assert.True(Stub.Until(() => Session.Token == null && Stub.Get<Panel>(f, "loginPanel").Visible));

            // A real token is got straight from the server so that the next OnPlay can obtain a
            // ticket.
            var r = Net.Call("POST", "/v1/launcher/login", new Dictionary<string, object> { { "login", "hound" }, { "password", "hunt123" } }, null);
            Session.Save(Json.S(r, "token"), "hound");
            using (Stub.Answer(DialogResult.No)) Stub.Call(f, "OnPlay");
            Assert.True(Stub.Until(() => State(f) == "Playing"));
            // Ready returns once the started game exits.
            Assert.True(Stub.Until(() => State(f) == "Ready"));
        }
        string ticket;
        // The server logs each ticket as "ticket <ticket> for <user>", so the second word is the
        // ticket.
        lock (stub.Log) ticket = stub.Log.Last(l => l.StartsWith("ticket ")).Split(' ')[1];
        string log = File.ReadAllText(Path.Combine(dir, "game.log"));
        // The game writes game.log with the arguments, the registry values and PATCH_IP it was
        // given, so each assertion checks one thing the launcher handed over.
        Assert.Contains("args: +Server_IP 127.0.0.1 +Server_Port 27999 +AuthKey 1", log);
        Assert.Contains("AuthCookie: " + ticket, log);
        Assert.Contains("PATCH_IP: 127.0.0.1", log);
        Assert.Contains("Server_Port=27999", File.ReadAllText(Path.Combine(dir, "Config/Version.ini")));
        // The game has exited: the ticket values are gone.
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\WOW6432Node\Netmarble\NetmarbleHounds"))
            Assert.Null(k.GetValue("AuthCookie"));
    }
}
