// 平台后端的替身（stand-in）：GET /sse/connect 长连接，推送 connect/online/offline/heartbeat 等事件。
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Brimetra.Core;

namespace Brimetra.Stub
{
    public class SseHub
    {
        private class Conn
        {
            public int Uid;
            public HttpListenerResponse Resp;
        }

        private readonly StubServer _server;
        private readonly List<Conn> _conns = new List<Conn>();
        private readonly Timer _heartbeat;

        public SseHub(StubServer server)
        {
            _server = server;
            server.Raw("/sse/connect", Connect);
            _heartbeat = new Timer(_ => { foreach (var c in Snapshot()) Send(c, "heartbeat", new Dictionary<string, object> { { "time", Auth.Now() } }); }, null, 15000, 15000);
        }

        /// <summary>当前有连接的用户 id。</summary>
        public List<int> Online()
        {
            lock (_conns) return _conns.Select(c => c.Uid).Distinct().ToList();
        }

        private void Connect(Req r)
        {
            var resp = r.Ctx.Response;
            var payload = _server.Auth.Verify(r.Header("token"));
            if (payload == null || !_server.Auth.AppOk(r.Header("X-App-Id"), r.Header("X-App-Token")))
            {
                resp.StatusCode = 401;
                StubServer.WriteJson(resp, new Dictionary<string, object> { { "code", 50001 }, { "msg", "身份无效" } });
                return;
            }
            int uid = Jx.Int(payload, "uid");
            // 剩余有效期不足一半时在响应头回写新 token
            if (Jx.Long(payload, "exp") - Auth.Now() < Auth.TokenLifeSecs / 2)
                resp.Headers["token"] = _server.Auth.Issue(uid);
            resp.ContentType = "text/event-stream; charset=utf-8";
            resp.SendChunked = true;
            var conn = new Conn { Uid = uid, Resp = resp };
            bool first;
            lock (_conns)
            {
                first = _conns.All(c => c.Uid != uid);
                _conns.Add(conn);
            }
            Send(conn, "connect", new Dictionary<string, object> { { "data", new Dictionary<string, object> { { "identities", Online() } } } });
            if (first) Broadcast(uid, "online", new Dictionary<string, object> { { "userId", uid } });
        }

        /// <summary>推给某个用户的全部连接。</summary>
        public void Push(int uid, string evt, object data)
        {
            foreach (var c in Snapshot().Where(c => c.Uid == uid)) Send(c, evt, data);
        }

        private void Broadcast(int exceptUid, string evt, object data)
        {
            foreach (var c in Snapshot().Where(c => c.Uid != exceptUid)) Send(c, evt, data);
        }

        private List<Conn> Snapshot()
        {
            lock (_conns) return _conns.ToList();
        }

        private void Send(Conn c, string evt, object data)
        {
            var bytes = Encoding.UTF8.GetBytes("event: " + evt + "\ndata: " + Json.Stringify(data) + "\n\n");
            try
            {
                lock (c)
                {
                    c.Resp.OutputStream.Write(bytes, 0, bytes.Length);
                    c.Resp.OutputStream.Flush();
                }
            }
            catch (Exception) { Drop(c); }
        }

        // 写失败即视为断开；用户最后一个连接断开时广播 offline
        private void Drop(Conn c)
        {
            bool last;
            lock (_conns)
            {
                if (!_conns.Remove(c)) return;
                last = _conns.All(x => x.Uid != c.Uid);
            }
            try { c.Resp.Abort(); } catch { }
            if (last) Broadcast(c.Uid, "offline", new Dictionary<string, object> { { "userId", c.Uid } });
        }

        public void CloseAll()
        {
            _heartbeat.Dispose();
            foreach (var c in Snapshot())
            {
                lock (_conns) _conns.Remove(c);
                try { c.Resp.Abort(); } catch { }
            }
        }
    }
}
