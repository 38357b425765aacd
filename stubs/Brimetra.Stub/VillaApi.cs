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
            s.Api("/villa/order/create", CreateOrder);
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
