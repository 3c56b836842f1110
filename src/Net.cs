/*
 * Sends JSON requests to the site API and raw GET requests for downloads. HTTP error responses
 * become ApiError carrying the server's error code, and Message maps those codes to localized text
 * for the user. Session keeps the login token and user name in memory and on disk, encrypted with
 * DPAPI for the current Windows user with fixed extra entropy. Callers pass the token to Call,
 * which sends it as a Bearer header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

// Site API calls; the session rides as a Bearer header.
internal class ApiError : Exception
{
    /// <summary>
    /// Code is the "error" field of the response's "detail" object, or "http_" plus the status when
    /// that field is absent. It is also used as the exception message.
    /// </summary>
    public readonly string Code;
    public readonly int Status;
    public readonly Dictionary<string, object> Detail;
    public ApiError(int status, string code, Dictionary<string, object> detail) : base(code)
    {
        Status = status; Code = code; Detail = detail;
    }
}

internal static class Net
{
    static string Read(WebResponse r)
    {
        using (Stream s = r.GetResponseStream())
        using (StreamReader sr = new StreamReader(s, Encoding.UTF8)) return sr.ReadToEnd();
    }

    /// <summary>
    /// Returns the parsed JSON object, or an empty dictionary when the body is not a JSON object.
    /// Failures with no HTTP response rethrow the WebException, while HTTP error statuses become
    /// ApiError.
    /// </summary>
    public static Dictionary<string, object> Call(string method, string path, object body, string bearer)
    {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Cfg.Api + path);
        req.Method = method;
        req.UserAgent = "EvreTiaLauncher/" + Cfg.Version;
        req.Accept = "application/json";
        req.Timeout = 20000; req.ReadWriteTimeout = 20000;
        if (bearer != null) req.Headers["Authorization"] = "Bearer " + bearer;
        if (body != null)
        {
            byte[] b = Encoding.UTF8.GetBytes(Json.Str(body));
            req.ContentType = "application/json";
            req.ContentLength = b.Length;
            using (Stream s = req.GetRequestStream()) s.Write(b, 0, b.Length);
        }
        else if (method == "POST")
        {
            // A POST with no body still declares a zero length, so the request goes out with a
            // Content-Length header.
            req.ContentLength = 0;
        }
        try
        {
            using (WebResponse r = req.GetResponse())
                return Json.Obj(Read(r)) ?? new Dictionary<string, object>();
        }
        catch (WebException ex)
        {
            HttpWebResponse resp = ex.Response as HttpWebResponse;
            // With no response, for example a DNS failure or timeout, the original exception
            // propagates, and Message reports it as an unreachable server.
            if (resp == null) throw;
            int st = (int)resp.StatusCode;
            string body2;
            using (resp) body2 = Read(resp);
            Dictionary<string, object> det = null;
            // If the error body is not JSON or has no "detail", det stays null and the code falls
            // back to "http_<status>", for example "http_502".
            try { det = Json.D(Json.Obj(body2), "detail"); } catch { }
            throw new ApiError(st, Json.S(det, "error") ?? ("http_" + st), det);
        }
    }

    /// <summary>
    /// Returns whatever JSON value the path yields, which may be an object, an array or a scalar.
    /// Unlike Call, it sends no token, and HTTP errors stay plain WebExceptions.
    /// </summary>
    public static object GetAny(string path)
    {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Cfg.Api + path);
        req.UserAgent = "EvreTiaLauncher/" + Cfg.Version;
        req.Timeout = 15000;
        using (WebResponse r = req.GetResponse()) return Json.Any(Read(r));
    }

    public static byte[] Bytes(string url, int timeout)
    {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.UserAgent = "EvreTiaLauncher/" + Cfg.Version;
        req.Timeout = timeout;
        req.ReadWriteTimeout = timeout;
        // Chunk bodies carry their own deflate; take the bytes exactly as sent.
        req.AutomaticDecompression = DecompressionMethods.None;
        // The buffer is pre-sized to Content-Length when the server sends one, otherwise to 64
        // KiB, and it grows as needed in either case.
        using (WebResponse r = req.GetResponse())
        using (Stream s = r.GetResponseStream())
        using (MemoryStream ms = new MemoryStream(r.ContentLength > 0 ? (int)r.ContentLength : 64 * 1024))
        {
            s.CopyTo(ms); return ms.ToArray();
        }
    }

    // ---- error messages ------------------------------------------------
    public static string Message(Exception e)
    {
        // For exceptions that are not ApiError, a WebException gets the generic connection message
        // and anything else shows its own Message text.
        ApiError a = e as ApiError;
        if (a == null)
            return e is WebException
                ? L.S("Sunucuya ulaşılamadı. İnternet bağlantını kontrol et.", "Cannot reach the server. Check your internet connection.")
                : e.Message;
        switch (a.Code)
        {
            case "bad_login": return L.S("Kullanıcı adı / e-posta veya şifre hatalı.", "Wrong username / e-mail or password.");
            case "totp_required": return L.S("İki adımlı doğrulama kodunu gir.", "Enter your two-factor code.");
            case "bad_totp": return L.S("Doğrulama kodu hatalı.", "Wrong verification code.");
            case "locked": return L.S("Çok fazla hatalı deneme; hesap kısa süreliğine kilitlendi.", "Too many failed attempts; the account is locked for a while.");
            case "rate_limited": return L.S("Çok fazla deneme. Biraz bekleyip tekrar dene.", "Too many attempts. Wait a little and try again.");
            case "challenge_required": return L.S("Çok fazla deneme. Önce siteden giriş yapmalısın.", "Too many attempts. Sign in on the website first.");
            case "email_unverified": return L.S("Önce e-posta adresini doğrula (gelen kutuna bak).", "Verify your e-mail address first (check your inbox).");
            case "needs_email": return L.S("Hesabına siteden bir e-posta adresi eklemelisin.", "Add an e-mail address to your account on the website.");
            case "deleting": return L.S("Hesabın silinme sürecinde; siteden iptal edebilirsin.", "Your account is being deleted; you can cancel this on the website.");
            case "maintenance": return L.S("Sunucu bakımda, birazdan tekrar dene.", "The server is under maintenance, try again soon.");
            case "login_required": return L.S("Oturumun sona erdi, tekrar giriş yap.", "Your session expired, please sign in again.");
            // Only this case adds server detail. A reason "x" gives "Your account is banned: x",
            // and without a reason the text ends with a period.
            case "banned":
                string why = Json.S(a.Detail, "reason");
                return L.S("Hesabın yasaklı", "Your account is banned") + (!string.IsNullOrEmpty(why) ? ": " + why : ".");
            case "invalid": return L.S("Bilgileri kontrol et.", "Check your details.");
            // Unknown codes, including the "http_<status>" fallbacks, are shown as they are after
            // an "Error:" prefix.
            default: return L.S("Hata: ", "Error: ") + a.Code;
        }
    }
}

internal static class Session
{
    // DPAPI-encrypted at-rest token, per user.
    static readonly byte[] entropy = Encoding.UTF8.GetBytes("evretia-launcher-session");
    /// <summary>
    /// session.dat lives in the install directory, not in the game directory.
    /// </summary>
    static string FilePath
    {
        get { return Path.Combine(Cfg.InstallDir, "session.dat"); }
    }

    public static string Token;
    public static string User;

    /// <summary>A failed unprotect or a torn file is treated as logged-out,
    /// never thrown.</summary>
    public static void Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return;
            // Unprotect fails for a different Windows user or a damaged file, and the catch turns
            // that into a logged-out state.
            byte[] blob = System.Security.Cryptography.ProtectedData.Unprotect(
                File.ReadAllBytes(FilePath), entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            string[] parts = Encoding.UTF8.GetString(blob).Split('\n');
            // The plaintext is token, a newline, then the user name. Any other part count leaves
            // Token and User unchanged.
            if (parts.Length == 2) { Token = parts[0]; User = parts[1]; }
        }
        catch { User = null; Token = null; }
    }
    /// <summary>
    /// The in-memory values are set before the write, so they stay set even if creating the
    /// directory or writing the file throws. A newline inside either value would make Load ignore
    /// the file.
    /// </summary>
    public static void Save(string token, string user)
    {
        Token = token; User = user;
        Directory.CreateDirectory(Cfg.InstallDir);
        byte[] blob = System.Security.Cryptography.ProtectedData.Protect(
            Encoding.UTF8.GetBytes(token + "\n" + user),
            entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        File.WriteAllBytes(FilePath, blob);
    }
    public static void Clear()
    {
        User = null; Token = null;
        // Errors from deleting the file are swallowed, and memory is cleared regardless.
        try { File.Delete(FilePath); } catch { }
    }
}
