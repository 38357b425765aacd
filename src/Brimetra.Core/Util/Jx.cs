/*
 * Reads the loosely typed trees that Json.Parse returns. Every accessor goes through Get, which
 * gives null for a non-dictionary, a null key or a missing key; the To* converters then map null
 * or an unusable value to the caller's default. Numbers pass through double, so trimmed numeric
 * strings and fractional values convert, and ToInt and ToLong truncate. JxExtensions exposes part
 * of the same API as extension methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Brimetra.Core
{
    /// <summary>宽松读取 JSON 解析结果（字典 / 列表 / 基本值）的小工具；取不到或类型不符时返回默认值。</summary>
    public static class Jx
    {
        public static object Get(object o, string key)
        {
            var d = o as IDictionary<string, object>;
            return d != null && key != null && d.TryGetValue(key, out var v) ? v : null;
        }

        public static Dictionary<string, object> Map(object o) => o as Dictionary<string, object>;

        public static Dictionary<string, object> GetMap(object o, string key) => Map(Get(o, key));

        public static List<object> GetList(object o, string key)
        {
            var list = new List<object>();
            // Strings and dictionaries are enumerable but excluded, so "abc" never becomes
            // characters. The result is always a new list, empty when the key is missing.
            if (Get(o, key) is IEnumerable e && !(e is string) && !(e is IDictionary))
                foreach (var x in e) list.Add(x);
            return list;
        }

        public static string Str(object o, string key, string def = "") => ToStr(Get(o, key), def);
        public static int Int(object o, string key, int def = 0) => ToInt(Get(o, key), def);
        public static long Long(object o, string key, long def = 0) => ToLong(Get(o, key), def);
        public static double Dbl(object o, string key, double def = 0) => ToDbl(Get(o, key), def);

        public static bool Bool(object o, string key, bool def = false)
        {
            var v = Get(o, key);
            if (v is bool b) return b;
            // Only "1" and "true" (in any case) count as true; other strings such as "yes" give
            // false, not the default.
            if (v is string s) return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
            // Numbers count as true when non-zero; a value that isn't numeric gives 0 and so
            // false.
            return v == null ? def : ToDbl(v, 0) != 0;
        }

        public static string ToStr(object v, string def = "")
        {
            if (v == null) return def;
            if (v is bool b) return b ? "true" : "false";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The cast is unchecked, so values outside int range wrap: 3000000000 gives -1294967296.
        /// </summary>
        public static int ToInt(object v, int def = 0) => (int)ToLong(v, def);

        public static long ToLong(object v, long def = 0)
        {
            double d = ToDbl(v, double.NaN);
            // Truncates toward zero: "12.9" gives 12 and "-1.5" gives -1.
            return double.IsNaN(d) ? def : (long)d;
        }

        private static double ToDbl(object v, double def)
        {
            // Bools are treated as unusable here, so ToLong(true) gives the default; Bool handles
            // them itself.
            if (v == null || v is bool) return def;
            if (v is string s)
                return double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : def;
            // Handles the numeric types; an object Convert cannot turn into a double gives the
            // default.
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); }
            catch { return def; }
        }
    }

    /// <summary>Jx 的扩展方法写法：data.Int("code")、x.Get("data").Map()。</summary>
    public static class JxExtensions
    {
        public static object Get(this object o, string key) => Jx.Get(o, key);
        public static Dictionary<string, object> Map(this object o) => Jx.Map(o);
        public static string Str(this object o, string key, string def = "") => Jx.Str(o, key, def);
        public static int Int(this object o, string key, int def = 0) => Jx.Int(o, key, def);
        public static double Dbl(this object o, string key, double def = 0) => Jx.Dbl(o, key, def);
    }
}
