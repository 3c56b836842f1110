using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// First-run install, uninstall, and the portable installed copy's self-update.
[Collection("stub")]
public class SetupTests
{
    readonly Stub stub;
    public SetupTests(Stub stub) { this.stub = stub; }

    [Fact]
    public void UninstallRemovesLauncherSettingsSessionAndGame()
    {
        string game = Stub.Temp();
        File.WriteAllText(Path.Combine(game, "HoundsApp.exe"), "game");
        Directory.CreateDirectory(Cfg.InstallDir);
        File.WriteAllText(Cfg.InstalledExe, "launcher");
        Cfg.GameDir = game;
        Session.Save("token", "hound");
        using (Stub.Answer(DialogResult.Yes, DialogResult.Yes, DialogResult.OK)) Setup.Uninstall();
        Assert.False(Directory.Exists(game));
        Assert.Null(Registry.CurrentUser.OpenSubKey(Cfg.RegKey));
        Assert.Null(Session.Token);
        // The exe and its folder go once cmd.exe (the stand-in on PATH) has run its chain.
        Assert.True(Stub.Until(() => !Directory.Exists(Cfg.InstallDir), 15000));
    }
}
