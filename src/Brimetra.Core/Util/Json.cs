/*
 * Wraps JavaScriptSerializer with raised size and depth limits. Parse turns blank or malformed
 * text into null rather than throwing.
 */
using System.Web.Script.Serialization;

namespace Brimetra.Core
{
    /// <summary>JSON 读写：对象 → Dictionary&lt;string,object&gt;，数组 → object[]；解析失败返回 null。</summary>
    public static class Json
    {
        private static JavaScriptSerializer Serializer() => new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 512 };

        public static object Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            try { return Serializer().DeserializeObject(text); }
            catch { return null; }
        }

        public static string Stringify(object value) => Serializer().Serialize(value);
    }
}
