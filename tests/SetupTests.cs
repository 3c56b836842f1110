using System.Diagnostics;
using System.IO;
using System.Linq;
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

    [Fact]
    public void PortableInstalledCopyUpdatesItselfFromTheManifest()
    {
        // The built launcher is installed; the CDN offers it again as 1.0.7, a few bytes longer.
        string built = Path.Combine(Stub.Root, "src/bin/Debug/net48/EvreTia.exe"), offered = Stub.Temp() + "/EvreTia.exe";
        File.WriteAllBytes(offered, File.ReadAllBytes(built).Concat(new byte[16]).ToArray());
        Directory.CreateDirectory(Cfg.InstallDir);
        File.Copy(built, Cfg.InstalledExe, true);
        var s = stub.StartServer(stub.Published, "--launcher", offered, "--launcher-version", "1.0.7");
        var psi = new ProcessStartInfo("mono", "\"" + Cfg.InstalledExe + "\" --portable") { UseShellExecute = false };
        psi.EnvironmentVariables["EVRETIA_API"] = psi.EnvironmentVariables["EVRETIA_CDN"] = s.Url;
        psi.EnvironmentVariables["EVRETIA_PUBX"] = s.PubX;
        psi.EnvironmentVariables["EVRETIA_PUBY"] = s.PubY;
        psi.EnvironmentVariables["EVRETIA_GAMEDIR"] = Stub.Temp();
        psi.EnvironmentVariables["MONO_PATH"] = Path.GetDirectoryName(built);
        Process launcher = Process.Start(psi);
        try
        {
            Assert.True(launcher.WaitForExit(30000));
            Assert.Equal(File.ReadAllBytes(offered), File.ReadAllBytes(Cfg.InstalledExe));
        }
        finally
        {
            s.Process.Kill();
            // The restarted copy (--updated) cannot reach the real servers; it is closed here.
            foreach (string p in Directory.GetDirectories("/proc"))
                try { if (File.ReadAllText(p + "/cmdline").Contains(Cfg.InstalledExe)) Process.GetProcessById(int.Parse(Path.GetFileName(p))).Kill(); } catch { }
        }
    }
}
