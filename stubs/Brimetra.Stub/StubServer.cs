// 平台后端的替身（stand-in）：一个本机端口同时充当 API 地址与图片地址，数据只在内存里。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Brimetra.Core;

namespace Brimetra.Stub
{
    /// <summary>业务错误：以信封 {code,msg} 回给客户端。</summary>
    public class ApiError : Exception
    {
        public readonly int Code;
        public ApiError(string msg, int code = 1) : base(msg) { Code = code; }
    }

    public class StubServer
    {
        public readonly Store Store = Store.Load();
        public readonly Auth Auth;
        public readonly SseHub Sse;
        public string BaseUrl { get; }

        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, Func<Req, object>> _api = new Dictionary<string, Func<Req, object>>();
        private readonly Dictionary<string, Action<Req>> _raw = new Dictionary<string, Action<Req>>();

        public StubServer(int port)
        {
            BaseUrl = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Prefixes.Add("http://localhost:" + port + "/");
            Auth = new Auth(this);
            Sse = new SseHub(this);
            MapApi.Register(this);
            SellerApi.Register(this);
            ListingApi.Register(this);
            VillaApi.Register(this);
            ChatApi.Register(this);
            TrustApi.Register(this);
        }

        /// <summary>登记一个返回信封的接口；处理函数返回 data。</summary>
        public void Api(string path, Func<Req, object> handler) => _api[path] = handler;

        /// <summary>登记一个自己写响应的接口（SSE、图片）。</summary>
        public void Raw(string path, Action<Req> handler) => _raw[path] = handler;

        public void Start()
        {
            _listener.Start();
            Task.Run(Loop);
        }

        public void Stop()
        {
            Sse.CloseAll();
            _listener.Stop();
        }

        private async Task Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync().ConfigureAwait(false); }
                catch { return; }
                _ = Task.Run(() => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath;
            ctx.Response.KeepAlive = false;   // 答完即关连接：客户端不会复用已被监听端丢掉的空闲连接
            Req req = null;
            try
            {
                req = new Req(this, ctx);
                if (_raw.TryGetValue(path, out var raw)) { raw(req); return; }
                if (ctx.Request.HttpMethod == "GET" && ServeFile(ctx, path)) return;
                if (!_api.TryGetValue(path, out var handler)) throw new ApiError("接口不存在：" + path, 404);
                if (path != "/app/token") Auth.CheckApp(req);
                WriteJson(ctx.Response, new Dictionary<string, object> { { "code", 0 }, { "msg", "" }, { "data", handler(req) } });
            }
            catch (ApiError e)
            {
                WriteJson(ctx.Response, new Dictionary<string, object> { { "code", e.Code }, { "msg", e.Message }, { "data", null } });
            }
            catch (Exception e)
            {
                Console.WriteLine("[stub] " + path + " 出错：" + e);
                try { ctx.Response.StatusCode = 500; WriteJson(ctx.Response, new Dictionary<string, object> { { "code", 500 }, { "msg", "服务器错误" } }); }
                catch { }
            }
        }

        // 图片地址：Store.Files 里的文件，支持 If-Modified-Since → 304
        private bool ServeFile(HttpListenerContext ctx, string path)
        {
            var file = Store.GetFile(Uri.UnescapeDataString(path));
            if (file == null) return false;
            var resp = ctx.Response;
            var since = ctx.Request.Headers["If-Modified-Since"];
            if (since != null && DateTime.TryParse(since, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var dt)
                && file.Modified <= dt.ToUniversalTime())
            {
                resp.StatusCode = 304;
                resp.Close();
                return true;
            }
            resp.ContentType = file.Type;
            resp.Headers["Last-Modified"] = file.Modified.ToString("R");
            resp.ContentLength64 = file.Bytes.Length;
            resp.OutputStream.Write(file.Bytes, 0, file.Bytes.Length);
            resp.Close();
            return true;
        }

        public static void WriteJson(HttpListenerResponse resp, object value)
        {
            var bytes = Encoding.UTF8.GetBytes(Json.Stringify(value));
            resp.ContentType = "application/json; charset=utf-8";
            resp.ContentLength64 = bytes.Length;
            resp.OutputStream.Write(bytes, 0, bytes.Length);
            resp.Close();
        }
    }

    /// <summary>一次请求：查询串、JSON 或表单请求体合并成 Body。</summary>
    public class Req
    {
        public readonly StubServer Server;
        public readonly HttpListenerContext Ctx;
        public readonly Dictionary<string, object> Body = new Dictionary<string, object>();

        public Req(StubServer server, HttpListenerContext ctx)
        {
            Server = server;
            Ctx = ctx;
            foreach (string k in ctx.Request.QueryString.AllKeys.Where(k => k != null))
                Body[k] = ctx.Request.QueryString[k];
            if (!ctx.Request.HasEntityBody) return;
            var type = ctx.Request.ContentType ?? "";
            if (type.StartsWith("multipart/")) return;   // 上传接口自己读流
            string text;
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
            if (Json.Parse(text) is Dictionary<string, object> json)
                foreach (var kv in json) Body[kv.Key] = kv.Value;
        }

        public string Header(string name) => Ctx.Request.Headers[name] ?? "";
        public string Str(string key) => Jx.Str(Body, key, "").Trim();
        public int Int(string key, int def = 0) => Jx.Int(Body, key, def);
        public double Dbl(string key) => Jx.Dbl(Body, key, 0);

        /// <summary>按 page、perPage 分页：{list, pageCount}。</summary>
        public object Page(IEnumerable<Dictionary<string, object>> rows)
        {
            var all = rows.ToList();
            int per = Math.Max(1, Int("perPage", 10)), page = Math.Max(1, Int("page", 1));
            return new Dictionary<string, object>
            {
                { "list", all.Skip((page - 1) * per).Take(per).ToList() },
                { "pageCount", Math.Max(1, (all.Count + per - 1) / per) },
                { "total", all.Count }
            };
        }

        /// <summary>必填字段，空则报错。</summary>
        public string Need(string key, string label)
        {
            var v = Str(key);
            if (v.Length == 0) throw new ApiError("请填写" + label);
            return v;
        }

        /// <summary>当前登录用户；无有效 token 时报 401。</summary>
        public Dictionary<string, object> User => Server.Auth.UserOf(Header("token")) ?? throw new ApiError("请先登录", 401);
    }
}
