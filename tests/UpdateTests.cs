/*
 * Runs Manifest.Fetch, Updater and FileState against the fixture's server and published game. It
 * checks parsing of the signed manifest and its refusals, a chunk-level update that respects keep
 * files, cancel and resume, and when a cached file row is trusted. Tests that point Cfg.Cdn at
 * another server restore it in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

// The rules the update check, install and repair rest on: signed manifest, chunk plan, cache.
[Collection("stub")]
public class UpdateTests
{
    readonly Stub stub;
    public UpdateTests(Stub stub) { this.stub = stub; }


    [Fact]
    public void FetchParsesWhatTheCdnSigns()
    {
        Manifest m = Manifest.Fetch();
        // The manifest lists its files in this path order.
        Assert.Equal(new[] { "Config/Version.ini", "Data/a.pak", "Data/b.txt", "HoundsApp.exe", "PatchSystem.ini" }, m.Files.Select(f => f.Path));
        MFile pak = m.Files[1], txt = m.Files[2];
        // This is the 300000-byte pak split at 65536 bytes.
        Assert.Equal(5, pak.Chunks.Count);
        Assert.False(pak.Chunks[0].Z);
        // The repetitive text is expected with Z set and a stored size below the chunk size.
        Assert.True(txt.Chunks[0].Z && txt.Chunks[0].Stored < 65536);
        // Only the two files named in --keep are marked Keep.
        Assert.Equal(new[] { true, false, false, false, true }, m.Files.Select(f => f.Keep));
    }

    [Fact]
    public void FetchRefusesATamperedBodyAnUnknownFormatAndAnUnsafePath()
    {
        string cdn = Cfg.Cdn, unsafeGame = Stub.Temp();
        // A CDN in the middle that changes the manifest's version but keeps its signature.
        var http = new HttpListener();
        string middle = "http://127.0.0.1:" + Stub.FreePort();
        http.Prefixes.Add(middle + "/");
        http.Start();
        // Forwards each request to the real CDN. In .json bodies it changes "1.0.0" to "1.0.1" and
        // leaves the rest as is, so the body no longer matches its signature.
        new Thread(() => {
            while (http.IsListening)
            {
                var ctx = http.GetContext();
                // PathAndQuery starts with '/' and cdn ends with one, so the leading '/' is
                // trimmed.
                byte[] b = Net.Bytes(cdn + ctx.Request.Url.PathAndQuery.TrimStart('/'), 30000);
                if (ctx.Request.Url.AbsolutePath.EndsWith(".json")) b = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(b).Replace("\"1.0.0\"", "\"1.0.1\""));
                ctx.Response.OutputStream.Write(b, 0, b.Length);
                ctx.Response.Close();
            }
        }) { IsBackground = true }.Start();
        Stub.Set("Cdn", middle + "/");
        try
        {
            Assert.Equal(L.S("Güncelleme listesinin imzası geçersiz; güvenlik için durduruldu.", "The update list's signature is invalid; stopped for safety."),
                Assert.ThrowsAny<Exception>(() => Manifest.Fetch()).Message);
        }
        finally { Stub.Set("Cdn", cdn); http.Stop(); }

        // A file named "a..b" contains "..", and Fetch refuses the path, naming it at the end of
        // the message.
        Stub.Write(unsafeGame, "a..b", new byte[] { 1 });
        var cases = new[] {
            Tuple.Create(stub.Published, new[] { "--format", "2" }, L.S("Bu launcher sürümü eski; siteden yenisini indir.", "This launcher is outdated; download the new one from the website.")),
            Tuple.Create(unsafeGame, new string[0], L.S("Geçersiz dosya yolu: ", "Invalid file path: ") + "a..b") };
        foreach (var c in cases)
        {
            // Each case gets its own server; the finally block kills it and restores Cfg.Cdn even
            // when the assert fails.
            var s = stub.StartServer(c.Item1, c.Item2);
            try
            {
                Stub.Set("Cdn", s.Url + "/");
                Assert.Equal(c.Item3, Assert.ThrowsAny<Exception>(() => Manifest.Fetch()).Message);
            }
            finally { s.Process.Kill(); Stub.Set("Cdn", cdn); }
        }
    }

    [Fact]
    public void OnlyTheChangedChunkIsFetchedAndKeepFilesStay()
    {
        string dir = Stub.Installed();
        // Byte 70000 falls in chunk 1, which covers bytes 65536 to 131071.
        using (var s = new FileStream(Path.Combine(dir, "Data/a.pak"), FileMode.Open)) { s.Position = 70000; s.WriteByte(7); }
        File.WriteAllText(Path.Combine(dir, "PatchSystem.ini"), "mine");
        Manifest m = Manifest.Fetch();
        var u = new Updater(m, dir, false);
        u.Run();
        // Total equals the stored size of chunk 1 alone, so only that chunk was fetched. The
        // edited PatchSystem.ini added nothing to it.
        Assert.Equal(m.Files[1].Chunks[1].Stored, u.Total);
        Assert.Equal(File.ReadAllBytes(Path.Combine(stub.Published, "Data/a.pak")), File.ReadAllBytes(Path.Combine(dir, "Data/a.pak")));
        // Even with the third argument true, the user's PatchSystem.ini is left as written.
        new Updater(m, dir, true).Run();
        Assert.Equal("mine", File.ReadAllText(Path.Combine(dir, "PatchSystem.ini")));
        // A missing Keep file is restored.
        File.Delete(Path.Combine(dir, "PatchSystem.ini"));
        // After the delete, the missing keep file is the only pending item.
        Assert.Single(new Updater(m, dir, false).Pending());
    }

    [Fact]
    public void CancelStopsARunThatLaterResumes()
    {
        string dir = Stub.Temp();
        Manifest m = Manifest.Fetch();
        var u = new Updater(m, dir, false);
        var t = new Thread(u.Run);
        t.Start();
        // No window here: a spin, not Stub.Until, whose message pumping could let the whole run finish first.
        Assert.True(SpinWait.SpinUntil(() => Interlocked.Read(ref u.Done) > 0, 20000));
        u.Cancel = true;
        t.Join();
        Assert.True(u.Done < u.Total);
        Assert.NotEqual("done", u.Phase);
        var again = new Updater(m, dir, false);
        again.Run();
        // The resumed run plans fewer bytes than the first, which means work done before the
        // cancel is reused.
        Assert.True(again.Total < u.Total);
        Assert.Empty(new Updater(m, dir, false).Pending());
    }

    [Fact]
    public void FileStateTrustsOnlyAWholeMatchingRow()
    {
        // files.tsv is the state file written by the run inside Installed.
        string dir = Stub.Installed(), pak = Path.Combine(dir, "Data/a.pak"), tsv = Path.Combine(dir, ".evretia/files.tsv");
        MFile f = Manifest.Fetch().Files[1];
        Assert.True(new FileState(dir).Ok(f, new FileInfo(pak)));
        // The same Path and Size with a different Sig is not trusted.
        Assert.False(new FileState(dir).Ok(new MFile { Path = f.Path, Size = f.Size, Sig = "other" }, new FileInfo(pak)));
        // A row without its four fields is dropped.
        File.WriteAllLines(tsv, File.ReadAllLines(tsv).Select(l => l.StartsWith(f.Path) ? l.Substring(0, l.LastIndexOf('\t')) : l));
        Assert.False(new FileState(dir).Ok(f, new FileInfo(pak)));
        var st = new FileState(dir);
        st.Mark(f, new FileInfo(pak));
        st.Save();
        // After Mark and Save the row matches again; moving the file's write time back 5 minutes
        // makes it stop matching.
        File.SetLastWriteTimeUtc(pak, DateTime.UtcNow.AddMinutes(-5));
        Assert.False(new FileState(dir).Ok(f, new FileInfo(pak)));
    }
}
