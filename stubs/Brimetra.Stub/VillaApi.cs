// 平台后端的替身（stand-in）：民宿套餐与订单。
using System;
using System.Collections.Generic;
using System.Linq;
using Brimetra.Core;

namespace Brimetra.Stub
{
    public static class VillaApi
    {
        public static void Register(StubServer s)
        {
            var store = s.Store;
            // 某房屋上架中的套餐
            s.Api("/villa/package/list", r =>
            {
                lock (store.Gate)
                    return r.Page(store.Packages.Where(p => Jx.Int(p, "house_id") == r.Int("house_id") && Jx.Int(p, "status") == 1)
                        .OrderBy(p => Jx.Int(p, "sort")).ThenBy(p => Jx.Int(p, "id")));
            });
            // 卖家：自己房屋的全部套餐
            s.Api("/villa/package/myList", r =>
            {
                lock (store.Gate)
                {
                    var house = OwnHouse(r, r.Int("house_id"));
                    return r.Page(store.Packages.Where(p => Jx.Int(p, "house_id") == Jx.Int(house, "id")).OrderBy(p => Jx.Int(p, "sort")).ThenBy(p => Jx.Int(p, "id")));
                }
            });
            s.Api("/villa/package/create", r => SavePackage(r, null));
            s.Api("/villa/package/update", r => SavePackage(r, OwnPackage(r)));
            s.Api("/villa/package/status", r =>
            {
                int status = r.Int("status");
                if (status != 1 && status != 2) throw new ApiError("状态不正确");
                lock (store.Gate) OwnPackage(r)["status"] = status;
                return null;
            });
            s.Api("/villa/package/delete", r =>
            {
                lock (store.Gate)
                {
                    var pkg = OwnPackage(r);
                    foreach (var img in ListingApi.Items(pkg["images"])) store.RemoveFile(Jx.Str(img, "url"));
                    store.Packages.Remove(pkg);
                }
                return null;
            });
            s.Api("/villa/order/create", CreateOrder);
            // 买家：我的预订；卖家：我房屋上的订单（按业务类型）
            s.Api("/villa/order/list", r =>
            {
                int uid = Jx.Int(r.User, "id");
                bool seller = r.Str("type") == "seller";
                var biz = r.Str("biz_type");
                var me = seller ? SellerApi.SellerOf(store, uid, biz == "" ? "Villa" : biz) : null;
                if (seller && me == null) throw new ApiError("尚未入驻");
                lock (store.Gate)
                    return r.Page(store.Orders.Where(o => seller ? Jx.Int(o, "sellerId") == Jx.Int(me, "id") : Jx.Int(o, "userId") == uid)
                        .Where(o => biz == "" || Jx.Str(o, "bizType") == biz)
                        .Where(o => !r.Body.ContainsKey("status") || Jx.Int(o, "status") == r.Int("status"))
                        .OrderByDescending(o => Jx.Int(o, "id")));
            });
            s.Api("/villa/order/info", r =>
            {
                lock (store.Gate)
                {
                    var o = VisibleOrder(r);
                    var house = store.Listings["house"].FirstOrDefault(h => Jx.Int(h, "id") == Jx.Int(o, "houseId"));
                    var pkg = store.Packages.FirstOrDefault(p => Jx.Int(p, "id") == Jx.Int(o, "packageId"));
                    var info = new Dictionary<string, object>(o)
                    {
                        ["house"] = house == null ? null : new Dictionary<string, object> { { "address", Jx.Str(house, "address") }, { "layout", Jx.Str(house, "layout") }, { "city", Jx.Str(house, "city") } },
                        ["villa"] = new Dictionary<string, object>
                        {
                            { "room", Jx.Str(o, "room") }, { "inDate", o["inDate"] }, { "outDate", o["outDate"] }, { "rentType", o["rentType"] },
                            { "guestName", o["guestName"] }, { "peopleCount", o["peopleCount"] }, { "remark", o["remark"] }
                        },
                    };
                    if (pkg != null) info["package"] = new Dictionary<string, object> { { "title", pkg["title"] }, { "days", pkg["days"] }, { "price", pkg["price"] }, { "priceUnit", pkg["price_unit"] } };
                    return info;
                }
            });
            // 只有待支付的本人订单可取消
            s.Api("/villa/order/cancel", r =>
            {
                lock (store.Gate)
                {
                    var o = VisibleOrder(r);
                    if (Jx.Int(o, "userId") != Jx.Int(r.User, "id")) throw new ApiError("只能取消自己的订单");
                    if (Jx.Int(o, "status") != 0) throw new ApiError("只有待支付的订单可以取消");
                    o["status"] = 2;
                    return null;
                }
            });
        }

