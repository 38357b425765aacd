using System;

namespace Brimetra.App
{
    /// <summary>坐标换算：GCJ-02 ⇄ WGS-84，Web 墨卡托世界像素（256 像素瓦片），瓦片地址。</summary>
    public static class Geo
    {
        public struct Pt
        {
            public double Lat, Lng;
            public Pt(double lat, double lng) { Lat = lat; Lng = lng; }
        }

        private const double A = 6378245.0;
        private const double Ee = 0.00669342162296594323;

        public static Pt Wgs84ToGcj02(double lat, double lng)
        {
            if (OutOfChina(lat, lng)) return new Pt(lat, lng);
            var d = Delta(lat, lng);
            return new Pt(lat + d.Lat, lng + d.Lng);
        }

        /// <summary>GCJ-02 → WGS-84：迭代求逆，误差在厘米级。</summary>
        public static Pt Gcj02ToWgs84(double lat, double lng)
        {
            if (OutOfChina(lat, lng)) return new Pt(lat, lng);
            double wLat = lat, wLng = lng;
            // Fixed-point inversion: each pass moves the guess back by how far its forward
            // transform lands from the target. The box check above tests the GCJ-02 input, not the
            // result.
            for (int i = 0; i < 5; i++)
            {
                var g = Wgs84ToGcj02(wLat, wLng);
                wLat -= g.Lat - lat;
                wLng -= g.Lng - lng;
            }
            return new Pt(wLat, wLng);
        }

        /// <summary>
        /// A rough latitude/longitude box in degrees. Points outside it get no offset in either
        /// direction.
        /// </summary>
        private static bool OutOfChina(double lat, double lng) => lng < 72.004 || lng > 137.8347 || lat < 0.8293 || lat > 55.8271;

        private static Pt Delta(double lat, double lng)
        {
            // Both polynomials take their arguments as offsets from 105°E, 35°N.
            double dLat = TransformLat(lng - 105.0, lat - 35.0);
            double dLng = TransformLng(lng - 105.0, lat - 35.0);
            double radLat = lat / 180.0 * Math.PI;
            double magic = Math.Sin(radLat);
            magic = 1 - Ee * magic * magic;
            double sqrtMagic = Math.Sqrt(magic);
            // These divisors turn the polynomial offsets into degrees. Latitude uses the meridian
            // radius at this latitude and longitude uses the parallel radius.
            dLat = dLat * 180.0 / (A * (1 - Ee) / (magic * sqrtMagic) * Math.PI);
            dLng = dLng * 180.0 / (A / sqrtMagic * Math.Cos(radLat) * Math.PI);
            return new Pt(dLat, dLng);
        }

        private static double TransformLat(double x, double y)
        {
            double r = -100.0 + 2.0 * x + 3.0 * y + 0.2 * y * y + 0.1 * x * y + 0.2 * Math.Sqrt(Math.Abs(x));
            r += (20.0 * Math.Sin(6.0 * x * Math.PI) + 20.0 * Math.Sin(2.0 * x * Math.PI)) * 2.0 / 3.0;
            r += (20.0 * Math.Sin(y * Math.PI) + 40.0 * Math.Sin(y / 3.0 * Math.PI)) * 2.0 / 3.0;
            r += (160.0 * Math.Sin(y / 12.0 * Math.PI) + 320 * Math.Sin(y * Math.PI / 30.0)) * 2.0 / 3.0;
            return r;
        }

        private static double TransformLng(double x, double y)
        {
            double r = 300.0 + x + 2.0 * y + 0.1 * x * x + 0.1 * x * y + 0.1 * Math.Sqrt(Math.Abs(x));
            r += (20.0 * Math.Sin(6.0 * x * Math.PI) + 20.0 * Math.Sin(2.0 * x * Math.PI)) * 2.0 / 3.0;
            r += (20.0 * Math.Sin(x * Math.PI) + 40.0 * Math.Sin(x / 3.0 * Math.PI)) * 2.0 / 3.0;
            r += (150.0 * Math.Sin(x / 12.0 * Math.PI) + 300.0 * Math.Sin(x / 30.0 * Math.PI)) * 2.0 / 3.0;
            return r;
        }

        /// <summary>
        /// Zoom 0 is 256 px wide and zoom 3 is 2048 px. The shift is done on an int, so zoom must
        /// stay below 31.
        /// </summary>
        private static double WorldSize(int zoom) => 256.0 * (1 << zoom);

        /// <summary>
        /// Example: lng 0 at zoom 0 gives x 128.
        /// </summary>
        public static double LngToWorldX(double lng, int zoom) => (lng + 180.0) / 360.0 * WorldSize(zoom);

        public static double LatToWorldY(double lat, int zoom)
        {
            double s = Math.Sin(lat * Math.PI / 180.0);
            // The equator maps to half the world size. At ±90° the logarithm diverges and the
            // result is infinite.
            return (0.5 - Math.Log((1 + s) / (1 - s)) / (4 * Math.PI)) * WorldSize(zoom);
        }

        public static double WorldXToLng(double x, int zoom) => x / WorldSize(zoom) * 360.0 - 180.0;

        public static double WorldYToLat(double y, int zoom)
        {
            double n = Math.PI - 2.0 * Math.PI * y / WorldSize(zoom);
            return 180.0 / Math.PI * Math.Atan(Math.Sinh(n));
        }

        /// <summary>瓦片走后端代理：type 为 vec_w（底图）或 cva_w（注记）。</summary>
        public static string TileUrl(string apiBase, string type, int x, int y, int z) =>
            apiBase + "/map/tile?type=" + type + "&x=" + x + "&y=" + y + "&z=" + z;
    }
}
