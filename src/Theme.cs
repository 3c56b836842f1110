/*
 * Holds the launcher's dark color palette and a DPI factor that converts 96-DPI layout values to
 * pixels. It also provides font factories that use a condensed heading face when it is installed
 * and fall back to bold Segoe UI otherwise.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;

internal static class Theme
{
    public static readonly Color Back   = Color.FromArgb(9, 11, 15);
    public static readonly Color Panel  = Color.FromArgb(18, 22, 28);
    public static readonly Color Panel2 = Color.FromArgb(24, 29, 37);
    public static readonly Color Line   = Color.FromArgb(38, 44, 54);
    public static readonly Color Red    = Color.FromArgb(224, 65, 47);
    public static readonly Color Red2   = Color.FromArgb(255, 74, 60);
    public static readonly Color Text   = Color.FromArgb(236, 237, 240);
    public static readonly Color Muted  = Color.FromArgb(152, 162, 174);
    public static readonly Color Amber  = Color.FromArgb(240, 177, 58);
    public static readonly Color Green  = Color.FromArgb(63, 209, 127);

    // DPI scale: layout is specified in 96-DPI units and scaled with S().
    public static float K = 1f;
    /// <summary>
    /// Example: with K at 1.5, S(10) returns 15. K stays 1 until something assigns it.
    /// </summary>
    public static int S(float v) { return (int)Math.Round(v * K); }

    private static readonly HashSet<string> families;
    /// <summary>
    /// Installed font family names are read once, on first use of Theme, into a set that ignores
    /// case.
    /// </summary>
    static Theme()
    {
        InstalledFontCollection c = new InstalledFontCollection();
        families = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (FontFamily f in c.Families) families.Add(f.Name);
    }

    public static Font Head(float size)
    {
        if (families.Contains("Bahnschrift"))
            return new Font("Bahnschrift SemiBold Condensed", size, FontStyle.Regular);
        // The fallback font is scaled to 92%, so a requested size of 20 becomes 18.4.
        return new Font("Segoe UI", size * 0.92f, FontStyle.Bold);
    }
    public static Font Body(float size, FontStyle st = FontStyle.Regular)
    {
        return new Font("Segoe UI", size, st);
    }
}
