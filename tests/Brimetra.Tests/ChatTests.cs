using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Windows.Forms;
using Brimetra.App;
using Brimetra.Core;
using Xunit;

namespace Brimetra.Tests
{
    /// <summary>
    /// The "stub" collection makes xUnit run these classes one after another against one shared
    /// StubFixture, so tests never share a login or store state at the same time.
    /// </summary>
    [Collection("stub")]
    public class ChatTests
    {
        private readonly StubFixture _stub;
        public ChatTests(StubFixture stub) { _stub = stub; }

        /// <summary>以另一位用户（另一台客户端）经替身发消息。</summary>
        private void SendAs(int uid, string ct, int cid, string text)
        {
            // Goes to the stub over HTTP with a token issued for uid, so the message comes from
            // another user and reaches this client only through the SSE push.
            var req = new HttpRequestMessage(HttpMethod.Post, _stub.Server.BaseUrl + "/cs/message/send")
            {
                Content = new StringContent(Json.Stringify(new Dictionary<string, object> { { "channel_type", ct }, { "channel_id", cid }, { "content", text } }), Encoding.UTF8, "application/json")
            };
            req.Headers.Add("token", _stub.Server.Auth.Issue(uid));
            req.Headers.Add("X-App-Id", AppConst.AppId);
            req.Headers.Add("X-App-Token", AppTokenStore.EnsureAsync().Result);
            // A reply without code 0 fails here at once, rather than later as a pump timeout.
            Assert.Contains("\"code\":0", Http.Api.SendAsync(req).Result.Content.ReadAsStringAsync().Result);
        }

        private void Connect(string account)
        {
            _stub.Login(account);
            Gui.StartSse();
        }

        [Fact]
        public void PushedMessageCountsUnreadThenHistoryPagesAndPinOrder() => Gui.Run(() =>
        {
            Connect("demo");
            try
            {
                var store = MessageStore.Instance;
                SendAs(1003, "user", 1001, "梨园还有空房吗？");
                ChatSession s = null;
                // Waits until the push has created the session, set unread to exactly 1 and stored
                // the text as not mine.
                Gui.Pump(() => (s = store.FindSession("user", 1003)) != null && s.Unread == 1
                    && store.MessagesForChat(s).Any(m => m.Content == "梨园还有空房吗？" && !m.Mine));
                Assert.Equal((1003, "旅人小王"), (s.CounterpartUid, s.CounterpartName));

                Assert.True(Gui.Await(store.SendText(s, "有的，周末可订")));
                Assert.Contains(store.MessagesForChat(s), m => m.Content == "有的，周末可订" && m.Mine);

                // Without the pause the two sends could share a timestamp, and the newest-first
                // check below would not be decided.
                System.Threading.Thread.Sleep(1100);   // 消息时间精确到秒
                var cs = store.EnsureSession("cs", 0, "平台客服", "", "平台客服");
                Assert.True(Gui.Await(store.SendText(cs, "发票怎么开？")));
                Assert.Same(cs, store.Sessions()[0]);   // 最新消息在前
                store.TogglePin(s);
                Assert.Same(s, store.Sessions()[0]);    // 置顶优先
                // Toggles back so s is unpinned for the rest of the test.
                store.TogglePin(s);

                for (int i = 0; i < 20; i++) SendAs(1003, "user", 1001, "第" + i + "条");   // 共 22 条：两页
                using (var host = new Form { Size = new Size(1100, 700) })
                {
                    var view = new MessageView();
                    host.Controls.Add(view);
                    host.Show();
                    var load = view.LoadAsync();
                    Gui.Pump(() => load.IsCompleted);
                    // Takes an existing row before selecting, so its disposal proves the list was
                    // rebuilt.
                    var row = Gui.Field<FlowLayoutPanel>(view, "_sessionList").Controls[0];
                    Gui.Call(view, "SelectSession", s);
                    Gui.Pump(() => Gui.Field<int>(view, "_historyPage") == 1 && Gui.Field<bool>(view, "_hasMoreHistory"));
                    Assert.True(row.IsDisposed);   // 会话列表重渲染释放旧行
                    // The call is not awaited, so its response arrives after the switch to cs.
                    Gui.Call(view, "LoadHistory", true);   // 第二页还在路上就切到客服会话
                    var toCs = (System.Threading.Tasks.Task)Gui.Call(view, "SelectSession", cs);
                    Gui.Pump(() => toCs.IsCompleted);
                    Assert.Equal(1, Gui.Field<int>(view, "_historyPage"));   // 客服会话拉了自己的首屏，旧响应不改它的分页
                    Gui.Call(view, "SelectSession", s);
                    Gui.Pump(() => Gui.Field<int>(view, "_historyPage") == 1 && Gui.Field<bool>(view, "_hasMoreHistory"));
                    Gui.Call(view, "LoadHistory", true);
                    Gui.Pump(() => Gui.Field<int>(view, "_historyPage") == 2 && !Gui.Field<bool>(view, "_hasMoreHistory"));
                    var bubble = Gui.Field<FlowLayoutPanel>(view, "_msgList").Controls[0];
                    host.Width += 120;
                    Gui.Pump(() => bubble.IsDisposed);   // 改宽重渲染释放旧气泡
                    Assert.Equal(0, s.Unread);   // 打开即已读
                    SendAs(1003, "user", 1001, "好的");
                    Gui.Pump(() => store.MessagesForChat(s).Any(m => m.Content == "好的"));
                    Assert.Equal(0, s.Unread);   // 当前会话不计未读
                    // Polls the stub because the read mark reaches the server asynchronously;
                    // unread_1001 is the counter for uid 1001.
                    Gui.Pump(() => _stub.Read(st => Jx.Int(st.Conversations.First(c => Jx.Int(c, "id") == s.Id), "unread_1001")) == 0);   // 服务端也已读
                }
            }
            finally { SseClient.Stop(); }
        });

