/*
 * Shows a borderless first-run window where the user picks a game folder and chooses whether to
 * get a desktop shortcut, then installs from that choice. The constructor lays out the controls
 * and wires their clicks. The install click refuses a protected or unwritable folder and otherwise
 * calls Setup.Install. After that it starts the installed launcher and closes this window. Any
 * exception along the way is shown in the red message label and leaves the window open. A left
 * press in the painted top bar drags the window, because the form has no system title bar.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// İlk kurulum penceresi: oyun klasörü, masaüstü kısayolu, kurulum.
internal class InstallForm : Form {
    /// <summary>
    /// Holds the folder text that DoInstall trims and checks; it starts as Cfg.GameDir.
    /// </summary>
    HInput dirIn;
    CheckBox desktopBox;
    HButton installBtn, browseBtn, closeBtn;
    /// <summary>
    /// Red text under the checkbox; DoInstall writes either the refusal text or an exception's
    /// message here.
    /// </summary>
    Label msg;

    // Borderless pencere için sürükleme
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    /// <summary>
    /// ReleaseCapture frees the mouse from the form first so that the message sent after it can
    /// start the window move.
    /// </summary>
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, int wp, int lp);

    public InstallForm() {
        Text = "EvreTia";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(Theme.S(520), Theme.S(310));
        BackColor = Theme.Back;
        ForeColor = Theme.Text;
        Font = Theme.Body(9.5f);
        DoubleBuffered = true;
        // If the icon cannot be read, the exception is swallowed and the form keeps its default
        // icon rather than failing to open.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        // m is the side margin and w the usable width: 24 + 472 + 24 = 520, the client width, all
        // passed through Theme.S alike. The input is w - 110 = 362 wide, so it ends at 386 and
        // leaves a 10 gap before the 100-wide browse button at 396 to 496.
        int m = Theme.S(24), w = Theme.S(472);
        closeBtn = new HButton { Text = "✕", Primary = false, Bounds = new Rectangle(Theme.S(474), Theme.S(8), Theme.S(36), Theme.S(28)) };
        closeBtn.Click += delegate { Close(); };
        Label dirLbl = new Label { Text = L.S("OYUN KLASÖRÜ", "GAME FOLDER"), ForeColor = Theme.Muted, Font = Theme.Body(8f, FontStyle.Bold), AutoSize = true, Location = new Point(m, Theme.S(112)) };
        dirIn = new HInput(false) { Bounds = new Rectangle(m, Theme.S(132), w - Theme.S(110), Theme.S(36)) };
        dirIn.Box.Text = Cfg.GameDir;
        browseBtn = new HButton { Text = L.S("GÖZAT", "BROWSE"), Primary = false, Font = Theme.Body(8.5f, FontStyle.Bold), Bounds = new Rectangle(m + w - Theme.S(100), Theme.S(132), Theme.S(100), Theme.S(36)) };
        browseBtn.Click += delegate { Browse(); };
        desktopBox = new CheckBox { Text = L.S("Masaüstüne kısayol oluştur", "Create a desktop shortcut"), Checked = true, AutoSize = true, ForeColor = Theme.Text, Location = new Point(m, Theme.S(180)) };
        // The label is w - 196 = 276 wide, so it ends at 300, before the install button, which
        // starts at m + w - 180 = 316.
        msg = new Label { ForeColor = Theme.Red2, AutoSize = false, Bounds = new Rectangle(m, Theme.S(212), w - Theme.S(196), Theme.S(80)) };
        installBtn = new HButton { Text = L.S("KUR", "INSTALL"), Font = Theme.Head(16f), Bounds = new Rectangle(m + w - Theme.S(180), Theme.S(240), Theme.S(180), Theme.S(50)) };
        installBtn.Click += delegate { DoInstall(); };
        Controls.AddRange(new Control[] { closeBtn, dirLbl, dirIn, browseBtn, desktopBox, msg, installBtn });

        // The 44 here matches the bar height drawn in OnPaint. Presses on child controls such as
        // the close button go to those controls and do not reach this handler.
        MouseDown += delegate(object s, MouseEventArgs e) {
            // The top bar moves the window, as in MainForm.
            if (e.Button == MouseButtons.Left && e.Y < Theme.S(44)) { ReleaseCapture(); SendMessage(Handle, 0xA1, 2, 0); }
        };
    }

    void Browse() {
        // The dialog opens at the folder typed so far; Cancel leaves the text unchanged.
        using (FolderBrowserDialog d = new FolderBrowserDialog { SelectedPath = dirIn.Box.Text, Description = L.S("Oyunun kurulacağı klasörü seç.", "Pick the folder to install the game in.") })
            if (d.ShowDialog(this) == DialogResult.OK) dirIn.Box.Text = d.SelectedPath;
    }

    /// <summary>
    /// Steps run in order: check, install, start the installed launcher, close. An exception at any
    /// step skips the rest, so whatever Setup.Install already did stays in place while the form
    /// remains open with the message.
    /// </summary>
    void DoInstall() {
        string dir = dirIn.Box.Text.Trim();
        try {
            // Same rule as MainForm.CheckGame: protected or unwritable folders are refused.
            if (Setup.Protected(dir) || !Setup.Writable(dir)) {
                msg.Text = L.S("Oyun klasörüne yazılamıyor. Program Files gibi korumalı olmayan bir klasör seç.", "Cannot write to the game folder. Pick one outside protected places like Program Files.");
                return;
            }
            Setup.Install(dir, desktopBox.Checked);
            // The installed launcher downloads the game by itself.
            Process.Start(Cfg.InstalledExe, "--download");
            // Reached only when the launcher process started without throwing.
            Close();
        } catch (Exception e) { msg.Text = e.Message; }
    }

    /// <summary>
    /// The bar, its lower line, the emblem and both titles are painted here rather than made of
    /// controls; each font is created and disposed on every paint.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (SolidBrush top = new SolidBrush(Color.FromArgb(235, 7, 8, 11))) g.FillRectangle(top, 0, 0, Width, Theme.S(44));
        // Width - 1 and Height - 1 keep the one-pixel border inside the client area, since
        // DrawRectangle also paints the right and bottom edge pixels.
        using (Pen line = new Pen(Theme.Line)) { g.DrawLine(line, 0, Theme.S(44), Width, Theme.S(44)); g.DrawRectangle(line, 0, 0, Width - 1, Height - 1); }
        Art.Emblem(g, new RectangleF(Theme.S(14), Theme.S(8), Theme.S(28), Theme.S(28)), 1f);
        using (Font tf = Theme.Head(15f)) TextRenderer.DrawText(g, L.S("EVRETIA KURULUMU", "EVRETIA SETUP"), tf, new Point(Theme.S(48), Theme.S(10)), Theme.Text);
        using (Font h = Theme.Head(20f)) TextRenderer.DrawText(g, L.S("OYUNU NEREYE KURALIM?", "WHERE SHALL WE INSTALL?"), h, new Point(Theme.S(22), Theme.S(60)), Theme.Text);
    }
}
