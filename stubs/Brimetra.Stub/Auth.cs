// 平台后端的替身（stand-in）：应用 token、登录与 JWT 形状的业务 token（HMAC-SHA256 签名，本进程密钥）。
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Brimetra.Core;

namespace Brimetra.Stub
{
    public class Auth
    {
        public const long TokenLifeSecs = 7 * 86400;
        private readonly StubServer _server;
        private readonly byte[] _secret = Guid.NewGuid().ToByteArray();
        private readonly Dictionary<string, string> _appTokens = new Dictionary<string, string>();   // token → app_id

        public Auth(StubServer server)
        {
            _server = server;
            server.Api("/app/token", AppToken);
            server.Api("/user/login/system", r => LoginSystem(r));
        }

        private object AppToken(Req r)
        {
            var appId = r.Str("app_id");
            if (!_server.Store.Apps.Contains(appId)) throw new ApiError("未知应用：" + appId, 403);
            var token = Guid.NewGuid().ToString("N");
            lock (_appTokens) _appTokens[token] = appId;
            return new Dictionary<string, object> { { "token", token }, { "expire", Now() + 7200 } };
        }

        /// <summary>X-App-Token 必须是发给 X-App-Id 这个应用的。</summary>
        public void CheckApp(Req r)
        {
            if (!AppOk(r.Header("X-App-Id"), r.Header("X-App-Token"))) throw new ApiError("应用身份无效", 403);
        }

        public bool AppOk(string appId, string token)
        {
            lock (_appTokens) return _appTokens.TryGetValue(token ?? "", out var issued) && issued == appId;
        }

        private object LoginSystem(Req r)
        {
            var account = r.Need("account", "账号");
            var pwd = r.Need("password", "密码");
            Dictionary<string, object> user;
            lock (_server.Store.Gate)
                user = _server.Store.Users.FirstOrDefault(u => Jx.Str(u, "password") == pwd &&
                    new[] { "account", "email", "phone" }.Any(k => Jx.Str(u, k) == account));
            if (user == null) throw new ApiError("账号或密码错误");
            return Session(user);
        }

        /// <summary>登录成功的应答：{token, user}。</summary>
        public object Session(Dictionary<string, object> user) =>
            new Dictionary<string, object> { { "token", Issue(Jx.Int(user, "id")) }, { "user", Public(user) } };

        /// <summary>对外的用户资料（不含密码）。</summary>
        public static Dictionary<string, object> Public(Dictionary<string, object> user) =>
            user.Where(kv => kv.Key != "password").ToDictionary(kv => kv.Key, kv => kv.Value);

        public string Issue(int uid, long? exp = null)
        {
            string head = B64(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
            string body = B64(Encoding.UTF8.GetBytes(Json.Stringify(new Dictionary<string, object> { { "uid", uid }, { "exp", exp ?? Now() + TokenLifeSecs } })));
            return head + "." + body + "." + Sign(head + "." + body);
        }

        /// <summary>校验签名与有效期，返回 token 的 payload；无效返回 null。</summary>
        public Dictionary<string, object> Verify(string token)
        {
            var seg = (token ?? "").Split('.');
            if (seg.Length != 3 || Sign(seg[0] + "." + seg[1]) != seg[2]) return null;
            var payload = Jx.Map(Json.Parse(Encoding.UTF8.GetString(Unb64(seg[1]))));
            return payload != null && Jx.Long(payload, "exp") > Now() ? payload : null;
        }

        public Dictionary<string, object> UserOf(string token)
        {
            var p = Verify(token);
            return p == null ? null : _server.Store.UserById(Jx.Int(p, "uid"));
        }

        private string Sign(string text)
        {
            using (var h = new HMACSHA256(_secret)) return B64(h.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        private static byte[] Unb64(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
        }

        public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }
}
