// 平台后端的替身（stand-in）：地图服务商拿不到，用 seed.json 里的小地名表做检索、逆地理（最近点）与 IP 定位。
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Brimetra.Core;

namespace Brimetra.Stub
{
    public static class MapApi
    {
        public static void Register(StubServer s)
        {
            var store = s.Store;
            s.Api("/map/search", r =>
            {
                var kw = r.Need("keyword", "关键词");
                var city = r.Str("city");
                var hits = store.Places.Where(p => (Jx.Str(p, "name") + Full(p)).Contains(kw)
                    && (city == "" || city == "全国" || Full(p).Contains(city)));
                return new Dictionary<string, object> { { "data", hits.Select(p => new Dictionary<string, object> {
                    { "title", Jx.Str(p, "name") }, { "address", Full(p) }, { "location", Loc(p) } }).ToList() } };
            });
            s.Api("/map/geocode", r =>
            {
                var p = Nearest(store, r.Dbl("lng"), r.Dbl("lat"));
                return new Dictionary<string, object> { { "result", new Dictionary<string, object> {
                    { "address", Full(p) },
                    { "formatted_addresses", new Dictionary<string, object> { { "recommend", Full(p) + Jx.Str(p, "name") } } },
                    { "address_component", Region(p) },
                    { "address_reference", new Dictionary<string, object> { { "road", new Dictionary<string, object> { { "title", Jx.Str(p, "road") } } } } },
                    { "location", Loc(p) } } } };
            });
            s.Raw("/map/tile", r =>
            {
                if (!s.Auth.AppOk(r.Header("X-App-Id"), r.Header("X-App-Token"))) { r.Ctx.Response.StatusCode = 403; r.Ctx.Response.Close(); return; }
                Tile(r, store);
            });
            s.Api("/map/ip", r =>
            {
                // 按来源 IP 前缀查地名表里的 ip 字段，查不到用第一个地点
                var ip = r.Ctx.Request.RemoteEndPoint?.Address.ToString() ?? "";
                var p = store.Places.FirstOrDefault(x => Jx.Str(x, "ip") != "" && ip.StartsWith(Jx.Str(x, "ip"))) ?? store.Places[0];
                return new Dictionary<string, object> { { "ip", ip }, { "location", Loc(p) }, { "ad_info", Region(p) } };
            });
        }

        // 瓦片渲染拿不到：底图（vec_w）画底色与网格，注记（cva_w）在透明底上写出落在本瓦片里的地名
        private static void Tile(Req r, Store store)
        {
            int x = r.Int("x"), y = r.Int("y"), z = r.Int("z");
            bool labels = r.Str("type") == "cva_w";
            byte[] png;
            using (var bmp = new Bitmap(256, 256))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(labels ? Color.Transparent : Color.FromArgb(242, 239, 233));
                    if (!labels)
                        using (var pen = new Pen(Color.FromArgb(214, 208, 196)))
                            for (int i = 0; i <= 256; i += 64) { g.DrawLine(pen, i, 0, i, 256); g.DrawLine(pen, 0, i, 256, i); }
                    using (var font = new Font(FontFamily.GenericSansSerif, 10f))
                        foreach (var p in store.Places)
                        {
                            double n = 256.0 * (1 << z), lat = Jx.Dbl(p, "lat") * Math.PI / 180;
                            double px = (Jx.Dbl(p, "lng") + 180) / 360 * n - x * 256;
                            double py = (1 - Math.Log(Math.Tan(lat) + 1 / Math.Cos(lat)) / Math.PI) / 2 * n - y * 256;
                            if (px < 0 || px >= 256 || py < 0 || py >= 256) continue;
                            if (labels) g.DrawString(Jx.Str(p, "name"), font, Brushes.DarkSlateGray, (float)px + 6, (float)py - 8);
                            else g.FillEllipse(Brushes.IndianRed, (float)px - 4, (float)py - 4, 8, 8);
                        }
                }
                using (var ms = new MemoryStream()) { bmp.Save(ms, ImageFormat.Png); png = ms.ToArray(); }
            }
            var resp = r.Ctx.Response;
            resp.ContentType = "image/png";
            resp.ContentLength64 = png.Length;
            resp.OutputStream.Write(png, 0, png.Length);
            resp.Close();
        }

        private static string Full(Dictionary<string, object> p) =>
            Jx.Str(p, "province") + Jx.Str(p, "city") + Jx.Str(p, "district") + Jx.Str(p, "road") + Jx.Str(p, "address");

        private static Dictionary<string, object> Loc(Dictionary<string, object> p) =>
            new Dictionary<string, object> { { "lng", Jx.Dbl(p, "lng") }, { "lat", Jx.Dbl(p, "lat") } };

        private static Dictionary<string, object> Region(Dictionary<string, object> p) =>
            new Dictionary<string, object> { { "province", Jx.Str(p, "province") }, { "city", Jx.Str(p, "city") }, { "district", Jx.Str(p, "district") } };

        private static Dictionary<string, object> Nearest(Store store, double lng, double lat) =>
            store.Places.OrderBy(p => Distance(lng, lat, Jx.Dbl(p, "lng"), Jx.Dbl(p, "lat"))).First();

        // 球面距离（米）
        private static double Distance(double lng1, double lat1, double lng2, double lat2)
        {
            double r = Math.PI / 180, dLat = (lat2 - lat1) * r, dLng = (lng2 - lng1) * r;
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1 * r) * Math.Cos(lat2 * r) * Math.Sin(dLng / 2) * Math.Sin(dLng / 2);
            return 6371000 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }
    }
}
