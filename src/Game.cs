using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>Starts the game the way the original Hounds launcher does: IP/port + auth ticket through the
///  registry, ServerIP/Port and the patch server in PatchSystem.ini, then HoundsApp.exe.</summary>
internal static class Game
{
    /// <summary>
    /// Start writes the ticket values under this path and ClearCookies deletes them from it, so
    /// both must use the same string.
    /// </summary>
    private const string Reg = @"SOFTWARE\WOW6432Node\Netmarble\NetmarbleHounds";

    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    private static extern bool WritePrivateProfileString(string section, string key, string value, string file);

    /// <summary>
    /// The same ip and port go into the registry, two ini files and the command line, all before
    /// the process starts. The one ticket is stored under three value names.
    /// </summary>
    public static Process Start(string ticket, string ip, int port)
    {
        string dir = Cfg.GameDir;
        // CreateSubKey opens the key when it already exists, so values from an earlier launch are
        // overwritten.
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Reg))
        {
            k.SetValue("ServerIP", ip, RegistryValueKind.String);
            // The port is stored as a DWORD here, while the ini files below take it as text.
            k.SetValue("ServerPort", port, RegistryValueKind.DWord);
            k.SetValue("AuthCookie", ticket, RegistryValueKind.String);
            k.SetValue("DataCookie", ticket, RegistryValueKind.String);
            k.SetValue("CPCookie", ticket, RegistryValueKind.String);
        }
        string patch = Path.Combine(dir, "PatchSystem.ini");
        WritePrivateProfileString("IP_ADDRESS", "PATCH_IP", ip, patch);
        // The patch port is fixed at 18080 and does not follow the port argument; PATCHCONTEXT_IP
        // below repeats the same number and must match it.
        WritePrivateProfileString("IP_ADDRESS", "PORT", "18080", patch);
        WritePrivateProfileString("IP_ADDRESS", "PATCHCONTEXT_IP", "http://" + ip + ":18080/launcherNotice.asp", patch);
        WritePrivateProfileString("IP_ADDRESS", "NOTICE", ip, patch);
        WritePrivateProfileString("AUTH", "Internal_QA", "0", patch);
        // Version.ini overrides the command line on some builds, so point it at our server as well.
        string ver = Path.Combine(dir, "Config", "Version.ini");
        // Only edited when present, because WritePrivateProfileString would otherwise create the
        // file.
        if (File.Exists(ver))
        {
            WritePrivateProfileString("Information", "Server_IP", ip, ver);
            WritePrivateProfileString("Information", "Server_Port", port.ToString(), ver);
        }
        var psi = new ProcessStartInfo
        {
            FileName = Path.Combine(dir, "HoundsApp.exe"),
            Arguments = "+Server_IP " + ip + " +Server_Port " + port + " +AuthKey 1" + (Cfg.Windowed ? " +windowed 1" : ""),
            WorkingDirectory = dir,   // the game resolves its data relative to the CWD (dialog.ini, games/<name>/...)
            UseShellExecute = false
        };
        return Process.Start(psi);
    }

    /// <summary>
    /// Removes exactly the three ticket values Start writes. Passing false ignores values that are
    /// already gone, and any other failure is swallowed, so this never throws.
    /// </summary>
    public static void ClearCookies()
    {
        try
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Reg, true))
                if (k != null) foreach (string n in new[] { "AuthCookie", "DataCookie", "CPCookie" }) k.DeleteValue(n, false);
        }
        catch { }
    }

    /// <summary>The game needs the D3DX 9.43 runtime, which it does not install itself.</summary>
    public static bool DirectXMissing()
    {
        // The check looks in the 32-bit system folder: SysWOW64 on 64-bit Windows, System32
        // otherwise.
        string sys32 = Environment.Is64BitOperatingSystem
            ? Environment.GetFolderPath(Environment.SpecialFolder.SystemX86) : Environment.SystemDirectory;
        return !File.Exists(Path.Combine(sys32, "d3dx9_43.dll"));
    }
}

