/*
 * Installs the launcher for the current user: it copies the running exe to Cfg.InstalledExe,
 * creates shortcuts through the WScript.Shell COM object and writes an uninstall entry under HKCU.
 * Uninstall reverses these steps. It deletes the game folder only when the user agrees and
 * SafeToWipe accepts the folder, and it leaves removal of the running exe to a delayed cmd
 * process. SelfUpdate swaps in a downloaded exe only when the offered version is newer and the
 * download's length and hash match the manifest. Protected and Writable test a candidate folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>Installation and self-update. The game client itself lands in a folder the user picks.</summary>
internal static class Setup
{
    /// <summary>
    /// The key lives under HKCU, so Install, UpdateVersionEntry and Uninstall need no elevation to
    /// write it.
    /// </summary>
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\EvreTia";

    public static bool RunningInstalled()
    {
        // Both paths go through GetFullPath so relative segments are resolved, and they are
        // compared case-insensitively as Windows paths are.
        return string.Equals(Path.GetFullPath(Application.ExecutablePath),
            Path.GetFullPath(Cfg.InstalledExe), StringComparison.OrdinalIgnoreCase);
    }

    private static void Shortcut(string lnk, string target, string args)
    {
        // Late binding through the ProgID needs no interop assembly; each property and method is
        // reached through InvokeMember.
        Type t = Type.GetTypeFromProgID("WScript.Shell");
        object shell = Activator.CreateInstance(t);
        try
        {
            object sc = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            Type st = sc.GetType();
            st.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { target });
            st.InvokeMember("Arguments", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { args });
            st.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { Path.GetDirectoryName(target) });
            // ",0" selects the first icon resource inside the target exe.
            st.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
            st.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { "EvreTia" });
            st.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(sc);
        }
        finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); }
    }

    /// <summary>Folders Windows refuses to write for standard users.</summary>
    public static bool Protected(string dir)
    {
        // Adding a trailing backslash stops near-matches. "C:\Program Files\" is not a prefix of
        // "C:\Program Files (x86)\Game\", so that folder is matched only by the ProgramFilesX86
        // entry.
        string p = Path.GetFullPath(dir).TrimEnd('\\') + "\\";
        foreach (Environment.SpecialFolder sf in new[] { Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.Windows })
        {
            string root = Environment.GetFolderPath(sf);
            if (!string.IsNullOrEmpty(root) && p.StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) return true;
        }
        // ProgramW6432 names the 64-bit Program Files folder, which a 32-bit process does not get
        // from SpecialFolder.ProgramFiles.
        string pf = Environment.GetEnvironmentVariable("ProgramW6432");
        return !string.IsNullOrEmpty(pf) && p.StartsWith(pf.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The folder is created as a side effect and stays even if the probe fails. Any exception,
    /// including one from CreateDirectory, yields false.
    /// </summary>
    public static bool Writable(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            string probe = Path.Combine(dir, ".write_test_" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    private static string StartMenuLnk { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "EvreTia.lnk"); } }
    private static string DesktopLnk { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "EvreTia.lnk"); } }

    /// <summary>Copy the running exe to its install home, create shortcuts, register for Programs and Features.</summary>
    public static void Install(string gameDir, bool desktop)
    {
        Directory.CreateDirectory(Cfg.InstallDir);
        Directory.CreateDirectory(gameDir);
        // The copy is skipped when this process already is the installed exe, because it cannot
        // overwrite itself while running.
        if (!RunningInstalled()) File.Copy(Application.ExecutablePath, Cfg.InstalledExe, true);
        Cfg.GameDir = gameDir;
        Shortcut(StartMenuLnk, Cfg.InstalledExe, "");
        if (desktop) Shortcut(DesktopLnk, Cfg.InstalledExe, "");
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey))
        {
            k.SetValue("DisplayName", "EvreTia");
            k.SetValue("DisplayVersion", "1.0.6");
            k.SetValue("Publisher", "EvreTia");
            k.SetValue("DisplayIcon", Cfg.InstalledExe + ",0");
            k.SetValue("InstallLocation", Cfg.InstallDir);
            // The path is quoted so that spaces in it survive, and --uninstall is passed as the
            // argument.
            k.SetValue("UninstallString", "\"" + Cfg.InstalledExe + "\" --uninstall");
            k.SetValue("URLInfoAbout", "https://launcher-site.example");
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // EstimatedSize is counted in kilobytes, so 16 * 1024 * 1024 KB stands for 16 GB.
            k.SetValue("EstimatedSize", 16 * 1024 * 1024, RegistryValueKind.DWord);
        }
    }

    public static void UpdateVersionEntry()
    {
        try
        {
            // The version is updated only when the entry already exists, and errors are ignored.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(UninstallKey, true))
                if (k != null) k.SetValue("DisplayVersion", "1.0.6");
        }
        catch { }
    }

    /// <summary>Removes the launcher itself, shortcuts, the register entry, settings and the saved session. The game
    ///  client sits in a separate folder which only goes away if the user asks for it.</summary>
    public static void Uninstall()
    {
        // The game-files question is asked only if the user confirmed the uninstall and the game
        // folder exists.
        var ask = MessageBox.Show(L.S("EvreTia kaldırılsın mı?", "Uninstall EvreTia?"), "EvreTia",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (ask != DialogResult.Yes) return;
        string gameDir = Cfg.GameDir;
        bool wipeGame = Directory.Exists(gameDir) && MessageBox.Show(L.S("Oyun dosyaları da silinsin mi?\n", "Delete the game files too?\n") + gameDir,
            "EvreTia", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        // Each removal has its own try, so one failure does not stop the later steps.
        try { File.Delete(StartMenuLnk); } catch { }
        try { File.Delete(DesktopLnk); } catch { }
        try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch { }
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\EvreTia", false); } catch { }
        Session.Clear();
        // Never recursively delete a root folder or a folder that does not look like the client.
        if (wipeGame && SafeToWipe(gameDir))
            try { Directory.Delete(gameDir, true); } catch { }
        // Cannot delete a running exe - hand it to a detached cmd that removes the folder once we have exited.
        string cmd = "/c ping 127.0.0.1 -n 3 > nul & del /f /q \"" + Cfg.InstalledExe + "\" & del /f /q \"" + Cfg.InstalledExe + ".old\" & rmdir \"" + Cfg.InstallDir + "\"";
        // The three pings delay the deletes by about two seconds so this process can exit first.
        // rmdir has no /s, so the install folder is removed only if it is already empty.
        Process.Start(new ProcessStartInfo("cmd.exe", cmd) { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
        MessageBox.Show(L.S("EvreTia kaldırıldı.", "EvreTia was uninstalled."), "EvreTia");
    }

    private static bool SafeToWipe(string dir)
    {
        string full = Path.GetFullPath(dir).TrimEnd('\\');
        // "C:\" trims to "C:", which is shorter than 8 characters and is rejected. "D:\Games" is 8
        // characters and is not a root, so it passes on to the next checks.
        if (full.Length < 8 || Path.GetPathRoot(full).TrimEnd('\\') == full) return false;           // drive root
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('\\');
        if (string.Equals(full, profile, StringComparison.OrdinalIgnoreCase)) return false;
        // The folder must hold the game exe or a .evretia marker before it is deleted.
        return File.Exists(Path.Combine(full, "HoundsApp.exe")) || Directory.Exists(Path.Combine(full, ".evretia"));
    }

    /// <summary>Verifies what the manifest points at, then swaps the launcher exe and restarts it.</summary>
    public static bool SelfUpdate(Manifest m)
    {
        // Nothing happens unless a version is offered and the running exe is the installed copy.
        if (m.LVersion == null || !RunningInstalled()) return false;
        Version cur = new Version("1.0.6"), offered;
        // Versions are compared numerically, so "1.0.10" counts as newer than "1.0.6" even though
        // it sorts lower as a string.
        if (!Version.TryParse(m.LVersion, out offered) || offered <= cur) return false;
        if (!Manifest.SafePath(m.LPath)) return false;
        byte[] b = Net.Bytes(Cfg.Cdn + m.LPath, 120000);
        // A mismatch in length or hash aborts before any file on disk is touched.
        if (b.Length != m.LSize || Manifest.Hex(Manifest.Sha(b)) != m.LSha) return false;
        string fresh = Cfg.InstalledExe + ".new", old = Cfg.InstalledExe + ".old";
        File.WriteAllBytes(fresh, b);
        if (File.Exists(old)) File.Delete(old);
        // A running exe can be renamed but not deleted, so the current file is moved to .old, and
        // Uninstall's cmd later deletes it.
        File.Move(Cfg.InstalledExe, old);
        File.Move(fresh, Cfg.InstalledExe);
        var psi = new ProcessStartInfo(Cfg.InstalledExe, "--updated") { UseShellExecute = false };
        // These variables are removed only from the environment the restarted exe inherits.
        foreach (string ev in new[] { "EVRETIA_API", "EVRETIA_CDN", "EVRETIA_GAMEDIR" }) psi.EnvironmentVariables.Remove(ev);
        Process.Start(psi);
        return true;   // caller must Application.Exit()
    }
}
