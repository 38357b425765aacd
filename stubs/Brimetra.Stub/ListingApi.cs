// 平台后端的替身（stand-in）：拼车、线路、小屋、民宿的列表/详情/发布/编辑，拼车加入退出，上传。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Brimetra.Core;

namespace Brimetra.Stub
{
    public static class ListingApi
    {
        // 业务前缀 → Store.Listings 的键（也是详情包装对象的名字）
        private static readonly Dictionary<string, string> Kinds = new Dictionary<string, string>
        {
            { "/carpooling", "carpooling" }, { "/operation", "operation" }, { "/cabin", "cabin" }, { "/villa/house", "house" }
        };

        // 各业务发布时的必填项（与发布表单的校验一致）
        private static readonly Dictionary<string, string[][]> Required = new Dictionary<string, string[][]>
        {
            { "carpooling", new[] { new[] { "topic", "标题" }, new[] { "departure", "起点" }, new[] { "arrive", "终点" }, new[] { "detail", "行程描述" } } },
            { "operation", new[] { new[] { "topic", "标题" }, new[] { "departure", "起点" }, new[] { "arrive", "终点" } } },
            { "cabin", new[] { new[] { "topic", "标题" }, new[] { "departure", "位置" } } },
            { "house", new[] { new[] { "title", "标题" }, new[] { "province", "省份" }, new[] { "city", "城市" }, new[] { "address", "详细地址" } } },
        };

        public static void Register(StubServer s)
        {
            var store = s.Store;
            foreach (var kv in Kinds)
            {
                string kind = kv.Value;
                s.Api(kv.Key + "/list", r =>
                {
                    lock (store.Gate)
                        return r.Page(store.Listings[kind].Where(x => kind != "house" || Jx.Int(x, "status") == 1)
                            .OrderByDescending(x => Jx.Int(x, "id")).Select(x => View(store, x)));
                });
                s.Api(kv.Key + "/info", r =>
                {
                    lock (store.Gate) return new Dictionary<string, object> { { kind, View(store, Find(store, kind, r.Int("id"))) } };
                });
                s.Api(kv.Key + "/create", r => Save(r, kind, 0));
                s.Api(kv.Key + "/update", r => Save(r, kind, r.Int("id")));
            }
            s.Api("/carpooling/edit", r => Save(r, "carpooling", r.Int("id")));
            s.Api("/carpooling/join", r => Seat(r, true));
            s.Api("/carpooling/out", r => Seat(r, false));
            s.Api("/villa/house/myList", r =>
            {
                var seller = SellerApi.SellerOf(store, Jx.Int(r.User, "id"), "Villa");
                lock (store.Gate)
                    return r.Page(store.Listings["house"].Where(x => seller != null && Jx.Int(x, "sellerId") == Jx.Int(seller, "id"))
                        .OrderByDescending(x => Jx.Int(x, "id")).Select(x => View(store, x)));
            });
            s.Api("/villa/house/status", r =>
            {
                int status = r.Int("status");
                if (status != 1 && status != 2) throw new ApiError("状态不正确");
                lock (store.Gate) OwnHouse(r, Find(store, "house", r.Int("id")))["status"] = status;
                return null;
            });
            s.Api("/upload/upload", Upload);
        }

        public static Dictionary<string, object> Find(Store store, string kind, int id) =>
            store.Listings[kind].FirstOrDefault(x => Jx.Int(x, "id") == id) ?? throw new ApiError("内容不存在");

        // 对外的一行：带上发布者昵称与卖家
        private static Dictionary<string, object> View(Store store, Dictionary<string, object> row)
        {
            var v = new Dictionary<string, object>(row);
            var u = store.UserById(Jx.Int(row, "userId"));
            v["user"] = new Dictionary<string, object> { { "id", Jx.Int(row, "userId") }, { "nickName", Jx.Str(u, "nickName") }, { "avatar", Jx.Str(u, "avatar") } };
            if (row.ContainsKey("sellerId")) v["seller"] = new Dictionary<string, object> { { "id", Jx.Int(row, "sellerId") } };
            return v;
        }