        // 下单人或该订单的卖家（本人/员工）可见
        private static Dictionary<string, object> VisibleOrder(Req r)
        {
            var store = r.Server.Store;
            int uid = Jx.Int(r.User, "id");
            var o = store.Orders.FirstOrDefault(x => Jx.Int(x, "id") == r.Int("id")) ?? throw new ApiError("订单不存在");
            var seller = SellerApi.SellerOf(store, uid, Jx.Str(o, "bizType"));
            if (Jx.Int(o, "userId") != uid && (seller == null || Jx.Int(seller, "id") != Jx.Int(o, "sellerId"))) throw new ApiError("订单不存在");
            return o;
        }

        private static Dictionary<string, object> OwnHouse(Req r, int houseId) => ListingApi.OwnHouse(r, ListingApi.Find(r.Server.Store, "house", houseId));

        private static Dictionary<string, object> OwnPackage(Req r)
        {
            var pkg = r.Server.Store.Packages.FirstOrDefault(p => Jx.Int(p, "id") == r.Int("id")) ?? throw new ApiError("套餐不存在");
            OwnHouse(r, Jx.Int(pkg, "house_id"));
            return pkg;
        }

        private static object SavePackage(Req r, Dictionary<string, object> pkg)
        {
            var store = r.Server.Store;
            r.Need("title", "套餐名称");
            if (r.Int("people") <= 0 || r.Int("days") <= 0) throw new ApiError("请填写人数与天数");
            if (r.Dbl("price") < 0) throw new ApiError("请填写正确的价格");
            var fields = new Dictionary<string, object>(r.Body);
            fields.Remove("id");
            var delimg = ListingApi.MediaFields(fields, "facilities", "services", "images");
            lock (store.Gate)
            {
                OwnHouse(r, pkg == null ? r.Int("house_id") : Jx.Int(pkg, "house_id"));
                foreach (var url in delimg) store.RemoveFile(url);
                if (pkg == null)
                {
                    pkg = new Dictionary<string, object> { { "id", Store.NextId(store.Packages) }, { "status", 1 } };
                    store.Packages.Add(pkg);
                }
                else fields["house_id"] = pkg["house_id"];
                foreach (var kv in fields) pkg[kv.Key] = kv.Value;
                return new Dictionary<string, object> { { "id", pkg["id"] } };
            }
        }

        // 线下预订：待支付（status 0），价格取请求里的总价
        private static object CreateOrder(Req r)
        {
            var store = r.Server.Store;
            int uid = Jx.Int(r.User, "id");
            var biz = r.Str("biz_type");
            string inDate = r.Need("in_date", "入住日期"), outDate = r.Need("out_date", "退房日期");
            if (!DateTime.TryParse(inDate, out var din) || !DateTime.TryParse(outDate, out var dout) || dout <= din) throw new ApiError("退房日期需晚于入住日期");
            if (r.Int("people_count") <= 0) throw new ApiError("请填写入住人数");
            var total = r.Dbl("total_price");
            if (total <= 0) throw new ApiError("请填写总价");
            r.Need("guest_name", "联系人");
            r.Need("guest_phone", "联系电话");
            lock (store.Gate)
            {
                var house = ListingApi.Find(store, "house", r.Int("house_id"));
                if (Jx.Int(house, "status") != 1) throw new ApiError("房屋未上架");
                int id = Store.NextId(store.Orders);
                var order = new Dictionary<string, object>
                {
                    { "id", id }, { "orderNo", DateTime.Now.ToString("yyyyMMddHHmmss") + id.ToString("D4") },
                    { "bizType", biz == "" ? "Villa" : biz }, { "status", 0 }, { "userId", uid },
                    { "sellerId", Jx.Int(house, "sellerId") }, { "houseId", Jx.Int(house, "id") }, { "houseTitle", Jx.Str(house, "title") },
                    { "inDate", din.ToString("yyyy-MM-dd") }, { "outDate", dout.ToString("yyyy-MM-dd") },
                    { "peopleCount", r.Int("people_count") }, { "rentType", r.Str("rent_type") },
                    { "guestName", r.Str("guest_name") }, { "guestPhone", r.Str("guest_phone") }, { "remark", r.Str("remark") },
                    { "totalPrice", total }, { "totalAmount", total },
                    { "payChannel", r.Str("channel") }, { "payMethod", r.Str("method") },
                    { "createdAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") }
                };
                store.Orders.Add(order);
                return order;
            }
        }
    }
}
