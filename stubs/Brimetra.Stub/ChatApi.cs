// 平台后端的替身（stand-in）：客服与私信。一个会话两位参与者，各自看到自己视角的频道、对方资料与未读数；
// 新消息存下后经 SSE 的 message 事件推给双方的所有连接。AI 辅助只是按问题套一句回复的替身。
using System;
using System.Collections.Generic;
using System.Linq;
using Brimetra.Core;

namespace Brimetra.Stub
{
    public static class ChatApi
    {
        public const int ServiceUid = 1;   // 平台客服账号 kefu

        public static void Register(StubServer s)
        {
            var store = s.Store;
            s.Api("/cs/session/list", r =>
            {
                int uid = Jx.Int(r.User, "id");
                lock (store.Gate)
                    return r.Page(store.Conversations.Where(c => Parties(c).Contains(uid))
                        .OrderByDescending(c => Jx.Long(c, "last_time")).ThenByDescending(c => Jx.Int(c, "id"))
                        .Select(c => View(store, c, uid)));
            });
            s.Api("/cs/session/open", r =>
            {
                int uid = Jx.Int(r.User, "id");
                lock (store.Gate) return View(store, Open(store, uid, r.Str("channel_type"), r.Int("channel_id")), uid);
            });
            s.Api("/cs/session/read", r =>
            {
                int uid = Jx.Int(r.User, "id");
                lock (store.Gate) Mine(store, uid, r.Int("session_id"))["unread_" + uid] = 0;
                return null;
            });
            s.Api("/cs/session/online", r =>
            {
                int uid = Jx.Int(r.User, "id");
                Dictionary<string, object> c;
                lock (store.Gate) c = Mine(store, uid, r.Int("session_id"));
                return new Dictionary<string, object> { { "online", s.Sse.Online().Contains(Other(c, uid)) } };
            });
            s.Api("/cs/message/list", r =>
            {
                int uid = Jx.Int(r.User, "id");
                int per = Math.Max(1, r.Int("perPage", 20)), page = Math.Max(1, r.Int("page", 1));
                lock (store.Gate)
                {
                    var c = Mine(store, uid, r.Int("session_id"));
                    var rows = store.Messages.Where(m => Jx.Int(m, "session_id") == Jx.Int(c, "id")).OrderByDescending(m => Jx.Int(m, "id"))
                        .Skip((page - 1) * per).Take(per).Reverse().Select(m => Row(store, m, uid)).ToList();
                    return new Dictionary<string, object> { { "list", rows } };
                }
            });
            s.Api("/cs/message/send", r => Send(s, r));
            s.Api("/cs/ai/assist", r =>
            {
                _ = r.User;
                var q = r.Need("question", "问题");
                var hello = r.Str("scene") == "seller" ? "您好，感谢关注本店！" : r.Str("scene") == "platform" ? "您好，七家坡平台客服为您服务。" : "您好！";
                return new Dictionary<string, object> { { "content", hello + "关于「" + q + "」，我们已经收到，稍后给您详细答复。" } };
            });
        }

        private static int[] Parties(Dictionary<string, object> c) => new[] { Jx.Int(c, "user_id"), Jx.Int(c, "peer_uid") };

        private static int Other(Dictionary<string, object> c, int uid) => Jx.Int(c, "user_id") == uid ? Jx.Int(c, "peer_uid") : Jx.Int(c, "user_id");

        private static Dictionary<string, object> Mine(Store store, int uid, int id) =>
            store.Conversations.FirstOrDefault(c => Jx.Int(c, "id") == id && Parties(c).Contains(uid)) ?? throw new ApiError("会话不存在");

        // 发起方看到的频道（cs/seller/user）；对方看到的一律是 user + 发起方 uid
        private static (string ct, int cid) Channel(Dictionary<string, object> c, int uid) =>
            Jx.Int(c, "user_id") == uid ? (Jx.Str(c, "kind"), Jx.Int(c, "channel_id")) : ("user", Jx.Int(c, "user_id"));

