/*
 * Shows one chat session as a scrolling list of message bubbles, with a header that names the
 * other party and an input bar. The constructor registers the session as active in MessageStore
 * and subscribes to its Changed event. Each change is handed to Ui.Post, which rebuilds every
 * bubble and refreshes the header. A 20-second timer re-checks the other party's online state for
 * personal sessions. Load marks the session read and renders it. Closing clears the active
 * session, stops the timer and unsubscribes, and the _subscribed flag keeps Dispose from
 * unsubscribing a second time.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Brimetra.Core;

namespace Brimetra.App
{
    /// <summary>
    /// 与对方的独立对话窗口。
    /// 单聊显示对方在线状态。
    /// </summary>
    public class ChatForm : Form
    {
        private readonly ChatSession _session;
        private readonly Label _title;
        private readonly Label _subtitle;
        private readonly FlowLayoutPanel _list;
        private readonly TextBox _input;
        private readonly System.Windows.Forms.Timer _onlineTimer;
        /// <summary>
        /// True from the constructor until FormClosed or Dispose removes the Changed handler;
        /// whichever runs second sees false and skips the removal.
        /// </summary>
        private bool _subscribed;

        public ChatForm(ChatSession session)
        {
            // A null session is replaced by a placeholder named "会话", so no later code needs to
            // check _session for null.
            _session = session ?? new ChatSession { CounterpartName = "会话" };

            Text = "会话 · " + _session.CounterpartName;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(560, 680);
            MinimumSize = new Size(440, 480);
            BackColor = Theme.Bg;
            Font = Theme.FBody;

            /* Header */
            var header = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = Color.White };
            _title = new Label
            {
                Text = _session.CounterpartName,
                Font = Theme.FSubTitle,
                ForeColor = Theme.Text,
                AutoSize = true,
                Location = new Point(20, 12),
                BackColor = Color.Transparent
            };
            _subtitle = new Label
            {
                Text = _session.Icon,
                Font = Theme.FSmall,
                ForeColor = Theme.SubText,
                AutoSize = true,
                Location = new Point(22, 38),
                BackColor = Color.Transparent
            };
            header.Controls.Add(_title);
            header.Controls.Add(_subtitle);

            /* Input bar */
            var bar = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = Color.White, Padding = new Padding(12, 10, 12, 10) };
            _input = new TextBox { Font = Theme.FBody, Dock = DockStyle.Fill, Multiline = false };
            _input.KeyDown += async (s, e) =>
            {
                // Return without Shift sends the message; setting SuppressKeyPress keeps the key
                // from also being processed by the TextBox.
                if (e.KeyCode == Keys.Return && !e.Shift)
                {
                    e.SuppressKeyPress = true;
                    await Send();
                }
            };
            var send = Ui.PrimaryButton("发送", async (s, e) => await Send(), 84);
            send.Dock = DockStyle.Right;
            bar.Controls.Add(_input);
            bar.Controls.Add(send);

            /* Message list */
            _list = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(12),
                BackColor = Theme.Bg
            };

            // The Fill list is added before the docked bar and header, so those two claim the
            // bottom and top edges first and the list takes the space that remains.
            Controls.Add(_list);
            Controls.Add(bar);
            Controls.Add(header);

            /* Store */
            MessageStore.Instance.SetActiveSession(_session);
            // OnChanged does not touch controls directly; it passes the work to Ui.Post.
            MessageStore.Instance.Changed += OnChanged;
            _subscribed = true;

            /* Layout changed (e.g. scrollbar appeared) → re-lay out bubbles */
            _list.SizeChanged += (s, e) => Render();

            /* 单聊才需要显示对方在线状态，周期刷新 */
            _onlineTimer = new System.Windows.Forms.Timer { Interval = 20000 };
            _onlineTimer.Tick += (s, e) =>
            {
                // The returned task is not awaited here; the header picks up the result on the
                // next Changed notification.
                if (_session.IsPersonal) MessageStore.Instance.CheckSessionOnline(_session);
            };
            _onlineTimer.Start();

            // The session is marked read before the first render. The header is updated only after
            // the awaited online check, so it shows the fresh status.
            Load += async (s, e) =>
            {
                MessageStore.Instance.MarkSessionRead(_session);
                Render();
                if (_session.IsPersonal)
                    await MessageStore.Instance.CheckSessionOnline(_session);
                UpdateHeader();
            };
            FormClosed += (s, e) =>
            {
                MessageStore.Instance.SetActiveSession(null);
                _onlineTimer.Stop();
                if (_subscribed)
                {
                    MessageStore.Instance.Changed -= OnChanged;
                    _subscribed = false;
                }
            };
        }

        private void OnChanged()
        {
            Ui.Post(() => { Render(); UpdateHeader(); });
        }

        private void UpdateHeader()
        {
            _title.Text = _session.CounterpartName;
            string sub = _session.Icon;
            if (_session.IsPersonal)
            {
                bool online = false;
                // Either source can mark the party online: the SSE client's view of the uid, or
                // the session's own Online flag. A uid of 0 or less skips the SSE lookup.
                if (_session.CounterpartUid > 0)
                    online = SseClient.IsOnline(_session.CounterpartUid.ToString());
                if (_session.Online.GetValueOrDefault()) online = true;
                sub += online ? "　在线" : "　离线";
            }
            _subtitle.Text = sub;
        }

        private void Render()
        {
            // Guards against SizeChanged or posted callbacks arriving after the list has been
            // disposed.
            if (_list.IsDisposed) return;
            _list.SuspendLayout();
            Ui.Clear(_list);

            var msgs = MessageStore.Instance.MessagesForChat(_session);
            if (msgs.Count == 0)
            {
                _list.Controls.Add(new Label
                {
                    Text = "暂无消息，发送第一条吧",
                    Font = Theme.FSmall,
                    ForeColor = Theme.SubText,
                    AutoSize = true,
                    Margin = new Padding(6, 10, 0, 0)
                });
            }
            foreach (var m in msgs) _list.Controls.Add(BuildBubble(m));

            _list.ResumeLayout();
            // Scrolls to the last control, which is the newest bubble or the empty-state label.
            _list.ScrollControlIntoView(_list.Controls.Count > 0 ? _list.Controls[_list.Controls.Count - 1] : _list);
        }

        private Control BuildBubble(ChatMessage m)
        {
            // Example: a list 500 wide with a 17-pixel scrollbar gives 500 - 17 - 40 = 443. The
            // bubble's maximum width is then min(380, 383) = 380. Widths below 240 are raised to
            // 240.
            int rowWidth = Math.Max(240, _list.Width - SystemInformation.VerticalScrollBarWidth - 40);
            var wrap = new Panel { Width = rowWidth, Height = 1, Margin = new Padding(0, 3, 0, 3), BackColor = Color.Transparent };
            string txt = m.ContentType == "image" ? "[图片]" : (m.ContentType == "file" ? "[文件]" : m.Content);
            var lbl = new Label
            {
                Text = txt,
                Font = Theme.FBody,
                AutoSize = true,
                MaximumSize = new Size(Math.Min(380, rowWidth - 60), 0),
                Padding = new Padding(12, 8, 12, 8),
                BackColor = m.Mine ? Theme.Primary : Color.White,
                ForeColor = m.Mine ? Color.White : Theme.Text
            };
            // Own messages sit 6 pixels from the right edge and others 6 pixels from the left. The
            // clamp stops a wide label from starting left of that margin.
            lbl.Location = new Point(m.Mine ? rowWidth - lbl.Width - 6 : 6, 0);
            if (lbl.Left < 6) lbl.Left = 6;
            wrap.Controls.Add(lbl);
            wrap.Height = lbl.Height;
            return wrap;
        }

        private async Task Send()
        {
            // The box is cleared before the await, so the user can keep typing. The trimmed text
            // is sent, but the untrimmed original is kept for restoring.
            string txt = _input.Text;
            if (string.IsNullOrWhiteSpace(txt)) return;
            _input.Text = "";
            // SendText 把消息挂到本窗口的会话
            bool ok = await MessageStore.Instance.SendText(_session, txt.Trim());
            // The text is put back only if the box is still empty, so anything typed during the
            // send is not overwritten.
            if (!ok) { Ui.Toast("发送失败，请检查网络"); if (_input.TextLength == 0) _input.Text = txt; }   // 发送失败：把原文放回输入框
            // Re-renders whether or not the send succeeded.
            Render();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _subscribed)
            {
                MessageStore.Instance.Changed -= OnChanged;
                _subscribed = false;
            }
            base.Dispose(disposing);
        }
    }
}
