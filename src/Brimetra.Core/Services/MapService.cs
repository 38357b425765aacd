/*
 * Wraps the app's /map/search, /map/geocode and /map/ip endpoints, each posted through ApiClient
 * with provider tianditu, and copies the JSON replies into the plain TdtPoi, TdtRegeo and
 * TdtIpLocation classes. A nonzero response code or missing data gives an empty list, an empty
 * TdtRegeo or null instead of an exception. Reverse geocoding also tidies place names: Strip drops
 * a leading 中国, the four municipalities get a city filled in from the province, and ShortAddress
 * removes the province, city and district prefix from the full address.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Brimetra.Core
{
    public class TdtPoi { public string Name = ""; public string Address = ""; public double Lng; public double Lat; }

    public class TdtRegeo
    {
        public string FormattedAddress = "";
        public string Province = "";
        public string City = "";
        public string District = "";
        public string Street = "";
        public string DetailAddress = "";
    }

    public class TdtIpLocation { public double Lng; public double Lat; public string Province = ""; public string City = ""; public string District = ""; }

    /// <summary>地图检索/逆地理/IP 定位（走 app /map/*，provider 为 tianditu）。</summary>
    public static class TdtService
    {
        /// <summary>
        /// Matches one trailing 省, 市, 县 or 区, so "广东省" becomes "广东" and "南山区" becomes "南山".
        /// </summary>
        private static readonly Regex Suffix = new Regex("[省市县区]$");

        public static async Task<List<TdtPoi>> SearchAsync(string keyword, string city = "全国")
        {
            var list = new List<TdtPoi>();
            // An empty keyword returns an empty list without any request; an empty city is sent as
            // 全国.
            if (string.IsNullOrEmpty(keyword)) return list;
            object resp = await ApiClient.PostAsync("/map/search", new Dictionary<string, object> {
                {"keyword", keyword }, {"city", string.IsNullOrEmpty(city) ? "全国" : city }, {"provider", "tianditu" } }).ConfigureAwait(false);
            if (Jx.Int(resp, "code", 0) != 0) return list;
            object data = Jx.Get(resp, "data");
            if (data == null) return list;
            // Results come from data.data. Each entry's name is taken from title, then name, and a
            // missing location gives coordinates 0,0.
            foreach (var it in Jx.GetList(data, "data"))
            {
                var m = Jx.Map(it);
                if (m == null) continue;
                var loc = Jx.Map(Jx.Get(m, "location"));
                list.Add(new TdtPoi {
                    Name = Jx.Str(m, "title", Jx.Str(m, "name", "")),
                    Address = Jx.Str(m, "address", ""),
                    Lng = loc != null ? Jx.Dbl(loc, "lng", 0d) : 0,
                    Lat = loc != null ? Jx.Dbl(loc, "lat", 0d) : 0
                });
            }
            return list;
        }

        /// <summary>逆地理编码 lng/lat → 省市区 + 街道 + 精简可读地址。</summary>
        public static async Task<TdtRegeo> ReverseAsync(double lng, double lat)
        {
            object resp = await ApiClient.PostAsync("/map/geocode", new Dictionary<string, object> {
                {"lng", lng }, {"lat", lat }, {"get_poi", 0 }, {"provider", "tianditu" } }).ConfigureAwait(false);
            var r = new TdtRegeo();
            if (Jx.Int(resp, "code", 0) != 0) return r;
            object data = Jx.Get(resp, "data");
            var result = data != null ? Jx.Map(Jx.Get(data, "result")) : null;
            if (result == null) return r;
            var formatted = Jx.Map(Jx.Get(result, "formatted_addresses"));
            var comp = Jx.Map(Jx.Get(result, "address_component")) ?? new Dictionary<string, object>();
            // Missing component or reference sections become empty maps, so the lookups below
            // return their defaults.
            var reference = Jx.Map(Jx.Get(result, "address_reference")) ?? new Dictionary<string, object>();

            string prov = Strip(Jx.Str(comp, "province", ""));
            string city = Strip(Jx.Str(comp, "city", ""));
            string district = Strip(Jx.Str(comp, "district", ""));
            // 直辖市：city 为空 → 用省名补 "市"
            var directCity = new Dictionary<string, string> { { "北京", "北京市" }, { "天津", "天津市" }, { "上海", "上海市" }, { "重庆", "重庆市" } };
            string provShort = Suffix.Replace(prov, "");
            string fixedCity;
            // Fills an empty city for the four municipalities: province "上海市" or "上海" shortens to
            // "上海" and gives city "上海市".
            if (city.Length == 0 && directCity.TryGetValue(provShort, out fixedCity)) city = fixedCity;

            r.Province = prov;
            r.City = city;
            r.District = district;
            // Prefers formatted_addresses.recommend and falls back to result.address.
            r.FormattedAddress = formatted != null ? Jx.Str(formatted, "recommend", Jx.Str(result, "address", "")) : Jx.Str(result, "address", "");

            var road = Jx.Map(Jx.Get(reference, "road"));
            r.Street = road != null ? Jx.Str(road, "title", "") : "";
            r.DetailAddress = ShortAddress(r.FormattedAddress, prov, city, district, r.Street);
            return r;
        }

        private static string Strip(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Drops a leading 中国 and trims, so "中国广东省" becomes "广东省".
            return s.StartsWith("中国") ? s.Substring(2).Trim() : s.Trim();
        }

        /// <summary>去掉完整地址里的省/市/区行政区前缀，留下街道门牌等详细部分。</summary>
        private static string ShortAddress(string full, string province, string city, string district, string street)
        {
            // Full "北京市海淀区中关村大街" with province "北京市", city "北京市" and district "海淀区" loses "北京市"
            // for the province and nothing for the city, since that prefix is already gone. It
            // then loses "海淀区" and returns "中关村大街". An empty remainder falls back to the street
            // name.
            if (string.IsNullOrEmpty(full)) return street;
            string rest = full;
            foreach (string part in new[] { province, city, district })
            {
                if (string.IsNullOrEmpty(part)) continue;
                bool stripped = false;
                string withoutSuffix = Suffix.Replace(part, "");
                // The full name is tried before the name without its suffix.
                foreach (string candidate in new[] { part, withoutSuffix })
                {
                    if (string.IsNullOrEmpty(candidate)) continue;
                    if (rest.StartsWith(candidate))
                    {
                        rest = rest.Substring(candidate.Length);
                        stripped = true;
                        break;
                    }
                }
                // After any match, one leading 省, 市, 县 or 区 is also removed. This covers a short
                // name: city "深圳" on "深圳市南山区" strips "深圳" and then "市".
                if (stripped) rest = new Regex("^[省市县区]").Replace(rest, "");
            }
            return rest.Length > 0 ? rest : street;
        }

        public static async Task<TdtIpLocation> IpLocateAsync()
        {
            object resp = await ApiClient.PostAsync("/map/ip", new Dictionary<string, object> { { "provider", "tianditu" } }).ConfigureAwait(false);
            // Returns null when the call fails or no location is present; the region fields stay
            // empty when ad_info is missing.
            if (Jx.Int(resp, "code", 0) != 0) return null;
            object data = Jx.Get(resp, "data");
            if (data == null) return null;
            var loc = Jx.Map(Jx.Get(data, "location"));
            if (loc == null) return null;
            var ad = Jx.Map(Jx.Get(data, "ad_info"));
            return new TdtIpLocation
            {
                Lng = Jx.Dbl(loc, "lng", 0d), Lat = Jx.Dbl(loc, "lat", 0d),
                Province = Strip(ad != null ? Jx.Str(ad, "province", "") : ""),
                City = Strip(ad != null ? Jx.Str(ad, "city", "") : ""),
                District = Strip(ad != null ? Jx.Str(ad, "district", "") : "")
            };
        }
    }
}