        [Fact]
        public void ChatWindowSendsAndRendersReply() => Gui.Run(() =>
        {
            _stub.Login("demo");
            // The session exists on the server before SSE starts, so the welcome message below is
            // found only in server history.
            Gui.Await(ApiClient.PostAsync("/cs/session/open", new Dictionary<string, object> { { "channel_type", "seller" }, { "channel_id", 1 } }));
            SendAs(1002, "user", 1001, "欢迎咨询");   // 打开聊天窗之前的消息，本机未收到推送
            Gui.StartSse();
            try
            {
                var s = MessageStore.Instance.EnsureSession("seller", 1, "卖家", "", "");
                // Waits for AdoptSessionId so s.Id can be compared with session_id in the stub.
                var adopt = MessageStore.Instance.AdoptSessionId("seller", 1);
                Gui.Pump(() => adopt.IsCompleted);
                using (var f = new ChatForm(s))
                {
                    f.Show();
                    var first = Gui.Field<FlowLayoutPanel>(f, "_list").Controls[0];
                    Gui.Field<TextBox>(f, "_input").Text = "想订周六";
                    Gui.Button(f, "发送").PerformClick();
                    Gui.Pump(() => _stub.Read(st => st.Messages.Any(m => Jx.Str(m, "content") == "想订周六" && Jx.Int(m, "session_id") == s.Id)));
                    SendAs(1002, "user", 1001, "周六可以");
                    var list = Gui.Field<FlowLayoutPanel>(f, "_list");
                    // All three texts must show, including the one sent before the window opened,
                    // so the form needs history as well as pushes.
                    Gui.Pump(() => Gui.Texts(list).Contains("周六可以") && Gui.Texts(list).Contains("想订周六") && Gui.Texts(list).Contains("欢迎咨询"));
                    Assert.True(first.IsDisposed);   // 重渲染释放旧气泡
                }
            }
            finally { SseClient.Stop(); }
        });

        [Fact]
        public void ContactCardOpensServiceSessionThatReachesKefu() => Gui.Run(() =>
        {
            AppShell.Logout();   // 换人登录：上一位的会话清掉
            _stub.Login("guest");
            var shell = new AppShell();
            shell.Show();
            try
            {
                var content = Gui.Field<Panel>(shell, "_content");
                AppShell.Navigate("customerservice");
                Gui.Pump(() => content.Controls.OfType<CustomerServiceView>().Any());
                var card = Gui.All(content).OfType<Label>().First(l => l.Text == "在线咨询，为您解答疑问");
                // OnClick is protected. Invoking it raises Click as a user's click on the label
                // would.
                typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(card, new object[] { System.EventArgs.Empty });
                MessageView view = null;
                Gui.Pump(() => (view = content.Controls.OfType<MessageView>().FirstOrDefault()) != null && Gui.Field<ChatSession>(view, "_active")?.ChannelType == "cs");
                Gui.Field<TextBox>(view, "_input").Text = "请问怎么入驻？";
                Gui.Call(view, "Send");
                // Checks the conversation the message landed in, not only the text: peer_uid 1 and
                // user_id 1003.
                Gui.Pump(() => _stub.Read(st => st.Messages.Any(m => Jx.Str(m, "content") == "请问怎么入驻？"
                    && st.Conversations.Any(c => Jx.Int(c, "id") == Jx.Int(m, "session_id") && Jx.Int(c, "peer_uid") == 1 && Jx.Int(c, "user_id") == 1003))));
            }
            finally { AppShell.Logout(); shell.Close(); }
        });
    }
}
