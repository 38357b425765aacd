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
        // 固定的本机密钥：替身重启后，应用已缓存的 token 仍然有效
        private readonly byte[] _secret = Encoding.UTF8.GetBytes("brimetra-stub-local-secret");

        public Auth(StubServer server)
        {
            _server = server;
            server.Api("/app/token", AppToken);
            server.Api("/user/login/system", r => LoginSystem(r));
            server.Api("/user/code/email", r => SendCode(r.Need("email", "邮箱")));
            server.Api("/user/code/mobile", r => SendCode(r.Need("mobile", "手机号")));
            server.Api("/user/login/email", r => LoginByCode(r, "email", "邮箱"));
            server.Api("/user/login/mobile", r => LoginByCode(r, "mobile", "手机号"));
            server.Api("/user/create", Create);
            server.Api("/user/my/info", r => Public(r.User));
        }

        private readonly Dictionary<string, string> _codes = new Dictionary<string, string>();   // 邮箱/手机号 → 验证码

        // 短信/邮件发不了：验证码打印在替身控制台
        private object SendCode(string to)
        {
            var code = new Random().Next(100000, 1000000).ToString();
            lock (_codes) _codes[to] = code;
            Console.WriteLine("[验证码] " + to + " → " + code);
            return null;
        }

        private void CheckCode(string to, string code)
        {
            lock (_codes)
            {
                if (!_codes.TryGetValue(to, out var sent) || sent != code) throw new ApiError("验证码错误");
                _codes.Remove(to);
            }
        }

        private object LoginByCode(Req r, string field, string label)
        {
            var to = r.Need(field, label);
            CheckCode(to, r.Need("code", "验证码"));
            var key = field == "mobile" ? "phone" : "email";
            Dictionary<string, object> user;
            lock (_server.Store.Gate) user = _server.Store.Users.FirstOrDefault(u => Jx.Str(u, key) == to);
            return Session(user ?? throw new ApiError("该" + label + "未注册"));
        }

        // 注册：mode = username / email / mobile；邮箱与手机号需验证码
        private object Create(Req r)
        {
            var mode = r.Str("mode");
            var account = r.Need("account", "账号");
            r.Need("password", "密码");
            var pwd = Jx.Str(r.Body, "password", "");   // 密码原样存取，不去首尾空格
            if (pwd.Length < 6) throw new ApiError("密码至少 6 位");
            var key = mode == "email" ? "email" : mode == "mobile" ? "phone" : "account";
            if (mode != "username") CheckCode(account, r.Need("code", "验证码"));
            lock (_server.Store.Gate)
            {
                var users = _server.Store.Users;
                if (users.Any(u => new[] { "account", "email", "phone" }.Any(k => Jx.Str(u, k) == account))) throw new ApiError("账号已存在");
                var user = new Dictionary<string, object>
                {
                    { "id", users.Max(u => Jx.Int(u, "id")) + 1 }, { "account", "" }, { "password", pwd }, { "nickName", r.Need("nickname", "昵称") },
                    { "avatar", "" }, { "phone", "" }, { "email", "" }, { "realName", "" }, { "sex", r.Int("sex") }, { "birthday", r.Str("birthday") }
                };
                user[key] = account;
                users.Add(user);
                return Public(user);
            }
        }

        private object AppToken(Req r)
        {
            var appId = r.Str("app_id");
            if (!_server.Store.Apps.Contains(appId)) throw new ApiError("未知应用：" + appId, 403);
            long exp = Now() + 7200;
            string body = B64(Encoding.UTF8.GetBytes(Json.Stringify(new Dictionary<string, object> { { "app", appId }, { "exp", exp } })));
            return new Dictionary<string, object> { { "token", body + "." + Sign(body) }, { "expire", exp } };
        }

        /// <summary>X-App-Token 必须是发给 X-App-Id 这个应用的。</summary>
        public void CheckApp(Req r)
        {
            if (!AppOk(r.Header("X-App-Id"), r.Header("X-App-Token"))) throw new ApiError("应用身份无效", 403);
        }

        public bool AppOk(string appId, string token)
        {
            var seg = (token ?? "").Split('.');
            if (seg.Length != 2 || Sign(seg[0]) != seg[1]) return false;
            var payload = Jx.Map(Json.Parse(Encoding.UTF8.GetString(Unb64(seg[0]))));
            return Jx.Str(payload, "app") == appId && Jx.Long(payload, "exp") > Now();
        }

        private object LoginSystem(Req r)
        {
            var account = r.Need("account", "账号");
            r.Need("password", "密码");
            var pwd = Jx.Str(r.Body, "password", "");   // 密码原样存取，不去首尾空格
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
