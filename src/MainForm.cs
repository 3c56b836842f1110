/*
 * Runs the launcher's borderless main window: it checks the game files against a fetched manifest,
 * drives installs and updates through an `Updater`, handles sign-in and sign-out, and starts the
 * game with a server ticket. Network work runs on background threads from `Background`, and
 * results come back to the UI thread through `UI`. `state` is the hub: `SetState` sets the play
 * button and status text, `OnPlay` branches on it, and `Step` and `OnPaint` read it to show
 * progress. A 40 ms timer animates the header particles and samples download progress, while
 * `OnPaint` draws the header, news list and progress strip. Paint also rebuilds the clickable news
 * areas that the mouse handlers use.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

// Ana pencere: karşılama ekranı, ilerleme, giriş paneli ("Hesabın yok mu?").
internal class MainForm : Form {
    /// <summary>
    /// Launcher phases. Each value sets the play button's caption and whether it is enabled in
    /// `SetState`, and decides what `OnPlay` does.
    /// </summary>
    enum St { Checking, Install, Update, Working, Ready, Error, Playing }
    St state = St.Checking;

    Manifest manifest;
    Updater updater;
    string statusText = L.S("Güncellemeler denetleniyor…", "Checking for updates…");
    string detailText = "";
    string detailRight = "";
    bool serverOnline = false;
    int players = -1;
    /// <summary>
    /// Replaced as a whole list by the background fetch in `Begin`, never changed in place, so
    /// `OnPaint` only ever reads a complete list.
    /// </summary>
    List<Dictionary<string, object>> news = new List<Dictionary<string, object>>();
    /// <summary>
    /// Rebuilt on every `OnPaint` as (row rectangle, URL) pairs and read by the mouse handlers. A
    /// news row can only be clicked after it has been painted.
    /// </summary>
    readonly List<KeyValuePair<Rectangle, string>> newsLinks = new List<KeyValuePair<Rectangle, string>>();

    /// <summary>
    /// Header background, built once on first paint by `Art.Hero` and then reused.
    /// </summary>
    Bitmap hero;
    readonly List<Ember> embers = new List<Ember>();
    readonly Random rnd = new Random();
    /// <summary>
    /// At 40 ms the animation and progress sampling run about 25 times per second on the UI thread.
    /// </summary>
    readonly Timer anim = new Timer { Interval = 40 };
    /// <summary>
    /// Draw progress of the large emblem, from 0 to 1. `Step` raises it by 0.03 per tick, so it is
    /// fully drawn after about 34 ticks, roughly 1.4 s.
    /// </summary>
    float emblemDraw = 0f;

    /// <summary>
    /// `lastDone`, `lastTick` and `speed` hold the bytes-per-second estimate between once-a-second
    /// samples in `Step`. `StartUpdate` resets them for each run.
    /// </summary>
    long lastDone;
    DateTime lastTick = DateTime.UtcNow;
    double speed;

    // Denetim
    HButton playBtn, loginBtn, minBtn, closeBtn, setBtn;
    HInput userIn, passIn, totpIn;
    Label totpLbl, loginMsg;
    Panel loginPanel, userPanel;
    Label welcome;
    /// <summary>
    /// When true, `CheckGame` starts the update by itself once pending files are found.
    /// </summary>
    readonly bool auto;

    // Borderless pencere için sürükleme
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, int wp, int lp);
    [DllImport("user32.dll")] static extern bool FlashWindow(IntPtr hwnd, bool invert);
    /// <summary>
    /// Flashes the taskbar entry only while the window lacks focus, so a finished download is
    /// noticed when the user has switched away.
    /// </summary>
    void FlashWindow() { if (!Focused) FlashWindow(Handle, true); }

    // Hero arka plan dikdörtgeni (istemci koordinatları)
    Rectangle HeroRect { get { return new Rectangle(0, Theme.S(44), Theme.S(640), Theme.S(250)); } }

    protected override CreateParams CreateParams {
        get { CreateParams cp = base.CreateParams; cp.ClassStyle |= 0x00020000; return cp; }
    }

    /// <summary>
    /// Sets the fixed-size window, builds every control, seeds the particles and starts the timer.
    /// The network work is held back until `Load`, so `UI` can marshal results once a handle
    /// exists.
    /// </summary>
    public MainForm(bool auto) {
        this.auto = auto;
        Text = "EvreTia";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(Theme.S(960), Theme.S(580));
        BackColor = Theme.Back;
        ForeColor = Theme.Text;
        Font = Theme.Body(9.5f);
        DoubleBuffered = true;
        // An icon that cannot be read is ignored and the default icon stays.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        // Every position and size goes through `Theme.S`, as in the rest of the form, so the
        // layout is built on a 960×580 design grid.
        minBtn = new HButton { Text = "—", Primary = false, Bounds = new Rectangle(Theme.S(872), Theme.S(8), Theme.S(36), Theme.S(28)) };
        closeBtn = new HButton { Text = "✕", Primary = false, Bounds = new Rectangle(Theme.S(914), Theme.S(8), Theme.S(36), Theme.S(28)) };
        minBtn.Click += delegate { WindowState = FormWindowState.Minimized; };
        closeBtn.Click += delegate { Close(); };
        setBtn = new HButton { Text = L.S("⚙  AYARLAR", "⚙  SETTINGS"), Primary = false, Font = Theme.Body(8.5f, FontStyle.Bold), Bounds = new Rectangle(Theme.S(752), Theme.S(8), Theme.S(112), Theme.S(28)) };
        setBtn.Click += delegate { OpenSettings(); };
        Controls.Add(setBtn); Controls.Add(minBtn); Controls.Add(closeBtn);

        BuildAccountPanels();

        playBtn = new HButton { Text = L.S("BEKLEYİN", "PLEASE WAIT"), Font = Theme.Head(20f), Enabled = false, Bounds = new Rectangle(Theme.S(712), Theme.S(500), Theme.S(228), Theme.S(62)) };
        playBtn.Click += delegate { OnPlay(); };
        Controls.Add(playBtn);

        // The first 60 particles are placed anywhere in the header so it is filled from the first
        // frame. Later ones start below it.
        for (int i = 0; i < 60; i++) embers.Add(NewEmber(true));

        anim.Tick += delegate { Step(); };
        anim.Start();

        // Without a title bar, a left press in the top 44-unit strip hands the window over to the
        // system's drag handling, so the user can move the window from there.
        MouseDown += delegate(object s, MouseEventArgs e) {
            if (e.Button == MouseButtons.Left && e.Y < Theme.S(44)) { ReleaseCapture(); SendMessage(Handle, 0xA1, 2, 0); }
        };
        // Shows a hand cursor over any painted news row.
        MouseMove += delegate(object s, MouseEventArgs e) {
            bool on = false;
            foreach (KeyValuePair<Rectangle, string> nl in newsLinks) { if (nl.Key.Contains(e.Location)) on = true; }
            Cursor = on ? Cursors.Hand : Cursors.Default;
        };
        // Opens the link of each news row under the click. The rows do not overlap, so at most one
        // matches.
        MouseClick += delegate(object s, MouseEventArgs e) {
            foreach (KeyValuePair<Rectangle, string> nl in newsLinks) { if (nl.Key.Contains(e.Location)) OpenUrl(nl.Value); }
        };
        // `Begin` is deferred to `Load` so the background callbacks find a created window handle.
        Load += delegate { Begin(); };
        // Only an update in progress is asked to stop. The download thread is a background thread,
        // so it does not keep the process alive.
        FormClosing += delegate(object s, FormClosingEventArgs e) { if (updater != null && state == St.Working) updater.Cancel = true; };
    }

    /// <summary>
    /// The sign-in card and the account card share one rectangle. `ShowAccount` keeps exactly one
    /// of them visible.
    /// </summary>
    void BuildAccountPanels() {
        Rectangle card = new Rectangle(Theme.S(660), Theme.S(60), Theme.S(280), Theme.S(420));
        loginPanel = new Panel { Bounds = card, BackColor = Theme.Panel };
        userPanel = new Panel { Bounds = card, BackColor = Theme.Panel, Visible = false };
        loginPanel.Paint += delegate(object s, PaintEventArgs e) { CardFrame(e.Graphics, loginPanel, L.S("HESABINLA GİRİŞ YAP", "SIGN IN")); };
        userPanel.Paint += delegate(object s, PaintEventArgs e) { CardFrame(e.Graphics, userPanel, L.S("HESAP", "ACCOUNT")); };

        // `m` is the inner margin and `iw` the input width: 20 + 240 + 20 fills the 280-wide card.
        int m = Theme.S(20), iw = Theme.S(240);
        // Giriş paneli
        loginPanel.Controls.Add(new Label { Text = L.S("KULLANICI ADI VEYA E-POSTA", "USERNAME OR E-MAIL"), ForeColor = Theme.Muted, Font = Theme.Body(8f, FontStyle.Bold), AutoSize = true, Location = new Point(m, Theme.S(62)) });
        userIn = new HInput(false) { Bounds = new Rectangle(m, Theme.S(82), iw, Theme.S(36)) };
        loginPanel.Controls.Add(new Label { Text = L.S("ŞİFRE", "PASSWORD"), ForeColor = Theme.Muted, Font = Theme.Body(8f, FontStyle.Bold), AutoSize = true, Location = new Point(m, Theme.S(128)) });
        passIn = new HInput(true) { Bounds = new Rectangle(m, Theme.S(148), iw, Theme.S(36)) };
        totpLbl = new Label { Text = L.S("2FA KODU", "2FA CODE"), ForeColor = Theme.Amber, Font = Theme.Body(8f, FontStyle.Bold), AutoSize = true, Location = new Point(m, Theme.S(194)), Visible = false };
        totpIn = new HInput(false) { Bounds = new Rectangle(m, Theme.S(214), iw, Theme.S(36)), Visible = false };
        loginBtn = new HButton { Text = L.S("GİRİŞ YAP", "SIGN IN"), Font = Theme.Head(13f), Bounds = new Rectangle(m, Theme.S(262), iw, Theme.S(42)) };
        loginMsg = new Label { ForeColor = Theme.Red2, AutoSize = false, Bounds = new Rectangle(m, Theme.S(310), iw, Theme.S(44)) };
        // Site links get the current language code in their path, so the pages open in the
        // launcher's language.
        LinkLabel reg = Link(L.S("Hesabın yok mu? Kayıt ol", "No account? Sign up"), "https://game-portal.example/" + L.Code + "/register", new Point(m, Theme.S(360)));
        LinkLabel forgot = Link(L.S("Şifremi unuttum", "Forgot password"), "https://game-portal.example/" + L.Code + "/forgot-password", new Point(m, Theme.S(384)));
        loginPanel.Controls.AddRange(new Control[] { userIn, passIn, totpLbl, totpIn, loginBtn, loginMsg, reg, forgot });
        loginBtn.Click += delegate { DoLogin(); };
        // Enter in any of the three inputs submits the login. `SuppressKeyPress` stops the key
        // from reaching the text box.
        foreach (HInput i in new[] { userIn, passIn, totpIn }) {
            i.Box.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; DoLogin(); } };
        }

        // Hesap paneli
        welcome = new Label { Font = Theme.Head(22f), ForeColor = Theme.Text, AutoSize = false, Bounds = new Rectangle(m, Theme.S(76), iw, Theme.S(40)) };
        userPanel.Controls.Add(new Label { Text = L.S("Hoş geldin,", "Welcome,"), ForeColor = Theme.Muted, AutoSize = true, Location = new Point(m, Theme.S(58)) });
        userPanel.Controls.Add(welcome);
        userPanel.Controls.Add(new Label { Text = L.S("Bu launcher oturumunu sitede Hesabım → Oturumlar'dan kapatabilirsin.", "You can end this launcher session on the website: My account → Sessions."), ForeColor = Theme.Muted, Font = Theme.Body(8.5f), AutoSize = false, Bounds = new Rectangle(m, Theme.S(122), iw, Theme.S(36)) });
        userPanel.Controls.Add(Link(L.S("Hesabım (site)", "My account (website)"), "https://game-portal.example/" + L.Code + "/account", new Point(m, Theme.S(176))));
        userPanel.Controls.Add(Link(L.S("Destek", "Support"), "https://game-portal.example/" + L.Code + "/support", new Point(m, Theme.S(200))));
        LinkLabel outL = new LinkLabel { Text = L.S("Çıkış yap", "Sign out"), AutoSize = true, Location = new Point(m, Theme.S(224)), LinkColor = Theme.Red2, ActiveLinkColor = Color.White, LinkBehavior = LinkBehavior.HoverUnderline };
        outL.LinkClicked += delegate { DoLogout(); };
        userPanel.Controls.Add(outL);

        Controls.Add(loginPanel);
        Controls.Add(userPanel);
    }

    /// <summary>
    /// Builds a site link whose click goes through `OpenUrl`, so the prefix check applies to it
    /// too.
    /// </summary>
    LinkLabel Link(string text, string url, Point at) {
        LinkLabel l = new LinkLabel { Text = text, AutoSize = true, Location = at, LinkColor = Theme.Red2, ActiveLinkColor = Color.White, LinkBehavior = LinkBehavior.HoverUnderline, BackColor = Color.Transparent };
        l.LinkClicked += delegate { OpenUrl(url); };
        return l;
    }

    // Kartların L-köşe çerçevesi + başlık
    void CardFrame(Graphics g, Control c, string title) {
        // Draws a one-pixel outline and then two red L-shaped brackets, one at the top-left and
        // one at the bottom-right corner.
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        using (Pen line = new Pen(Theme.Line)) g.DrawRectangle(line, 0, 0, c.Width - 1, c.Height - 1);
        using (Pen red = new Pen(Theme.Red2, 2)) {
            // Each arm of a bracket is 34 design units long.
            int cs = Theme.S(34);
            g.DrawLines(red, new Point[] { new Point(1, cs), new Point(1, 1), new Point(cs, 1) });
            g.DrawLines(red, new Point[] { new Point(c.Width - cs, c.Height - 2), new Point(c.Width - 2, c.Height - 2), new Point(c.Width - 2, c.Height - cs) });
        }
        using (Font f = Theme.Head(15f)) TextRenderer.DrawText(g, title, f, new Point(Theme.S(18), Theme.S(18)), Theme.Text);
    }

    /// <summary>
    /// Only URLs starting with the portal prefix are opened, and any other string is silently
    /// ignored. That includes news links built from the server's slugs. A failure to start a
    /// browser is swallowed.
    /// </summary>
    static void OpenUrl(string url) {
        if (url.StartsWith("https://game-portal.example/")) { try { Process.Start(url); } catch { } }
    }

    /// <summary>
    /// The dialog gets one flag: true while a check or update runs or no manifest is loaded yet.
    /// What it does with that flag is up to `SettingsForm`. Only the first of the three outcomes is
    /// acted on.
    /// </summary>
    void OpenSettings() {
        using (SettingsForm f = new SettingsForm(state == St.Working || state == St.Checking || manifest == null)) {
            f.ShowDialog(this);
            if (f.LangChanged) {
                if (state == St.Working && updater != null) updater.Cancel = true;
                // A language change restarts the launcher with `--updated`, keeping `--portable`
                // when set, and closes this window. Any running update is cancelled first so it
                // can stop.
                Process.Start(Application.ExecutablePath, Cfg.Portable ? "--portable --updated" : "--updated");
                Close();
            } else if (f.FolderChanged) {
                // A new game folder needs a fresh pending-file check against the same manifest.
                CheckGame();
            } else if (f.RepairRequested && manifest != null && state != St.Working) {
                // Repair is not started while an update is running or before a manifest is loaded.
                StartUpdate(true);
            }
        }
    }

    /// <summary>
    /// The saved session is loaded first, so the correct card shows at once. Server status and news
    /// load in parallel with the game check.
    /// </summary>
    void Begin() {
        Session.Load();
        ShowAccount();
        Background(delegate {
            try {
                Dictionary<string, object> x = (Dictionary<string, object>)Net.GetAny("/v1/status");
                // The status fields are written from the worker thread and only repainted through
                // `UI`. On any failure `players` becomes 0, which moves the pill from "status…" to
                // "offline".
                serverOnline = x.ContainsKey("online") && (bool)x["online"];
                players = (int)Json.L(x, "players");
            } catch { serverOnline = false; players = 0; }
            // Haberler — bozuk/yanıtsız olursa sessizce geçilir.
            try {
                // The response is used only if it is an array, and only its object entries are
                // kept. Anything else gives an empty list.
                object[] raw = Net.GetAny("/v1/news?lang=" + L.Code) as object[];
                List<Dictionary<string, object>> ln = new List<Dictionary<string, object>>();
                if (raw != null) foreach (object o in raw) if (o is Dictionary<string, object>) ln.Add((Dictionary<string, object>)o);
                news = ln;
            } catch { }
            UI(delegate { Invalidate(); });
        });
        // Runs in parallel with the status request above. Neither waits for the other.
        CheckGame();
    }

    /// <summary>
    /// Fetches the manifest, may hand off to a launcher self-update, checks that the game folder
    /// can be written, then counts the pending files to choose between Install, Update and Ready.
    /// Any exception ends in the Error state with a readable message.
    /// </summary>
    void CheckGame() {
        SetState(St.Checking, L.S("Güncellemeler denetleniyor…", "Checking for updates…"), "");
        Background(delegate {
            try {
                Manifest m = Manifest.Fetch();
                // When `Setup.SelfUpdate` returns true, this window closes and no game check
                // follows.
                if (Setup.SelfUpdate(m)) { UI(delegate { anim.Stop(); Close(); }); return; }
                manifest = m;
                string dir = Cfg.GameDir;
                // Applies only when the folder already exists. A missing folder is created later
                // by `StartUpdate`.
                if (Directory.Exists(dir) && (Setup.Protected(dir) || !Setup.Writable(dir))) {
                    UI(delegate { SetState(St.Error, L.S("Oyun klasörüne yazılamıyor", "Cannot write to the game folder"), L.S("Program Files gibi korumalı bir yerde. Ayarlar → Klasörü değiştir ile ör. D:\\EvreTia'a taşı.", "It is in a protected place like Program Files. Move it with Settings → Change folder, e.g. to D:\\EvreTia.")); });
                    return;
                }
                // This `Updater` is never run. It only computes the pending list and its byte
                // count, with repair off.
                Updater probe = new Updater(m, dir, false);
                List<MFile> pending = probe.Pending();
                // The game counts as installed by the presence of `HoundsApp.exe` alone. This only
                // chooses between the Install and Update wording.
                bool installed = File.Exists(Path.Combine(Cfg.GameDir, "HoundsApp.exe"));
                long bytes = probe.PendingBytes(pending);
                UI(delegate {
                    if (pending.Count == 0) SetState(St.Ready, L.S("Oyun güncel", "Game is up to date"), L.S("Sürüm ", "Version ") + m.Version);
                    else if (!installed) SetState(St.Install, L.S("Oyun kurulu değil", "Game is not installed"), string.Format(L.S("İndirilecek: {0}", "To download: {0}"), Fmt(bytes)));
                    else SetState(St.Update, L.S("Güncelleme var", "Update available"), string.Format(L.S("{0} dosya denetlenecek / indirilecek (en çok {1})", "{0} files to check / download (at most {1})"), pending.Count, Fmt(bytes)));
                    // In auto mode the update starts right after the state is shown, so the user
                    // never has to press the button.
                    if (auto && pending.Count > 0) StartUpdate(false);
                });
            } catch (Exception e) {
                UI(delegate { SetState(St.Error, L.S("Güncelleme sunucusuna ulaşılamadı", "Cannot reach the update server"), Net.Message(e)); });
            }
        });
    }

    /// <summary>
    /// The one place that changes `state`. It clears `detailRight` and repaints the whole form, so
    /// every caller sets status and detail together.
    /// </summary>
    void SetState(St s, string status, string detail) {
        state = s; statusText = status; detailText = detail; detailRight = "";
        switch (s) {
            case St.Checking: playBtn.Text = L.S("BEKLEYİN", "PLEASE WAIT"); playBtn.Enabled = false; break;
            case St.Install: playBtn.Text = L.S("OYUNU KUR", "INSTALL"); playBtn.Enabled = true; break;
            case St.Update: playBtn.Text = L.S("GÜNCELLE", "UPDATE"); playBtn.Enabled = true; break;
            case St.Working: playBtn.Text = L.S("DURAKLAT", "PAUSE"); playBtn.Enabled = true; break;
            case St.Ready: playBtn.Text = L.S("OYNA", "PLAY"); playBtn.Enabled = true; break;
            case St.Error: playBtn.Text = L.S("TEKRAR DENE", "TRY AGAIN"); playBtn.Enabled = true; break;
            case St.Playing: playBtn.Text = L.S("OYUNDA", "IN GAME"); playBtn.Enabled = false; break;
        }
        Invalidate();
    }

    /// <summary>
    /// Checking and Playing are not listed because the button is disabled in those states. In
    /// Working, the button pauses by setting `Cancel`. `StartUpdate` then reports "Paused" and the
    /// Update state, so the next press resumes.
    /// </summary>
    void OnPlay() {
        switch (state) {
            case St.Install: case St.Update: StartUpdate(false); break;
            case St.Working: if (updater != null) updater.Cancel = true; break;
            case St.Error: CheckGame(); break;
            case St.Ready: Play(); break;
        }
    }

    /// <summary>
    /// Checks the folder and free space, then runs a new `Updater` on a background thread. The
    /// result sets Ready, Update (paused) or Error.
    /// </summary>
    void StartUpdate(bool repair) {
        string dir = Cfg.GameDir;
        try {
            Directory.CreateDirectory(dir);
            DriveInfo di = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir)));
            long total = 0;
            foreach (MFile f in manifest.Files) total += f.Size;
            // An error is shown only when free space is below a quarter of the manifest total,
            // `HoundsApp.exe` is absent, and free space is below the total. Example: a 20 GB total
            // with 3 GB free and no executable fails; with the executable present it goes ahead.
            if (di.AvailableFreeSpace < total / 4 && !File.Exists(Path.Combine(dir, "HoundsApp.exe")) && di.AvailableFreeSpace < total) {
                SetState(St.Error, L.S("Diskte yer yok", "Not enough disk space"), L.S("Gerekli: ", "Needed: ") + Fmt(total) + L.S(", boş: ", ", free: ") + Fmt(di.AvailableFreeSpace));
                return;
            }
        } catch (Exception e) { SetState(St.Error, L.S("Oyun klasörü kullanılamıyor", "The game folder cannot be used"), e.Message); return; }

        // Replaces any earlier updater. `Step` and `OnPaint` read this field for progress.
        updater = new Updater(manifest, dir, repair);
        lastDone = 0; speed = 0; lastTick = DateTime.UtcNow;
        SetState(St.Working, repair ? L.S("Dosyalar onarılıyor…", "Repairing files…") : L.S("Hazırlanıyor…", "Preparing…"), "");
        // The closure holds its own reference, so the completion check reads the `Cancel` flag of
        // this run even if the field is replaced later.
        Updater u = updater;
        Background(delegate {
            try {
                u.Run();
                UI(delegate {
                    // After a cancel the state returns to Update and not Install, and the detail
                    // says the download will continue where it stopped.
                    if (u.Cancel) SetState(St.Update, L.S("Duraklatıldı", "Paused"), L.S("Kaldığı yerden devam eder.", "It continues where it stopped."));
                    else { SetState(St.Ready, L.S("Oyun hazır", "Game is ready"), L.S("Sürüm ", "Version ") + manifest.Version); FlashWindow(); }
                });
            } catch (Exception e) { UI(delegate { SetState(St.Error, L.S("İndirme durdu", "Download stopped"), Net.Message(e)); }); }
        });
    }

    /// <summary>
    /// Needs a session token. Gets a ticket and a server address from the API, starts the game on
    /// the UI thread, and returns to Ready when the game process exits.
    /// </summary>
    void Play() {
        if (Session.Token == null) {
            loginMsg.ForeColor = Theme.Amber;
            loginMsg.Text = L.S("Oynamak için önce giriş yap.", "Sign in first to play.");
            userIn.Box.Focus();
            return;
        }
        // If the user accepts, the download page opens and launching stops. If the user declines,
        // launching continues anyway.
        if (Game.DirectXMissing()) {
            if (MessageBox.Show(this, L.S(
                "Bilgisayarında DirectX 9 bileşenleri eksik görünüyor (karakter ekranı için gerekli).\n",
                "DirectX 9 components seem to be missing on this PC (needed for the character screen).\n") +
                L.S(
                "Microsoft'un indirme sayfası açılsın mı?", "Open Microsoft's download page?"),
                L.S("EvreTia", "EvreTia"), MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes) {
                try { Process.Start("https://www.microsoft.com/download/details.aspx?id=35"); } catch { }
                return;
            }
        }
        // Checking disables the play button, so a second press cannot request another ticket while
        // this one is pending.
        SetState(St.Checking, L.S("Giriş bileti alınıyor…", "Getting a login ticket…"), "");
        // The token is read on the UI thread before the worker starts.
        string token = Session.Token;
        Background(delegate {
            try {
                Dictionary<string, object> r = Net.Call("POST", "/v1/launcher/ticket", null, token);
                Dictionary<string, object> s = Json.D(r, "server");
                string ticket = Json.S(r, "ticket");
                string ip = Json.S(s, "ip");
                int port = (int)Json.L(s, "port");
                UI(delegate {
                    try {
                        Process proc = Game.Start(ticket, ip, port);
                        SetState(St.Playing, L.S("Oyun açıldı", "Game started"), L.S("İyi avlar, ", "Good hunting, ") + Session.User + "!");
                        // A one-shot timer calls `Game.ClearCookies` 60 seconds after launch. The
                        // same call also runs when the process exits.
                        Timer clear = new Timer { Interval = 60000 };
                        clear.Tick += delegate { clear.Stop(); Game.ClearCookies(); };
                        clear.Start();
                        if (Cfg.MinimizeOnPlay) WindowState = FormWindowState.Minimized;
                        proc.EnableRaisingEvents = true;
                        // `Exited` fires on a thread-pool thread, so the window work is marshalled
                        // through `UI`. `manifest.Version` is read when the game exits.
                        proc.Exited += delegate { Game.ClearCookies(); UI(delegate { WindowState = FormWindowState.Normal; SetState(St.Ready, L.S("Oyun hazır", "Game is ready"), L.S("Sürüm ", "Version ") + manifest.Version); }); };
                    } catch (Exception e) { SetState(St.Error, L.S("Oyun başlatılamadı", "Could not start the game"), e.Message); }
                });
            } catch (Exception e) {
                ApiError ae = e as ApiError;
                UI(delegate {
                    // A 401 drops the stored session and switches back to the sign-in card. The
                    // state still returns to Ready, with the error as detail.
                    if (ae != null && ae.Status == 401) { Session.Clear(); ShowAccount(); }
                    SetState(St.Ready, L.S("Oynanamıyor", "Cannot play"), Net.Message(e));
                });
            }
        });
    }

    /// <summary>
    /// `Session.Token` alone decides which card shows.
    /// </summary>
    void ShowAccount() {
        bool inside = Session.Token != null;
        loginPanel.Visible = !inside;
        userPanel.Visible = inside;
        if (inside) welcome.Text = Session.User;
    }
    /// <summary>
    /// Checks only that the fields are not empty, then posts the credentials on a worker thread.
    /// </summary>
    void DoLogin() {
        string login = userIn.Box.Text.Trim();
        string pass = passIn.Box.Text;
        string totp = totpIn.Box.Text.Trim();
        if (login.Length == 0 || pass.Length == 0) { loginMsg.ForeColor = Theme.Red2; loginMsg.Text = L.S("Kullanıcı adı ve şifreni yaz.", "Enter your username and password."); return; }
        // The button stays disabled until the request ends, so repeated Enter presses do not send
        // duplicate logins.
        loginBtn.Enabled = false; loginMsg.ForeColor = Theme.Muted; loginMsg.Text = L.S("Giriş yapılıyor…", "Signing in…");
        Background(delegate {
            try {
                Dictionary<string, object> p = new Dictionary<string, object> { { "login", login }, { "password", pass }, { "totp", totp }, { "device", "EvreTia Launcher" } };
                Dictionary<string, object> r = Net.Call("POST", "/v1/launcher/login", p, null);
                Session.Save(Json.S(r, "token"), Json.S(r, "username"));
                // On success the password and 2FA fields are cleared, the 2FA row is hidden again,
                // and the account card is shown.
                UI(delegate { passIn.Box.Text = totpIn.Box.Text = ""; loginMsg.Text = ""; totpLbl.Visible = totpIn.Visible = false; ShowAccount(); loginBtn.Enabled = true; });
            } catch (Exception e) {
                ApiError ae = e as ApiError;
                UI(delegate {
                    // The 2FA field only appears after the server answers `totp_required` or
                    // `bad_totp`. Before that, `totp` is sent as an empty string.
                    if (ae != null && (ae.Code == "totp_required" || ae.Code == "bad_totp")) { totpLbl.Visible = totpIn.Visible = true; totpIn.Box.Focus(); }
                    loginMsg.ForeColor = Theme.Red2; loginMsg.Text = Net.Message(e); loginBtn.Enabled = true;
                });
            }
        });
    }
    /// <summary>
    /// Signs out locally first, so the UI changes at once. The server call runs afterwards, and its
    /// failure is ignored.
    /// </summary>
    void DoLogout() {
        // Read before `Session.Clear`, so the logout request can still send it.
        string token = Session.Token;
        Session.Clear(); ShowAccount();
        Background(delegate { try { Net.Call("POST", "/v1/launcher/logout", null, token); } catch { } });
    }

    /// <summary>
    /// Background threads do not keep the process alive after the window closes.
    /// </summary>
    void Background(Action a) { Thread t = new Thread(() => a()); t.IsBackground = true; t.Start(); }
    /// <summary>
    /// Calls that arrive before the handle exists or after disposal are dropped, and so are
    /// `BeginInvoke` failures during shutdown. Callers must not rely on the delegate running.
    /// </summary>
    void UI(Action a) { if (IsHandleCreated && !IsDisposed) { try { BeginInvoke(a); } catch { } } }

    /// <summary>
    /// Binary units with separate decimal places per range: 1572864 bytes gives "1.5 MB",
    /// 2147483648 gives "2.00 GB", 2048 gives "2 KB". Turkish uses the current culture's decimal
    /// separator.
    /// </summary>
    static string Fmt(long b) {
        CultureInfo ci = L.En ? CultureInfo.InvariantCulture : CultureInfo.CurrentCulture;
        if (b >= 1073741824) return string.Format(ci, "{0:0.00} GB", b / 1073741824.0);
        if (b >= 1048576) return string.Format(ci, "{0:0.0} MB", b / 1048576.0);
        return string.Format(ci, "{0:0} KB", b / 1024.0);
    }

    // Hero içindeki parçacık: yükselir, sallanır, söner.
    Ember NewEmber(bool anywhere) {
        // New particles start at a random x inside the header. With `anywhere` false they start 4
        // units below its bottom edge, so they rise into view.
        Rectangle r = HeroRect;
        // `Vy` is between 0.4 and 1.6 upward, and `Vx` drifts between -0.2 and 0.2. About one in
        // ten particles gets a radius up to 3.8 instead of 2.4. Lifetimes run from 60 to 179
        // ticks.
        return new Ember {
            X = r.X + (float)rnd.NextDouble() * r.Width,
            Y = anywhere ? r.Y + (float)rnd.NextDouble() * r.Height : r.Bottom + 4,
            Vy = 0.4f + (float)rnd.NextDouble() * 1.2f,
            Vx = ((float)rnd.NextDouble() - 0.5f) * 0.4f,
            R = 0.8f + (float)rnd.NextDouble() * (rnd.NextDouble() < 0.1 ? 3f : 1.6f),
            Max = 60 + rnd.Next(120),
            Phase = (float)rnd.NextDouble() * 6f
        };
    }

    /// <summary>
    /// Timer tick: moves and recycles particles, advances the emblem, and once a second samples
    /// download progress. Only the header and the status strip are repainted.
    /// </summary>
    void Step() {
        // Nothing runs while minimized, including the progress sampling. The next sample then
        // covers the whole gap in `dt`.
        if (WindowState == FormWindowState.Minimized) return;
        foreach (Ember e in embers) {
            e.Life++;
            e.Phase += 0.08f;
            e.Y -= e.Vy * Theme.K;
            e.X += (e.Vx + (float)Math.Sin(e.Phase) * 0.4f) * Theme.K;
        }
        // A particle that has outlived `Max`, or has risen above the header top, is replaced in
        // the same slot. The count stays at 60.
        for (int i = 0; i < embers.Count; i++) {
            if (embers[i].Life > embers[i].Max || embers[i].Y < HeroRect.Top) embers[i] = NewEmber(false);
        }
        if (emblemDraw < 1f) emblemDraw = Math.Min(1f, emblemDraw + 0.03f);
        Invalidate(HeroRect);

        // İndirme ilerlemesi ve hız
        if (state == St.Working && updater != null) {
            DateTime now = DateTime.UtcNow;
            double dt = (now - lastTick).TotalSeconds;
            if (dt >= 1) {
                long done = Interlocked.Read(ref updater.Done);
                // The first sample takes the raw rate. Later samples blend 70% old with 30% new.
                // Example: 1000 B/s old and 2000 B/s new gives 1300 B/s.
                speed = speed == 0 ? (done - lastDone) / dt : speed * 0.7 + 0.3 * (done - lastDone) / dt;
                lastDone = done; lastTick = now;
                // During the check phase the detail shows files checked out of the total, and the
                // right-hand ETA is cleared.
                if (updater.Phase == "check") { statusText = L.S("Dosyalar denetleniyor…", "Checking files…"); detailText = string.Format(L.S("{0} / {1} dosya", "{0} / {1} files"), updater.CheckIndex, updater.CheckCount); detailRight = ""; }
                else if (updater.Phase == "download") {
                    statusText = L.S("İndiriliyor…", "Downloading…");
                    long left = updater.Total - done;
                    // An ETA is only given above 1 KB/s. Otherwise it shows dashes, so near-zero
                    // speeds do not produce huge times.
                    string eta = speed > 1024 ? TimeSpan.FromSeconds(left / speed).ToString(@"hh\:mm\:ss") : "--:--:--";
                    detailText = string.Format(L.S("{0} / {1}   ·   {2}/sn", "{0} / {1}   ·   {2}/s"), Fmt(done), Fmt(updater.Total), Fmt((long)speed));
                    detailRight = L.S("kalan ", "left ") + eta;
                }
                // Yalnız durum/ilerleme alanı
                Invalidate(new Rectangle(0, Theme.S(490), Theme.S(704), Theme.S(90)));
            }
        }
    }

    /// <summary>
    /// Paints back to front: header art and particles, top bar, titles and emblem, server pill,
    /// news, progress strip, window border.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        // Hero arka plan; ilk kullanımda Art.Hero ile üretilir.
        Rectangle r = HeroRect;
        if (hero == null) hero = Art.Hero(r.Width, r.Height);
        g.DrawImageUnscaled(hero, r.Location);
        foreach (Ember em in embers) {
            // `t` is the particle's age fraction. Brightness rises linearly over the first 15% of
            // `t`, falls to zero at `t` = 1, and flickers between 60% and 100% with the phase.
            float t = em.Life / em.Max;
            int a = (int)(220 * (t < 0.15f ? t / 0.15f : 1f - (t - 0.15f) / 0.85f) * (0.6 + 0.4 * Math.Sin(em.Phase * 2f)));
            if (a <= 0) continue;
            // A larger, fainter halo at one third alpha sits behind a bright core of radius `R`.
            using (SolidBrush halo = new SolidBrush(Color.FromArgb(Math.Min(255, a / 3), 255, 120, 50))) g.FillEllipse(halo, em.X - em.R * 2.5f, em.Y - em.R * 2.5f, em.R * 5, em.R * 5);
            using (SolidBrush core = new SolidBrush(Color.FromArgb(Math.Min(255, a), 255, 190, 110))) g.FillEllipse(core, em.X - em.R, em.Y - em.R, em.R * 2, em.R * 2);
        }

        // Üst çubuk
        using (SolidBrush top = new SolidBrush(Color.FromArgb(235, 7, 8, 11))) g.FillRectangle(top, 0, 0, Width, Theme.S(44));
        using (Pen bottomLine = new Pen(Theme.Line)) g.DrawLine(bottomLine, 0, Theme.S(44), Width, Theme.S(44));
        Art.Emblem(g, new RectangleF(Theme.S(14), Theme.S(8), Theme.S(28), Theme.S(28)), 1f);
        using (Font tf = Theme.Head(15f)) {
            TextRenderer.DrawText(g, "PLAY", tf, new Point(Theme.S(48), Theme.S(10)), Theme.Text);
            // "HOUNDS" starts right after the measured width of "PLAY", pulled left by 6 units, so
            // the two words sit close together.
            int wPlay = TextRenderer.MeasureText("PLAY", tf).Width;
            TextRenderer.DrawText(g, "HOUNDS", tf, new Point(Theme.S(48) + wPlay - Theme.S(6), Theme.S(10)), Theme.Red2);
        }
        using (Font v = Theme.Body(8f)) TextRenderer.DrawText(g, "launcher 1.0.6", v, new Point(Theme.S(170), Theme.S(16)), Theme.Muted);

        // Alt başlık/başlık
        using (Font k = Theme.Body(8.5f, FontStyle.Bold)) TextRenderer.DrawText(g, L.S("—  HOUNDS: THE LAST HOPE · TOPLULUK SUNUCUSU", "—  HOUNDS: THE LAST HOPE · COMMUNITY SERVER"), k, new Point(Theme.S(28), Theme.S(78)), Theme.Amber);
        using (Font title = Theme.Head(40f)) {
            TextRenderer.DrawText(g, L.S("SON UMUT", "THE LAST HOPE"), title, new Point(Theme.S(24), Theme.S(98)), Theme.Text);
            TextRenderer.DrawText(g, L.S("HÂLÂ AYAKTA", "STILL STANDS"), title, new Point(Theme.S(24), Theme.S(156)), Theme.Red2);
        }
        // The emblem is drawn with the current `emblemDraw` fraction, so it builds up over the
        // first ticks.
        Art.Emblem(g, new RectangleF(Theme.S(470), Theme.S(84), Theme.S(140), Theme.S(140)), emblemDraw);

        // Sunucu pill'i
        string sv = (players < 0 && !serverOnline) ? L.S("Sunucu durumu…", "Server status…")
            : (serverOnline ? L.S("Sunucu açık · ", "Server online · ") + Math.Max(0, players) + L.S(" oyuncu", players == 1 ? " player" : " players") : L.S("Sunucu kapalı", "Server offline"));
        // The pill reads "status…" only while `players` is still -1 and the server is not online.
        // That is until the first status reply or failure, since the failure path sets `players`
        // to 0.
        Rectangle pill = new Rectangle(Theme.S(28), Theme.S(250), Theme.S(210), Theme.S(28));
        using (SolidBrush pb = new SolidBrush(Color.FromArgb(170, 9, 11, 15))) g.FillRectangle(pb, pill);
        using (Pen pe = new Pen(Theme.Line)) g.DrawRectangle(pe, pill);
        using (SolidBrush dotB = new SolidBrush(serverOnline ? Theme.Green : Theme.Red)) g.FillEllipse(dotB, pill.X + Theme.S(10), pill.Y + Theme.S(10), Theme.S(8), Theme.S(8));
        using (Font pf = Theme.Body(9f)) TextRenderer.DrawText(g, sv, pf, new Point(pill.X + Theme.S(24), pill.Y + Theme.S(5)), Theme.Text);

        // Haberler. Tıklanabilir: sitede açılır.
        newsLinks.Clear();
        using (Font h = Theme.Head(15f)) TextRenderer.DrawText(g, L.S("HABERLER", "NEWS"), h, new Point(Theme.S(24), Theme.S(306)), Theme.Text);
        using (SolidBrush rb = new SolidBrush(Theme.Red2)) g.FillRectangle(rb, Theme.S(26), Theme.S(334), Theme.S(40), Theme.S(2));
        // Shows at most three items, each a 42-unit row spaced 48 units apart.
        int ny = Theme.S(346);
        if (news.Count == 0) TextRenderer.DrawText(g, L.S("Henüz haber yok.", "No news yet."), Font, new Point(Theme.S(24), ny), Theme.Muted);
        for (int i = 0; i < Math.Min(3, news.Count); i++) {
            Dictionary<string, object> n = news[i];
            Rectangle nr = new Rectangle(Theme.S(24), ny, Theme.S(612), Theme.S(42));
            using (SolidBrush nb = new SolidBrush(Theme.Panel)) g.FillRectangle(nb, nr);
            using (SolidBrush ar = new SolidBrush(Theme.Red)) g.FillRectangle(ar, nr.X, nr.Y, Theme.S(3), nr.Height);
            string date = "";
            long t = Json.L(n, "published_at");
            // `published_at` is taken as Unix seconds and shown in local time. English uses "MMM
            // d, yyyy" and Turkish uses "dd.MM.yyyy".
            if (t > 0) { DateTime when = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(t).ToLocalTime(); date = when.ToString(L.En ? "MMM d, yyyy" : "dd.MM.yyyy", CultureInfo.InvariantCulture); }
            using (Font df = Theme.Body(8f, FontStyle.Bold)) TextRenderer.DrawText(g, date, df, new Point(nr.X + Theme.S(12), nr.Y + Theme.S(4)), Theme.Amber);
            using (Font nf = Theme.Body(10f, FontStyle.Bold)) TextRenderer.DrawText(g, Json.S(n, "title") ?? "", nf, new Rectangle(nr.X + Theme.S(12), nr.Y + Theme.S(18), nr.Width - Theme.S(24), Theme.S(22)), Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            string slug = Json.S(n, "slug");
            // Only rows that have a slug become clickable. The slug is escaped before it goes into
            // the query string.
            if (!string.IsNullOrEmpty(slug)) newsLinks.Add(new KeyValuePair<Rectangle, string>(nr, "https://game-portal.example/" + L.Code + "/news/post?s=" + Uri.EscapeDataString(slug)));
            ny += Theme.S(48);
        }

        // Alt çubuk — ilerleme ölçüsü
        Rectangle bar = new Rectangle(0, Theme.S(490), Width, Height - Theme.S(490));
        using (SolidBrush barBg = new SolidBrush(Color.FromArgb(7, 8, 11))) g.FillRectangle(barBg, bar);
        using (Pen top2 = new Pen(Theme.Line)) g.DrawLine(top2, 0, bar.Y, Width, bar.Y);
        // The text and progress track run from x 24 to 688, left of the play button.
        int bx = Theme.S(24), bxr = Theme.S(688);
        double fill = 0;
        // In the check phase the fill is files checked out of the total, or 0 when the count is 0.
        // In the download phase it is bytes done out of `Total`, or full when `Total` is 0. Ready
        // and Playing show a full bar.
        if (state == St.Working && updater != null) fill = updater.Phase == "check" ? (updater.CheckCount == 0 ? 0 : updater.CheckIndex / (double)updater.CheckCount) : (updater.Total == 0 ? 1 : Interlocked.Read(ref updater.Done) / (double)updater.Total);
        else if (state == St.Ready || state == St.Playing) fill = 1;

        using (Font f1 = Theme.Head(15f)) TextRenderer.DrawText(g, statusText, f1, new Point(bx - Theme.S(2), Theme.S(504)), state == St.Error ? Theme.Red2 : Theme.Text);
        // The percentage is rounded down, so 0.999 shows "%99" and only a finished run shows
        // "%100".
        if (state == St.Working) using (Font f2 = Theme.Head(15f)) TextRenderer.DrawText(g, string.Format("%{0:0}", Math.Floor(fill * 100)), f2, new Rectangle(bxr - Theme.S(120), Theme.S(504), Theme.S(120), Theme.S(26)), Theme.Text, TextFormatFlags.Right);

        Rectangle track = new Rectangle(bx, Theme.S(534), bxr - bx, Theme.S(6));
        using (SolidBrush tb = new SolidBrush(Color.FromArgb(28, 33, 41))) g.FillRectangle(tb, track);
        if (fill > 0) {
            // The filled part is at least 2 pixels wide and never wider than the track, even if
            // `fill` goes past 1.
            Rectangle fr = new Rectangle(track.X, track.Y, Math.Max(2, (int)(track.Width * Math.Min(1, fill))), track.Height);
            using (LinearGradientBrush fg = new LinearGradientBrush(track, Theme.Red2, Theme.Amber, LinearGradientMode.Horizontal)) g.FillRectangle(fg, fr);
            // During work, a light 3-unit marker sits at the leading edge of the fill.
            if (state == St.Working) using (SolidBrush cyl = new SolidBrush(Color.FromArgb(120, 255, 210, 150))) g.FillRectangle(cyl, fr.Right - Theme.S(3), fr.Y, Theme.S(3), fr.Height);
        }
        using (Font sf = Theme.Body(9f)) {
            TextRenderer.DrawText(g, detailText, sf, new Rectangle(bx, Theme.S(548), Theme.S(470), Theme.S(20)), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, detailRight, sf, new Rectangle(bxr - Theme.S(200), Theme.S(548), Theme.S(200), Theme.S(20)), Theme.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.Right);
        }

        // Draws the one-pixel window outline last, so nothing covers it.
        using (Pen win = new Pen(Theme.Line)) g.DrawRectangle(win, 0, 0, Width - 1, Height - 1);
    }
}
