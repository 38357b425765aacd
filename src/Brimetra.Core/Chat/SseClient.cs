/*
 * Keeps one server-sent-events stream open to the API, turns its text frames into typed events,
 * and passes them on through the static Event and StatusChanged callbacks. Start, SetEnabled and
 * the reconnect timer all go through Reevaluate and SafeConnect, which run only one ConnectAsync
 * loop at a time under the shared Gate lock. While connected, a heartbeat timer tracks when the
 * last message or heartbeat event arrived. If the stream goes quiet, it closes it, and
 * ScheduleReconnect retries with a growing delay. The online-user set, the business token and the
 * status are shared state updated from these worker and timer threads; SetForbidden also sets the
 * manual-stop flag, so nothing reconnects until Start runs again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Brimetra.Core
{
    /// <summary>
    /// Forbidden is set only by SetForbidden, which also sets the manual-stop flag, so it lasts
    /// until Start, Stop or turning notifications off resets the status.
    /// </summary>
    public enum SseStatus { Idle, Connecting, Connected, Forbidden }

    /// <summary>
    /// 基于 SSE（GET /sse/connect）的长连接客户端。处理 connect/online/offline/message/heartbeat/token/error 事件，
    /// 维护在线用户集合；服务端回写新 token 时更新业务 token，JWT 过期过久或鉴权失败时进入 Forbidden。
    /// 事件通过静态事件回调给订阅方（如聊天界面）。
    /// </summary>
    public static class SseClient
    {
        private const string PrefKey = "notify_enabled";
        /// <summary>
        /// Grace period in seconds added to a JWT exp claim: a token with exp 1000 can still be
        /// used to connect until the clock reaches 87400.
        /// </summary>
        private const long JwtRefreshSecs = 86400;
        /// <summary>
        /// A stream with no message or heartbeat event for this many milliseconds counts as dead;
        /// since it is checked every HeartbeatCheck ms, silence is noticed between 45 and about 50
        /// seconds after the last event.
        /// </summary>
        private const int HeartbeatTimeout = 45000;
        private const int HeartbeatCheck = 5000;
        /// <summary>
        /// Reconnect delays start at RetryBase and double with each attempt, up to RetryMax;
        /// ScheduleReconnect traces the sequence.
        /// </summary>
        private const int RetryBase = 8000;
        private const int RetryMax = 30000;

        /// <summary>
        /// Guards _loop, _resp, _cts, both timers and _onlineIds; the other static fields are
        /// written without it from worker and timer threads.
        /// </summary>
        private static readonly object Gate = new object();
        private static bool _enabled = true;
        private static SseStatus _status = SseStatus.Idle;
        private static string _connectingToken;
        /// <summary>
        /// The current response and its cancellation source are taken out together by
        /// CloseResponse, which is how Stop and the heartbeat end a read loop.
        /// </summary>
        private static HttpResponseMessage _resp;
        private static CancellationTokenSource _cts;
        private static StringBuilder _streamLine = new StringBuilder();
        /// <summary>
        /// State of the frame being built: HandleLine fills type and data from field lines and
        /// resets them to "message" and empty after each blank line.
        /// </summary>
        private static string _eventType = "message";
        private static string _eventData = "";
        /// <summary>
        /// Only the first complete frame after each connect is copied into _headRaw and checked by
        /// LooksLikeAuthError.
        /// </summary>
        private static bool _firstFrame = true;
        private static string _headRaw = "";
        /// <summary>
        /// Unix milliseconds of the last successful connect, message or heartbeat event; read by
        /// the heartbeat timer and by Reevaluate.
        /// </summary>
        private static long _lastEventAt;
        /// <summary>
        /// Counts reconnects scheduled since the last 200 response; ConnectAsync sets it back to
        /// zero on success.
        /// </summary>
        private static int _reconnectAttempt;
        /// <summary>
        /// Set by Stop and SetForbidden and cleared only by Start; while it is set, neither the
        /// timers nor the stream-closed path reconnect.
        /// </summary>
        private static bool _manualStop;
        private static Timer _hbTimer;
        private static Timer _reconnectTimer;
        /// <summary>当前在线用户 id 集合（由 connect 全量 + online/offline 增量维护）。</summary>
        private static readonly HashSet<string> _onlineIds = new HashSet<string>();
        /// <summary>
        /// Task of the running ConnectAsync; SafeConnect starts a new one only when this is null or
        /// completed.
        /// </summary>
        private static Task _loop;

        /// <summary>事件回调（type,data）：由工作线程触发，订阅方需自行切回 UI 线程。</summary>
        public static event Action<string, object> Event;
        /// <summary>
        /// Raised only when the status actually changes; exceptions from handlers are swallowed.
        /// </summary>
        public static event Action<SseStatus> StatusChanged;

        public static bool Enabled { get { return _enabled; } }
        public static SseStatus Status { get { return _status; } }

        /// <summary>
        /// Loads the saved notification switch, which defaults to on; it does not connect by
        /// itself.
        /// </summary>
        public static void InitPrefs()
        {
            _enabled = LocalStore.GetBool(PrefKey, true);
        }

        /// <summary>
        /// Takes effect at once through Reevaluate: switching off tears the stream down, and
        /// switching on connects if a token exists. With persist false only the in-memory flag
        /// changes.
        /// </summary>
        public static void SetEnabled(bool v, bool persist = true)
        {
            _enabled = v;
            if (persist) LocalStore.Set(PrefKey, v);
            Reevaluate();
        }

        /// <summary>进入 app 后调用：若通知开且有 token 则建连。</summary>
        public static void Start()
        {
            // Clearing the manual-stop flag here is the only way out of a stopped or Forbidden
            // state.
            _manualStop = false;
            SetStatus(SseStatus.Idle);
            Reevaluate();
        }

        public static void Stop()
        {
            // The flag is set before Teardown, so the ending read loop and any timer that fires
            // afterwards see it and do not reconnect.
            _manualStop = true;
            Teardown();
            SetStatus(SseStatus.Idle);
        }

        /// <summary>
        /// Works from the flags and the token. Disabled tears down, a missing token goes Idle and a
        /// token too far past expiry goes Forbidden. A live loop or pending retry is left running;
        /// otherwise a new connection starts.
        /// </summary>
        private static void Reevaluate()
        {
            if (_manualStop || !_enabled)
            {
                // A manual stop with notifications still on returns without touching the
                // connection or status.
                if (!_enabled) { Teardown(); SetStatus(SseStatus.Idle); }
                return;
            }
            string token = ApiClient.BizToken;
            if (string.IsNullOrEmpty(token)) { Teardown(); SetStatus(SseStatus.Idle); return; }
            if (!JwtUsable(token)) { SetForbidden(); return; }

            bool loopRunning;
            lock (Gate) { loopRunning = _loop != null && !_loop.IsCompleted; }
            bool hasTimer = _reconnectTimer != null;
            if (loopRunning || hasTimer)
            {
                // Same token: only the status is refreshed. A running loop whose last event is
                // older than the heartbeat timeout is shown as Connecting, not Connected.
                if (_connectingToken == token)
                {
                    bool deadLoop = NowMs() - _lastEventAt > HeartbeatTimeout;
                    SetStatus((loopRunning && !deadLoop) ? SseStatus.Connected : SseStatus.Connecting);
                    return;
                }
                // A changed token is only recorded here; the current loop or pending retry keeps
                // running and is not restarted with it.
                _connectingToken = token;
            }
            else
            {
                SafeConnect(token);
            }
        }

        /// <summary>
        /// Under Gate, a running loop blocks a second one. ConnectAsync runs synchronously up to
        /// its first await while the lock is held; C# locks are reentrant, so the locks taken
        /// inside CancelPending do not deadlock.
        /// </summary>
        private static void SafeConnect(string token)
        {
            lock (Gate)
            {
                if (_loop != null && !_loop.IsCompleted) return;
                _loop = ConnectAsync(token);
            }
        }

        private static async Task ConnectAsync(string token)
        {
            // Drops any previous response, pending retry timer and heartbeat before the new
            // request, so nothing from an earlier attempt stays alive beside it.
            CancelPending();
            _connectingToken = token;
            SetStatus(SseStatus.Connecting);

            try
            {
                string appToken = await AppTokenStore.EnsureAsync().ConfigureAwait(false);
                var req = new HttpRequestMessage(HttpMethod.Get, Env.ApiBase + "/sse/connect");
                req.Headers.TryAddWithoutValidation("Accept", "text/event-stream");
                req.Headers.TryAddWithoutValidation("token", token);
                req.Headers.TryAddWithoutValidation("X-App-Id", AppConst.AppId);
                if (!string.IsNullOrEmpty(appToken)) req.Headers.TryAddWithoutValidation("X-App-Token", appToken);

                // Stored under Gate so CloseResponse can cancel this request or its read from
                // another thread.
                var cts = new CancellationTokenSource();
                lock (Gate) { _cts = cts; }
                HttpResponseMessage resp;
                try
                {
                    // ResponseHeadersRead returns once the headers arrive and leaves the body open
                    // as the event stream.
                    resp = await Http.Sse.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // A failure caused by our own cancellation ends quietly; any other failure
                    // schedules a retry.
                    if (!cts.IsCancellationRequested) { Log.Warn("SSE 连接失败：" + ex.Message); ScheduleReconnect(); }
                    return;
                }
                lock (Gate) { _resp = resp; }

                int status = (int)resp.StatusCode;
                // 服务端回写的新 token
                IEnumerable<string> vals;
                // The first non-empty token header replaces the business token before the status
                // code is checked, so it is kept even on 401, 403 or other errors.
                if (resp.Headers.TryGetValues("token", out vals))
                {
                    foreach (var v in vals)
                    {
                        if (!string.IsNullOrEmpty(v)) { ApiClient.SetBizToken(v); _connectingToken = v; break; }
                    }
                }
                if (status == 401 || status == 403) { SetForbidden(); return; }
                // Any status other than 200, 401 or 403 is treated as temporary and retried.
                if (status != 200) { CloseResponse(); ScheduleReconnect(); return; }

                SetStatus(SseStatus.Connected);
                // Reset for each connection: the heartbeat clock starts now, the backoff count
                // clears, and frame parsing starts fresh, so the first frame is checked for auth
                // errors again.
                _lastEventAt = NowMs();
                _reconnectAttempt = 0;
                StartHeartbeat();
                _eventType = "message"; _eventData = "";
                _firstFrame = true; _headRaw = "";
                _streamLine.Clear();

                using (Stream stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    string line;
                    // Reads until the server ends the stream with a null line, the request is
                    // cancelled, or a frame sets the status to Forbidden.
                    while (!cts.IsCancellationRequested && (line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                    {
                        HandleLine(line);
                        if (_status == SseStatus.Forbidden) break;
                    }
                }
                if (!_manualStop && _status != SseStatus.Forbidden) OnStreamClosed();
            }
            catch (Exception ex)
            {
                // Any exception while reading ends the same way as a closed stream, unless stopped
                // or forbidden.
                if (!_manualStop && _status != SseStatus.Forbidden) { Log.Warn("SSE 流中断：" + ex.Message); OnStreamClosed(); }
            }
        }

        /// <summary>
        /// A line starting with "event:" or "data:" sets the pending type or data; a later data
        /// line in the same frame replaces an earlier one. A blank line sends the frame, and other
        /// lines such as comments are ignored.
        /// </summary>
        private static void HandleLine(string line)
        {
            if (line == null) return;
            if (line.StartsWith("event:")) { _eventType = line.Substring(6).Trim(); return; }
            if (line.StartsWith("data:")) { _eventData = line.Substring(5).Trim(); return; }
            if (line.Length == 0 || line == "\r")
            {
                // A frame with an explicit empty "event:" value is sent as message; a frame
                // without data is dropped.
                if (_eventData.Length > 0 && _eventType.Length > 0)
                {
                    if (_firstFrame)
                    {
                        _headRaw += _eventData;
                        _firstFrame = false;
                        // An auth-looking first frame stops everything: it is not sent on, and the
                        // return skips the parse-state reset.
                        if (LooksLikeAuthError(_headRaw)) { SetForbidden(); return; }
                    }
                    HandleEvent(_eventType, _eventData);
                }
                else if (_eventData.Length > 0 && _eventType.Length == 0)
                {
                    if (_firstFrame)
                    {
                        _headRaw += _eventData;
                        _firstFrame = false;
                        if (LooksLikeAuthError(_headRaw)) { SetForbidden(); return; }
                    }
                    HandleEvent("message", _eventData);
                }
                // Reset after every blank line, whether or not a frame was sent, so fields never
                // carry over into the next frame.
                _eventType = "message"; _eventData = "";
            }
        }

        // 仅看首帧：code 以 5 开头或含"身份无效"即视为身份失效
        private static bool LooksLikeAuthError(string head)
        {
            // Without a "code" key, only the Chinese text check counts.
            if (string.IsNullOrEmpty(head) || head.IndexOf("\"code\"", StringComparison.Ordinal) < 0)
                return head.IndexOf("身份无效", StringComparison.Ordinal) >= 0;
            // Any "code" whose value begins with 5 and three more digits matches: {"code":5001}
            // and {"code":"50000"} both match, while {"code":4001} counts only if the text
            // appears.
            return Regex.Match(head, "\"code\"\\s*:\\s*\"?5\\d{3}\"?").Success || head.IndexOf("身份无效", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Parses the data as JSON when it can, otherwise keeps the raw string, and updates
        /// internal state for the type. The same type is then raised, except that "token" is raised
        /// as "token-refresh" and an auth "error" leads to "forbidden". Unknown types are forwarded
        /// unchanged.
        /// </summary>
        private static void HandleEvent(string type, string raw)
        {
            object data = raw;
            object parsed = Json.Parse(raw);
            if (parsed != null) data = parsed;

            switch (type)
            {
                case "connect":
                    // 全量兜底：data.identities 是当前在线 user_id 数组
                    try
                    {
                        // The whole set is replaced from data.identities. Any exception while
                        // reading it is swallowed, and the event is still raised.
                        object d = parsed != null ? Jx.Get(parsed, "data") : null;
                        if (d != null && Jx.Get(d, "identities") != null)
                        {
                            var arr = Jx.Get(d, "identities") as IEnumerable<object>;
                            if (arr != null) lock (Gate) { _onlineIds.Clear(); foreach (var v in arr) _onlineIds.Add(Jx.ToStr(v, "")); }
                        }
                    }
                    catch { }
                    break;
                case "online":
                    {
                        // The user id is taken from userId, then uid, then id; an event with none
                        // of them is still raised but changes nothing.
                        string uid = Jx.Str(data, "userId", "");
                        if (string.IsNullOrEmpty(uid)) uid = Jx.Str(data, "uid", "");
                        if (string.IsNullOrEmpty(uid)) uid = Jx.Str(data, "id", "");
                        if (!string.IsNullOrEmpty(uid)) lock (Gate) { _onlineIds.Add(uid); }
                        break;
                    }
                case "offline":
                    {
                        string uid = Jx.Str(data, "userId", "");
                        if (string.IsNullOrEmpty(uid)) uid = Jx.Str(data, "uid", "");
                        if (string.IsNullOrEmpty(uid)) uid = Jx.Str(data, "id", "");
                        if (!string.IsNullOrEmpty(uid)) lock (Gate) { _onlineIds.Remove(uid); }
                        break;
                    }
                case "message":
                case "heartbeat":
                    // Only these two types refresh the heartbeat clock; connect, online, offline
                    // and other events do not.
                    _lastEventAt = NowMs();
                    break;
                case "token":
                    {
                        // A new token updates both the business token and the token Reevaluate
                        // compares against; the event goes out as token-refresh, never as token.
                        string nt = Jx.Str(data, "token", "");
                        if (!string.IsNullOrEmpty(nt))
                        {
                            ApiClient.SetBizToken(nt);
                            _connectingToken = nt;
                            Raise("token-refresh", nt);
                        }
                        return;
                    }
                case "error":
                    {
                        int code = Jx.Int(data, "code", 0);
                        string msg = Jx.Str(data, "msg", "");
                        // Codes of 50000 and above, or exactly that message text, stop the
                        // connection; other errors reach subscribers as error events.
                        if (code >= 50000 || msg == "身份无效") { SetForbidden(); return; }
                        break;
                    }
            }
            Raise(type, data);
        }

        /// <summary>
        /// The delegate is copied before the null check. Handler exceptions are logged and
        /// swallowed, so a subscriber can never end the read loop.
        /// </summary>
        private static void Raise(string type, object data)
        {
            var h = Event;
            if (h != null) { try { h(type, data); } catch (Exception ex) { Log.Warn("SSE 事件处理异常 " + type + "：" + ex.Message); } }
        }

        /// <summary>
        /// Clearing _connectingToken makes a later Reevaluate with the same token see it as
        /// changed, not as a live connection.
        /// </summary>
        private static void OnStreamClosed()
        {
            if (_manualStop) return;
            _connectingToken = null;
            ScheduleReconnect();
        }

        /// <summary>
        /// Delays for attempts 0, 1, 2, 3 and on are 8000, 16000, 30000 (from 32000) and 30000 ms,
        /// because the exponent is capped at 3 and the result at RetryMax.
        /// </summary>
        private static void ScheduleReconnect()
        {
            if (_manualStop) return;
            StopHeartbeat();
            lock (Gate)
            {
                // 同一次断线只排一次：心跳超时关流后，读循环收尾也会走到这里
                if (_reconnectTimer != null) return;
                int capped = Math.Min(_reconnectAttempt, 3);
                int delay = (int)Math.Min(RetryBase * Math.Pow(2, capped), RetryMax);
                _reconnectAttempt++;
                _reconnectTimer = new Timer(_ =>
                {
                    // The timer callback disposes and clears itself first, so a later failure can
                    // schedule a new timer.
                    lock (Gate) { if (_reconnectTimer != null) { _reconnectTimer.Dispose(); _reconnectTimer = null; } }
                    if (_manualStop) return;
                    string token = ApiClient.BizToken;
                    // If notifications are off or the token is missing or too old when the timer
                    // fires, the client goes Forbidden rather than Idle.
                    if (_enabled && !string.IsNullOrEmpty(token) && JwtUsable(token)) SafeConnect(token);
                    else SetForbidden();
                }, null, delay, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Fires first after HeartbeatCheck ms and then every HeartbeatCheck ms until stopped;
        /// ScheduleReconnect stops it, so one silence triggers one reconnect.
        /// </summary>
        private static void StartHeartbeat()
        {
            StopHeartbeat();
            lock (Gate)
            {
                _hbTimer = new Timer(_ =>
                {
                    if (_manualStop) return;
                    if (NowMs() - _lastEventAt > HeartbeatTimeout)
                    {
                        CloseResponse();
                        _connectingToken = null;
                        ScheduleReconnect();
                    }
                }, null, HeartbeatCheck, HeartbeatCheck);
            }
        }

        private static void StopHeartbeat()
        {
            lock (Gate) { if (_hbTimer != null) { _hbTimer.Dispose(); _hbTimer = null; } }
        }

        /// <summary>
        /// Used before each connect and by Teardown; it leaves _connectingToken and the status
        /// alone.
        /// </summary>
        private static void CancelPending()
        {
            CloseResponse();
            lock (Gate)
            {
                if (_reconnectTimer != null) { _reconnectTimer.Dispose(); _reconnectTimer = null; }
            }
            StopHeartbeat();
        }

        private static void CloseResponse()
        {
            HttpResponseMessage r;
            CancellationTokenSource c;
            // Both fields are taken and cleared under the lock, then cancelled and disposed
            // outside it. Errors are ignored, and a second call finds nulls and does nothing.
            lock (Gate) { r = _resp; _resp = null; c = _cts; _cts = null; }
            try { if (c != null) c.Cancel(); } catch { }
            try { if (r != null) r.Dispose(); } catch { }
        }

        private static void Teardown()
        {
            CancelPending();
            _connectingToken = null;
        }

        /// <summary>
        /// The stop flag is set first so the read loop and timers stop retrying. Subscribers then
        /// get the status event followed by a forbidden event.
        /// </summary>
        private static void SetForbidden()
        {
            _manualStop = true;
            Teardown();
            SetStatus(SseStatus.Forbidden);
            Raise("forbidden", null);
        }

        /// <summary>某人是否在线（SSE connect 的全量 + online/offline 增量）。</summary>
        public static bool IsOnline(string userId)
        {
            if (string.IsNullOrEmpty(userId)) return false;
            lock (Gate) { return _onlineIds.Contains(userId); }
        }

        /// <summary>
        /// Lets callers adjust the set between SSE events; the next connect event replaces the
        /// whole set again.
        /// </summary>
        public static void MarkOnline(string userId)
        {
            if (string.IsNullOrEmpty(userId)) return;
            lock (Gate) { _onlineIds.Add(userId); }
        }

        public static void MarkOffline(string userId)
        {
            if (string.IsNullOrEmpty(userId)) return;
            lock (Gate) { _onlineIds.Remove(userId); }
        }

        /// <summary>
        /// Each real change is reported twice: to StatusChanged and as a "status" Event carrying
        /// the enum name. Setting the same status again raises nothing.
        /// </summary>
        private static void SetStatus(SseStatus s)
        {
            if (_status == s) return;
            _status = s;
            var h = StatusChanged;
            if (h != null) { try { h(s); } catch { } }
            Raise("status", s.ToString());
        }

        /// <summary>
        /// A token whose exp cannot be read counts as usable; otherwise it stays usable for
        /// JwtRefreshSecs after exp.
        /// </summary>
        private static bool JwtUsable(string token)
        {
            long? exp = JwtExpSecs(token);
            if (exp == null) return true;
            return NowSec() <= exp.Value + JwtRefreshSecs;
        }

        /// <summary>解出 JWT 的 exp（秒级，UTC）。无法解析返回 null。</summary>
        private static long? JwtExpSecs(string token)
        {
            // Only the second dot-separated segment is decoded as JSON; any decode or parse
            // failure returns null.
            try
            {
                string[] seg = (token ?? "").Split(new char[] { '.' });
                if (seg.Length < 2) return null;
                string json = Encoding.UTF8.GetString(Base64UrlDecode(seg[1]));
                object obj = Json.Parse(json);
                if (obj == null || Jx.Get(obj, "exp") == null) return null;
                return Jx.Long(obj, "exp", 0);
            }
            catch { return null; }
        }

        /// <summary>Base64URL → 字节（Replace + 补 "="）。</summary>
        private static byte[] Base64UrlDecode(string s)
        {
            // Restores standard Base64 characters and pads to a multiple of four: "abc" becomes
            // "abc=" and "ab" becomes "ab==".
            string b64 = (s ?? "").Replace('-', '+').Replace('_', '/');
            while (b64.Length % 4 != 0) b64 += "=";
            return Convert.FromBase64String(b64);
        }

        private static long NowSec() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
        private static long NowMs() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
    }
}
