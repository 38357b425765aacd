/*
 * Shows a two-pane message center: a session list on the left and, on the right, the chat for the
 * selected session, both drawn from the shared MessageStore singleton. LoadAsync builds the
 * controls, subscribes to the store's Changed event, refreshes sessions and opens any pending
 * session. Store changes are merged into one posted pass: the session list is rebuilt only when
 * its signature string changes, and message bubbles are appended or fully re-rendered. Selecting a
 * session resets history paging, repaints, checks online status and fetches page 1 from the
 * server; the load-more button fetches older pages. Sending, AI drafting and mouse-wheel routing
 * to the list under the cursor also live here, with bool flags guarding against re-entry across
 * awaits and event callbacks.
 */
#pragma warning disable 0169
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Brimetra.Core;

namespace Brimetra.App
{
    /// <summary>Cross-source message center. Cached + incremental sync.</summary>
    public class MessageView : ViewBase
    {
        // tooltip for truncated session names
        private readonly ToolTip _tip = new ToolTip();
        // ---- left session list ----
        private NoBarFlow _sessionList;
        // ---- right chat ----
        private Panel _chatHost;
        /// <summary>
        /// Header labels. UpdateChatHeader places the tag and online labels one after another to
        /// the right of the auto-sized name label.
        /// </summary>
        private Label _chatName, _chatTag, _chatOnline;
        /// <summary>
        /// Holds one row panel per rendered message, with _msgBottomSpacer always kept as the last
        /// child.
        /// </summary>
        private FlowLayoutPanel _msgList;
        /// <summary>
        /// A 24px filler kept as the last child of _msgList so the newest bubble does not touch the
        /// bottom edge. It is passed to Ui.Clear and re-added at the end of every render or append.
        /// </summary>
        private Panel _msgBottomSpacer;
        private Panel _footer;
        private Panel _chatPanel;
        private TextBox _input;
        private Panel _buttonPanel; // AI + send buttons
        /// <summary>
        /// Drag state for the footer resize. _dragStartY is the screen Y at mouse-down and
        /// _dragStartH is the footer height at that moment.
        /// </summary>
        private Panel _resizeHandle; // drag to resize footer height
        private bool _dragging;
        private int _dragStartY, _dragStartH;
        private Button _aiBtn;
        private Button _sendBtn, _loadHistoryBtn;

        // ===== RichTextBox EmojiFont =====
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref CHARFORMAT2 lParam);

        /// <summary>
        /// Sequential layout matching the Win32 CHARFORMAT2 structure used with the rich edit
        /// set-char-format message. Field order and types must stay as they are, because cbSize is
        /// computed from this marshalled layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CHARFORMAT2
        {
            public int cbSize;
            public int dwMask;
            public int dwEffects;
            public int yHeight;
            public int yOffset;
            public int crTextColor;
            public byte bCharSet;
            public byte bPitchAndFamily;
            /// <summary>
            /// Face name is marshalled inline as a fixed 32-character buffer, as the native struct
            /// expects.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szFaceName;
            public short wWeight;
            public short sSpacing;
            public int crBackColor;
            public int lcid;
            public int dwReserved;
            public short sStyle;
            public short wKerning;
            public byte bUnderlineType;
            public byte bAnimation;
            public byte bRevAuthor;
            public byte bReserved1;
        }
        /// <summary>
        /// Emoji font sized like the body font, so emoji runs keep the same line height as the
        /// surrounding text.
        /// </summary>
        private static readonly Font EmojiFont = new Font("Segoe UI Emoji", Theme.FBody.Size);
        private static readonly Regex UrlRegex = new Regex(
            @"https?://[^\s\u3000\u4e00-\u9fff\uff00-\uffef)】》,，。；：！？]+",
            RegexOptions.Compiled);

        /// <summary>
        /// Currently open session, or null when the empty placeholder is shown. LoadHistory
        /// compares it by reference to detect a session switch during an await.
        /// </summary>
        private ChatSession _active;
        /// <summary>
        /// Last history page loaded for _active. 0 means none yet, which is the only state in which
        /// LoadHistory(false) fetches page 1.
        /// </summary>
        private int _historyPage;
        /// <summary>
        /// Cleared when a page returns fewer than 20 rows, the server reports an error or the
        /// request throws. It gates LoadHistory and the load-more button.
        /// </summary>
        private bool _hasMoreHistory = true;
        /// <summary>
        /// Holds the session whose history request is in flight. A second request for that same
        /// session is rejected, but a different session can still start its own first load.
        /// </summary>
        private ChatSession _loadingHistory;   // 正在拉历史的会话；切到别的会话不挡它的首屏
        /// <summary>
        /// True from the subscription in LoadAsync until Dispose, so the cleanup in Dispose runs
        /// once.
        /// </summary>
        private bool _subscribed;
        private bool _loadingSessions;
        private bool _renderingMessages;
        private Timer _onlineTimer;
        /// <summary>
        /// Signature of the session list last rendered. SyncSessions compares the store's current
        /// signature against it.
        /// </summary>
        private string _sessionSig;
        /// <summary>
        /// Key of the session whose messages are on screen, or null while the placeholder is shown.
        /// SyncMessages uses it to spot a session switch.
        /// </summary>
        private string _renderedSessionKey;
        /// <summary>
        /// Widths at the last render. Starting at -1 makes the first real resize always render.
        /// </summary>
        private int _lastSessionWidth = -1, _lastMsgWidth = -1;
        /// <summary>
        /// DedupeKey of every rendered bubble, in display order. SyncMessages checks it as a prefix
        /// of the store's list to decide between appending and a full re-render.
        /// </summary>
        private readonly List<string> _renderedMsgKeys = new List<string>();

        /// <summary>Session to open once the view has loaded.</summary>
        public static ChatSession PendingSelect;

        /// <summary>
        /// Order matters here. Build runs first because OnChanged and the timer touch the controls,
        /// and sessions are rendered only after RefreshSessions completes. PendingSelect is then
        /// consumed.
        /// </summary>
        public override async Task LoadAsync()
        {
            Padding = new Padding(0);
            Build();

            MessageStore.Instance.Changed += OnChanged;
            _subscribed = true;

            // periodically refresh online status (every 20s)
            _onlineTimer = new Timer { Interval = 20000 };
            // Every 20 seconds, re-checks presence for the open session, skipping sessions with no
            // channel type and "notice" channels.
            _onlineTimer.Tick += (s, e) =>
            {
                if (_active != null && !string.IsNullOrEmpty(_active.ChannelType)
                    && _active.ChannelType != "notice")
                    MessageStore.Instance.CheckSessionOnline(_active);
            };
            _onlineTimer.Start();
            await MessageStore.Instance.RefreshSessions();
            RenderSessions();
            ShowEmptyChat();

            // PendingSelect is read and cleared before any await, so a pending session is opened
            // at most once.
            var pend = PendingSelect;
            PendingSelect = null;
            if (pend != null)
            {
                // Prefers the store's own session object for the same channel type and id, so
                // _active is the instance the store updates; the passed object is used only when
                // none is found.
                var found = MessageStore.Instance.FindSession(pend.ChannelType, pend.ChannelId);
                await SelectSession(found ?? pend);
            }
        }

