/*
 * Exercises SseClient against the stub's event stream. It covers connecting, tracking another user
 * through online events, replacing the online set from the full list sent on reconnect, and
 * falling into Forbidden when a token fails the signature check. The test runs without a UI loop,
 * so it waits by polling with WaitFor.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Brimetra.Core;
using Xunit;

namespace Brimetra.Tests
{
    [Collection("stub")]
    public class SseClientTests
    {
        private readonly StubFixture _stub;
        public SseClientTests(StubFixture stub) { _stub = stub; }

        /// <summary>
        /// Polls up to 200 times at 100 ms, about 20 seconds in all. It then asserts once more, so
        /// a timeout fails on the condition's final value.
        /// </summary>
        private static void WaitFor(Func<bool> cond)
        {
            for (int i = 0; i < 200 && !cond(); i++) Thread.Sleep(100);
            Assert.True(cond());
        }

        [Fact]
        public async Task ConnectsTracksOnlineUsersAndGoesForbiddenOnRejectedToken()
        {
            _stub.Login("demo");
            SseClient.SetEnabled(true, false);
            SseClient.Start();
            WaitFor(() => SseClient.Status == SseStatus.Connected && SseClient.IsOnline("1001"));

            // 另一用户连上 → online 事件
            var guest = new HttpRequestMessage(HttpMethod.Get, _stub.Server.BaseUrl + "/sse/connect");
            // A second connection issued for user 1003 makes the server announce that user to the
            // client. The connection stays open only inside the using block.
            guest.Headers.Add("token", _stub.Server.Auth.Issue(1003));
            guest.Headers.Add("X-App-Id", AppConst.AppId);
            guest.Headers.Add("X-App-Token", await AppTokenStore.EnsureAsync());
            using (await Http.Sse.SendAsync(guest, HttpCompletionOption.ResponseHeadersRead))
                WaitFor(() => SseClient.IsOnline("1003"));

            // 断线期间对方下线：重连时 connect 的全量名单替换旧集合
            SseClient.Stop();
            // Pushes a heartbeat to 1003 on each poll until the server no longer lists that user
            // as online.
            WaitFor(() => { _stub.Server.Sse.Push(1003, "heartbeat", null); return !_stub.Server.Sse.Online().Contains(1003); });
            bool connected = false;
            // The connect event marks the reconnect. The handler is removed right after so it does
            // not stay attached to the static event.
            Action<string, object> onEvent = (type, data) => { if (type == "connect") connected = true; };
            SseClient.Event += onEvent;
            SseClient.Start();
            WaitFor(() => connected);
            SseClient.Event -= onEvent;
            Assert.False(SseClient.IsOnline("1003"));

            // 签名不对的 token（未过期）被服务端拒绝 → Forbidden（旧连接收尾后按重连间隔再连）
            SseClient.Stop();
            var t = _stub.Server.Auth.Issue(1001);
            // Keeps everything before the token's last dot and replaces the rest, so the token is
            // still unexpired but fails the signature check.
            ApiClient.SetBizToken(t.Substring(0, t.LastIndexOf('.')) + ".forged");
            SseClient.Start();
            WaitFor(() => SseClient.Status == SseStatus.Forbidden);
            SseClient.Stop();
        }
    }
}
