/*
 * Builds the app's configuration from a JSON default embedded in the assembly, overlaid with the
 * remote document last saved in LocalStore, and caches the merged map in _config under Gate. Init
 * starts one background DoLoadAsync per process. That method sends a conditional GET, and when the
 * body's signature differs from the stored one it saves the map, the signature and Last-Modified,
 * then clears _config. A download therefore takes effect only at the next Get, and maps already
 * handed out are not changed. Public accessors all read through Get and mostly fall back to fixed
 * values when an entry is missing or empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;

namespace Brimetra.Core
{
    // 远程配置：启动后台拉「App配置表」(villa/app-config.json)，缓存到本地；下次启动即用（stale-while-revalidate）。
    // 指纹(sig)+Last-Modified 校验，内容没变就跳过写盘/通知。
    public static class RemoteConfig
    {
        /// <summary>
        /// Guards _config and _loading; DoLoadAsync also takes this lock when it clears the cache
        /// from a background thread.
        /// </summary>
        private static readonly object Gate = new object();

        // 允许被远程配置整份覆盖的「商业模式」业务键（与 bizTypes.config 对齐）
        private static readonly string[] BizConfigKeys = { "individualAllowed", "manageLabel", "noSellerDesc" };

        /// <summary>
        /// LocalStore keys for the saved remote map, its signature and the Last-Modified value in
        /// RFC 1123 ("R") form.
        /// </summary>
        private const string BlobKey = "remoteConfig";
        private const string SigKey = "remoteConfig.sig";
        private const string LmKey = "remoteConfig.lm";

        /// <summary>
        /// Null means not built yet, or invalidated by a changed download.
        /// </summary>
        private static Dictionary<string, object> _config;   // 进程内缓存
        /// <summary>
        /// Never reset, so Init starts at most one load per process, even when that load fails.
        /// </summary>
        private static Task _loading;

        // 读取当前配置 = 内置默认 ⊕ 上次已应用的远程配置
        public static Dictionary<string, object> Get()
        {
            lock (Gate)
            {
                if (_config != null)
                    return _config;
                // Deep copy through a JSON round-trip so the overlay writes into a separate tree.
                var cfg = CloneMap(Default());
                var applied = Applied();
                // With no saved remote map, the result is just the built-in default.
                if (applied != null && applied.Count > 0)
                    Overlay(cfg, applied);
                _config = cfg;
                return _config;
            }
        }

        // 启动时拉取并更新缓存（不阻塞当前界面）
        public static void Init()
        {
            lock (Gate)
            {
                if (_loading != null)
                    return;
                // Not awaited here; DoLoadAsync catches its own exceptions, so the stored task
                // completes without faulting.
                _loading = DoLoadAsync();
            }
        }

        private static async Task DoLoadAsync()
        {
            try
            {
                var url = Env.ImgBase + "/villa/app-config.json";
                using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    // Only a stored, parseable date adds If-Modified-Since; on a first run the GET
                    // is unconditional.
                    var lmStr = LocalStore.GetStr(LmKey, "");
                    DateTimeOffset dt;
                    if (!string.IsNullOrEmpty(lmStr) && DateTimeOffset.TryParse(lmStr, out dt))
                        req.Headers.IfModifiedSince = dt;

                    using (var resp = await Http.Api.SendAsync(req).ConfigureAwait(false))
                    {
                        // Both 304 and any non-success status leave the stored config and cache
                        // untouched.
                        if (resp.StatusCode == System.Net.HttpStatusCode.NotModified)
                            return;
                        if (!resp.IsSuccessStatusCode)
                            return;
                        var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // A body that is not a JSON object yields null and is dropped; a parse
                        // exception goes to the catch below.
                        var map = Jx.Map(Json.Parse(text));
                        if (map == null)
                            return;
                        // A 200 with an identical body has the same signature, so nothing is
                        // written and the cache is not invalidated.
                        if (Sig(text) != LocalStore.GetStr(SigKey, ""))
                        {
                            LocalStore.Set(BlobKey, map);
                            LocalStore.Set(SigKey, Sig(text));
                            // If the response has no Last-Modified, the previously stored value
                            // stays and is sent again next time.
                            var lm = resp.Content.Headers.LastModified;
                            if (lm.HasValue)
                                LocalStore.Set(LmKey, lm.Value.ToString("R"));
                            // Because this happens under Gate, a concurrent Get either returns the
                            // old map or rebuilds with the new blob.
                            lock (Gate)
                                _config = null;   // 让下次 Get() 重新叠加
                            Log.Info("远程配置已更新（指纹 " + Sig(text) + "）");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Network, parse and storage failures all end here; whatever was applied before
                // stays in effect.
                Log.Warn("加载远程配置失败，使用本地：" + e.Message);
            }
        }

        private static Dictionary<string, object> Applied()
        {
            // A failed read counts as having no remote config.
            try { return LocalStore.GetMap(BlobKey); }
            catch { return null; }
        }

        // 指纹：用 FNV-1a 64 位（确定且够用）
        private static string Sig(string text)
        {
            // Each UTF-8 byte is XORed into h, then h is multiplied by the prime with 64-bit
            // wraparound; "x16" yields 16 zero-padded lowercase hex digits, so equal texts always
            // give equal signatures.
            ulong h = 14695981039346656037UL;
            foreach (var b in System.Text.Encoding.UTF8.GetBytes(text))
            {
                h ^= b;
                h *= 1099511628211UL;
            }
            return h.ToString("x16");
        }

        // 把已下发的内容叠加到内置默认之上（独立可选项；没下发的项自动沿用内置默认）
        private static void Overlay(Dictionary<string, object> b, Dictionary<string, object> r)
        {
            // A top-level key replaces the default value wholesale; for example, a remote
            // houseTypes list replaces the whole default list, while keys absent remotely keep
            // their defaults.
            CopyTop(b, r, "version");
            CopyTop(b, r, "appTitles");
            CopyTop(b, r, "houseTypes");
            CopyTop(b, r, "rentWays");
            CopyTop(b, r, "ownerTypes");
            CopyTop(b, r, "ranges");
            // A nested key replaces only that one child, so the sibling entries in the default
            // parent survive.
            CopySub(b, r, "search", "defaultLevel");
            CopySub(b, r, "pagination", "perPage");
            CopySub(b, r, "rentTypes", "order");
            CopySub(b, r, "rentTypes", "labels");
            CopySub(b, r, "facilities", "options");
            CopySub(b, r, "services", "options");
            CopySub(b, r, "bizTypes", "order");
            CopySub(b, r, "bizTypes", "labels");
            CopyBizConfig(b, r); // 商业模式业务开关（按允许键逐项下发）
        }

        private static void CopyTop(Dictionary<string, object> b, Dictionary<string, object> r, string key)
        {
            if (r.ContainsKey(key))
                b[key] = r[key];
        }

        private static void CopySub(Dictionary<string, object> b, Dictionary<string, object> r, string parent, string child)
        {
            // Nothing changes when the remote parent is not a map or lacks the child.
            var sub = Jx.Map(Jx.Get(r, parent));
            if (sub == null || !sub.ContainsKey(child))
                return;
            EnsureMap(b, parent)[child] = sub[child];
        }

        private static void CopyBizConfig(Dictionary<string, object> b, Dictionary<string, object> r)
        {
            // Each map entry of the remote bizTypes.config is merged key by key into the default
            // entry of the same name, which is created if missing; non-map entries are skipped.
            var rConfig = Jx.GetMap(Jx.Get(r, "bizTypes"), "config");
            if (rConfig == null)
                return;
            var bConfig = EnsureMap(EnsureMap(b, "bizTypes"), "config");
            foreach (var kv in rConfig)
            {
                var item = Jx.Map(kv.Value);
                if (item == null)
                    continue;
                var target = EnsureMap(bConfig, kv.Key);
                foreach (var k in BizConfigKeys)
                {
                    if (item.ContainsKey(k))
                        target[k] = item[k];
                }
            }
        }

        /// <summary>
        /// Returns the existing child map; a missing or non-map value is replaced by a new empty
        /// map stored in b, so later writes land inside the tree.
        /// </summary>
        private static Dictionary<string, object> EnsureMap(Dictionary<string, object> b, string key)
        {
            Dictionary<string, object> m = null;
            if (b.ContainsKey(key))
                m = b[key] as Dictionary<string, object>;
            if (m == null)
            {
                m = new Dictionary<string, object>();
                b[key] = m;
            }
            return m;
        }

        // ---------- 下方都走归一化后的配置 ----------
        public static List<object> Menu => Jx.GetList(Get(), "menu");

        public static List<object> NavSection(string key) =>
            Jx.GetList(Jx.Get(Get(), "nav"), key);

        /// <summary>
        /// Fixed titles, not read from config; an unknown key gives an empty string.
        /// </summary>
        public static string NavGroupTitle(string key)
        {
            switch (key)
            {
                case "individual":
                    return "全部分类";
                case "seller":
                    return "卖家中心";
                case "account":
                    return "我的";
                default:
                    return "";
            }
        }

        public static List<string> Titles
        {
            get
            {
                // Keeps non-empty strings only; when neither remote nor default supplies any, the
                // three built-in titles are used.
                var t = Jx.GetList(Get(), "appTitles").Select(x => Convert.ToString(x)).Where(s => !string.IsNullOrEmpty(s)).ToList();
                if (t.Count == 0)
                    t.AddRange(new[] { "诗酒田园 · 换城避暑", "蜀道栖居 · 诗酒慢游", "古蜀道24铺 · 罐儿铺" });
                return t;
            }
        }
        public static string AppTitle { get { var t = Titles; return t.Count > 0 ? t[0] : AppConst.AppName; } }
        public static List<object> Ranges => Jx.GetList(Get(), "ranges");
        /// <summary>
        /// Compares each item's "tab" string; items without one match only an empty tab.
        /// </summary>
        public static List<object> MenuByTab(string tab) => Menu.Where(it => Jx.Str(it, "tab", "") == tab).ToList();
        /// <summary>
        /// Returns the first item whose key matches, or null if none does.
        /// </summary>
        public static object MenuItem(string key) => Menu.FirstOrDefault(it => Jx.Str(it, "key", "") == key);
        public static List<object> MenuViews(string key)
        {
            var item = MenuItem(key);
            return item == null ? new List<object>() : Jx.GetList(item, "views");
        }
        public static List<string> HouseTypes
        {
            get
            {
                var t = Jx.GetList(Get(), "houseTypes").Select(x => Convert.ToString(x)).Where(s => !string.IsNullOrEmpty(s)).ToList();
                // Same filtering as Titles, with a built-in list when the result is empty.
                return t.Count > 0 ? t : new List<string> { "独栋别墅", "精品民宿", "农家小院" };
            }
        }
        public static List<string> RentWays
        {
            get
            {
                var t = Jx.GetList(Get(), "rentWays").Select(x => Convert.ToString(x)).Where(s => !string.IsNullOrEmpty(s)).ToList();
                return t.Count > 0 ? t : new List<string> { "整套", "单间", "床位" };
            }
        }
        public static List<string> OwnerTypes
        {
            get
            {
                var t = Jx.GetList(Get(), "ownerTypes").Select(x => Convert.ToString(x)).Where(s => !string.IsNullOrEmpty(s)).ToList();
                return t.Count > 0 ? t : new List<string> { "自营", "专业" };
            }
        }
        /// <summary>
        /// Unlike the lists above, there is no fallback; this is empty when config has no options.
        /// </summary>
        public static List<string> FacilityOptions =>
            StrList(Jx.GetList(Jx.Get(Get(), "facilities"), "options"));
        public static List<string> ServiceOptions =>
            StrList(Jx.GetList(Jx.Get(Get(), "services"), "options"));

        private static List<string> StrList(List<object> raw) =>
            raw.Select(x => Convert.ToString(x)).Where(s => !string.IsNullOrEmpty(s)).ToList();

        // 商业模式（数据模型与分类是通用的→全部走配置）
        public static List<string> BizTypeOrder
        {
            get
            {
                var t = Jx.GetList(Jx.Get(Get(), "bizTypes"), "order").Select(x => Convert.ToString(x)).Where(s => !string.IsNullOrEmpty(s)).ToList();
                return t.Count > 0 ? t : new List<string> { "Villa", "Trip", "Attraction" };
            }
        }

        public static string BizTypeLabel(string biz)
        {
            // Falls back to the raw key; for example, BizTypeLabel("Trip") returns "Trip" when no
            // label exists for it.
            var labels = Jx.GetMap(Jx.Get(Get(), "bizTypes"), "labels");
            if (labels != null)
            {
                var v = labels.ContainsKey(biz) ? labels[biz] : null;
                if (v != null)
                    return Convert.ToString(v);
            }
            return biz;
        }

        // 某「商业类型」的业务开关（能否个人 / 管理台标签 / 无资格文案），按类型各异
        public static Dictionary<string, object> BizTypeConfig(string biz)
        {
            var cfg = Jx.GetMap(Jx.Get(Get(), "bizTypes"), "config");
            if (cfg != null)
            {
                // Returns the map inside the cached config itself; a missing or non-map entry
                // yields a new empty map.
                var item = (cfg.ContainsKey(biz) ? cfg[biz] : null) as Dictionary<string, object>;
                if (item != null)
                    return item;
            }
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// False when the key is absent.
        /// </summary>
        public static bool IndividualAllowed(string biz) => Jx.Bool(BizTypeConfig(biz), "individualAllowed", false);

        public static string ManageLabel(string biz)
        {
            var m = Jx.Str(BizTypeConfig(biz), "manageLabel", "");
            // An empty or missing manageLabel falls back to BizTypeLabel, and so possibly to the
            // key itself.
            return string.IsNullOrEmpty(m) ? BizTypeLabel(biz) : m;
        }
        /// <summary>
        /// A missing, zero or negative perPage gives 12; 20 gives 20.
        /// </summary>
        public static int PerPage { get { var n = Jx.Int(Jx.Get(Get(), "pagination"), "perPage", 0); return n <= 0 ? 12 : n; } }
        /// <summary>
        /// Clamped to 1..3: missing gives 2, 0 gives 1, and 5 gives 3.
        /// </summary>
        public static int DefaultSearchLevel { get { var n = Jx.Int(Jx.Get(Get(), "search"), "defaultLevel", 2); return n < 1 ? 1 : (n > 3 ? 3 : n); } }

        public static List<string> RentTypeOrder
        {
            get
            {
                var t = Jx.GetList(Jx.Get(Get(), "rentTypes"), "order").Select(x => Convert.ToString(x)).Where(s => !string.IsNullOrEmpty(s)).ToList();
                return t.Count > 0 ? t : new List<string> { "day", "week", "month", "year", "3year", "5year", "10year" };
            }
        }
        public static Dictionary<string, string> RentTypeLabels
        {
            get
            {
                // Values go through Convert.ToString; if no labels are configured, only four
                // labels exist, so order entries such as "3year" have no fallback label.
                var src = Jx.GetMap(Jx.Get(Get(), "rentTypes"), "labels");
                var r = new Dictionary<string, string>();
                if (src != null)
                    foreach (var kv in src)
                        r[kv.Key] = Convert.ToString(kv.Value);
                if (r.Count == 0)
                {
                    r["day"] = "日租";
                    r["week"] = "周租";
                    r["month"] = "月租";
                    r["year"] = "年租";
                }
                return r;
            }
        }

        // 读内置默认
        private static Dictionary<string, object> Default()
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                // Uses the first manifest resource whose name ends with default-config.json,
                // compared case-insensitively; if there is none, the default is empty and only
                // remote values apply.
                var name = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("default-config.json", StringComparison.OrdinalIgnoreCase));
                if (name == null)
                    return new Dictionary<string, object>();
                using (var s = asm.GetManifestResourceStream(name))
                using (var reader = new System.IO.StreamReader(s))
                    return Jx.Map(Json.Parse(reader.ReadToEnd())) ?? new Dictionary<string, object>();
            }
            catch (Exception e)
            {
                Log.Error("读取内置配置失败", e);
                return new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// If the round-trip does not yield a dictionary, an empty map is used.
        /// </summary>
        private static Dictionary<string, object> CloneMap(Dictionary<string, object> src) =>
            Json.Parse(Json.Stringify(src)) as Dictionary<string, object> ?? new Dictionary<string, object>();
    }
}
