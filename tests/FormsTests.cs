/*
 * Drives InstallForm and SettingsForm by setting their private fields and calling their private
 * handlers by name through Stub. It then checks what ends up in Cfg, in the form's message label
 * and in the game's INI files. The tests change the global Cfg.GameDir and the language, so they
 * share the stub collection. GameWithProfile builds a temporary game folder whose main INI names
 * the profile "hunter", with known video values in that profile.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The installer window and the settings dialog.
[Collection("stub")]
public class FormsTests
{
    const string Unwritable = "/etc/passwd/Game";   // under a file: no folder can be made there
    /// <summary>
    /// Must equal, character for character, the text both forms show for a refused folder, in
    /// whichever language is active.
    /// </summary>
    static string Refused { get { return L.S("Oyun klasörüne yazılamıyor. Program Files gibi korumalı olmayan bir klasör seç.", "Cannot write to the game folder. Pick one outside protected places like Program Files."); } }

    static string GameWithProfile()
    {
        string dir = Stub.Temp();
        Stub.Write(dir, "Config/Hounds.ini", Stub.Ini("[Game]", "ProfileName=hunter"));
        // The values use the profile's five-decimal form; GameSettings reads them as 1600 × 900
        // with VSync on.
        Stub.Write(dir, "Config/Profiles/hunter.ini", Stub.Ini("[Video]", "ScreenWidth=1600.00000", "ScreenHeight=900.00000", "Windowed=1.00000", "VSyncOnFlip=1.00000"));
        return dir;
    }

    [Fact]
    public void InstallCopiesTheLauncherAndStoresTheGameFolder()
    {
        // The Game folder does not exist yet, so the folder checks and Setup.Install have to
        // accept a folder that is still to be made.
        string game = Path.Combine(Stub.Temp(), "Game");
        using (var f = new InstallForm())
        {
            Stub.Get<HInput>(f, "dirIn").Box.Text = game;
            // Because the shortcut error lands in the message label, DoInstall stops before
            // starting the installed launcher and closing the window.
            Stub.Call(f, "DoInstall");
            Assert.Equal(game, Cfg.GameDir);
            // Equal sizes show that the running executable was copied to Cfg.InstalledExe even
            // though a later step failed.
            Assert.Equal(new FileInfo(Application.ExecutablePath).Length, new FileInfo(Cfg.InstalledExe).Length);
            // Mono has no WScript.Shell for the shortcuts: the error shows in the window.
            Assert.NotEqual("", Stub.Get<Label>(f, "msg").Text);
        }
    }

    [Fact]
    public void InstallAndSettingsRefuseAnUnwritableFolder()
    {
        // A valid game folder is set first so that SettingsForm builds its display section, and so
        // the final check can prove the folder was left untouched.
        string game = GameWithProfile();
        Cfg.GameDir = game;
        using (var f = new InstallForm())
        {
            Stub.Get<HInput>(f, "dirIn").Box.Text = Unwritable;
            Stub.Call(f, "DoInstall");
            Assert.Equal(Refused, Stub.Get<Label>(f, "msg").Text);
        }
        using (var f = new SettingsForm(false))
        {
            Stub.Get<HInput>(f, "dirIn").Box.Text = Unwritable;
            Stub.Call(f, "DoSave");
            Assert.Equal(Refused, Stub.Get<Label>(f, "msg").Text);
            // DoSave returned at the refusal, before it could set the flag or Cfg.GameDir.
            Assert.False(f.FolderChanged);
        }
        Assert.Equal(game, Cfg.GameDir);
    }

    [Fact]
    public void SettingsSaveStoresEachChoiceWhereTheLauncherReadsIt()
    {
        // The same changes are made twice: the first pass closes without saving, the second saves.
        string game = GameWithProfile(), moved = Stub.Temp(), profile = Path.Combine(game, "Config/Profiles/hunter.ini");
        bool en = L.En;
        Cfg.GameDir = game;
        Cfg.MinimizeOnPlay = Cfg.Windowed = true;
        string before = File.ReadAllText(profile);
        foreach (bool save in new[] { false, true })
            using (var f = new SettingsForm(false))
            {
                // Picks whichever language is not the current one, so the save must report a
                // language change.
                Stub.Get<ComboBox>(f, "langBox").SelectedIndex = en ? 0 : 1;
                Stub.Get<HInput>(f, "dirIn").Box.Text = moved;
                Stub.Get<CheckBox>(f, "minBox").Checked = false;
                Stub.Get<CheckBox>(f, "winBox").Checked = false;
                Stub.Get<CheckBox>(f, "vsyncBox").Checked = false;
                // Index 0 selects sizes[0], which the saved profile must then hold.
                Stub.Get<ComboBox>(f, "resBox").SelectedIndex = 0;
                Size first = Stub.Get<List<Size>>(f, "sizes")[0];
                if (!save)
                {
                    // Cancel only closes: everything stays as it was.
                    f.Close();
                    Assert.Equal(game, Cfg.GameDir);
                    Assert.True(Cfg.MinimizeOnPlay && Cfg.Windowed);
                    Assert.Equal(before, File.ReadAllText(profile));
                    continue;
                }
                Stub.Call(f, "DoSave");
                Assert.True(f.LangChanged && f.FolderChanged && !f.RepairRequested);
                Assert.Equal(moved, Cfg.GameDir);
                Assert.False(Cfg.MinimizeOnPlay || Cfg.Windowed);
                // L's private Detect is invoked instead of reading L.En, and it must give the
                // newly chosen language.
                Assert.Equal(!en, typeof(L).GetMethod("Detect", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
                string ini = File.ReadAllText(profile);
                // Windowed=0.00000 comes from the launcher checkbox cleared above, since one box
                // drives both settings.
                foreach (string v in new[] { "ScreenWidth=" + first.Width + ".00000", "ScreenHeight=" + first.Height + ".00000", "Windowed=0.00000", "VSyncOnFlip=0.00000" })
                    Assert.Contains(v, ini);
            }
        L.Set(en);
    }

    [Fact]
    public void GameSettingsReadTheGamesNumbersAndFallBack()
    {
        string game = GameWithProfile();
        Cfg.GameDir = game;
        Assert.True(GameSettings.Available);
        Assert.Equal(new Size(1600, 900), GameSettings.Resolution);
        Assert.True(GameSettings.VSync);
        // A width that is not a number and a missing height fall back to 1280 × 720;
        // VSyncOnFlip=0.00000 reads as off.
        Stub.Write(game, "Config/Profiles/hunter.ini", Stub.Ini("[Video]", "ScreenWidth=wide", "VSyncOnFlip=0.00000"));
        Assert.Equal(new Size(1280, 720), GameSettings.Resolution);
        Assert.False(GameSettings.VSync);
        // A profile name that would leave the Profiles folder falls back to defaultname.
        Stub.Write(game, "Config/Hounds.ini", Stub.Ini("[Game]", "ProfileName=../hunter"));
        Assert.Equal(Path.Combine(game, "Config", "Profiles", "defaultname.ini"), GameSettings.ProfileFile);
        // The fallback defaultname.ini does not exist in this folder, so the display settings
        // count as unavailable.
        Assert.False(GameSettings.Available);
    }
}
