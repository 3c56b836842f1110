/*
 * Keeps a tab-separated cache of path, size, UTC write ticks and manifest signature for each game
 * file, stored under a ".evretia" folder in the game directory. An update run uses it to skip
 * files whose size, modification time and chunk-hash signature all still match. The constructor
 * loads the cache, Ok checks a file against it, Mark records a verified or rewritten file, and
 * Save writes every row back. Mark and Save lock the row table because worker threads may use it
 * at the same time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

// Local per-file signature cache: an unchanged file (mtime+len+sig) is not
// hashed or downloaded again.
internal class FileState
{
    readonly string path;
    readonly Dictionary<string, string[]> rows = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

    public FileState(string gameDir)
    {
        path = Path.Combine(gameDir, ".evretia", "files.tsv");
        try
        {
            if (File.Exists(path))
                foreach (string ln in File.ReadAllLines(path, Encoding.UTF8))
                {
                    string[] c = ln.Split('\t');
                    // Rows without exactly four fields are dropped, and a later row for the same
                    // path replaces an earlier one, ignoring case.
                    if (c.Length == 4) rows[c[0]] = c;
                }
        }
        catch { }
    }

    /// True when the local file matches the cached size, mtime and manifest sig.
    public bool Ok(MFile f, FileInfo fi)
    {
        if (!fi.Exists || fi.Length != f.Size) return false;
        string[] c;
        if (!rows.TryGetValue(f.Path, out c)) return false;
        return c[1] == f.Size.ToString() && c[2] == fi.LastWriteTimeUtc.Ticks.ToString() && c[3] == f.Sig;
    }

    public void Mark(MFile f, FileInfo fi)
    {
        lock (rows) rows[f.Path] = new[] { f.Path, f.Size.ToString(), fi.LastWriteTimeUtc.Ticks.ToString(), f.Sig };
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            List<string> lines = new List<string>();
            lock (rows) foreach (string[] c in rows.Values) lines.Add(string.Join("\t", c));
            // Writing to a ".tmp" file and then moving it over the old one means a write that
            // fails midway leaves the previous cache intact.
            File.WriteAllLines(path + ".tmp", lines.ToArray(), Encoding.UTF8);
            if (File.Exists(path)) File.Delete(path);
            File.Move(path + ".tmp", path);
        }
        catch { }
    }
}
