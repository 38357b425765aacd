// 平台后端的替身（stand-in）：卖家入驻（提交即审核通过）、资料、余额与提现、员工。
using System;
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
            // 本人（不含员工身份）的某业务卖家；未入驻时 data 为 null
            s.Api("/villa/seller/info", r => Own(r, false));
            s.Api("/villa/seller/create", r =>
            {
                int uid = Jx.Int(r.User, "id");
                var biz = r.Need("biz_type", "业务类型");
                if (Own(r, false) != null) throw new ApiError("已入驻该业务");
                int type = r.Int("seller_type", 1) == 2 ? 2 : 1;
                if (type == 1 && !RemoteConfig.IndividualAllowed(biz)) throw new ApiError("该业务仅支持企业入驻");
                var seller = new Dictionary<string, object> { { "userId", uid }, { "bizType", biz }, { "status", 1 }, { "remark", "" }, { "balance", 0.0 }, { "sellerType", type } };
                Fill(r, seller);
                lock (store.Gate) { seller["id"] = Store.NextId(store.Sellers); store.Sellers.Add(seller); }
                return seller;
            });
            s.Api("/villa/seller/update", r =>
            {
                var seller = Own(r, true);
                lock (store.Gate) Fill(r, seller);
                return seller;
            });
            s.Api("/villa/seller/withdraw", r =>
            {
                var seller = Own(r, true);
                double amount = r.Dbl("amount");
                if (amount <= 0) throw new ApiError("请输入正确的提现金额");
                lock (store.Gate)
                {
                    double balance = Jx.Dbl(seller, "balance");
                    if (amount > balance) throw new ApiError("提现金额不能超过可用余额");
                    var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    store.Withdrawals.Add(new Dictionary<string, object> { { "id", Store.NextId(store.Withdrawals) }, { "sellerId", seller["id"] }, { "amount", amount }, { "status", 0 }, { "statusText", "处理中" }, { "createdAt", now } });
                    store.Transactions.Add(new Dictionary<string, object> { { "id", Store.NextId(store.Transactions) }, { "sellerId", seller["id"] }, { "title", "提现" }, { "amount", -amount }, { "createdAt", now } });
                    seller["balance"] = Math.Round(balance - amount, 2);
                    return new Dictionary<string, object> { { "balance", seller["balance"] } };
                }
            });
            s.Api("/villa/seller/transaction-list", r => Records(r, store.Transactions));
            s.Api("/villa/seller/withdraw-list", r => Records(r, store.Withdrawals));
            s.Api("/villa/seller/employee/list", r =>
            {
                var seller = Own(r, true);
                lock (store.Gate)
                    return r.Page(store.Employees.Where(e => Jx.Int(e, "sellerId") == Jx.Int(seller, "id")).Select(e => new Dictionary<string, object>(e)
                    {
                        ["nickName"] = Jx.Str(store.UserById(Jx.Int(e, "userId")), "nickName")
                    }));
            });
            s.Api("/villa/seller/employee/add", r =>
            {
                var seller = Own(r, true);
                int uid = r.Int("employee_user_id");
                if (store.UserById(uid) == null) throw new ApiError("用户不存在");
                if (uid == Jx.Int(seller, "userId")) throw new ApiError("不能添加自己为员工");
                lock (store.Gate)
                {
                    if (store.Employees.Any(e => Jx.Int(e, "sellerId") == Jx.Int(seller, "id") && Jx.Int(e, "userId") == uid)) throw new ApiError("该用户已是员工");
                    store.Employees.Add(new Dictionary<string, object> { { "id", Store.NextId(store.Employees) }, { "sellerId", seller["id"] }, { "userId", uid } });
                }
                return null;
            });
            s.Api("/villa/seller/employee/delete", r =>
            {
                var seller = Own(r, true);
                lock (store.Gate)
                    if (store.Employees.RemoveAll(e => Jx.Int(e, "sellerId") == Jx.Int(seller, "id") && Jx.Int(e, "userId") == r.Int("employee_user_id")) == 0)
                        throw new ApiError("员工不存在");
                return null;
            });
        }

        /// <summary>当前用户本人入驻的 biz_type 卖家；need 时未入驻报错。</summary>
        private static Dictionary<string, object> Own(Req r, bool need)
        {
            int uid = Jx.Int(r.User, "id");
            var biz = r.Str("biz_type");
            var store = r.Server.Store;
            lock (store.Gate)
            {
                var seller = store.Sellers.FirstOrDefault(x => Jx.Int(x, "userId") == uid && (biz == "" || Jx.Str(x, "bizType") == biz));
                return seller != null || !need ? seller : throw new ApiError("尚未入驻");
            }
        }

        // 入驻/修改资料：名称、证件号与银行信息必填
        private static void Fill(Req r, Dictionary<string, object> seller)
        {
            bool company = Jx.Int(seller, "sellerType") == 2;
            seller["companyName"] = r.Need("company_name", company ? "企业名称" : "姓名");
            seller["creditCode"] = r.Need("credit_code", company ? "统一社会信用代码" : "身份证号");
            seller["bankName"] = r.Need("bank_name", "开户银行");
            seller["bankAccount"] = r.Need("bank_account", "银行账号");
            seller["bankUser"] = r.Need("bank_user", "开户姓名");
        }

        private static object Records(Req r, List<Dictionary<string, object>> rows)
        {
            var seller = Own(r, true);
            lock (r.Server.Store.Gate)
                return r.Page(rows.Where(x => Jx.Int(x, "sellerId") == Jx.Int(seller, "id")).OrderByDescending(x => Jx.Int(x, "id")));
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
