/*
 * Keeps one in-memory cache of the current user's chat sessions and messages. Data arrives three
 * ways: paged session lists and single-session opens fetched through ApiClient, messages returned
 * by SendText, and "message" events pushed over SseClient. Server session rows are merged by id,
 * falling back to a local session with Id 0 on the same channel, so a session made by
 * EnsureSession is adopted once the server reports its id. Both lists are guarded by _gate, but
 * the session objects handed out are shared and some of their fields (Unread, Online, Pinned, last
 * message) are written outside the lock. Public operations signal updates through Raise, except
 * UpsertMessage and SetActiveSession; pin state lives only in LocalStore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Brimetra.Core
{
    /// <summary>
    /// 消息中心的数据：会话列表（置顶在前，再按最后消息时间）与各会话的消息（按时间，去重，最多保留 AppConst.MaxMsgKeep 条）。
    /// 接口 /cs/*；SSE 的 message 事件实时并入，非本人消息计未读（当前会话除外）并交给 Notifier 提醒。
    /// </summary>
    public class MessageStore
    {
        /// <summary>
        /// The private constructor subscribes to SseClient.Event, so pushed messages are only
        /// handled once Instance has first been touched.
        /// </summary>
        public static readonly MessageStore Instance = new MessageStore();

        private const string PinKey = "chat.pinned";
        /// <summary>
        /// Serializes access to _sessions and _messages, which the SSE handler and ordinary callers
        /// both touch.
        /// </summary>
        private readonly object _gate = new object();
        private readonly List<ChatSession> _sessions = new List<ChatSession>();
        private readonly List<ChatMessage> _messages = new List<ChatMessage>();
        /// <summary>
        /// The session whose chat window is open; Merge and OnPushed compare against it by
        /// reference to keep its Unread at 0.
        /// </summary>
        private ChatSession _active;
        /// <summary>
        /// Last page loaded successfully; 0 means none yet, so the next LoadMoreSessions asks for
        /// page 1.
        /// </summary>
        private int _sessionPage;

        /// <summary>会话或消息有变化（可能在工作线程触发）。</summary>
        public event Action Changed;

        /// <summary>
        /// True when the last page came back full: with PerPageSessions 20, 20 rows gives true and
        /// 13 gives false. An exactly full last page therefore costs one more, empty, request.
        /// </summary>
        public bool HasMoreSessions { get; private set; }

        private MessageStore()
        {
            // Only "message" events whose data parses as a JSON object are handled; every other
            // event type is ignored here.
            SseClient.Event += (type, data) =>
            {
                if (type == "message" && Jx.Map(data) != null) OnPushed(NormMsgRow(Jx.Map(data)));
            };
        }

        public List<ChatSession> Sessions()
        {
            // Returns a sorted copy, so callers can enumerate it without the lock, but its
            // elements are the live session objects. Descending on a bool puts pinned (true)
            // first; within each group the newest LastMsgTime comes first.
            lock (_gate) return _sessions.OrderByDescending(s => s.Pinned).ThenByDescending(s => s.LastMsgTime).ToList();
        }

        public ChatSession FindSession(string channelType, int channelId)
        {
            // Also matches sessions that still have Id 0; gives null when nothing is on that
            // channel.
            lock (_gate) return _sessions.FirstOrDefault(s => s.ChannelType == channelType && s.ChannelId == channelId);
        }

        public async Task RefreshSessions()
        {
            // Only resets paging; sessions already held stay in the list and are updated by Merge
            // as page 1 comes back.
            _sessionPage = 0;
            await LoadMoreSessions();
        }

        public async Task LoadMoreSessions()
        {
            // The page number is advanced only after a successful reply, so a failed call leaves
            // _sessionPage alone and the next call asks for the same page again.
            int page = _sessionPage + 1;
            var r = await ApiClient.GetAsync("/cs/session/list", new Dictionary<string, object> { { "page", page }, { "perPage", AppConst.PerPageSessions } });
            // On failure nothing changes: no Raise, and HasMoreSessions keeps its old value.
            if (Jx.Int(r, "code", -1) != 0) return;
            var rows = Jx.GetList(Jx.Get(r, "data"), "list");
            lock (_gate)
                foreach (var row in rows) Merge(Jx.Map(row));
            _sessionPage = page;
            HasMoreSessions = rows.Count >= AppConst.PerPageSessions;
            Raise();
        }

        // 服务端会话行并入：按 Id 找，找不到就认领同频道的本地会话，再不然新建
        private ChatSession Merge(Dictionary<string, object> row)
        {
            // Callers must hold _gate. The name, avatar and tag keep their current values when the
            // row lacks them, while unread, last_time and last_msg fall back to 0 or "".
            int id = Jx.Int(row, "id");
            string ct = Jx.Str(row, "channel_type");
            int cid = Jx.Int(row, "channel_id");
            // Lookup order is server id first, then a local Id 0 placeholder for the same channel.
            // This keeps the object that EnsureSession handed out, so references held elsewhere
            // stay valid after adoption.
            var s = _sessions.FirstOrDefault(x => x.Id == id)
                ?? _sessions.FirstOrDefault(x => x.Id == 0 && x.ChannelType == ct && x.ChannelId == cid);
            if (s == null) { s = new ChatSession(); _sessions.Add(s); }
            s.Id = id;
            s.ChannelType = ct;
            s.ChannelId = cid;
            s.UserId = Jx.Int(row, "user_id");
            s.CounterpartUid = Jx.Int(row, "counterpart_uid");
            s.CounterpartName = Jx.Str(row, "counterpart_name", s.CounterpartName);
            s.CounterpartAvatar = Jx.Str(row, "counterpart_avatar", s.CounterpartAvatar);
            s.SessionTag = Jx.Str(row, "tag", s.SessionTag);
            // The open session always shows 0, whatever unread count the server sends.
            s.Unread = ReferenceEquals(s, _active) ? 0 : Jx.Int(row, "unread");
            s.LastMsgTime = Jx.Long(row, "last_time");
            s.LastMsgContent = Jx.Str(row, "last_msg");
            // Pinned() re-reads and re-parses LocalStore for each merged row.
            s.Pinned = Pinned().Contains(id);
            return s;
        }

        /// <summary>找到或在本地新建一个会话（服务端会话由 AdoptSessionId / SendText 建立）。</summary>
        public ChatSession EnsureSession(string channelType, int channelId, string name, string avatar, string tag)
        {
            ChatSession s;
            lock (_gate)
            {
                // Matches by channel alone, so an existing session is returned unchanged; name,
                // avatar and tag are only used for a new one.
                s = _sessions.FirstOrDefault(x => x.ChannelType == channelType && x.ChannelId == channelId);
                if (s == null)
                {
                    // A new session keeps Id 0 until AdoptSessionId or SendText learns its server
                    // id.
                    s = new ChatSession { ChannelType = channelType, ChannelId = channelId, CounterpartName = name ?? "", CounterpartAvatar = avatar ?? "", SessionTag = tag ?? "" };
                    _sessions.Add(s);
                }
            }
            // Raises even when an existing session was returned and nothing changed.
            Raise();
            return s;
        }

        /// <summary>向服务端打开（找或建）该频道的会话，把服务端 id 与资料并入本地会话，再取最新一页消息。</summary>
        public async Task AdoptSessionId(string channelType, int channelId)
        {
            // Steps run in order: open the session on the server, merge the returned row (which
            // adopts any Id 0 placeholder), then fetch the newest 20 messages with the adopted Id.
            var r = await ApiClient.PostAsync("/cs/session/open", new Dictionary<string, object> { { "channel_type", channelType }, { "channel_id", channelId } });
            var row = Jx.GetMap(r, "data");
            // On a failed open it returns quietly, with no Raise.
            if (Jx.Int(r, "code", -1) != 0 || row == null) return;
            ChatSession s;
            lock (_gate) s = Merge(row);
            var list = await ApiClient.GetAsync("/cs/message/list", new Dictionary<string, object> { { "session_id", s.Id }, { "page", 1 }, { "perPage", 20 } });
            // A failed message list yields an empty list, so nothing is merged; messages already
            // held are replaced rather than duplicated.
            foreach (var m in Jx.GetList(Jx.Get(list, "data"), "list")) UpsertMessage(NormMsgRow(Jx.Map(m)));
            // MarkSessionRead raises Changed itself, hence the else.
            if (ReferenceEquals(s, _active)) MarkSessionRead(s);   // 聊天窗已开着：服务端也记已读
            else Raise();
        }

        /// <summary>退出登录：丢掉上一位用户的会话与消息。</summary>
        public void Clear()
        {
            // Pinned ids in LocalStore and HasMoreSessions are left as they are.
            lock (_gate) { _sessions.Clear(); _messages.Clear(); _active = null; _sessionPage = 0; }
            Raise();
        }

        public void SetActiveSession(ChatSession s)
        {
            // No lock, no Raise and no server call here; the server's read state is only updated
            // through MarkSessionRead. Passing null leaves no session active.
            _active = s;
            if (s != null) s.Unread = 0;
        }

        public void MarkSessionRead(ChatSession s)
        {
            if (s == null) return;
            s.Unread = 0;
            // The request is not awaited and its result is ignored. A session with Id 0 is only
            // cleared locally.
            if (s.Id > 0) _ = ApiClient.PostAsync("/cs/session/read", new Dictionary<string, object> { { "session_id", s.Id } });
            Raise();
        }

        public async Task CheckSessionOnline(ChatSession s)
        {
            if (s == null || s.Id <= 0) return;
            var r = await ApiClient.GetAsync("/cs/session/online", new Dictionary<string, object> { { "session_id", s.Id } });
            if (Jx.Int(r, "code", -1) != 0) return;
            bool online = Jx.Bool(Jx.Get(r, "data"), "online");
            // Raises only when the online state actually changed.
            if (s.Online == online) return;
            s.Online = online;
            Raise();
        }

        public void TogglePin(ChatSession s)
        {
            s.Pinned = !s.Pinned;
            // Ids come from Pinned(), which turns stored entries that don't parse into 0; toggling
            // pins {3} and 7 stores "3,7".
            var ids = Pinned();
            if (s.Pinned) ids.Add(s.Id); else ids.Remove(s.Id);
            LocalStore.Set(PinKey, string.Join(",", ids));
            Raise();
        }

        // 置顶的会话 id，本地存成 "1,2,3"
        private HashSet<int> Pinned() =>
            new HashSet<int>(LocalStore.GetStr(PinKey, "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => Jx.ToInt(x)));

        public List<ChatMessage> MessagesForChat(ChatSession s)
        {
            // Messages are keyed by server session id, so a session that still has Id 0 has none.
            if (s == null || s.Id <= 0) return new List<ChatMessage>();
            // Ordering by CreatedAt and then Id keeps messages sent in the same second in the
            // server's order.
            lock (_gate) return _messages.Where(m => m.SessionId == s.Id).OrderBy(m => m.CreatedAt).ThenBy(m => m.Id).ToList();
        }

        /// <summary>接口/推送的消息行 → ChatMessage（mine 由服务端按查看者给出）。</summary>
        public ChatMessage NormMsgRow(Dictionary<string, object> row) => new ChatMessage
        {
            Id = Jx.Int(row, "id"),
            SessionId = Jx.Int(row, "session_id"),
            Mine = Jx.Bool(row, "mine"),
            SenderType = Jx.Str(row, "sender_type"),
            SenderName = Jx.Str(row, "sender_name"),
            SenderAvatar = Jx.Str(row, "sender_avatar"),
            ContentType = Jx.Str(row, "content_type", "text"),
            Content = Jx.Str(row, "content"),
            CreatedAt = Jx.Long(row, "created_at"),
        };

        /// <summary>并入一条消息；已有（同 DedupeKey）返回 false。超出保留上限时丢最早的。</summary>
        public bool UpsertMessage(ChatMessage m)
        {
            lock (_gate)
            {
                // A linear scan over every stored message, across all sessions.
                int i = _messages.FindIndex(x => x.DedupeKey == m.DedupeKey);
                // A message already held is overwritten with the newer copy. Returning false makes
                // OnPushed skip the unread count, the notification and Raise.
                if (i >= 0) { _messages[i] = m; return false; }
                _messages.Add(m);
                // Eviction is global and by age: when the store is full, the message with the
                // oldest CreatedAt goes, then the lowest Id. If a newly added history message is
                // the oldest, that message itself is dropped.
                if (_messages.Count > AppConst.MaxMsgKeep)
                    _messages.Remove(_messages.OrderBy(x => x.CreatedAt).ThenBy(x => x.Id).First());
                return true;
            }
        }

        public async Task<bool> SendText(ChatSession s, string text)
        {
            var body = new Dictionary<string, object> { { "content_type", "text" }, { "content", text } };
            // Without a server id the channel is sent instead, so the server finds or creates the
            // session.
            if (s.Id > 0) body["session_id"] = s.Id;
            else { body["channel_type"] = s.ChannelType; body["channel_id"] = s.ChannelId; }
            var r = await ApiClient.PostAsync("/cs/message/send", body);
            var row = Jx.GetMap(r, "data");
            // On failure it returns false, with nothing stored and no Raise.
            if (Jx.Int(r, "code", -1) != 0 || row == null) return false;
            var m = NormMsgRow(row);
            // Only the id is adopted from the reply; the session's other fields are not merged
            // here. Unread is left untouched.
            if (s.Id == 0) s.Id = m.SessionId;
            UpsertMessage(m);
            s.LastMsgTime = m.CreatedAt;
            s.LastMsgContent = m.Content;
            Raise();
            return true;
        }

        private void OnPushed(ChatMessage m)
        {
            // A duplicate push is dropped entirely.
            if (!UpsertMessage(m)) return;
            ChatSession s;
            lock (_gate) s = _sessions.FirstOrDefault(x => x.Id == m.SessionId);
            if (s == null)
            {
                // For an unknown session the message is already stored; the refresh, which is not
                // awaited, reloads page 1 so the session and its unread count come from the server
                // row.
                _ = RefreshSessions();
            }
            else
            {
                s.LastMsgTime = m.CreatedAt;
                s.LastMsgContent = m.Content;
                // The user's own messages, for example from another connection, only update the
                // preview and leave Unread alone.
                if (!m.Mine && ReferenceEquals(s, _active)) MarkSessionRead(s);   // 正在看的会话：服务端也记已读
                else if (!m.Mine) s.Unread++;
            }
            // Fires for every new message the user did not send, including ones in the open
            // session; Notifier picks between sound and speech using its own InConversation flag.
            // For example, "客服" and "hi" give "客服：hi", and an empty name gives just "hi".
            if (!m.Mine) Notifier.Notify((m.SenderName != "" ? m.SenderName + "：" : "") + m.Content);
            Raise();
        }

        /// <summary>
        /// Handlers run synchronously on the calling thread, which may be the SSE thread, so UI
        /// handlers must marshal themselves.
        /// </summary>
        private void Raise() => Changed?.Invoke();
    }
}
