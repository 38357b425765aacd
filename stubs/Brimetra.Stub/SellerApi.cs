// 平台后端的替身（stand-in）：卖家与员工。
using System.Collections.Generic;
using System.Linq;
using Brimetra.Core;

namespace Brimetra.Stub
{
    public static class SellerApi
    {
        public static void Register(StubServer s)
        {
            var store = s.Store;
            // 当前用户作为卖家（本人）或员工所属的业务类型
            s.Api("/villa/seller/identities", r =>
            {
                int uid = Jx.Int(r.User, "id");
                lock (store.Gate)
                    return store.Sellers.Where(x => Jx.Int(x, "userId") == uid).Select(x => Identity(x, "seller"))
                        .Concat(store.Employees.Where(e => Jx.Int(e, "userId") == uid)
                            .Select(e => store.Sellers.First(x => Jx.Int(x, "id") == Jx.Int(e, "sellerId")))
                            .Select(x => Identity(x, "employee")))
                        .ToList();
            });
        }

        /// <summary>用户（本人或员工）所属的某业务卖家；没有则 null。</summary>
        public static Dictionary<string, object> SellerOf(Store store, int uid, string biz)
        {
            lock (store.Gate)
            {
                var ids = store.Employees.Where(e => Jx.Int(e, "userId") == uid).Select(e => Jx.Int(e, "sellerId")).ToList();
                return store.Sellers.FirstOrDefault(x => Jx.Str(x, "bizType") == biz && (Jx.Int(x, "userId") == uid || ids.Contains(Jx.Int(x, "id"))));
            }
        }

        private static Dictionary<string, object> Identity(Dictionary<string, object> seller, string role) =>
            new Dictionary<string, object> { { "bizType", Jx.Str(seller, "bizType") }, { "sellerId", Jx.Int(seller, "id") }, { "role", role } };
    }
}
