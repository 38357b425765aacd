// 平台后端的替身（stand-in）：内存数据，启动时从随程序发布的 seed.json 载入。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Brimetra.Core;

namespace Brimetra.Stub
{
    public class StubFile
    {
        public byte[] Bytes;
        public string Type;
        public DateTime Modified;
    }

    public class Store
    {
        public readonly object Gate = new object();
        public List<Dictionary<string, object>> Users;
        public List<Dictionary<string, object>> Places;
        public List<Dictionary<string, object>> Sellers;
        public List<Dictionary<string, object>> Employees;
        public List<string> Apps;
        public Dictionary<string, List<Dictionary<string, object>>> Listings;   // carpooling / operation / cabin / house
        public List<Dictionary<string, object>> Packages;
        public List<Dictionary<string, object>> Orders;
        public List<Dictionary<string, object>> Transactions;
        public List<Dictionary<string, object>> Withdrawals;
        public List<Dictionary<string, object>> Trusts;
        public List<Dictionary<string, object>> Conversations = new List<Dictionary<string, object>>();
        public List<Dictionary<string, object>> Messages = new List<Dictionary<string, object>>();
        private readonly Dictionary<string, StubFile> _files = new Dictionary<string, StubFile>();

        public static Store Load()
        {
            var asm = Assembly.GetExecutingAssembly();
            var name = asm.GetManifestResourceNames().First(n => n.EndsWith("seed.json"));
            Dictionary<string, object> seed;
            using (var reader = new StreamReader(asm.GetManifestResourceStream(name), Encoding.UTF8))
                seed = Jx.Map(Json.Parse(reader.ReadToEnd()));
            var s = new Store
            {
                Users = Maps(seed, "users"),
                Places = Maps(seed, "places"),
                Sellers = Maps(seed, "sellers"),
                Employees = Maps(seed, "employees"),
                Apps = Jx.GetList(seed, "apps").Select(x => Jx.ToStr(x)).ToList(),
                Listings = new[] { "carpooling", "operation", "cabin", "house" }.ToDictionary(k => k, k => Maps(Jx.Get(seed, "listings"), k)),
                Packages = Maps(seed, "packages"),
                Orders = Maps(seed, "orders"),
                Transactions = Maps(seed, "transactions"),
                Withdrawals = Maps(seed, "withdrawals"),
                Trusts = Maps(seed, "trusts"),
            };
            s.PutFile("/villa/app-config.json", Encoding.UTF8.GetBytes(Json.Stringify(Jx.Get(seed, "appConfig"))), "application/json");
            var rel = Jx.GetMap(seed, "release");
            s.PublishRelease(Jx.Str(rel, "version"), Jx.Str(rel, "notes"), Encoding.UTF8.GetBytes(Jx.Str(rel, "setup")));
            return s;
        }

        private static List<Dictionary<string, object>> Maps(object seed, string key) =>
            Jx.GetList(seed, key).Select(Jx.Map).Where(m => m != null).ToList();

        public StubFile GetFile(string path)
        {
            lock (Gate) return _files.TryGetValue(path, out var f) ? f : null;
        }

        /// <summary>放一个图片地址可取的文件；修改时间取整到秒（与 HTTP 日期一致）。</summary>
        public void PutFile(string path, byte[] bytes, string type)
        {
            var now = DateTime.UtcNow;
            lock (Gate) _files[path] = new StubFile { Bytes = bytes, Type = type, Modified = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond)) };
        }

        public void RemoveFile(string path)
        {
            lock (Gate) _files.Remove(path);
        }

        public static int NextId(List<Dictionary<string, object>> list) => list.Count == 0 ? 1 : list.Max(x => Jx.Int(x, "id")) + 1;

        /// <summary>发布一个 Windows 端版本：安装包 + latest.json（sha256 按安装包实算）。</summary>
        public void PublishRelease(string version, string notes, byte[] setup)
        {
            string file = "setup/qijiapo-" + version + "-setup.exe";
            PutFile("/workbench/win/" + file, setup, "application/octet-stream");
            string sha;
            using (var h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(setup)).Replace("-", "").ToLowerInvariant();
            var manifest = new Dictionary<string, object>
            {
                { "version", version }, { "notes", notes }, { "forceUpdate", false },
                { "setup", new Dictionary<string, object> { { "url", file }, { "sha256", sha } } }
            };
            PutFile("/workbench/win/latest.json", Encoding.UTF8.GetBytes(Json.Stringify(manifest)), "application/json");
        }

        public Dictionary<string, object> UserById(int id)
        {
            lock (Gate) return Users.FirstOrDefault(u => Jx.Int(u, "id") == id);
        }
    }
}