        private static object Save(Req r, string kind, int id)
        {
            var store = r.Server.Store;
            int uid = Jx.Int(r.User, "id");
            foreach (var f in Required[kind]) r.Need(f[0], f[1]);
            var fields = new Dictionary<string, object>(r.Body);
            fields.Remove("id");
            fields.Remove("user");
            Dictionary<string, object> seller = null;
            var delimg = new List<string>();
            if (kind == "house")
            {
                seller = SellerApi.SellerOf(store, uid, "Villa");
                if (seller == null || Jx.Int(seller, "status") != 1) throw new ApiError("请先入驻民宿卖家并通过审核");
                delimg = HouseFields(fields);
            }
            else if (kind == "carpooling" && r.Int("provide") <= 0) throw new ApiError("请填写提供的座位数");
            if (fields.ContainsKey("outlay")) fields["outlay"] = r.Dbl("outlay");   // 费用存数值，空即 0
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            lock (store.Gate)
            {
                var list = store.Listings[kind];
                Dictionary<string, object> row;
                if (id == 0)
                {
                    row = new Dictionary<string, object> { { "id", Store.NextId(list) }, { "userId", uid }, { "createdAt", now } };
                    if (kind == "carpooling") { row["exist"] = 0; row["members"] = new List<object>(); }
                    if (seller != null) { row["sellerId"] = Jx.Int(seller, "id"); row["status"] = 0; }
                    list.Add(row);
                }
                else
                {
                    row = Find(store, kind, id);
                    if (kind == "house") OwnHouse(r, row);
                    else if (Jx.Int(row, "userId") != uid) throw new ApiError("只能编辑自己发布的内容");
                    if (kind == "carpooling" && r.Int("provide") < Jx.Int(row, "exist")) throw new ApiError("座位数不能少于已加入人数");
                }
                foreach (var kv in fields) row[kv.Key] = kv.Value;
                foreach (var url in delimg) store.RemoveFile(url);
                row["updatedAt"] = now;
                return new Dictionary<string, object> { { "id", row["id"] } };
            }
        }

        // 房屋：媒体与 JSON 文本字段还原；房间补 id；返回待删文件
        private static List<string> HouseFields(Dictionary<string, object> f)
        {
            var delimg = MediaFields(f, "price", "facilities", "services", "images");
            if (!Items(f["images"]).Any()) throw new ApiError("请至少上传 1 张房源图片");
            var rooms = Items(Jx.Get(f, "rooms_arr")).Select(x => new Dictionary<string, object>(Jx.Map(x))).ToList();
            int next = 1;
            foreach (var room in rooms) next = Math.Max(next, Jx.Int(room, "id") + 1);
            foreach (var room in rooms) if (Jx.Int(room, "id") == 0) room["id"] = next++;
            f["rooms_arr"] = rooms;
            return delimg;
        }

        /// <summary>JSON 文本字段还原成对象，取出 delimg（确认归属后再删文件）。</summary>
        public static List<string> MediaFields(Dictionary<string, object> f, params string[] keys)
        {
            foreach (var key in keys)
                if (f.TryGetValue(key, out var v) && v is string text) f[key] = Json.Parse(text);
            var delimg = Items(f.ContainsKey("delimg") ? f["delimg"] : null).Select(x => Jx.ToStr(x)).ToList();
            f.Remove("delimg");
            return delimg;
        }

        /// <summary>JSON 数组 → 元素；其它（含字符串）→ 空。</summary>
        public static IEnumerable<object> Items(object raw) => raw is string ? Enumerable.Empty<object>() : (raw as System.Collections.IEnumerable)?.Cast<object>() ?? Enumerable.Empty<object>();

        public static Dictionary<string, object> OwnHouse(Req r, Dictionary<string, object> house)
        {
            var seller = SellerApi.SellerOf(r.Server.Store, Jx.Int(r.User, "id"), "Villa");
            if (seller == null || Jx.Int(seller, "id") != Jx.Int(house, "sellerId")) throw new ApiError("只能管理自己的房屋");
            return house;
        }

