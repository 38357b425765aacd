using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Brimetra.Core;

namespace Brimetra.App
{
    /// <summary>列表/详情数据整理：接口行 → 卡片用的字段（title、cover、locText、priceText、disText…）。</summary>
    public static class ListMappers
    {
        private static readonly string[] VideoExt = { ".mp4", ".mov", ".avi", ".wmv", ".mkv", ".webm", ".m4v" };

        /// <summary>JSON 文本或列表 → 列表；其它 → 空列表。</summary>
        public static List<object> ParseList(object raw)
        {
            if (raw is string s) raw = Json.Parse(s);
            // Strings and dictionaries are both IEnumerable, so they are excluded. A JSON object
            // or scalar gives an empty list, not its characters or entries.
            if (raw is IEnumerable e && !(raw is string) && !(raw is IDictionary)) return e.Cast<object>().ToList();
            return new List<object>();
        }

        /// <summary>媒体项（地址字符串或 {url,type}）是否视频。</summary>
        public static bool IsVideo(object item)
        {
            if (Jx.Str(item, "type") == "video") return true;
            var url = item as string ?? Jx.Str(item, "url");
            // This is a suffix match only, so "a.mp4?x=1" is not treated as a video.
            return VideoExt.Any(x => url.EndsWith(x, StringComparison.OrdinalIgnoreCase));
        }

        private static string Cover(object raw)
        {
            var first = ParseList(Jx.Get(raw, "images")).FirstOrDefault(x => !IsVideo(x));
            // When the first item is a map, the row's cover is passed as the fallback for its url.
            return ImageUtil.BuildImageUrl(first as string ?? Jx.Str(first, "url", Jx.Str(raw, "cover")));
        }

        /// <summary>
        /// The parts are joined with no separator.
        /// </summary>
        private static string Region(object raw, params string[] keys) =>
            string.Concat(keys.Select(k => Jx.Str(raw, k)));

        public static Func<object, Dictionary<string, object>> FieldMapper(string fieldset)
        {
            if (fieldset == "house") return MapHouse;
            return raw =>
            {
                // The row is copied so the caller's map is not modified. Fieldsets other than
                // carpool and cabin get only the cover.
                var m = new Dictionary<string, object>(Jx.Map(raw) ?? new Dictionary<string, object>());
                m["cover"] = Cover(raw);
                if (fieldset == "carpool")
                {
                    // The raw outlay text is shown as it is, and only when its numeric value is
                    // positive.
                    m["priceText"] = Jx.Dbl(raw, "outlay") > 0 ? "¥" + Jx.Str(raw, "outlay") + "/人" : "";
                    m["disText"] = "出发 " + Jx.Str(raw, "date") + " · " + Jx.Int(raw, "exist") + "/" + Jx.Int(raw, "provide") + " 座";
                }
                else if (fieldset == "cabin")
                {
                    m["locText"] = Region(raw, "province", "city", "district");
                    m["disText"] = Jx.Str(raw, "name");
                }
                return m;
            };
        }

        /// <summary>房屋行 → 卡片字段；价格取已设置租期里最低的一档并带上名称。</summary>
        public static Dictionary<string, object> MapHouse(object raw)
        {
            // The price can arrive as a JSON string or as an object.
            var price = Jx.Map(Jx.Get(raw, "price") is string s ? Json.Parse(s) : Jx.Get(raw, "price"));
            var labels = RemoteConfig.RentTypeLabels;
            // Only rent types with a positive price count, and the cheapest wins. OrderBy is
            // stable, so equal prices keep RentTypeOrder order. For example, {month 3000, day 200}
            // gives day.
            var best = RemoteConfig.RentTypeOrder.Where(k => Jx.Dbl(price, k) > 0).OrderBy(k => Jx.Dbl(price, k)).FirstOrDefault();
            var m = new Dictionary<string, object>
            {
                { "id", Jx.Int(raw, "id") },
                { "title", Jx.Str(raw, "title") },
                { "cover", Cover(raw) },
                { "priceText", best == null ? "" : "¥" + Jx.Str(price, best) + " / " + (labels.TryGetValue(best, out var l) ? l : best) },
                { "typeText", string.Join(" · ", new[] { Jx.Str(raw, "house_type", Jx.Str(raw, "houseType")), Jx.Str(raw, "rent_way", Jx.Str(raw, "rentWay")) }.Where(x => x != "")) },
                { "locText", Location(raw) },
                { "status", Jx.Int(raw, "status") },
            };
            if (Jx.Str(raw, "distance") != "") m["disText"] = Jx.Str(raw, "distance");   // 没有距离就不给，详情显示“未知”
            return m;
        }

        /// <summary>省市区 + 详细地址；地图选点的地址已带省市区时，只补它前面缺的那几级。</summary>
        private static string Location(object raw)
        {
            var parts = new[] { "province", "city", "district" }.Select(k => Jx.Str(raw, k)).ToList();
            string addr = Jx.Str(raw, "address");
            int i = parts.FindIndex(x => x != "" && addr.StartsWith(x));
            // If the address already starts with a region part, only the parts before it are
            // prefixed. For example, parts A, B, C and address "BC road" give "A" + "BC road".
            // Empty parts never match.
            return string.Concat(i < 0 ? parts : parts.Take(i)) + addr;
        }
    }
}
