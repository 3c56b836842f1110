/*
 * Shows a modal settings dialog covering language, game folder, repair, launch options and, when
 * the game data exists, the game's own resolution and VSync. The constructor stacks the sections
 * downward by moving a running y. When busy is true, the folder and repair controls are disabled.
 * Save checks a changed folder, then writes the launcher options, the game profile, the folder and
 * the language in that order. It records what changed in public flags that the caller can read
 * after the dialog closes. Cancel and the close paths other than save write nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

// Ayarlar: dil, oyun klasörü, onarım, başlatma seçenekleri, oyunun görüntü ayarları.
internal class SettingsForm : Form {
    /// <summary>
    /// All three stay false on cancel. RepairRequested is set only by the repair button, and the
    /// other two only by a successful save.
    /// </summary>
    public bool LangChanged, FolderChanged, RepairRequested;

    ComboBox langBox, resBox;
    HInput dirIn;
    CheckBox minBox, winBox, vsyncBox;
    Label msg;
    /// <summary>
    /// Parallel to resBox's items: item i shows sizes[i]. It stays null, like resBox and vsyncBox,
    /// when the display section is skipped.
    /// </summary>
    List<Size> sizes;

    public SettingsForm(bool busy) {
        Text = L.S("Ayarlar", "Settings");
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        ClientSize = new Size(Theme.S(460), Theme.S(500));
        BackColor = Theme.Panel;
        ForeColor = Theme.Text;
        Font = Theme.Body(9.5f);

        // y marks the top of the current section: its heading sits at y and its controls at y +
        // 20. Traced through, the sections begin at 64 (language), 128 (folder), 238 (launch) and
        // 318 (display), before Theme.S scaling.
        int m = Theme.S(24), w = Theme.S(412), y = Theme.S(64);
        langBox = Combo(new Rectangle(m, y + Theme.S(20), Theme.S(180), Theme.S(28)));
        langBox.Items.AddRange(new object[] { "Türkçe", "English" });
        // Index 1 is English, the same mapping DoSave uses when it compares the index with L.En.
        langBox.SelectedIndex = L.En ? 1 : 0;
        Head(L.S("DİL", "LANGUAGE"), m, y);

        y += Theme.S(64);
        Head(L.S("OYUN KLASÖRÜ", "GAME FOLDER"), m, y);
        // busy disables only the folder and repair controls. The folder text then stays equal to
        // Cfg.GameDir, so DoSave sees no move while language and the other options can still be
        // saved.
        dirIn = new HInput(false) { Bounds = new Rectangle(m, y + Theme.S(20), w - Theme.S(110), Theme.S(34)), Enabled = !busy };
        dirIn.Box.Text = Cfg.GameDir;
        HButton browse = new HButton { Text = L.S("DEĞİŞTİR", "CHANGE"), Primary = false, Font = Theme.Body(8.5f, FontStyle.Bold), Enabled = !busy, Bounds = new Rectangle(m + w - Theme.S(100), y + Theme.S(20), Theme.S(100), Theme.S(34)) };
        browse.Click += delegate { Browse(); };
        HButton repair = new HButton { Text = L.S("DOSYALARI ONAR", "REPAIR FILES"), Primary = false, Font = Theme.Body(8.5f, FontStyle.Bold), Enabled = !busy, Bounds = new Rectangle(m, y + Theme.S(62), Theme.S(160), Theme.S(30)) };
        // Repair closes the dialog at once; other changes made here are not saved.
        repair.Click += delegate { RepairRequested = true; Close(); };
        Controls.AddRange(new Control[] { dirIn, browse, repair });

        y += Theme.S(110);
        Head(L.S("BAŞLATMA", "LAUNCH"), m, y);
        minBox = Check(L.S("Oyun açılınca launcher'ı küçült", "Minimize the launcher when the game starts"), Cfg.MinimizeOnPlay, m, y + Theme.S(20));
        winBox = Check(L.S("Pencere modunda oyna", "Play in windowed mode"), Cfg.Windowed, m, y + Theme.S(44));

        // The game's own display settings exist only once the game data is there.
        if (GameSettings.Available) {
            y += Theme.S(80);
            Head(L.S("GÖRÜNTÜ", "DISPLAY"), m, y);
            sizes = GameSettings.Resolutions();
            Size cur = GameSettings.Resolution;
            // A current resolution missing from the list is appended so that IndexOf finds it. For
            // example, a 1600 × 900 profile that Resolutions does not offer becomes the last item
            // and is preselected. Size compares by width and height.
            if (!sizes.Contains(cur)) sizes.Add(cur);
            resBox = Combo(new Rectangle(m, y + Theme.S(20), Theme.S(180), Theme.S(28)));
            foreach (Size s in sizes) resBox.Items.Add(s.Width + " × " + s.Height);
            resBox.SelectedIndex = sizes.IndexOf(cur);
            // Placed 200 to the right, just past the 180-wide resolution box.
            vsyncBox = Check(L.S("Dikey eşitleme (VSync)", "Vertical sync (VSync)"), GameSettings.VSync, m + Theme.S(200), y + Theme.S(22));
        }

        // Fixed position, whether or not the display section was added.
        msg = new Label { ForeColor = Theme.Red2, AutoSize = false, Bounds = new Rectangle(m, Theme.S(404), w, Theme.S(40)) };
        HButton save = new HButton { Text = L.S("KAYDET", "SAVE"), Font = Theme.Head(13f), Bounds = new Rectangle(m + w - Theme.S(140), Theme.S(448), Theme.S(140), Theme.S(36)) };
        HButton cancel = new HButton { Text = L.S("İPTAL", "CANCEL"), Primary = false, Font = Theme.Head(13f), Bounds = new Rectangle(m + w - Theme.S(290), Theme.S(448), Theme.S(140), Theme.S(36)) };
        save.Click += delegate { DoSave(); };
        cancel.Click += delegate { Close(); };
        Controls.AddRange(new Control[] { msg, save, cancel });
    }

    void Head(string text, int x, int y) {
        Controls.Add(new Label { Text = text, ForeColor = Theme.Muted, Font = Theme.Body(8f, FontStyle.Bold), AutoSize = true, Location = new Point(x, y) });
    }
    /// <summary>
    /// DropDownList lets the user pick only the listed items, so SelectedIndex is the only value
    /// DoSave needs.
    /// </summary>
    ComboBox Combo(Rectangle r) {
        ComboBox c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Theme.Panel2, ForeColor = Theme.Text, Bounds = r };
        Controls.Add(c);
        return c;
    }
    CheckBox Check(string text, bool on, int x, int y) {
        CheckBox c = new CheckBox { Text = text, Checked = on, AutoSize = true, ForeColor = Theme.Text, Location = new Point(x, y) };
        Controls.Add(c);
        return c;
    }

    void Browse() {
        using (FolderBrowserDialog d = new FolderBrowserDialog { SelectedPath = dirIn.Box.Text })
            if (d.ShowDialog(this) == DialogResult.OK) dirIn.Box.Text = d.SelectedPath;
    }

    /// <summary>
    /// moved compares the trimmed text with Cfg.GameDir as exact strings. For example, the same
    /// folder written with a trailing backslash counts as moved and is checked again.
    /// </summary>
    void DoSave() {
        string dir = dirIn.Box.Text.Trim();
        bool moved = dir != Cfg.GameDir;
        try {
            // Same rule as MainForm.CheckGame: protected or unwritable folders are refused.
            if (moved && (Setup.Protected(dir) || !Setup.Writable(dir))) {
                msg.Text = L.S("Oyun klasörüne yazılamıyor. Program Files gibi korumalı olmayan bir klasör seç.", "Cannot write to the game folder. Pick one outside protected places like Program Files.");
                return;
            }
        } catch (Exception e) { msg.Text = e.Message; return; }
        Cfg.MinimizeOnPlay = minBox.Checked;
        Cfg.Windowed = winBox.Checked;
        // Written to the profile of the folder shown when the dialog opened, before a folder change.
        if (resBox != null) GameSettings.Save(sizes[resBox.SelectedIndex], winBox.Checked, vsyncBox.Checked);
        // The folder is stored only after the profile of the old folder has been written.
        if (moved) { Cfg.GameDir = dir; FolderChanged = true; }
        // L.Set runs only when the choice differs from the current language, so LangChanged means
        // a real switch.
        if ((langBox.SelectedIndex == 1) != L.En) { L.Set(langBox.SelectedIndex == 1); LangChanged = true; }
        Close();
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        // The border is drawn with Width - 1 and Height - 1 to stay inside the form; the red
        // stroke is a short accent along the top edge.
        using (Pen line = new Pen(Theme.Line)) g.DrawRectangle(line, 0, 0, Width - 1, Height - 1);
        using (Pen red = new Pen(Theme.Red2, 2)) g.DrawLine(red, 1, 1, Theme.S(34), 1);
        using (Font f = Theme.Head(17f)) TextRenderer.DrawText(g, L.S("AYARLAR", "SETTINGS"), f, new Point(Theme.S(20), Theme.S(18)), Theme.Text);
    }
}
