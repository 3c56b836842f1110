/*
 * Fixture shared by the "stub" collection. The constructor wipes launcher state under HOME, writes
 * a small published game, starts the stub server over it, and writes the server's URL and key
 * parts into Cfg's public static fields through reflection. StartServer returns only after the
 * server prints "listening", which gives tests a live server. The static helpers let tests make
 * temp folders, write files, reach private members, pump window messages and answer dialogs. Tests
 * that point Cfg elsewhere must set it back, because every test in the collection reads the same
 * static fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using Xunit;

// Starts stubs/server on a free loopback port over a small published game, and points Cfg at it.
public class Stub : IDisposable
{
    /// <summary>
    /// Found once, by walking up from the test binaries; every stub path below is built from it.
    /// </summary>
    public static readonly string Root = FindRoot();
    /// <summary>
    /// A fresh temp folder; its path plus ".key" is passed as --key to every server this fixture
    /// starts, whatever game folder that server serves.
    /// </summary>
    public readonly string Published = Temp();
    public readonly Process Server;
    /// <summary>
    /// Gathers stdout lines from every server this instance starts; the handler runs on another
    /// thread, hence the lock around Add.
    /// </summary>
    public readonly List<string> Log = new List<string>();

    public Stub()
    {
        // The launcher keeps its files and registry under HOME, which tests.runsettings points at /tmp.
        string home = Environment.GetEnvironmentVariable("HOME");
        // The recursive deletes that follow run under HOME, so nothing is touched unless HOME lies
        // under /tmp/.
        if (!home.StartsWith("/tmp/")) throw new InvalidOperationException("HOME must be a test home under /tmp");
        foreach (string d in new[] { ".local/share/EvreTia", ".mono/registry" })
            if (Directory.Exists(Path.Combine(home, d))) Directory.Delete(Path.Combine(home, d), true);
        Write(Published, "HoundsApp.exe", File.ReadAllBytes(Path.Combine(Root, "stubs/game/bin/Release/net48/HoundsApp.exe")));
        // With --chunk 65536, these 300000 bytes split into 5 chunks: four of 65536 bytes (262144)
        // and one of 37856.
        byte[] pak = new byte[300000];
        // The fixed seed gives the same random bytes on every run.
        new Random(1).NextBytes(pak);
        Write(Published, "Data/a.pak", pak);
        // "hounds " is 7 bytes, repeated 20000 times, which gives 140000 bytes of highly
        // repetitive text.
        Write(Published, "Data/b.txt", System.Text.Encoding.ASCII.GetBytes(string.Concat(System.Linq.Enumerable.Repeat("hounds ", 20000))));
        Write(Published, "PatchSystem.ini", Ini("[IP_ADDRESS]", "PATCH_IP=0.0.0.0"));
        Write(Published, "Config/Version.ini", Ini("[Information]", "Server_IP=0.0.0.0", "Server_Port=0"));
        var s = StartServer(Published);
        Server = s.Process;
        Set("Api", s.Url);
        // Cdn gets a trailing '/'; code that joins it to a path strips the path's leading '/'.
        Set("Cdn", s.Url + "/");
        Set("PubX", s.PubX);
        Set("PubY", s.PubY);
    }

    /// <summary>Another stub server; more arguments override the usual ones.</summary>
    public (Process Process, string Url, string PubX, string PubY) StartServer(string game, params string[] more)
    {
        int port = FreePort();
        var psi = new ProcessStartInfo("dotnet", string.Join(" ", new[] { Path.Combine(Root, "stubs/server/bin/Release/net10.0/Server.dll"),
            "--port", port.ToString(), "--game", game, "--data", Path.Combine(Root, "stubs"), "--chunk", "65536", "--delay", "50",
            "--keep", "PatchSystem.ini,Config/Version.ini", "--key", Published + ".key", "--game-port", "27999" }) + " " + string.Join(" ", more))
        { UseShellExecute = false, RedirectStandardOutput = true };
        var p = Process.Start(psi);
        var up = new ManualResetEvent(false);
        string x = null, y = null;
        // PubX and PubY are read only from lines that come before "listening", so the server must
        // print them first or the returned values are null. Substring(13) drops the 13-character
        // "EVRETIA_PUBX=" or "EVRETIA_PUBY=" prefix.
        p.OutputDataReceived += (s, e) => {
            // A null line marks the end of the output stream.
            if (e.Data == null) return;
            lock (Log) Log.Add(e.Data);
            if (e.Data.StartsWith("EVRETIA_PUBX=")) x = e.Data.Substring(13);
            if (e.Data.StartsWith("EVRETIA_PUBY=")) y = e.Data.Substring(13);
            if (e.Data.StartsWith("listening")) up.Set();
        };
        p.BeginOutputReadLine();
        // Fails the test if no "listening" line arrives within 30 seconds.
        Assert.True(up.WaitOne(30000), "the stub server did not start");
        return (p, "http://127.0.0.1:" + port, x, y);
    }

    public static int FreePort()
    {
        // Port 0 lets the OS pick an unused port; the listener is stopped so the server can bind
        // that port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>
    /// Kills only the fixture's own server; servers from StartServer are killed by the tests. Any
    /// exception from Kill, such as for an already exited process, is ignored.
    /// </summary>
    public void Dispose() { try { Server.Kill(); } catch { } }

    public static void Set(string field, string value)
    {
        // Reaches only public static fields; a name Cfg lacks gives a null FieldInfo, so SetValue
        // throws.
        typeof(Cfg).GetField(field, BindingFlags.Static | BindingFlags.Public).SetValue(null, value);
    }

    static string FindRoot()
    {
        string d = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
        return d;
    }

    // ---- helpers shared by the tests ----
    /// <summary>A game folder filled from the published game.</summary>
    public static string Installed()
    {
        string dir = Temp();
        // Runs a full Updater pass against whatever Cfg points at, so it relies on the constructor
        // having set Cfg.
        new Updater(Manifest.Fetch(), dir, false).Run();
        return dir;
    }
    public static string Temp()
    {
        // Eight hex characters of a new Guid keep folder names apart.
        string d = Path.Combine(Path.GetTempPath(), "evretia-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(d);
        return d;
    }
    public static void Write(string dir, string rel, byte[] b)
    {
        string p = Path.Combine(dir, rel);
        // Creates the parent folders for nested names such as "Data/a.pak".
        Directory.CreateDirectory(Path.GetDirectoryName(p));
        File.WriteAllBytes(p, b);
    }
    /// <summary>
    /// CRLF ends every line, the last one included.
    /// </summary>
    public static byte[] Ini(params string[] lines) { return System.Text.Encoding.ASCII.GetBytes(string.Join("\r\n", lines) + "\r\n"); }

    public static T Get<T>(object o, string field)
    {
        // Reads non-public instance fields declared on the object's own type.
        return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }
    public static object Call(object o, string method, params object[] args)
    {
        return o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
    }
    /// <summary>Runs the window's messages until done holds, for at most ms.</summary>
    public static bool Until(Func<bool> done, int ms = 20000)
    {
        var sw = Stopwatch.StartNew();
        // Checks done every 20 ms. DoEvents lets WinForms timers, such as Answer's, tick on this
        // thread. Returns false once more than ms milliseconds have passed.
        while (!done()) { if (sw.ElapsedMilliseconds > ms) return false; Application.DoEvents(); Thread.Sleep(20); }
        return true;
    }
    /// <summary>Answers the message boxes that open, in order, as a user's clicks would.</summary>
    public static Timer Answer(params DialogResult[] answers)
    {
        int next = 0;
        // A WinForms timer ticks only while this thread pumps messages, for example a modal
        // dialog's own loop or Until.
        var t = new Timer { Interval = 300 };
        t.Tick += delegate {
            foreach (Form f in Application.OpenForms)
                if (f.Modal && next < answers.Length) { f.DialogResult = answers[next++]; break; }
        };
        t.Start();
        // Callers dispose the timer in a using block, which stops it.
        return t;
    }
}

/// <summary>
/// xUnit builds one Stub for every class in this collection and runs their tests one at a time, so
/// their changes to Cfg do not overlap.
/// </summary>
[CollectionDefinition("stub")]
public class StubCollection : ICollectionFixture<Stub> { }
