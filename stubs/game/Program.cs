// Stand-in for the game (HoundsApp.exe), which cannot be had here. It logs to game.log in its working
// folder what the launcher handed it: the arguments, the registry values Game.Start wrote, and
// PatchSystem.ini's PATCH_IP; then it stays a few seconds and exits.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

static class Program
{
    static void Main(string[] args)
    {
        string log = "started " + DateTime.Now.ToString("s") + "\nargs: " + string.Join(" ", args) + "\n";
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\WOW6432Node\Netmarble\NetmarbleHounds"))
            foreach (string n in new[] { "ServerIP", "ServerPort", "AuthCookie" })
                log += n + ": " + (k == null ? null : k.GetValue(n)) + "\n";
        string ip = File.Exists("PatchSystem.ini")
            ? File.ReadAllLines("PatchSystem.ini").Where(l => l.StartsWith("PATCH_IP=")).Select(l => l.Substring(9)).FirstOrDefault() : null;
        File.AppendAllText("game.log", log + "PATCH_IP: " + ip + "\n");
        Thread.Sleep(4000);
    }
}
