// Stand-in for the site API and the CDN, which cannot be had here. One HttpListener on 127.0.0.1:
//   GET  /v1/status, /v1/news?lang=         players = sessions signed in now; news from news.json
//   POST /v1/launcher/login, logout, ticket  users from users.json; tokens and tickets are random
//   GET  manifest/v1/current.json + .sig    built from the game folder on each request, signed with
//   GET  c/<xx>/<hash>, the launcher file   this server's own P-256 key (kept in the --key file)
// Arguments: --port P --game DIR --data DIR [--version V] [--chunk BYTES] [--keep a,b]
//            [--game-port P] [--key FILE] [--launcher FILE --launcher-version V] [--delay MS per chunk]
//            [--format N, to serve a manifest format this launcher does not know]
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var a = new Dictionary<string, string>();
for (int i = 0; i + 1 < args.Length; i += 2) a[args[i].TrimStart('-')] = args[i + 1];
string Arg(string name, string def) => a.TryGetValue(name, out var v) ? v : def;

int port = int.Parse(a["port"]);
string game = Path.GetFullPath(a["game"]), data = a["data"];
int chunk = int.Parse(Arg("chunk", "1048576")), delay = int.Parse(Arg("delay", "0"));
var keep = new HashSet<string>(Arg("keep", "").Split(',', StringSplitOptions.RemoveEmptyEntries));
var users = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "users.json"))).AsArray();
var news = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "news.json")));
var sessions = new ConcurrentDictionary<string, string>();
var store = new ConcurrentDictionary<string, byte[]>();
object signLock = new object();
byte[] manifest = null, signature = null;

string keyFile = Arg("key", Path.Combine(game, "..", "cdn.key"));
var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
if (File.Exists(keyFile)) key.ImportECPrivateKey(File.ReadAllBytes(keyFile), out _);
else File.WriteAllBytes(keyFile, key.ExportECPrivateKey());
var q = key.ExportParameters(false).Q;
string pub = "EVRETIA_PUBX=" + Convert.ToBase64String(q.X) + "\nEVRETIA_PUBY=" + Convert.ToBase64String(q.Y) + "\n";
File.WriteAllText(keyFile + ".pub", pub);

string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();
string NewToken() => Hex(RandomNumberGenerator.GetBytes(24));

