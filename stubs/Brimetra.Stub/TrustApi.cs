// 平台后端的替身（stand-in）：数字托付。工作台只建草稿、改草稿；发布在工作台之外完成（种子里有一条已发布的记录）。
// 公开查询按 32 位编号找已发布记录，canonicalJson 为内容按键排序的紧凑 JSON，payloadHash 为其 SHA-256（十六进制）。
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Brimetra.Core;

namespace Brimetra.Stub
{
    public static class TrustApi
    {
        public static void Register(StubServer s)
        {
            var store = s.Store;
            s.Api("/trust/record/create", r => Save(r, null));
            s.Api("/trust/record/update", r =>
            {
                Dictionary<string, object> rec;
                lock (store.Gate) rec = Own(r);
                if (Jx.Int(rec, "status") != 0) throw new ApiError("只有草稿可以修改");
                return Save(r, rec);
            });
            s.Api("/trust/record/my/info", r => { lock (store.Gate) return Own(r); });
            s.Api("/trust/public/info", r =>
            {
                var no = r.Need("trust_no", "公开编号");
                if (no.Length != 32) throw new ApiError("公开编号应为 32 位");
                Dictionary<string, object> rec;
                lock (store.Gate) rec = store.Trusts.FirstOrDefault(t => Jx.Str(t, "trustNo") == no && Jx.Int(t, "status") == 1) ?? throw new ApiError("未找到已公开的记录", 404);
                var content = Jx.GetMap(Jx.Get(rec, "payload"), "content");
                var canonical = Canonical(content);
                string hash;
                using (var h = SHA256.Create()) hash = BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(canonical))).Replace("-", "").ToLowerInvariant();
                return new Dictionary<string, object>
                {
                    { "trustNo", no }, { "title", rec["title"] }, { "releasedAt", rec["releasedAt"] }, { "effective", Jx.Long(rec, "releasedAt") <= Auth.Now() },
                    { "payload", rec["payload"] }, { "canonicalJson", canonical }, { "payloadHash", hash },
                    { "hashAlgorithm", "SHA-256" }, { "canonicalization", "TRUST-CANONICAL-JSON-v1" }
                };
            });
        }

        private static Dictionary<string, object> Own(Req r)
        {
            int uid = Jx.Int(r.User, "id");
            return r.Server.Store.Trusts.FirstOrDefault(t => Jx.Int(t, "id") == r.Int("trust_id") && Jx.Int(t, "userId") == uid) ?? throw new ApiError("记录不存在");
        }

        private static object Save(Req r, Dictionary<string, object> rec)
        {
            var store = r.Server.Store;
            int uid = Jx.Int(r.User, "id");
            var title = r.Need("title", "标题");
            var type = r.Str("public_type") == "trigger" ? "trigger" : "direct";
            var content = new Dictionary<string, object>
            {
                { "title", title }, { "body", r.Need("body", "正文") }, { "public_type", type },
                { "parties", Jx.GetList(r.Body, "parties") }, { "repositories", Jx.GetList(r.Body, "repositories") }
            };
            lock (store.Gate)
            {
                if (rec == null)
                {
                    rec = new Dictionary<string, object> { { "id", Store.NextId(store.Trusts) }, { "userId", uid }, { "status", 0 }, { "trustNo", Guid.NewGuid().ToString("N") } };
                    store.Trusts.Add(rec);
                }
                rec["title"] = title;
                rec["publicType"] = type;
                rec["checkinIntervalDays"] = Math.Max(1, r.Int("checkin_interval_days", 7));
                rec["province"] = r.Str("province"); rec["city"] = r.Str("city"); rec["district"] = r.Str("district");
                rec["locationName"] = r.Str("location_name"); rec["lat"] = r.Dbl("lat"); rec["lng"] = r.Dbl("lng");
                rec["payload"] = new Dictionary<string, object> { { "content", content } };
                return new Dictionary<string, object> { { "id", rec["id"] }, { "status", rec["status"] } };
            }
        }

        /// <summary>规范化 JSON：对象按键（序数）排序、无空白；数组保持顺序。</summary>
        public static string Canonical(object v)
        {
            if (v is IDictionary<string, object> d)
                return "{" + string.Join(",", d.Keys.OrderBy(k => k, StringComparer.Ordinal).Select(k => Json.Stringify(k) + ":" + Canonical(d[k]))) + "}";
            if (v is IEnumerable e && !(v is string))
                return "[" + string.Join(",", e.Cast<object>().Select(Canonical)) + "]";
            return Json.Stringify(v);
        }
    }
}