        /// <summary>
        /// Creates all controls. Within each container the Fill control is added before the
        /// edge-docked ones, because WinForms docks later-added siblings first. In _chatPanel, the
        /// bar is added last, so it takes the very top and the load-more button sits below it.
        /// </summary>
        private void Build()
        {
            // left: session list
            var left = new Panel { Dock = DockStyle.Left, Width = 300, BackColor = Color.White };
            var lt = new Label
            {
                Text = "💬 消息",
                Font = Theme.FSubTitle, ForeColor = Theme.Text,
                Dock = DockStyle.Top, Height = 56,
                Padding = new Padding(16, 0, 0, 0),
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.White,
            };
            _sessionList = new NoBarFlow
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, AutoScroll = true, BackColor = Color.White
            };
            // Session rows have fixed widths, so a width change rebuilds them (threshold in
            // OnSessionListResized).
            _sessionList.SizeChanged += (s, e) => OnSessionListResized();
            // Scrolling near the bottom triggers lazy loading of more sessions.
            _sessionList.Scroll += (s, e) => OnSessionScroll();
            left.Controls.Add(_sessionList);
            left.Controls.Add(lt);
            left.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 1, BackColor = Theme.Border });

            // right: chat
            _chatHost = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };

            // top bar: counterpart name + tag + online status (left aligned)
            var bar = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Color.White };
            _chatName = new Label
            {
                Font = Theme.FSubTitle, ForeColor = Theme.Text,
                AutoSize = true, Location = new Point(20, 16),
                BackColor = Color.Transparent
            };
            _chatTag = new Label
            {
                Font = Theme.FSmall, ForeColor = Theme.Primary,
                AutoSize = true,
                BackColor = Color.FromArgb(238, 245, 255),
                Padding = new Padding(6, 2, 6, 2),
                Location = new Point(0, 18),
                Visible = false
            };
            _chatOnline = new Label
            {
                Text = "在线", Font = Theme.FSmall,
                ForeColor = Color.FromArgb(8, 200, 117),
                AutoSize = true, Location = new Point(0, 20),
                Visible = false, BackColor = Color.Transparent
            };
            bar.Controls.Add(_chatName);
            bar.Controls.Add(_chatTag);
            bar.Controls.Add(_chatOnline);

            // Double-buffered to reduce flicker when many bubbles are rebuilt at once.
            _msgList = new BufferedFlow
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, AutoScroll = true,
                Padding = new Padding(16, 16, 16, 0), BackColor = Theme.Bg
            };
            // Bubble widths derive from the list width, so a real width change re-renders every
            // message.
            _msgList.SizeChanged += (s, e) => OnMsgListResized();
            _msgBottomSpacer = new Panel { Width = 1, Height = 24, Margin = new Padding(0), BackColor = Theme.Bg };
            // Fetches the next older page of the open session, appended after the current
            // _historyPage.
            _loadHistoryBtn = Ui.GhostButton("加载更多消息", async (s, e) => await LoadHistory(true), 130);
            _loadHistoryBtn.Dock = DockStyle.Top;
            _loadHistoryBtn.Height = 34;
            _loadHistoryBtn.Visible = false;

            // ------ Footer: resize handle + input (drag to resize) + send button ------
            _footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 118,
                BackColor = Color.White,
            };

            // input textbox (fills remaining space above buttons)
            _input = new TextBox
            {
                Dock = DockStyle.Fill,
                Font = Theme.FBody,
                Multiline = true, WordWrap = true, AcceptsReturn = false,
                ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(16, 6, 16, 8)
            };
            // Enter without Shift sends. SuppressKeyPress stops the key from being processed
            // further by the textbox.
            _input.KeyDown += async (s, e) =>
            {
                if (e.KeyCode == Keys.Return && !e.Shift)
                {
                    e.SuppressKeyPress = true;
                    await Send();
                }
            };
            // Keeps the send button enabled only while a session is open and the text is not
            // blank.
            _input.TextChanged += (s, e) => UpdateSendEnabled();

            // ---- resize handle ----
            _resizeHandle = new Panel
            {
                Dock = DockStyle.Top,
                Height = 6,
                BackColor = Color.FromArgb(220, 220, 220),  // 始终可见
                Cursor = Cursors.SizeNS,
            };

            // The drag uses screen coordinates, not event coordinates, because the handle itself
            // moves as the footer grows; mouse capture keeps MouseMove events coming to the handle
            // while the button is held.
            _resizeHandle.MouseDown += (s, e) =>
            {
                _dragging = true;
                _dragStartY = Cursor.Position.Y;
                _dragStartH = _footer.Height;
            };
            _resizeHandle.MouseMove += (s, e) =>
            {
                if (!_dragging) return;
                // Moving the mouse up 50px from the press point gives delta 50, so a 118px footer
                // becomes 168px.
                int delta = _dragStartY - Cursor.Position.Y; // mouse up = footer taller
                // keep at least 30px for the message area
                int maxH = _chatPanel.ClientSize.Height - _loadHistoryBtn.Bottom - 30;
                // The lower bound of 60 wins even if maxH is smaller, so the footer never drops
                // below 60px.
                int newH = Math.Max(60, Math.Min(_dragStartH + delta, maxH));
                _footer.Height = newH;
            };
            _resizeHandle.MouseUp += (s, e) => _dragging = false;

            // ------ AI assist button ------
            _aiBtn = Ui.GhostButton("AI 辅助", async (s, e) => await AiAssist(), 92);
            _aiBtn.FlatStyle = FlatStyle.Flat;
            _aiBtn.FlatAppearance.BorderSize = 1;
            _aiBtn.FlatAppearance.BorderColor = Color.FromArgb(76, 175, 80);
            _aiBtn.FlatAppearance.MouseOverBackColor = Color.FromArgb(240, 250, 240);
            _aiBtn.FlatAppearance.MouseDownBackColor = Color.FromArgb(220, 245, 220);
            _aiBtn.Font = new Font("Microsoft YaHei UI", 9f);
            _aiBtn.ForeColor = Color.FromArgb(46, 125, 50);
            _aiBtn.Visible = false;
            _aiBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;

            // ------ send button ------
            _sendBtn = Ui.PrimaryButton("发送", async (s, e) => await Send(), 88);
            _sendBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // send button flat style: green
            _sendBtn.FlatStyle = FlatStyle.Flat;
            _sendBtn.FlatAppearance.BorderSize = 0;
            _sendBtn.FlatAppearance.MouseOverBackColor = Color.FromArgb(56, 142, 60);
            _sendBtn.FlatAppearance.MouseDownBackColor = Color.FromArgb(46, 125, 50);
            _sendBtn.Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold);
            _sendBtn.Enabled = false;

            // AI 辅助 + 发送 按钮栏
            _buttonPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 50,
                BackColor = Color.White,
            };
            _buttonPanel.Controls.Add(_aiBtn);
            _buttonPanel.Controls.Add(_sendBtn);
            // Anchors are set again after the buttons join the panel. The actual size and location
            // are assigned in PositionButtons.
            _sendBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _aiBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;

            _footer.Controls.Add(_resizeHandle);
            _footer.Controls.Add(_input);
            _footer.Controls.Add(_buttonPanel);

            _chatPanel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
            _chatPanel.Controls.Add(_msgList);
            _chatPanel.Controls.Add(_loadHistoryBtn);
            _chatPanel.Controls.Add(_footer);
            _chatPanel.Controls.Add(bar);
            _chatHost.Controls.Add(_chatPanel);

            // _chatHost (Fill) is added before the left-docked pane, so the left pane is docked
            // first and the chat fills the rest.
            Controls.Add(_chatHost);
            Controls.Add(left);
        }

        // ---------------- events ----------------

        private void OnChanged()
        {
            // Merges bursts of store changes: while a pass is queued, further Changed events are
            // dropped. The flag is cleared at the start of the posted callback, so changes made
            // during the sync schedule another pass.
            if (_syncQueued) return;
            _syncQueued = true;
            Ui.Post(() =>
            {
                _syncQueued = false;
                SyncSessions();
                SyncMessages();
            });
        }

        /// <summary>
        /// True between queuing a sync pass and the start of its run.
        /// </summary>
        private bool _syncQueued;

        // ---------------- sessions ----------------

        private static string SessionSig(IEnumerable<ChatSession> sessions)
        {
            // Joins every session field the row displays (key, id, unread, time, pinned, name,
            // online, uid, last content) in list order. Any change or reordering yields a
            // different string, which triggers a full re-render.
            var sb = new StringBuilder();
            foreach (var s in sessions)
                sb.Append(s.Key).Append('|').Append(s.Id).Append('|').Append(s.Unread).Append('|')
                  .Append(s.LastMsgTime).Append('|').Append(s.Pinned ? 1 : 0).Append('|')
                  .Append(s.CounterpartName).Append('|').Append(s.Online.GetValueOrDefault() ? 1 : 0).Append('|')
                  .Append(s.CounterpartUid).Append('|').Append(s.LastMsgContent).Append('\n');
            return sb.ToString();
        }

        private bool IsMinimized()
        {
            // Returns false when the view is not hosted in a form.
            var f = FindForm();
            return f != null && f.WindowState == FormWindowState.Minimized;
        }

        private void OnSessionListResized()
        {
            if (_sessionList == null || _sessionList.IsDisposed) return;
            // Skips renders while minimized or collapsed to zero height, where the client size
            // does not reflect the real layout.
            if (IsMinimized() || _sessionList.ClientSize.Height <= 0) return;
            int w = _sessionList.Width;
            // Ignores width changes under 8px. Going from 300 to 305 is skipped; going from 300 to
            // 310 re-renders.
            if (Math.Abs(w - _lastSessionWidth) < 8) return;
            _lastSessionWidth = w;
            RenderSessions();
        }

        private void OnMsgListResized()
        {
            // Also skips while a render is running, since that render's own layout can raise
            // SizeChanged.
            if (_msgList == null || _msgList.IsDisposed || _renderingMessages) return;
            if (IsMinimized() || _msgList.ClientSize.Height <= 0) return;
            int w = _msgList.Width;
            if (Math.Abs(w - _lastMsgWidth) < 8) return;
            _lastMsgWidth = w;
            RenderMessages();
        }

        private void SyncSessions()
        {
            if (_sessionList == null || _sessionList.IsDisposed) return;
            // Rebuilds only when the store's session data differs from what was last rendered.
            if (SessionSig(MessageStore.Instance.Sessions()) == _sessionSig) return;
            RenderSessions();
        }

        private void OnSessionScroll()
        {
            // Nothing to do when the store has no more pages or a load is already running.
            if (!MessageStore.Instance.HasMoreSessions || _loadingSessions) return;
            int max = _sessionList.VerticalScroll.Maximum;
            int val = _sessionList.VerticalScroll.Value;
            int h = _sessionList.ClientSize.Height;
            // Example: Maximum 2000, Value 1300, height 640 leave 60px below the view, which is
            // under 80, so more sessions are loaded.
            if (max - val - h < 80) LoadMoreSessions();
        }

        private async Task LoadMoreSessions()
        {
            // The flag prevents overlapping page requests when several scroll events arrive during
            // one load.
            if (_loadingSessions) return;
            _loadingSessions = true;
            // Failures are swallowed, and the flag is reset in finally, so the next scroll can
            // retry. The list is re-rendered either way.
            try { await MessageStore.Instance.LoadMoreSessions(); }
            catch { }
            finally { _loadingSessions = false; }
            RenderSessions();
        }

        /// <summary>
        /// Full rebuild of every row. The signature is stored here, so SyncSessions always compares
        /// against what is actually on screen. Rows are at least 200px wide.
        /// </summary>
        private void RenderSessions()
        {
            if (_sessionList == null || _sessionList.IsDisposed) return;
            _sessionList.SuspendLayout();
            Ui.Clear(_sessionList);
            var sessions = MessageStore.Instance.Sessions();
            _sessionSig = SessionSig(sessions);
            int w = Math.Max(200, _sessionList.ClientSize.Width);

            if (sessions.Count == 0)
            {
                _sessionList.Controls.Add(new Label
                {
                    Text = "暂无会话", Font = Theme.FBody, ForeColor = Theme.SubText,
                    AutoSize = true, Margin = new Padding(16, 20, 0, 0)
                });
            }
            else
            {
                foreach (var s in sessions) _sessionList.Controls.Add(BuildRow(s, w));
            }
            _sessionList.ResumeLayout();
        }

        /// <summary>
        /// Builds one fixed-height 68px row with absolutely positioned children, all computed from
        /// the given width.
        /// </summary>
        private Control BuildRow(ChatSession s, int width)
        {
            // Highlights the row whose Key equals the open session's Key.
            bool active = _active != null && _active.Key == s.Key;
            var row = new Panel
            {
                Width = width, Height = 68, Margin = new Padding(0),
                BackColor = active ? Color.FromArgb(245, 245, 245) : Color.White,
                Cursor = Cursors.Hand
            };

            var pinIcon = new Label
            {
                Text = s.Pinned ? "📌" : "📍",
                Font = Theme.FSmall, ForeColor = Theme.SubText,
                AutoSize = false, Size = new Size(20, 20),
                Location = new Point(6, 24),
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.Transparent, Cursor = Cursors.Hand
            };
            // Toggles the pin and rebuilds the list. This handler is excluded from the row click
            // below, so pinning does not open the chat.
            pinIcon.Click += (s2, e2) => { MessageStore.Instance.TogglePin(s); RenderSessions(); };

            // Online if the session carries an Online flag, or if it is a personal session with a
            // positive counterpart uid that SseClient reports online. UpdateChatHeader uses the
            // same rule.
            bool isOnline = s.Online.GetValueOrDefault()
                || (s.IsPersonal && s.CounterpartUid > 0
                    && SseClient.IsOnline(s.CounterpartUid.ToString()));

            var avatar = new RoundAvatar
            {
                Size = new Size(44, 44),
                Location = new Point(32, 12),
                Letter = string.IsNullOrEmpty(s.CounterpartName) ? "?" : s.CounterpartName.Substring(0, 1),
                ShowOnline = isOnline
            };
            if (!string.IsNullOrEmpty(s.CounterpartAvatar))
                avatar.LoadUrl(s.CounterpartAvatar, null);
            // The width leaves 72px on the right for the time label. For a 300px row it is 140px,
            // and never below 40px.
            var name = new Label
            {
                Text = s.CounterpartName, Font = Theme.FBold, ForeColor = Theme.Text,
                AutoSize = false, Height = 20, Location = new Point(88, 12),
                Width = Math.Max(40, width - 88 - 72),
                AutoEllipsis = true, BackColor = Color.Transparent
            };
            _tip.SetToolTip(name, s.CounterpartName ?? "");
            // Right-aligned in a 62px box that ends 6px before the row's right edge.
            var time = new Label
            {
                Text = FormatTime(s.LastMsgTime), Font = Theme.FSmall, ForeColor = Theme.SubText,
                AutoSize = false, Height = 18, Width = 62,
                Location = new Point(Math.Max(0, width - 68), 14),
                TextAlign = ContentAlignment.TopRight, BackColor = Color.Transparent
            };
            // Preview width keeps clear of the unread badge. A 300px row gives 166px.
            var last = new Label
            {
                Text = string.IsNullOrEmpty(s.LastMsgContent) ? "暂无消息" : s.LastMsgContent,
                Font = Theme.FSmall, ForeColor = Theme.SubText,
                AutoSize = false, Height = 20, Location = new Point(90, 38),
                Width = Math.Max(40, width - 90 - 44),
                AutoEllipsis = true, BackColor = Color.Transparent
            };
            row.Controls.Add(pinIcon);
            row.Controls.Add(avatar);
            row.Controls.Add(name);
            row.Controls.Add(time);
            row.Controls.Add(last);

            // session tag next to the name
            const int nameX = 90;
            if (!string.IsNullOrEmpty(s.SessionTag))
            {
                var tag = new Label
                {
                    Text = s.SessionTag, Font = TagFont,
                    ForeColor = Color.FromArgb(74, 127, 232),
                    BackColor = Color.FromArgb(238, 245, 255),
                    AutoSize = true, Padding = new Padding(5, 1, 5, 1)
                };
                // Worked example: row width 300, name measuring 150 is capped to 110, tag 40 wide.
                // tagX = 90+110+6 = 206, and rInner = 232. Since 206+40 > 232, tagX becomes
                // max(90, 232-40-6) = 186, and the name label shrinks to 186-90-6 = 90px.
                int nameW = Math.Min(TextRenderer.MeasureText(s.CounterpartName ?? "", Theme.FBold).Width, 110);
                int tagW = TextRenderer.MeasureText(s.SessionTag, TagFont).Width + tag.Padding.Horizontal;
                int rInner = Math.Max(nameX, width - 68);
                int tagX = nameX + nameW + 6;
                if (tagX + tagW > rInner) tagX = Math.Max(nameX, rInner - tagW - 6);
                name.Width = Math.Max(20, tagX - nameX - 6);
                tag.Location = new Point(tagX, 14);
                row.Controls.Add(tag);
                // Index 0 is the front of the z-order, so the tag draws over the name label where
                // they meet.
                row.Controls.SetChildIndex(tag, 0);
            }

            // The badge shows the unread count, and "99+" for anything above 99.
            if (s.Unread > 0)
            {
                row.Controls.Add(new Label
                {
                    Text = s.Unread > 99 ? "99+" : s.Unread.ToString(),
                    Font = Theme.FSmall, ForeColor = Color.White, BackColor = Theme.Danger,
                    AutoSize = false, Size = new Size(24, 18),
                    Location = new Point(Math.Max(0, width - 34), 40),
                    TextAlign = ContentAlignment.MiddleCenter
                });
            }

            // click opens chat
            EventHandler click = async (s2, e2) => await SelectSession(s);
            // The child labels cover most of the row and would otherwise swallow clicks. The loop
            // runs after the tag and badge are added, so they open the chat too; only the pin icon
            // is excluded.
            row.Click += click;
            foreach (Control cc in row.Controls)
                if (!ReferenceEquals(cc, pinIcon)) cc.Click += click;
            return row;
        }

        // ---------------- chat ----------------

        private async Task SelectSession(ChatSession s)
        {
            // Ordering: the store is told the active session and marks it read, paging is reset so
            // LoadHistory(false) will fetch page 1, and everything is repainted before the first
            // await so the switch shows immediately.
            _active = s;
            Notifier.InConversation = true;
            MessageStore.Instance.SetActiveSession(s);
            MessageStore.Instance.MarkSessionRead(s);
            _historyPage = 0;
            _hasMoreHistory = true;
            RenderSessions();
            UpdateChatHeader();
            RenderMessages();
            // 检查卖家在线状态
            await MessageStore.Instance.CheckSessionOnline(s);
            await LoadHistory(false);
        }

        private void ShowEmptyChat()
        {
            // Returns to the placeholder state and tells the store and Notifier that no
            // conversation is open.
            _active = null;
            Notifier.InConversation = false;
            MessageStore.Instance.SetActiveSession(null);
            UpdateChatHeader();
            RenderMessages();
        }

        private void UpdateChatHeader()
        {
            // With no session, clears the header and hides the online label and AI button. The
            // send button ends up disabled because UpdateSendEnabled requires _active.
            if (_active == null)
            {
                _chatName.Text = "";
                _chatTag.Visible = false;
                _chatOnline.Visible = false;
                _aiBtn.Visible = false;
                PositionButtons();
                UpdateSendEnabled();
                return;
            }
            _chatName.Text = _active.CounterpartName;
            _chatName.Location = new Point(20, 16);
            // The labels are auto-sized, so x follows the real widths. A 120px name puts the tag
            // at 148, and a 50px tag then puts the online label at 206.
            int x = 20 + _chatName.Width + 8;
            if (!string.IsNullOrEmpty(_active.SessionTag))
            {
                _chatTag.Text = _active.SessionTag;
                _chatTag.Location = new Point(x, 18);
                _chatTag.Visible = true;
                x += _chatTag.Width + 8;
            }
            else
            {
                _chatTag.Visible = false;
            }
            bool isOnline = _active.Online.GetValueOrDefault()
                || (_active.IsPersonal && _active.CounterpartUid > 0
                    && SseClient.IsOnline(_active.CounterpartUid.ToString()));
            _chatOnline.Visible = isOnline;
            _chatOnline.Location = new Point(x, 20);
            // The AI button's visibility is re-evaluated on every session switch.
            _aiBtn.Visible = CanUseAiAssist();
            PositionButtons();
            UpdateSendEnabled();
        }

        /// <summary>
        /// Right-aligns send and puts the AI button to its left, both vertically centered. With a
        /// 700x50 panel, send goes to (604, 7) and AI to (508, 7).
        /// </summary>
        private void PositionButtons()
        {
            if (_buttonPanel == null || _sendBtn == null) return;
            int pad = 16;
            int gap = 8;

            int h = 36;
            _sendBtn.Size = new Size(80, h);
            _sendBtn.Location = new Point(
                _buttonPanel.ClientSize.Width - pad - _sendBtn.Width,
                (_buttonPanel.ClientSize.Height - h) / 2);

            _aiBtn.Size = new Size(88, h);
            _aiBtn.Location = new Point(_sendBtn.Left - gap - _aiBtn.Width, _sendBtn.Top);
        }

        private bool CanUseAiAssist()
        {
            // True only when both the session's UserId and the signed-in AuthStore.Uid are
            // positive and differ. A uid of 0 disables it.
            if (_active == null) return false;
            int myUid = AuthStore.Uid;
            return _active.UserId > 0 && myUid > 0 && _active.UserId != myUid;
        }

        private void UpdateSendEnabled()
        {
            // Called on text changes, header updates and after sending.
            _sendBtn.Enabled = _active != null && !string.IsNullOrWhiteSpace(_input.Text);
        }

        // ---------------- messages ----------------

        private void RenderMessages()
        {
            // Full rebuild of the message list. _renderingMessages blocks re-entry from resize
            // events and makes OnMsgListResized and SyncMessages step aside while it runs.
            if (_msgList == null || _msgList.IsDisposed) return;
            if (_renderingMessages) return;
            _renderingMessages = true;
            try
            {
            _msgList.SuspendLayout();
            Ui.Clear(_msgList, _msgBottomSpacer);
            // The key list is rebuilt in step with the bubbles below, so it always mirrors the
            // rendered order.
            _renderedMsgKeys.Clear();

            if (_active == null)
            {
                // A null key lets SyncMessages notice when a session is opened later.
                _renderedSessionKey = null;
                var ph = new Label
                {
                    Text = "选择一个会话开始聊天", Font = Theme.FBody,
                    ForeColor = Theme.SubText, AutoSize = false,
                    Width = Math.Max(200, _msgList.ClientSize.Width - 40), Height = 60,
                    TextAlign = ContentAlignment.MiddleCenter, Margin = new Padding(0, 40, 0, 0)
                };
                _msgList.Controls.Add(ph);
            }
            else
            {
                _renderedSessionKey = _active.Key;
                var list = MessageStore.Instance.MessagesForChat(_active);
                // The placeholder is shown while no keys are recorded; SyncMessages removes it on
                // the first append.
                if (list.Count == 0)
                {
                _msgList.Controls.Add(new Label
                {
                    Text = "暂无消息，发送第一条吧", Font = Theme.FSmall,
                    ForeColor = Theme.SubText, AutoSize = true,
                    Margin = new Padding(4, 10, 0, 0)
                });
                }
                foreach (var m in list)
                {
                    _msgList.Controls.Add(BuildBubble(m));
                    _renderedMsgKeys.Add(m.DedupeKey);
                }
            }
            if (_msgBottomSpacer != null) _msgList.Controls.Add(_msgBottomSpacer);
            // Shown only when more history may exist and the session has a server id, which
            // LoadHistory also requires.
            _loadHistoryBtn.Visible = _active != null && _hasMoreHistory && _active.Id > 0;
            _msgList.ResumeLayout();
            // Forces layout now, so the scroll range already covers the new bubbles when
            // ScrollToBottom runs.
            _msgList.PerformLayout();
            ScrollToBottom();
            }
            finally
            {
                _renderingMessages = false;
            }
        }

        // FlowLayout needs a beat to lay out controls before the scrollbar range is updated.
        private void ScrollToBottom()
        {
            if (_msgList == null || _msgList.IsDisposed) return;
            // The immediate call covers the usual case; the posted call runs again once pending
            // layout has settled.
            ScrollToBottomNow();
            Ui.Post(ScrollToBottomNow);
        }

        private void ScrollToBottomNow()
        {
            if (_msgList == null || _msgList.IsDisposed || _msgList.Controls.Count == 0) return;
            try
            {
                // Sets the position to the scroll maximum, relying on the scroll range at this
                // moment. Any failure is swallowed.
                _msgList.AutoScrollPosition = new Point(0, _msgList.VerticalScroll.Maximum);
            }
            catch { }
        }

        /// <summary>
        /// Appends new messages when the rendered ones are an unchanged prefix; otherwise re-renders.
        /// </summary>
        private void SyncMessages()
        {
            // Examples: with [a,b] rendered and [a,b,c] in the store, c is appended. [x,a,b] fails
            // the prefix check and [a] is shorter, so both re-render fully. An unchanged list
            // returns without work.
            if (_msgList == null || _msgList.IsDisposed || _renderingMessages) return;

            if (_active == null)
            {
                if (_renderedSessionKey != null) RenderMessages();
                return;
            }
            // A switched session always gets a full render.
            if (_active.Key != _renderedSessionKey)
            {
                RenderMessages();
                return;
            }

            var list = MessageStore.Instance.MessagesForChat(_active);
            // The store list can only be appended to if it is at least as long as what is rendered
            // and starts with the same keys.
            bool append = list.Count >= _renderedMsgKeys.Count;
            if (append)
            {
                for (int i = 0; i < _renderedMsgKeys.Count; i++)
                {
                    if (list[i].DedupeKey != _renderedMsgKeys[i]) { append = false; break; }
                }
            }

            if (append)
            {
                if (list.Count == _renderedMsgKeys.Count) return; // nothing new
                _renderingMessages = true;
                try
                {
                    _msgList.SuspendLayout();
                    // drop the placeholder ("暂无消息")
                    if (_renderedMsgKeys.Count == 0 && _msgList.Controls.Count > 0)
                        Ui.Clear(_msgList, _msgBottomSpacer);
                    // The spacer is lifted out and put back after the loop, so new bubbles land
                    // above it.
                    if (_msgBottomSpacer != null) _msgList.Controls.Remove(_msgBottomSpacer);
                    for (int i = _renderedMsgKeys.Count; i < list.Count; i++)
                    {
                        _msgList.Controls.Add(BuildBubble(list[i]));
                        _renderedMsgKeys.Add(list[i].DedupeKey);
                    }
                    if (_msgBottomSpacer != null) _msgList.Controls.Add(_msgBottomSpacer);
                    _msgList.ResumeLayout();
                    _msgList.PerformLayout();
                }
                finally
                {
                    _renderingMessages = false;
                }
                // Scrolling happens after the flag is reset, so the list scrolls down after each
                // append.
                ScrollToBottom();
            }
            else
            {
                RenderMessages();
            }
        }

        /// <summary>
        /// Own messages on the right side, others on the left.
        /// </summary>
        private Control BuildBubble(ChatMessage m)
        {
            // Example: client width 800 minus 32px padding and 4 gives 764. The width is never
            // below 320.
            int contentW = Math.Max(320, _msgList.ClientSize.Width - _msgList.Padding.Horizontal - 4); // 缩小留白，让气泡更靠近
            bool mine = m.Mine;

            bool notice;
            string body = BuildBody(m, out notice);

            var rowPanel = new Panel
            {
                Width = contentW, Height = 1,
                Margin = new Padding(0, 4, 0, 4),
                BackColor = Color.Transparent
            };

            string senderName = MsgName(m);
            string fallbackAvatar;
            string senderAvatar = MsgAvatar(m, out fallbackAvatar);

            // For 764, 70% is 534, which is below 764-48 = 716, so maxBubble is 534 and textMax is
            // 510. The floors of 80 and 40 keep narrow lists usable.
            int maxBubble = Math.Min((int)(contentW * 0.7), contentW - 36 - 8 - 4);
            if (maxBubble < 80) maxBubble = 80;
            int textMax = maxBubble - 24;
            if (textMax < 40) textMax = 40;

            // Notices use a yellow scheme, own messages green with white text, and others white.
            Color bg = notice ? Color.FromArgb(255, 243, 205)
                               : (mine ? Color.FromArgb(76, 175, 80) : Color.White);
            Color fg = notice ? Color.FromArgb(133, 100, 4) : (mine ? Color.White : Theme.Text);
            var bubble = new Panel
            {
                BackColor = bg,
                Padding = new Padding(12, 8, 12, 8)
            };

            // DetectUrls is off because StyleBubble marks URL ranges itself with the link effect.
            // LinkClicked fires for those ranges. The height of 10 is temporary and replaced after
            // measuring.
            var rtb = new RichTextBox
            {
                Text = body,
                Font = Theme.FBody, ReadOnly = true,
                BorderStyle = BorderStyle.None, ScrollBars = RichTextBoxScrollBars.None,
                WordWrap = true, DetectUrls = false, TabStop = false,
                BackColor = bg, ForeColor = fg,
                Cursor = Cursors.Default,
                Width = textMax, Height = 10
            };
            // Must run after Text is set, since it styles ranges of the existing text.
            StyleBubble(rtb, mine);
            rtb.LinkClicked += (s, e) => OpenLink(e.LinkText);

            // Uses the single-line text width plus 4, capped at textMax, so short messages get
            // narrow bubbles. "hi" measuring 14 gives 18, which is then raised to the 40 minimum.
            int neededW = Math.Min(TextRenderer.MeasureText(
                body, Theme.FBody,
                new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPadding).Width + 4, textMax);
            if (neededW < 40) neededW = 40;
            // The width is set before reading character positions, so wrapping reflects the final
            // width.
            rtb.Width = neededW;

            int lineH = Theme.FBody.Height + 4;
            int contentH = lineH;
            if (rtb.TextLength > 0)
            {
                // The position of the last character after wrapping gives the top of the last
                // line; one line height more gives the content height. A last character at Y=44
                // with a 20px font gives 68.
                var lastPos = rtb.GetPositionFromCharIndex(rtb.TextLength - 1);
                contentH = Math.Max(contentH, lastPos.Y + Theme.FBody.Height + 4);
            }
            rtb.Size = new Size(neededW, contentH);

            // The bubble adds the panel padding around the text box: 12px on each side and 8px top
            // and bottom.
            int bw = neededW + 24;
            int bh = contentH + 16;
            rtb.Location = new Point(12, 8);
            bubble.Size = new Size(bw, bh);
            // Clips the bubble to a rounded rectangle with radius 12 built by CardPanel.Round.
            bubble.Region = new Region(CardPanel.Round(
                new Rectangle(0, 0, bw, bh), 12));
            bubble.Controls.Add(rtb);

            // sender + time line
            var meta = new Label
            {
                Text = (mine ? "我" : senderName) + "  " + FormatDateTime(m.CreatedAt),
                Font = Theme.FSmall, ForeColor = Theme.SubText,
                AutoSize = true, UseMnemonic = false,
                BackColor = Color.Transparent
            };
            int metaW = meta.PreferredWidth;
            int metaH = meta.PreferredHeight;

            int totalW = Math.Max(metaW, bw);
            // The row is at least 36px tall, so the avatar always fits.
            int totalH = Math.Max(36, metaH + 4 + bh);

            var headAv = new RoundAvatar
            {
                Size = new Size(36, 36),
                Letter = string.IsNullOrEmpty(senderName) ? "?" : senderName.Substring(0, 1)
            };
            // Passes both the sender avatar and the fallback avatar; the request is skipped when
            // both are empty, leaving the letter avatar.
            if (!string.IsNullOrEmpty(senderAvatar) || !string.IsNullOrEmpty(fallbackAvatar))
                headAv.LoadUrl(senderAvatar, fallbackAvatar);

            if (mine)
            {
                // Own messages: avatar at the right edge, bottom-aligned. Example: contentW 764,
                // totalW 200 and bw 150 give bubbleBlockX 520, so the bubble starts at 570 and the
                // meta text ends at 720.
                headAv.Location = new Point(contentW - 36, Math.Max(0, totalH - 36));
                int bubbleBlockX = contentW - 36 - 8 - totalW;
                meta.Location = new Point(bubbleBlockX + totalW - metaW, 0);
                bubble.Location = new Point(bubbleBlockX + totalW - bw, metaH + 4);
            }
            else
            {
                // Others: avatar at the left edge, with the meta line and bubble left-aligned at
                // x=44.
                headAv.Location = new Point(0, Math.Max(0, totalH - 36));
                int blockX = 36 + 8;
                meta.Location = new Point(blockX, 0);
                bubble.Location = new Point(blockX, metaH + 4);
            }
            rowPanel.Height = totalH;

            rowPanel.Controls.Add(headAv);
            rowPanel.Controls.Add(meta);
            rowPanel.Controls.Add(bubble);

            // wheel over the bubble scrolls the message list
            BindMsgWheel(rowPanel);

            // BindMsgWheel has already run on the row, after all its children were added; it only
            // reaches controls present at that time.
            return rowPanel;
        }

        // ==================== RichTextBox ====================

        /// <summary>
        /// Emoji → EmojiFont；URL → link color + underline
        /// </summary>
        private static void StyleBubble(RichTextBox rtb, bool mine)
        {
            // The text is read back from the control, so indexes match the control's own selection
            // positions.
            string text = rtb.Text;

            // --- 1. Emoji → EmojiFont（surrogate pairs, always render colored) ---
            for (int i = 0; i < text.Length - 1; i++)
            {
                if (char.IsHighSurrogate(text[i]) && char.IsLowSurrogate(text[i + 1]))
                {
                    rtb.Select(i, 2);
                    rtb.SelectionFont = EmojiFont;
                    i++; // skip low surrogate
                }
            }

            // --- 2. URL links → underline + accent color ---
            Color linkColor = mine ? Color.White : Color.FromArgb(58, 118, 216);
            // Each URL range is selected and restyled through the native message, which sets the
            // link effect that RichTextBox.SelectionFont cannot.
            foreach (Match m in UrlRegex.Matches(text))
            {
                rtb.Select(m.Index, m.Length);
                CHARFORMAT2 cf = new CHARFORMAT2();
                // cbSize must equal the marshalled struct size for the control to accept it.
                cf.cbSize = Marshal.SizeOf(typeof(CHARFORMAT2));
                cf.dwMask = 1073741824 | 32 | 4; // CFM_COLOR | CFM_LINK | CFM_UNDERLINE
                cf.dwEffects = 32 | 4;            // CFE_LINK | CFE_UNDERLINE
                cf.crTextColor = ColorTranslator.ToWin32(linkColor);
                SendMessage(rtb.Handle, 1024 + 68, (IntPtr)1, ref cf); // EM_SETCHARFORMAT | SCF_SELECTION
            }

            // Collapses the selection to the start so no text stays highlighted.
            rtb.Select(0, 0);
        }

        /// <summary>
        /// Multi-line plain rendering with block-boundary blank lines preserved.
        /// </summary>
        private string BuildBody(ChatMessage m, out bool notice)
        {
            // Image and file messages become bracketed labels. Text gets its line endings
            // normalized to \n and is trimmed before further rewriting.
            notice = m.ContentType == "notice";
            string raw;
            if (m.ContentType == "image") raw = "[图片]";
            else if (m.ContentType == "file") raw = "[文件]";
            else
            {
                raw = (m.Content ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
                raw = raw.Trim();
            }
            raw = MdLink.Replace(raw, mm => mm.Groups[1].Value + "（" + mm.Groups[2].Value + "）");

            if (notice) return "📢 公告：" + raw;
            // A leading fullwidth-parenthesized tag starting with the robot emoji, AI or 智能 is
            // rewritten with ASCII parens and a space. "（AI助手）你好" becomes "(AI助手) 你好", and a tag
            // with nothing after it is returned alone.
            var ai = AiPrefix.Match(raw);
            if (ai.Success)
            {
                var tag = "(" + ai.Groups[1].Value + ")";
                var rest = raw.Substring(ai.Length).Trim();
                return rest.Length > 0 ? (tag + " " + rest) : tag;
            }
            return raw;
        }

        /// <summary>
        /// Group 1 is the link label and group 2 is the http or https target.
        /// </summary>
        private static readonly Regex MdLink = new Regex(@"\[([^\]]+)\]\((https?://[^\s)]+)\)");
        private static readonly Font TagFont = new Font("Microsoft YaHei UI", 7.5f, FontStyle.Regular);
        /// <summary>
        /// Anchored at the start of the text. Group 1 is the tag text inside the fullwidth
        /// parentheses.
        /// </summary>
        private static readonly Regex AiPrefix = new Regex("^（((?:🤖|AI|智能)[^）]*)）");

        /// <summary>sender display name</summary>
        private string MsgName(ChatMessage m)
        {
            // Own messages always use the fixed self label.
            if (m.Mine) return "我";
            var cur = _active;
            string sdName = string.IsNullOrEmpty(m.SenderName) ? "" : m.SenderName;
            string sdType = m.SenderType ?? "";
            if (cur == null)
            {
                // _active null → use message data
                return sdName != "" ? sdName : "用户";
            }
            // Two branches. When the signed-in uid owns the session (session UserId), the label
            // follows the session's ChannelType; otherwise it follows the message's SenderType.
            // Missing names fall back to fixed role labels.
            bool isSeller = cur.UserId > 0 && cur.UserId == AuthStore.Uid;
            string ct = cur.ChannelType ?? "";
            if (!isSeller)
            {
                // Buyer-side sessions (ch=seller / ch=cs)
                if (sdType == "seller") return sdName != "" ? sdName : "卖家";
                if (sdType == "cs") return sdName != "" ? ("平台客服：" + sdName) : "平台客服";
                if (sdType == "admin" && m.ContentType != "notice") return sdName != "" ? ("管理员：" + sdName) : "管理员";
                if (m.ContentType == "notice") return "公告";
                if (sdType == "user")
                {
                    if (!string.IsNullOrEmpty(cur.CounterpartName)) return cur.CounterpartName;
                    return sdName != "" ? sdName : "用户";
                }
                return sdName != "" ? sdName : "用户";
            }
            // Owner branch: notices come first, then the channel type decides, and unmatched
            // channels use the counterpart name or the seller label.
            if (m.ContentType == "notice") return "公告";
            if (ct == "cs") return sdName != "" ? ("平台客服：" + sdName) : "平台客服";
            if (ct == "admin") return "管理员";
            if (ct == "user")
            {
                if (!string.IsNullOrEmpty(cur.CounterpartName)) return cur.CounterpartName;
                return sdName != "" ? sdName : "用户";
            }
            // Sessions with a seller — use counterpart_name
            if (!string.IsNullOrEmpty(cur.CounterpartName)) return cur.CounterpartName;
            return "卖家";
        }

        /// <summary>Avatar URL（sender-resolved; fallback is the counterpart avatar）</summary>
        private string MsgAvatar(ChatMessage m)
        {
            // Same resolution, with the fallback avatar discarded.
            return MsgAvatar(m, out _);
        }

        private string MsgAvatar(ChatMessage m, out string fallback)
        {
            // Mirrors MsgName's branches. An empty result for notices and admin leaves the letter
            // avatar. Only "user" senders or channels get the counterpart avatar as a fallback.
            fallback = null;
            var cur = _active;
            string curAvatar = cur != null ? cur.CounterpartAvatar : null;
            // Own messages use the sender avatar, or AuthStore.Avatar when the message has none.
            if (m.Mine)
                return BuildAvatar(string.IsNullOrEmpty(m.SenderAvatar)
                    ? AuthStore.Avatar : m.SenderAvatar);
            if (cur == null)
                return BuildAvatar(m.SenderAvatar);

            string sdType = m.SenderType ?? "";
            string ct = cur.ChannelType ?? "";
            bool isSeller = cur.UserId > 0 && cur.UserId == AuthStore.Uid;
            if (!isSeller)
            {
                // Buyer-side sessions (ch=seller / ch=cs)
                if (m.ContentType == "notice") return "";
                if (sdType == "admin") return "";
                if (sdType == "seller" || sdType == "cs")
                    return BuildAvatar(m.SenderAvatar);
                if (sdType == "user")
                {
                    fallback = curAvatar;
                    return BuildAvatar(m.SenderAvatar);
                }
                return BuildAvatar(m.SenderAvatar);
            }
            if (m.ContentType == "notice") return "";
            if (ct == "admin") return "";
            if (ct == "cs" || ct == "seller")
                return BuildAvatar(m.SenderAvatar);
            if (ct == "user")
            {
                fallback = curAvatar;
                return BuildAvatar(m.SenderAvatar);
            }
            return BuildAvatar(m.SenderAvatar);
        }

        private static string BuildAvatar(string raw)
        {
            // An empty value stays empty; anything else goes through ImageUtil.BuildAvatarUrl.
            return string.IsNullOrEmpty(raw) ? "" : ImageUtil.BuildAvatarUrl(raw);
        }

        private static void OpenLink(string url)
        {
            // Only http and https targets are started, after trimming. Other schemes are ignored
            // and start failures are swallowed.
            if (string.IsNullOrEmpty(url)) return;
            string trimmed = url.Trim();
            if (!trimmed.StartsWith("http://") && !trimmed.StartsWith("https://")) return;
            try
            {
                System.Diagnostics.Process.Start(trimmed);
            }
            catch { }
        }

        /// <summary>
        /// Routes mouse wheel on a control and its children to the message list.
        /// </summary>
        private void BindMsgWheel(Control c)
        {
            // The RichTextBox and labels inside a row would otherwise take the wheel, so every
            // nested control forwards it to MsgWheel, sharing the same debounce.
            c.MouseWheel += (s, e) =>
            {
                if (WheelDebounced()) return;
                MsgWheel(e.Delta);
            };
            foreach (Control child in c.Controls) BindMsgWheel(child);
        }

        private void MsgWheel(int delta)
        {
            if (_msgList == null) return;
            // AutoScrollPosition reports a negative Y, so it is negated to get the current offset.
            int cur = -_msgList.AutoScrollPosition.Y;
            // Each 120-unit notch moves 48px, and positive deltas (wheel up) scroll up. From 500,
            // a delta of 120 gives 452 and -240 gives 596. Integer division means deltas under 120
            // in magnitude move nothing.
            int target = cur - (delta / 120) * 48;
            // Clamped to [0, Maximum - client height], so scrolling stops at either end.
            int max = Math.Max(0, _msgList.VerticalScroll.Maximum - _msgList.ClientSize.Height);
            if (target < 0) target = 0;
            if (target > max) target = max;
            _msgList.AutoScrollPosition = new Point(0, target);
        }

        private void SessionWheel(int delta)
        {
            if (_sessionList == null || _sessionList.IsDisposed) return;
            int cur = -_sessionList.AutoScrollPosition.Y;
            int max = Math.Max(0, _sessionList.VerticalScroll.Maximum - _sessionList.ClientSize.Height);
            int tgt = cur - (delta / 120) * 48;
            if (tgt < 0) tgt = 0;
            if (tgt > max) tgt = max;
            _sessionList.AutoScrollPosition = new Point(0, tgt);
            // Called explicitly, so wheel scrolling also triggers lazy session loading.
            OnSessionScroll();
        }

        // ignore wheel events arriving within 20ms of the previous one
        private int _lastWheelTick;
        private bool WheelDebounced()
        {
            int now = Environment.TickCount;
            // Example: events at 1000 and 1012 ms, so the second is dropped; one at 1025 is
            // accepted. Unchecked int subtraction keeps the difference correct when TickCount
            // wraps.
            if (now - _lastWheelTick < 20) return true;
            _lastWheelTick = now;
            return false;
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Hit-tests the screen cursor against each list's client rectangle. The session list
            // is checked first, then the message list; other positions go to the base handler.
            if (_sessionList != null && !_sessionList.IsDisposed
                && _sessionList.ClientRectangle.Contains(_sessionList.PointToClient(Cursor.Position)))
            {
                if (!WheelDebounced()) SessionWheel(e.Delta);
                return; // not broadcast again
            }
            if (_msgList != null && !_msgList.IsDisposed
                && _msgList.ClientRectangle.Contains(_msgList.PointToClient(Cursor.Position)))
            {
                if (!WheelDebounced()) MsgWheel(e.Delta);
                return;
            }
            base.OnMouseWheel(e);
        }

        private async Task LoadHistory(bool append)
        {
            // Rejects: no session, no server id, or a request already in flight for this same
            // session. An initial load is also skipped once a page has been fetched.
            if (_active == null || _active.Id <= 0 || ReferenceEquals(_loadingHistory, _active)) return;
            if (!append && _historyPage > 0) return;
            if (!_hasMoreHistory) return;
            var target = _active;
            _loadingHistory = target;
            int added = 0;
            try
            {
                // Appending asks for the next page, and the initial load asks for page 1, 20 rows
                // per page.
                int page = append ? _historyPage + 1 : 1;
                var r = await ApiClient.GetAsync("/cs/message/list",
                    new Dictionary<string, object>
                    {
                        { "session_id", target.Id }, { "page", page }, { "perPage", 20 }
                    });
                // Returning here still runs finally, which clears _loadingHistory only if it still
                // names this session.
                if (!ReferenceEquals(_active, target)) return;   // 已切会话：分页状态归新会话，旧响应不动它
                if (Jx.Int(r, "code", 0) == 0 && Jx.Get(r, "data") != null)
                {
                    var rows = ExtractRows(Jx.Get(r, "data"));
                    // A short page means the server has no older rows. The page counter advances
                    // even then.
                    if (rows.Count < 20) _hasMoreHistory = false;
                    _historyPage = page;
                    foreach (var row in rows)
                    {
                        var msg = MessageStore.Instance.NormMsgRow(row);
                        // Rows are normalized and upserted into the store; only newly inserted
                        // rows count toward a repaint.
                        if (MessageStore.Instance.UpsertMessage(msg)) added++;
                    }
                }
                else _hasMoreHistory = false;
            }
            catch { if (ReferenceEquals(_active, target)) _hasMoreHistory = false; }
            finally { if (ReferenceEquals(_loadingHistory, target)) _loadingHistory = null; }
            // Only repaint if still on the same session (avoid repainting after session switch)
            if (!ReferenceEquals(_active, target)) return;
            // New rows from history usually land before the rendered ones, breaking SyncMessages'
            // prefix check, so they trigger a full render. That also happens when the screen shows
            // another session.
            if (added > 0 || _renderedSessionKey != target.Key)
                RenderMessages();
            else
                SyncMessages();
        }

        private static List<Dictionary<string, object>> ExtractRows(object data)
        {
            // Accepts data as either a bare array or an object with a "list" field. Entries that
            // are not maps are skipped.
            var list = new List<Dictionary<string, object>>();
            if (data is object[] array)
            {
                foreach (var o in array)
                {
                    var m = Jx.Map(o);
                    if (m != null) list.Add(m);
                }
            }
            else
            {
                var l = Jx.GetList(data, "list");
                foreach (var o in l)
                {
                    var m = Jx.Map(o);
                    if (m != null) list.Add(m);
                }
            }
            return list;
        }

        private async Task Send()
        {
            if (_active == null) return;
            var text = _input.Text;
            if (string.IsNullOrWhiteSpace(text)) return;
            // The input is cleared before the await, so a second Enter during the send finds blank
            // text and returns early.
            _input.Text = "";
            var ok = await MessageStore.Instance.SendText(_active, text.Trim());
            // The untrimmed original is restored only if the user has not typed something new in
            // the meantime.
            if (!ok) { Ui.Toast("发送失败，请检查网络"); if (_input.TextLength == 0) _input.Text = text; }   // 发送失败：把原文放回输入框
            UpdateSendEnabled();
            // Shows the sent message if the store added it to the active chat.
            SyncMessages();
        }

        private async Task AiAssist()
        {
            if (_active == null) return;
            string question = _input.Text.Trim();
            if (string.IsNullOrEmpty(question))
            {
                // With an empty input, the content of the latest non-notice message from the other
                // side is used as the question.
                var lastPeer = MessageStore.Instance.MessagesForChat(_active)
                    .Where(x => !x.Mine && x.ContentType != "notice").ToList();
                if (lastPeer.Count > 0) question = lastPeer[lastPeer.Count - 1].Content;
            }
            if (string.IsNullOrEmpty(question))
            {
                Ui.Toast("请先输入问题，或等待对方消息");
                return;
            }
            string chType = _active.ChannelType ?? "";
            // "seller" maps to seller, "cs" to platform, and anything else, including a missing
            // type, to personal.
            string scene = chType == "seller" ? "seller" : (chType == "cs" ? "platform" : "personal");
            // The button is disabled and relabeled during the request, and restored in finally
            // even on failure.
            _aiBtn.Enabled = false;
            _aiBtn.Text = "生成中...";
            try
            {
                var r = await ApiClient.PostAsync("/cs/ai/assist",
                    new Dictionary<string, object>
                    {
                        { "scene", scene },
                        { "question", question },
                        { "channel_type", chType },
                        { "channel_id", _active.ChannelId },
                        { "session_id", _active.Id }
                    });
                if (Jx.Int(r, "code", 0) == 0 && Jx.Get(r, "data") != null)
                {
                    string draft = Jx.Str(Jx.Get(r, "data"), "content", "");
                    // A non-empty draft replaces the input text; it is not sent.
                    if (!string.IsNullOrEmpty(draft)) _input.Text = draft;
                    else Ui.Toast("AI 辅助生成失败");
                }
                else Ui.Toast(Jx.Str(r, "msg", "AI 辅助生成失败"));
            }
            catch { Ui.Toast("AI 辅助生成失败"); }
            finally
            {
                _aiBtn.Enabled = true;
                _aiBtn.Text = "AI 辅助";
            }
        }

        // ---------------- helpers ----------------

        private static string FormatTime(long epoch)
        {
            // Zero or negative epochs show nothing. Future times are clamped to zero. 90 minutes
            // ago shows 1 hour; 3 days ago shows 3 days; 7 days or more shows month/day in local
            // time.
            if (epoch <= 0) return "";
            var dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(epoch).ToLocalTime();
            var now = DateTime.UtcNow - dt.ToUniversalTime();
            if (now.TotalMilliseconds < 0) now = TimeSpan.Zero;
            if (now.TotalMinutes < 1) return "刚刚";
            if (now.TotalHours < 1) return ((int)now.TotalMinutes) + "分钟前";
            if (now.TotalDays < 1) return ((int)now.TotalHours) + "小时前";
            if (now.TotalDays < 7) return ((int)now.TotalDays) + "天前";
            return dt.ToString("M/d");
        }

        private static string FormatDateTime(long epoch)
        {
            // Seconds since the Unix epoch, shown as full local date and time; non-positive values
            // show nothing.
            if (epoch <= 0) return "";
            var dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(epoch).ToLocalTime();
            return dt.ToString("yyyy-MM-dd HH:mm:ss");
        }

        protected override void Dispose(bool disposing)
        {
            // The store is a singleton, so its Changed event would keep this view alive and call
            // into disposed controls; it is detached here. The active session and Notifier flag
            // are reset and the timer stopped, once, guarded by _subscribed.
            if (disposing && _subscribed)
            {
                MessageStore.Instance.Changed -= OnChanged;
                MessageStore.Instance.SetActiveSession(null);
                Notifier.InConversation = false;
                if (_onlineTimer != null) _onlineTimer.Stop();
                _tip.Dispose();
                _subscribed = false;
            }
            base.Dispose(disposing);
        }

        public void RefreshLayout()
        {
            if (_msgList == null || _msgList.IsDisposed) return;
            // Clears any minimum scroll size, relays out the list, and keeps only the vertical
            // scrollbar shown.
            _msgList.AutoScrollMinSize = Size.Empty;
            _msgList.PerformLayout();
            _msgList.HorizontalScroll.Visible = false;
            _msgList.VerticalScroll.Visible = true;
        }

        /// <summary>
        /// Double-buffered flow panel.
        /// </summary>
        private class BufferedFlow : FlowLayoutPanel
        {
            public BufferedFlow()
            {
                // Enables double buffering with all painting in WM_PAINT to cut flicker on large
                // rebuilds.
                DoubleBuffered = true;
                SetStyle(
                    ControlStyles.OptimizedDoubleBuffer |
                    ControlStyles.AllPaintingInWmPaint, true);
            }
        }

        /// <summary>
        /// Scrollable flow panel with the vertical scrollbar hidden.
        /// </summary>
        private class NoBarFlow : FlowLayoutPanel
        {
            /// <summary>
            /// Hides the native vertical scrollbar while AutoScroll still scrolls. Scrolling is
            /// driven by the wheel routing in MessageView.
            /// </summary>
            [DllImport("user32.dll")]
            static extern int ShowScrollBar(IntPtr hWnd, int wBar, bool bShow);

            /// <summary>
            /// Set while ShowScrollBar runs, since hiding the bar can raise layout or resize again
            /// and recurse into HideBar.
            /// </summary>
            bool _hiding;

            public NoBarFlow() { DoubleBuffered = true; }

            /// <summary>
            /// The bar is hidden again after handle creation, each layout and each resize, because
            /// AutoScroll can show it again on any of these.
            /// </summary>
            protected override void OnHandleCreated(EventArgs e)
            {
                base.OnHandleCreated(e);
                HideBar();
            }
            protected override void OnLayout(LayoutEventArgs e)
            {
                base.OnLayout(e);
                HideBar();
            }
            protected override void OnResize(EventArgs e)
            {
                base.OnResize(e);
                HideBar();
            }

            private void HideBar()
            {
                if (_hiding) return;
                _hiding = true;
                try
                {
                    if (IsHandleCreated)
                        ShowScrollBar(Handle, 1, false); // SB_VERT
                }
                catch { }
                finally { _hiding = false; }
            }
        }
    }
}