        // 拼车座位：exist / provide；作者不能加入，满员或重复加入被拒
        private static object Seat(Req r, bool join)
        {
            var store = r.Server.Store;
            int uid = Jx.Int(r.User, "id");
            lock (store.Gate)
            {
                var row = Find(store, "carpooling", r.Int("id"));
                var members = Items(row["members"]).Select(x => Jx.ToInt(x)).ToList();
                if (join)
                {
                    if (Jx.Int(row, "userId") == uid) throw new ApiError("不能加入自己发布的拼车");
                    if (members.Contains(uid)) throw new ApiError("已经加入过该拼车");
                    if (members.Count >= Jx.Int(row, "provide")) throw new ApiError("座位已满");
                    members.Add(uid);
                }
                else if (!members.Remove(uid)) throw new ApiError("尚未加入该拼车");
                row["members"] = members.Cast<object>().ToList();
                row["exist"] = members.Count;
                return new Dictionary<string, object> { { "exist", members.Count }, { "provide", Jx.Int(row, "provide") } };
            }
        }

        // multipart：file + service、module；存成图片地址可取的文件，回 {url}
        private static object Upload(Req r)
        {
            var uid = Jx.Int(r.User, "id");
            var type = r.Ctx.Request.ContentType ?? "";
            int bi = type.IndexOf("boundary=", StringComparison.Ordinal);
            if (bi < 0) throw new ApiError("请选择文件");
            var boundary = Encoding.ASCII.GetBytes("--" + type.Substring(bi + 9).Trim('"'));
            byte[] body;
            using (var ms = new MemoryStream()) { r.Ctx.Request.InputStream.CopyTo(ms); body = ms.ToArray(); }
            var form = new Dictionary<string, string>();
            string fileName = null; byte[] file = null; string fileType = "application/octet-stream";
            int pos = IndexOf(body, boundary, 0);
            while (pos >= 0)
            {
                int start = pos + boundary.Length + 2;
                int next = IndexOf(body, boundary, start);
                if (next < 0) break;
                int headEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                var head = Encoding.UTF8.GetString(body, start, headEnd - start);
                var data = body.Skip(headEnd + 4).Take(next - 2 - headEnd - 4).ToArray();
                var name = Attr(head, "name");
                var fn = Attr(head, "filename*") is string star ? Uri.UnescapeDataString(star.Substring(star.IndexOf("''") + 2)) : Attr(head, "filename");
                if (fn != null)
                {
                    fileName = fn; file = data;
                    var ct = head.Split('\n').FirstOrDefault(l => l.StartsWith("Content-Type:", StringComparison.OrdinalIgnoreCase));
                    if (ct != null) fileType = ct.Substring(13).Trim();
                }
                else if (name != null) form[name] = Encoding.UTF8.GetString(data);
                pos = next;
            }
            if (file == null || file.Length == 0) throw new ApiError("请选择文件");
            var ext = Path.GetExtension(fileName).ToLowerInvariant();
            if (fileType == "application/octet-stream")
                fileType = ext == ".png" ? "image/png" : ext == ".gif" ? "image/gif" : ext == ".mp4" ? "video/mp4" : ext == ".jpg" || ext == ".jpeg" ? "image/jpeg" : fileType;
            var url = "/uploads/" + (form.TryGetValue("service", out var sv) ? sv : "misc") + "/" + (form.TryGetValue("module", out var md) ? md : "file")
                + "/" + uid + "-" + Guid.NewGuid().ToString("N").Substring(0, 12) + ext;
            r.Server.Store.PutFile(url, file, fileType);
            return new Dictionary<string, object> { { "url", url } };
        }

        private static string Attr(string head, string key)
        {
            int i = head.IndexOf("; " + key + "=", StringComparison.Ordinal);
            if (i < 0) return null;
            var rest = head.Substring(i + key.Length + 3);
            int end = rest.IndexOfAny(new[] { ';', '\r', '\n' });
            return (end < 0 ? rest : rest.Substring(0, end)).Trim().Trim('"');
        }

        private static int IndexOf(byte[] hay, byte[] needle, int from)
        {
            for (int i = from; i <= hay.Length - needle.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && hay[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }
    }
}
