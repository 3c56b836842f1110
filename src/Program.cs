/*
 * Prepares TLS 1.2, the connection limit and DPI scaling, then handles uninstall, allows one
 * running copy per mutex name and shows either the install form or the main form with the download
 * flag.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;

static class Program
{
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    [STAThread]
    static void Main(string[] args)
    {
        System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
        System.Net.ServicePointManager.DefaultConnectionLimit = 8;
        try { SetProcessDPIAware(); } catch { }
        // Runs after SetProcessDPIAware so DpiX reports the real DPI; for example, 144 DPI gives a
        // scale of 1.5, and anything below 96 is clamped to 1.
        using (var g = Graphics.FromHwnd(IntPtr.Zero))
            Theme.K = Math.Max(1f, g.DpiX / 96f);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var argList = new List<string>(args);
        if (argList.Contains("--uninstall")) { Setup.Uninstall(); return; }

        bool created;
        // Portable and installed copies use different mutex names, so one of each can run at the
        // same time.
        using (new Mutex(true, argList.Contains("--portable") ? "EvreTiaLauncherPortable" : "EvreTiaLauncher", out created))
        {
            // An --updated launch continues even when the mutex is still held.
            if (!created && !argList.Contains("--updated")) return;   // second instance: already running
            if (argList.Contains("--updated")) Thread.Sleep(800);     // let the old instance exit
            try { if (System.IO.File.Exists(Cfg.InstalledExe + ".old")) System.IO.File.Delete(Cfg.InstalledExe + ".old"); } catch { }
            if (!Setup.RunningInstalled() && !argList.Contains("--portable"))
                Application.Run(new InstallForm());
            else
            {
                Setup.UpdateVersionEntry();
                Application.Run(new MainForm(argList.Contains("--download")));
            }
        }
    }
}