        /// <summary>找或建 uid 在该频道上的会话。</summary>
        private static Dictionary<string, object> Open(Store store, int uid, string ct, int cid)
        {
            var found = store.Conversations.FirstOrDefault(c => Parties(c).Contains(uid) && Channel(c, uid) == (ct, cid));
            if (found != null) return found;
            int peer;
            if (ct == "cs") { peer = ServiceUid; cid = 0; }
            else if (ct == "seller") peer = Jx.Int(store.Sellers.FirstOrDefault(x => Jx.Int(x, "id") == cid) ?? throw new ApiError("卖家不存在"), "userId");
            else if (ct == "user") peer = store.UserById(cid) != null ? cid : throw new ApiError("用户不存在");
            else throw new ApiError("不支持的会话类型");
            if (peer == uid) throw new ApiError("不能给自己发消息");
            var conv = new Dictionary<string, object>
            {
                { "id", Store.NextId(store.Conversations) }, { "kind", ct }, { "channel_id", cid }, { "user_id", uid }, { "peer_uid", peer },
                { "last_msg", "" }, { "last_time", 0L }
            };
            store.Conversations.Add(conv);
            return conv;
        }

        private static Dictionary<string, object> View(Store store, Dictionary<string, object> c, int uid)
        {
            var (ct, cid) = Channel(c, uid);
            var peer = store.UserById(Other(c, uid));
            var seller = ct == "seller" ? store.Sellers.FirstOrDefault(x => Jx.Int(x, "id") == cid) : null;
            string name = ct == "cs" ? "平台客服" : Jx.Str(seller, "companyName") is string cn && cn != "" ? cn : Jx.Str(peer, "nickName");
            return new Dictionary<string, object>
            {
                { "id", c["id"] }, { "channel_type", ct }, { "channel_id", cid }, { "user_id", c["user_id"] },
                { "counterpart_uid", Jx.Int(peer, "id") }, { "counterpart_name", name }, { "counterpart_avatar", Jx.Str(peer, "avatar") },
                { "tag", Tag(Jx.Str(c, "kind"), Jx.Int(c, "user_id") == uid) },
                { "unread", Jx.Int(c, "unread_" + uid) }, { "last_msg", c["last_msg"] }, { "last_time", c["last_time"] }
            };
        }

        private static string Tag(string kind, bool starter) =>
            kind == "cs" ? (starter ? "平台客服" : "客户") : kind == "seller" ? (starter ? "卖家" : "买家") : "";

        // 消息行（按查看者给出 mine）
        private static Dictionary<string, object> Row(Store store, Dictionary<string, object> m, int viewer)
        {
            int sender = Jx.Int(m, "sender_uid");
            var u = store.UserById(sender);
            return new Dictionary<string, object>
            {
                { "id", m["id"] }, { "session_id", m["session_id"] }, { "mine", sender == viewer },
                { "sender_type", m["sender_type"] }, { "sender_name", Jx.Str(u, "nickName") }, { "sender_avatar", Jx.Str(u, "avatar") },
                { "content_type", m["content_type"] }, { "content", m["content"] }, { "created_at", m["created_at"] }
            };
        }

        private static object Send(StubServer s, Req r)
        {
            var store = s.Store;
            int uid = Jx.Int(r.User, "id");
            var content = r.Need("content", "消息内容");
            Dictionary<string, object> c, msg;
            lock (store.Gate)
            {
                c = r.Int("session_id") > 0 ? Mine(store, uid, r.Int("session_id")) : Open(store, uid, r.Str("channel_type"), r.Int("channel_id"));
                bool starter = Jx.Int(c, "user_id") == uid;
                long now = Auth.Now();
                msg = new Dictionary<string, object>
                {
                    { "id", Store.NextId(store.Messages) }, { "session_id", c["id"] }, { "sender_uid", uid },
                    { "sender_type", starter ? "user" : Jx.Str(c, "kind") == "user" ? "user" : Jx.Str(c, "kind") },
                    { "content_type", r.Str("content_type") == "" ? "text" : r.Str("content_type") }, { "content", content }, { "created_at", now }
                };
                store.Messages.Add(msg);
                c["last_msg"] = content;
                c["last_time"] = now;
                int other = Other(c, uid);
                c["unread_" + other] = Jx.Int(c, "unread_" + other) + 1;
            }
            foreach (var p in Parties(c)) s.Sse.Push(p, "message", Row(store, msg, p));
            return Row(store, msg, uid);
        }
    }
}
