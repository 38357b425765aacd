/*
 * Sends every API call through SendAsync. SendAsync first gets an app token from AppTokenStore,
 * then builds the request against Env.ApiBase with the token, X-App-Id and X-App-Token headers,
 * and returns the parsed envelope dictionary. Request bodies are passed as factories, so they are
 * built inside SendAsync's try block and an exception while building one also becomes an error
 * envelope. Callers test for success with Jx.Int(r, "code", -1) == 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Brimetra.Core
{
    /// <summary>
    /// 接口客户端：带 token / X-App-Id / X-App-Token 请求 Env.ApiBase，返回解析后的信封 {code,msg,data}。
    /// 请求失败（HTTP 错误、断网、非 JSON）也返回信封：code 非 0，msg 说明原因，不抛异常。
    /// </summary>
    public static class ApiClient
    {
        /// <summary>
        /// One business token shared by all calls; when it is empty, the token header is left off.
        /// </summary>
        private static string _bizToken = "";

        public static string BizToken => _bizToken;

        public static void SetBizToken(string token) => _bizToken = token ?? "";

        public static Task<object> PostAsync(string path, Dictionary<string, object> body) => PostAsync(path, body, true);

        /// <summary>
        /// AppTokenStore passes false here. Going through EnsureAsync again while it holds its
        /// semaphore would wait on itself.
        /// </summary>
        internal static Task<object> PostAsync(string path, Dictionary<string, object> body, bool withAppToken) =>
            SendAsync(HttpMethod.Post, path, () => new StringContent(Json.Stringify(body ?? new Dictionary<string, object>()), Encoding.UTF8, "application/json"), withAppToken);

        public static Task<object> GetAsync(string path, Dictionary<string, object> query)
        {
            // For example, {page=2, perPage=20} gives "page=2&perPage=20". Values go through
            // Jx.ToStr, so null becomes "" and true becomes "true"; an empty or null query leaves
            // the path bare.
            var qs = string.Join("&", (query ?? new Dictionary<string, object>())
                .Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(Jx.ToStr(kv.Value, ""))));
            return SendAsync(HttpMethod.Get, qs.Length > 0 ? path + "?" + qs : path, null);
        }

        /// <summary>multipart 上传：文件放在 field 字段，其余表单项随附。</summary>
        public static Task<object> UploadAsync(string path, string file, string field, Dictionary<string, object> form) =>
            SendAsync(HttpMethod.Post, path, () =>
            {
                var content = new MultipartFormDataContent();
                foreach (var kv in form ?? new Dictionary<string, object>())
                    content.Add(new StringContent(Jx.ToStr(kv.Value, "")), kv.Key);
                // The whole file is read into memory; a missing or unreadable file throws inside
                // SendAsync and comes back as a network-error envelope.
                content.Add(new ByteArrayContent(File.ReadAllBytes(file)), field, Path.GetFileName(file));
                return content;
            });

        private static async Task<object> SendAsync(HttpMethod method, string path, Func<HttpContent> content, bool withAppToken = true)
        {
            try
            {
                // If the token fetch failed, appToken is "" and the request is still sent, just
                // without X-App-Token.
                var appToken = withAppToken ? await AppTokenStore.EnsureAsync().ConfigureAwait(false) : "";
                using (var req = new HttpRequestMessage(method, Env.ApiBase + path))
                {
                    if (content != null) req.Content = content();
                    if (!string.IsNullOrEmpty(_bizToken)) req.Headers.TryAddWithoutValidation("token", _bizToken);
                    req.Headers.TryAddWithoutValidation("X-App-Id", AppConst.AppId);
                    if (!string.IsNullOrEmpty(appToken)) req.Headers.TryAddWithoutValidation("X-App-Token", appToken);
                    using (var resp = await Http.Api.SendAsync(req).ConfigureAwait(false))
                    {
                        var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var env = Json.Parse(text) as Dictionary<string, object>;
                        // Any JSON object with a "code" key is returned as it is, even on a
                        // non-2xx status, so the server's own msg reaches the caller.
                        if (env != null && env.ContainsKey("code")) return env;
                        return Fail(resp.IsSuccessStatusCode ? "返回数据格式错误" : "请求失败（HTTP " + (int)resp.StatusCode + "）");
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn("请求失败 " + path + "：" + e.Message);
                // Exceptions, including the 30-second timeout on Http.Api, become code -1
                // envelopes.
                return Fail("网络错误：" + e.Message);
            }
        }

        /// <summary>
        /// The -1 code matches the default that callers pass to Jx.Int when checking "code".
        /// </summary>
        private static object Fail(string msg) => new Dictionary<string, object> { { "code", -1 }, { "msg", msg }, { "data", null } };
    }
}
