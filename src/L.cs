using System.Globalization;
using Microsoft.Win32;

// Turkish/English UI text; the choice is stored in the registry.
internal static class L
{
    public static bool En = Detect();

    /// <summary>
    /// A stored "tr" or "en" wins; any other value, a missing key or a registry error falls back to
    /// the UI culture.
    /// </summary>
    static bool Detect()
    {
        try
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\EvreTia"))
            {
                string v = k == null ? null : k.GetValue("Lang") as string;
                if (v == "tr" || v == "en") return v == "en";
            }
        }
        catch { }
        // Languages we have no translations for (ru, de, ...) fall back to English.
        return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != "tr";
    }

    // S("Türkçe", "English")
    public static string S(string tr, string en) { return En ? en : tr; }
    public static string Code { get { return En ? "en" : "tr"; } }

    /// <summary>
    /// Updates the in-memory flag at once, but text already built keeps the old language until it
    /// is generated again.
    /// </summary>
    public static void Set(bool en)
    {
        En = en;
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\EvreTia"))
            k.SetValue("Lang", en ? "en" : "tr");
    }
}