/// <summary>Reads and writes the game's own display settings instead of inventing a new config format. The game
///  reads Config\Profiles\&lt;ProfileName&gt;.ini at startup: [Video] ScreenWidth / ScreenHeight / Windowed /
///  VSyncOnFlip. ScreenWidth and ScreenHeight are written as full-precision whole numbers (1600.00000) there, so
///  values are normalised on read - anything unparseable falls back to the standard 1280x720.</summary>
internal static class GameSettings
{
    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder ret, int size, string file);
    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    private static extern bool WritePrivateProfileString(string section, string key, string value, string file);

    /// <summary>
    /// A missing file or key yields def. Values longer than the 256-character buffer come back cut
    /// short.
    /// </summary>
    private static string Read(string file, string section, string key, string def)
    {
        var b = new StringBuilder(256);
        GetPrivateProfileString(section, key, def, b, b.Capacity, file);
        return b.ToString().Trim();
    }

    /// <summary>Which profile the game loads - the same default profile the in-game settings menu edits.</summary>
    public static string ProfileFile
    {
        get
        {
            string dir = Path.Combine(Cfg.GameDir, "Config");
            string name = Read(Path.Combine(dir, "Hounds.ini"), "Game", "ProfileName", "defaultname");
            // An empty name, or one with a character not allowed in file names (a backslash, for
            // example), falls back to defaultname, so the path stays inside Profiles.
            if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) name = "defaultname";
            return Path.Combine(dir, "Profiles", name + ".ini");
        }
    }

    /// <summary>Whether the game data is present; without the data folders there is nothing to configure.</summary>
    public static bool Available { get { return File.Exists(ProfileFile); } }

    /// <summary>
    /// Parsed with the invariant culture, so "1600.00000" reads as 1600 even where the decimal
    /// separator is a comma. The value is rounded to the nearest whole number, and text that does
    /// not parse gives def.
    /// </summary>
    private static int Num(string s, int def)
    {
        double d;
        return double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d) ? (int)Math.Round(d) : def;
    }

    public static Size Resolution { get { string f = ProfileFile; return new Size(Num(Read(f, "Video", "ScreenWidth", "1280"), 1280), Num(Read(f, "Video", "ScreenHeight", "720"), 720)); } }
    /// <summary>
    /// Any non-zero value counts as on, so "1" and "1.00000" both mean VSync is enabled.
    /// </summary>
    public static bool VSync { get { return Num(Read(ProfileFile, "Video", "VSyncOnFlip", "1"), 1) != 0; } }

    /// <summary>
    /// F(1600) gives "1600.00000". The flags use the same form, so 1 is written as "1.00000".
    /// </summary>
    private static string F(double v) { return v.ToString("0.00000", System.Globalization.CultureInfo.InvariantCulture); }

    public static void Save(Size res, bool windowed, bool vsync)
    {
        string f = ProfileFile;
        WritePrivateProfileString("Video", "ScreenWidth", F(res.Width), f);
        WritePrivateProfileString("Video", "ScreenHeight", F(res.Height), f);
        WritePrivateProfileString("Video", "Windowed", F(windowed ? 1 : 0), f);
        WritePrivateProfileString("Video", "VSyncOnFlip", F(vsync ? 1 : 0), f);
    }

    /// <summary>Standard resolutions the screen can actually do, smallest to largest.</summary>
    public static System.Collections.Generic.List<Size> Resolutions()
    {
        var l = new System.Collections.Generic.List<Size>();
        int[,] std = {
            {1024,768},{1152,864},{1280,720},{1280,800},{1280,960},{1280,1024},{1360,768},{1366,768},
            {1440,900},{1600,900},{1600,1200},{1680,1050},{1920,1080},{1920,1200},
            {2560,1080},{2560,1440},{3440,1440},{3840,2160}
        };
        // A standard size is kept only if it fits within both dimensions of the primary screen. A
        // 1920x1080 screen keeps 12 sizes, ending at 1920x1080, so native is not added twice.
        Size native = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Size;
        for (int i = 0; i < std.GetLength(0); i++) if (std[i, 0] <= native.Width && std[i, 1] <= native.Height) l.Add(new Size(std[i, 0], std[i, 1]));
        if (!l.Contains(native)) l.Add(native);
        // Sorts by width, then height, so a non-standard native size appended above lands in
        // order.
        l.Sort((a, b) => a.Width == b.Width ? a.Height.CompareTo(b.Height) : a.Width.CompareTo(b.Width));
        return l;
    }
}
