/*
 * Brings a game directory in line with a manifest, chunk by chunk. Pending picks the files to
 * check, using the FileState cache unless a repair run forces every non-Keep file. Run then hashes
 * each chunk on disk, sizes each file to its manifest length, and queues mismatched chunks for
 * four worker threads that download, inflate, verify and write them at their offsets. Phase and
 * the counters are updated as the run proceeds. The cache is saved when a run completes or is
 * cancelled, but not when it fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;

// Chunk-level repair/update engine.
// Phases: plan (verify local chunks), then download (retried fetch,
// verify hash, write at offset). Hash verification happens before any
// local byte is replaced.
internal class Updater
{
    public volatile bool Cancel;
    /// <summary>
    /// Total and Done count stored bytes, which may be compressed, not file bytes. The workers
    /// raise Done with Interlocked.
    /// </summary>
    public long Total, Done;          // bytes to fetch / fetched
    public int CheckIndex, CheckCount;
    public string Phase = "";

    readonly Manifest m;
    readonly string dir;
    readonly bool repair;

    public Updater(Manifest m, string dir, bool repair)
    {
        this.m = m; this.dir = dir; this.repair = repair;
    }

    string Local(MFile f)
    {
        return Path.Combine(dir, f.Path.Replace('/', '\\'));
    }

    /// <summary>Files that need plan-level verification this run.</summary>
    public List<MFile> Pending()
    {
        FileState st = new FileState(dir);
        List<MFile> pend = new List<MFile>();
        foreach (MFile f in m.Files)
        {
            FileInfo fi = new FileInfo(Local(f));
            // A Keep file is fetched only when it is missing; an existing one is never checked,
            // even in repair mode.
            if (f.Keep) { if (!fi.Exists) pend.Add(f); continue; }
            if (repair || !st.Ok(f, fi)) pend.Add(f);
        }
        return pend;
    }

    public long PendingBytes(List<MFile> files)
    {
        long b = 0;
        foreach (MFile f in files) foreach (MChunk c in f.Chunks) b += c.Stored;
        return b;
    }

    class Task { public MFile F; public int I; }

    /// <summary>Runs plan + download; throws on fatal error. Cancel via Cancel.</summary>
    public void Run()
    {
        FileState st = new FileState(dir);
        List<MFile> pend = Pending();
        List<Task> tasks = new List<Task>();
        List<MFile> touched = new List<MFile>();

        // plan
        Phase = "check";
        CheckCount = pend.Count;
        foreach (MFile f in pend)
        {
            if (Cancel) return;
            CheckIndex++;
            string p = Local(f);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            long len = File.Exists(p) ? new FileInfo(p).Length : -1;
            for (int i = 0; i < f.Chunks.Count; i++)
            {
                // Example: with a 1 MiB chunk size and a 2.5 MiB file, chunk 2 starts at 2 MiB and
                // needs 0.5 MiB.
                long off = (long)i * m.Chunk;
                long need = Math.Min(m.Chunk, f.Size - off);
                bool ok = false;
                // A chunk is hashed only when the local file is long enough to hold it; a shorter
                // or missing file queues the chunk without reading. A zero-byte chunk is valid
                // only for an existing empty file.
                if (len >= off + need && need > 0)
                {
                    byte[] buf = new byte[need];
                    using (FileStream s = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        s.Position = off;
                        ReadFull(s, buf);
                    }
                    ok = Manifest.Hex(Manifest.Sha(buf)) == f.Chunks[i].Hash;
                }
                else if (need == 0 && len == 0) ok = true;
                if (!ok) tasks.Add(new Task { F = f, I = i });
            }
            // pre-size the file so offset writes are safe
            if (len != f.Size || (tasks.Count > 0 && tasks[tasks.Count - 1].F == f))
            {
                // Resizing happens when the length differs or this file has queued chunks, so
                // workers can open it with FileMode.Open and write at any offset. Such files are
                // marked in the cache only after all downloads finish. A file with the right
                // length and all chunks verified is marked at once.
                using (FileStream fs = new FileStream(p, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
                    fs.SetLength(f.Size);
                touched.Add(f);
            }
            else st.Mark(f, new FileInfo(p));
        }

        Total = 0;
        foreach (Task t in tasks) Total += t.F.Chunks[t.I].Stored;
        Phase = "download";

        // download bounded workers
        int next = -1;
        Exception failure = null;
        List<Thread> threads = new List<Thread>();
        for (int w = 0; w < 4; w++)
        {
            Thread th = new Thread(delegate()
            {
                while (!Cancel && failure == null)
                {
                    // next starts at -1, so the first Increment hands out index 0, and each index
                    // goes to exactly one worker.
                    int k = Interlocked.Increment(ref next);
                    if (k >= tasks.Count) return;
                    // A failure in any worker records the exception and sets Cancel, which stops
                    // the other workers at their next loop check or retry.
                    try { Fetch(tasks[k]); }
                    catch (Exception e) { failure = e; Cancel = true; }
                }
            });
            th.IsBackground = true;
            th.Start();
            threads.Add(th);
        }
        foreach (Thread th in threads) th.Join();
        if (failure != null) throw failure;
        // When cancelled, the save keeps only the files marked during the check. Touched files
        // stay unmarked, so the next run checks them again.
        if (Cancel) { st.Save(); return; }

        // persist signatures
        foreach (MFile f in touched) st.Mark(f, new FileInfo(Local(f)));
        st.Save();
        Phase = "done";
    }

    static void ReadFull(Stream s, byte[] buf)
    {
        int got = 0;
        while (got < buf.Length)
        {
            int n = s.Read(buf, got, buf.Length - got);
            // A zero read before the buffer is full means the stream ended early, for example a
            // file that was truncated or an inflated chunk shorter than expected.
            if (n <= 0) throw new IOException("short read");
            got += n;
        }
    }

    void Fetch(Task t)
    {
        MChunk c = t.F.Chunks[t.I];
        long off = (long)t.I * m.Chunk;
        long need = Math.Min(m.Chunk, t.F.Size - off);
        Exception last = null;
        for (int attempt = 0; attempt < 4 && !Cancel; attempt++)
        {
            try
            {
                // Chunks are addressed by hash in a folder named after its first two characters,
                // so hash "ab12…" is fetched from "c/ab/ab12…".
                byte[] stored = Net.Bytes(Cfg.Cdn + "c/" + c.Hash.Substring(0, 2) + "/" + c.Hash, 60000);
                byte[] plain = stored;
                if (c.Z)
                {
                    // A compressed chunk inflates into a buffer of exactly the expected size, and
                    // ReadFull throws if the stream ends before the buffer is full.
                    plain = new byte[need];
                    using (DeflateStream z = new DeflateStream(new MemoryStream(stored), CompressionMode.Decompress))
                        ReadFull(z, plain);
                }
                // Bytes reach the file only after their length and hash match the manifest, so a
                // bad download never overwrites local data.
                if (plain.Length != need || Manifest.Hex(Manifest.Sha(plain)) != c.Hash)
                    throw new IOException(L.S("bozuk parça", "corrupt chunk"));
                using (FileStream fs = new FileStream(Local(t.F), FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                {
                    fs.Position = off;
                    fs.Write(plain, 0, plain.Length);
                }
                Interlocked.Add(ref Done, c.Stored);
                return;
            }
            catch (Exception e)
            {
                last = e;                               // transient: timeout, reset, short read
                // Waits 1, 3, 5 and then 7 seconds after attempts 0 through 3 fail.
                Thread.Sleep(1000 + attempt * 2000);
            }
        }
        // After a cancellation the method returns without throwing and leaves the chunk unwritten.
        if (!Cancel) throw new Exception(L.S("İndirme başarısız: ", "Download failed: ") + (last == null ? "" : last.Message));
    }
}
