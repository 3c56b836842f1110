/*
 * Thin wrappers over JavaScriptSerializer that parse JSON into dictionaries and object arrays and
 * read typed fields from them, returning null or zero for missing keys instead of throwing.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

internal static class Json
{
    /// <summary>
    /// The length limit is raised to int.MaxValue so large manifests parse, and nesting is capped
    /// at 64 levels.
    /// </summary>
    static readonly JavaScriptSerializer js = new JavaScriptSerializer
    {
        MaxJsonLength = int.MaxValue,
        RecursionLimit = 64
    };

    public static Dictionary<string, object> Obj(string s)
    {
        return js.DeserializeObject(s) as Dictionary<string, object>;
    }
    public static object Any(string s)
    {
        return js.DeserializeObject(s);
    }
    public static string Str(object o)
    {
        return js.Serialize(o);
    }
    public static string S(Dictionary<string, object> d, string k)
    {
        object v;
        if (d == null || !d.TryGetValue(k, out v) || v == null) return null;
        return System.Convert.ToString(v, CultureInfo.InvariantCulture);
    }
    public static long L(Dictionary<string, object> d, string k)
    {
        object v;
        if (d == null || !d.TryGetValue(k, out v) || v == null) return 0;
        // Only a missing key or a null value gives 0; a value that is not numeric still throws
        // from Convert.ToInt64.
        return System.Convert.ToInt64(v);
    }
    public static Dictionary<string, object> D(Dictionary<string, object> d, string k)
    {
        object v;
        if (d == null || !d.TryGetValue(k, out v)) return null;
        return v as Dictionary<string, object>;
    }
}