// The manifest as the launcher's Manifest.Fetch reads it; chunks are kept deflated when smaller.
void Build()
{
    var files = new JsonArray();
    foreach (string f in Directory.GetFiles(game, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
    {
        byte[] b = File.ReadAllBytes(f);
        string p = Path.GetRelativePath(game, f).Replace('\\', '/');
        var chunks = new JsonArray();
        for (int off = 0; off < b.Length; off += chunk)
        {
            byte[] plain = b.AsSpan(off, Math.Min(chunk, b.Length - off)).ToArray();
            var ms = new MemoryStream();
            using (var z = new DeflateStream(ms, CompressionLevel.Optimal)) z.Write(plain);
            byte[] packed = ms.ToArray();
            bool small = packed.Length < plain.Length;
            string h = Hex(SHA256.HashData(plain));
            store[h] = small ? packed : plain;
            chunks.Add(new JsonArray(h, store[h].Length, small ? 1 : 0));
        }
        files.Add(new JsonObject { ["p"] = p, ["s"] = b.Length, ["k"] = keep.Contains(p) ? 1 : 0, ["c"] = chunks });
    }
    var doc = new JsonObject { ["format"] = int.Parse(Arg("format", "1")), ["version"] = Arg("version", "1.0.0"), ["chunk"] = chunk, ["files"] = files };
    if (a.TryGetValue("launcher", out string exe))
    {
        byte[] b = File.ReadAllBytes(exe);
        store["launcher/EvreTia.exe"] = b;
        doc["launcher"] = new JsonObject { ["version"] = a["launcher-version"], ["path"] = "launcher/EvreTia.exe", ["sha256"] = Hex(SHA256.HashData(b)), ["size"] = b.Length };
    }
    byte[] json = Encoding.UTF8.GetBytes(doc.ToJsonString());
    manifest = json;
    signature = Encoding.ASCII.GetBytes(Convert.ToBase64String(key.SignData(json, HashAlgorithmName.SHA256)));
}

(int, object) Fail(int status, string code, string reason = null)
{
    var d = new JsonObject { ["error"] = code };
    if (reason != null) d["reason"] = reason;
    return (status, new JsonObject { ["detail"] = d });
}

string Bearer(HttpListenerRequest r)
{
    string h = r.Headers["Authorization"] ?? "";
    return h.StartsWith("Bearer ") && sessions.ContainsKey(h.Substring(7)) ? h.Substring(7) : null;
}

(int, object) Login(JsonNode b)
{
    string login = (string)b?["login"] ?? "", password = (string)b?["password"] ?? "", totp = (string)b?["totp"] ?? "";
    var u = users.FirstOrDefault(x => (string.Equals((string)x["username"], login, StringComparison.OrdinalIgnoreCase)
        || string.Equals((string)x["email"], login, StringComparison.OrdinalIgnoreCase)) && (string)x["password"] == password);
    if (u == null) return Fail(401, "bad_login");
    if (u["banned"] != null) return Fail(403, "banned", (string)u["banned"]);
    if (u["totp"] != null && totp == "") return Fail(401, "totp_required");
    if (u["totp"] != null && totp != (string)u["totp"]) return Fail(401, "bad_totp");
    string token = NewToken();
    sessions[token] = (string)u["username"];
    return (200, new JsonObject { ["token"] = token, ["username"] = (string)u["username"] });
}

(int, object) Route(HttpListenerRequest r)
{
    string path = r.Url.AbsolutePath.TrimStart('/');
    if (r.HttpMethod == "POST")
    {
        string body = new StreamReader(r.InputStream).ReadToEnd();
        string token = Bearer(r);
        switch (path)
        {
            case "v1/launcher/login": return Login(body.Length > 0 ? JsonNode.Parse(body) : null);
            case "v1/launcher/logout":
                if (token != null) sessions.TryRemove(token, out _);
                return (200, new JsonObject());
            case "v1/launcher/ticket":
                if (token == null) return Fail(401, "login_required");
                string ticket = NewToken();
                Console.WriteLine("ticket " + ticket + " for " + sessions[token]);
                return (200, new JsonObject { ["ticket"] = ticket, ["server"] = new JsonObject { ["ip"] = "127.0.0.1", ["port"] = int.Parse(Arg("game-port", "27015")) } });
        }
        return Fail(404, "not_found");
    }
    switch (path)
    {
        case "v1/status": return (200, new JsonObject { ["online"] = true, ["players"] = sessions.Count });
        case "v1/news": return (200, (news[r.QueryString["lang"] ?? "en"] ?? new JsonArray()).DeepClone());
        case "manifest/v1/current.json": lock (signLock) { Build(); return (200, manifest); }
        case "manifest/v1/current.sig": lock (signLock) { if (signature == null) Build(); return (200, signature); }
    }
    if (path.StartsWith("c/") && path.Length > 5 && store.TryGetValue(path.Substring(5), out byte[] c)) { Thread.Sleep(delay); return (200, c); }
    if (store.TryGetValue(path, out byte[] f)) return (200, f);
    return Fail(404, "not_found");
}

var listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
listener.Start();
Console.Write(pub);
Console.WriteLine("listening on 127.0.0.1:" + port + ", game folder " + game);
while (true)
{
    var ctx = listener.GetContext();
    ThreadPool.QueueUserWorkItem(_ =>
    {
        int status = 500;
        try
        {
            var (st, o) = Route(ctx.Request);
            status = st;
            byte[] b = o as byte[] ?? Encoding.UTF8.GetBytes(((JsonNode)o).ToJsonString());
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = o is byte[] ? "application/octet-stream" : "application/json";
            ctx.Response.ContentLength64 = b.Length;
            ctx.Response.OutputStream.Write(b);
        }
        catch (Exception e) { Console.WriteLine(e.Message); ctx.Response.StatusCode = status; }
        try { ctx.Response.Close(); } catch { }
        Console.WriteLine(ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery + " -> " + status);
    });
}
