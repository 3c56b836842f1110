using System;
using Microsoft.Win32;

internal static class Cfg
{
    public const string Version = "1.0.6";

    public const string Site = "https://evretia.example";
    static string Env(string name, string def)
    {
        string v = Portable ? Environment.GetEnvironmentVariable(name) : null;
        return !string.IsNullOrEmpty(v) ? v : def;
    }
    /// <summary>
    /// Only a "--portable" flag after the program path (index above zero) counts, and only in
    /// portable mode are the EVRETIA_* environment overrides read; otherwise the built-in defaults
    /// always apply.
    /// </summary>
    public static readonly bool Portable = Array.IndexOf(Environment.GetCommandLineArgs(), "--portable") > 0;
    /// <summary>
    /// Trailing slashes are stripped because API paths are appended with their own leading slash.
    /// </summary>
    public static readonly string Api = Env("EVRETIA_API", "https://api.evretia.example").TrimEnd('/');
    /// <summary>
    /// Normalized to end in exactly one slash, since manifest and chunk URLs are appended without a
    /// leading slash.
    /// </summary>
    public static readonly string Cdn = Env("EVRETIA_CDN", "https://cdn.evretia.example").TrimEnd('/') + "/";

    /// <summary>
    /// Base64 X and Y coordinates of the P-256 public key that checks the manifest signature;
    /// replacing them makes every existing manifest fail verification. Portable mode may point them
    /// elsewhere through EVRETIA_PUBX / EVRETIA_PUBY.
    /// </summary>
    public static readonly string PubX = Env("EVRETIA_PUBX", "LFJJoaaFXT9dSkuD4y2gYvb3bkDZJx1fevM0F3Pqi04=");
    public static readonly string PubY = Env("EVRETIA_PUBY", "jYEwb0YcyrfFW4lPDkJDyEdyMDmSJ3fPzMluFF+d9Sg=");

    public const string RegKey = @"Software\EvreTia";

    public static readonly string InstallDir = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvreTia");
    public static readonly string InstalledExe = System.IO.Path.Combine(InstallDir, "EvreTia.exe");

    public const string GameExe = "HoundsApp.exe";

    /// <summary>
    /// Lookup order: portable-mode environment variable, then the registry value, then
    /// InstallDir\Game when neither is set or the stored value is empty.
    /// </summary>
    public static string GameDir
    {
        get
        {
            string env = Portable ? Environment.GetEnvironmentVariable("EVRETIA_GAMEDIR") : null;
            if (!string.IsNullOrEmpty(env)) return env;
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegKey))
            {
                string v = k == null ? null : k.GetValue("GameDir") as string;
                return string.IsNullOrEmpty(v) ? System.IO.Path.Combine(InstallDir, "Game") : v;
            }
        }
        set
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegKey))
                k.SetValue("GameDir", value);
        }
    }

    // ---- launch options ---------------------------------------------
    // Persisted like every other launcher setting (registry, HKCU).
    // Both default to on when nothing has been stored yet.
    public static bool MinimizeOnPlay
    {
        // A missing key or any value other than "0" reads as true, so only an explicit "0" turns
        // the option off.
        get { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegKey))
                return k == null || !"0".Equals(k.GetValue("MinimizeOnPlay") as string); }
        set { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegKey))
                k.SetValue("MinimizeOnPlay", value ? "1" : "0"); }
    }
    public static bool Windowed
    {
        // Same rule as MinimizeOnPlay: only a stored "0" disables windowed mode.
        get { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegKey))
                return k == null || !"0".Equals(k.GetValue("Windowed") as string); }
        set { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegKey))
                k.SetValue("Windowed", value ? "1" : "0"); }
    }
}
