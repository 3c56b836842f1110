/*
 * Downloads the signed update manifest and its detached signature, then checks a P-256 ECDSA
 * signature over the raw bytes before any parsing. After that it builds the MFile and MChunk lists
 * that the updater and the file-state cache consume. Each file's Sig is a short digest of its
 * chunk hashes, so a change to any chunk changes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

// Signed JSON manifest; the signature is verified BEFORE parsing.
internal class MChunk
{
    public string Hash;       // sha256 of the plain chunk (lowercase hex)
    public long Stored;
    public bool Z;
}

internal class MFile
{
    public string Path;
    public long Size;
    public bool Keep;
    public List<MChunk> Chunks = new List<MChunk>();
    public string Sig;        // derived: hex(sha256(concat hashes))[:32]
}

internal class Manifest
{
    public string Version;
    public long Chunk;
    public string LVersion, LPath, LSha;
    public long LSize;
    public List<MFile> Files = new List<MFile>();

    /// <summary>Fetch + verify + parse; throws on any integrity problem.</summary>
    public static Manifest Fetch()
    {
        // The ticks query value makes each URL unique, so a cache keyed on the URL cannot return
        // an earlier copy of the manifest or its signature.
        byte[] raw = Net.Bytes(Cfg.Cdn + "manifest/v1/current.json?t=" + DateTime.UtcNow.Ticks, 30000);
        byte[] sigFile = Net.Bytes(Cfg.Cdn + "manifest/v1/current.sig?t=" + DateTime.UtcNow.Ticks, 30000);
        string sigB64 = Encoding.ASCII.GetString(sigFile).Trim();
        byte[] sig = Convert.FromBase64String(sigB64);

        ECParameters prm = new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint
            {
                X = Convert.FromBase64String(Cfg.PubX),
                Y = Convert.FromBase64String(Cfg.PubY)
            }
        };
        using (ECDsa ecdsa = ECDsa.Create(prm))
        {
            // A P-256 signature in r‖s form is two 32-byte values, so any other length is
            // rejected. VerifyData hashes raw with SHA-256 itself before it checks the signature.
            if (sig.Length != 64 || !ecdsa.VerifyData(raw, sig, HashAlgorithmName.SHA256))
                throw new Exception(L.S("Güncelleme listesinin imzası geçersiz; güvenlik için durduruldu.",
                    "The update list's signature is invalid; stopped for safety."));
        }

        Dictionary<string, object> doc = Json.Obj(Encoding.UTF8.GetString(raw));
        // Only format 1 is accepted. A missing "format" key reads as 0 and also produces the
        // outdated-launcher message.
        if (Json.L(doc, "format") != 1)
            throw new Exception(L.S("Bu launcher sürümü eski; siteden yenisini indir.",
                "This launcher is outdated; download the new one from the website."));

        Manifest m = new Manifest { Version = Json.S(doc, "version"), Chunk = Json.L(doc, "chunk") };
        foreach (object fo in (object[])doc["files"])
        {
            Dictionary<string, object> fd = (Dictionary<string, object>)fo;
            MFile f = new MFile { Path = Json.S(fd, "p"), Size = Json.L(fd, "s"), Keep = Json.L(fd, "k") == 1 };
            if (!SafePath(f.Path)) throw new Exception(L.S("Geçersiz dosya yolu: ", "Invalid file path: ") + f.Path);
            StringBuilder sb = new StringBuilder();
            foreach (object co in (object[])fd["c"])
            {
                object[] ca = (object[])co;
                // Each chunk entry is an array of hash, stored size and compressed flag, and Z is
                // true only when that flag equals 1.
                MChunk c = new MChunk { Hash = (string)ca[0], Stored = Convert.ToInt64(ca[1]), Z = Convert.ToInt64(ca[2]) == 1 };
                if (c.Hash.Length != 64) throw new Exception(L.S("Geçersiz parça.", "Invalid chunk."));
                f.Chunks.Add(c);
                sb.Append(c.Hash);
            }
            // Example: a file with two chunks hashes the 128-character concatenation of their hex
            // hashes and keeps the first 32 hex digits, which is 16 bytes of the digest.
            f.Sig = Hex(Sha(Encoding.ASCII.GetBytes(sb.ToString()))).Substring(0, 32);
            m.Files.Add(f);
        }
        Dictionary<string, object> ld = Json.D(doc, "launcher");
        if (ld != null)
        {
            m.LVersion = Json.S(ld, "version"); m.LPath = Json.S(ld, "path");
            m.LSha = Json.S(ld, "sha256"); m.LSize = Json.L(ld, "size");
        }
        return m;
    }

    public static bool SafePath(string p)
    {
        // Rejects empty paths, any "..", any colon, and paths that start with either slash. It
        // then rejects any character listed by Path.GetInvalidPathChars.
        if (string.IsNullOrEmpty(p) || p.Contains("..") || p.Contains(":") || p.StartsWith("/") || p.StartsWith("\\")) return false;
        return p.IndexOfAny(Path.GetInvalidPathChars()) < 0;
    }

    public static byte[] Sha(byte[] b)
    {
        using (SHA256 s = SHA256.Create()) return s.ComputeHash(b);
    }
    public static byte[] Sha(byte[] b, int off, int len)
    {
        using (SHA256 s = SHA256.Create()) return s.ComputeHash(b, off, len);
    }
    public static string Hex(byte[] b)
    {
        StringBuilder sb = new StringBuilder(b.Length * 2);
        foreach (byte x in b) sb.Append(x.ToString("x2"));
        return sb.ToString();
    }
}
