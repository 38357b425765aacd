/*
 * Shows a dialog where the user moves a tile map under a fixed centre pin, searches for places or
 * jumps to an IP-derived position, and then confirms; the dialog then exposes the centre as GCJ-02
 * coordinates plus province, city, district and address strings. TileMapPanel owns the centre and
 * zoom, turns drags, wheel and button zoom into view changes and raises ViewChanged. The form
 * answers each change by refreshing the coordinate line and restarting a 350 ms timer whose tick
 * runs the reverse lookup. A busy flag and a pending flag serialise the lookup, and a result is
 * dropped if the centre moved while TdtService was answering. The panel paints from a bounded
 * bitmap cache and fetches missing tiles asynchronously through the backend, marshalling each
 * result back to the UI thread before storing it and repainting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Brimetra.Core;

namespace Brimetra.App
{
    /// <summary>
    /// 工作地点 / 定位管理 —— PC 端地图选点器（搜索地址/地标/小区、+/－ 缩放、定位、拖动选点(水滴大头针固定在视区中心)、点击确认）。
    ///   ● 地图：本地瓦片底图（TileMapPanel，经服务端 /tile 代理取瓦片）+ 中心红色水滴大头针；
    ///   ● 搜索：TdtService.SearchAsync，展示名称/地址；
    ///   ● 定位：TdtService.IpLocateAsync（后端 IP 定位），把中心移到命中处；
    ///   ● 缩放：+/－ 按钮直接调用 TileMapPanel.ZoomIn/ZoomOut（3~18 钳制）；
    ///   ● 拖动：瓦片拖动由 TileMapPanel 处理，释放(ViewChanged)后防抖反查中心点。
    ///
    /// 坐标/反查：本类内部一律使用 GCJ-02 坐标，反查地址亦传 GCJ-02。
    /// - 省/市/区：缓存 TdtRegeo 区域字段（Province/City/District），确认时连同
    ///   MergerName、Address、ShortName 与坐标一并回传。
    /// </summary>
    public class LocationPickerForm : Form
    {
        // ── 回传结果 ──
        /// <summary>经度 GCJ-02。</summary>
        public double Lng { get; private set; }
        /// <summary>纬度 GCJ-02。</summary>
        public double Lat { get; private set; }
        /// <summary>简短名称。</summary>
        public string LocationName { get { return ShortName; } }

        // ── 区域字段 ──
        public string Province { get; private set; } = "";
        /// <summary>
        /// All six region strings start empty and are written only by ApplyRegeo and DoIpLocate;
        /// ApplyRegeo leaves them untouched when the lookup returns no usable field, so they keep
        /// the last successful values.
        /// </summary>
        public string City { get; private set; } = "";
        public string District { get; private set; } = "";
        public string Address { get; private set; } = "";
        public string ShortName { get; private set; } = "";
        public string MergerName { get; private set; } = "";

        // ── UI ──
        private TileMapPanel _map;
        private TextBox _search;
        /// <summary>
        /// Rows are added in the same order as _pois, so a row index is also a _pois index;
        /// SelectPoi relies on this.
        /// </summary>
        private ListBox _results;
        private Label _addrLine;
        private Label _coordLine;
        private Label _msg;
        private Button _confirmBtn;

        // ── 状态 ──
        private List<TdtPoi> _pois = new List<TdtPoi>();
        /// <summary>
        /// One-shot debounce: every map change restarts it and its tick stops it before resolving,
        /// so a burst of changes yields one lookup 350 ms after the last one.
        /// </summary>
        private readonly Timer _debounce;
        /// <summary>
        /// True while ResolveCenter awaits the service; a second call then only sets
        /// _pendingResolve and returns. Confirm also polls it.
        /// </summary>
        private bool _resolving;
        /// <summary>
        /// Asks the running ResolveCenter loop for one more pass with the newest centre.
        /// </summary>
        private bool _pendingResolve;
        /// <summary>
        /// Blocks overlapping clicks on the locate button; DoIpLocate resets it in its finally.
        /// </summary>
        private bool _locating;

        // ── 构造参数 ──
        private readonly double _initLat;
        private readonly double _initLng;

        /// <summary>无初始坐标构造：起始点为默认位置。</summary>
        public LocationPickerForm() : this(0, 0) { }

        /// <param name="initialLatGcj">初始中心纬度（GCJ-02）。0/0 表示无已知位置。</param>
        /// <param name="initialLngGcj">初始中心经度（GCJ-02）。</param>
        public LocationPickerForm(double initialLatGcj, double initialLngGcj)
        {
            // Kept until Load, when InitView applies them; 0/0 means no known position.
            _initLat = initialLatGcj;
            _initLng = initialLngGcj;

            Text = "地图选点";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(760, 620);
            MinimumSize = new Size(600, 480);
            BackColor = Theme.Bg;
            Font = Theme.FBody;

            // ── 顶栏：搜索框 + 搜索/＋/－/定位 ──
            var topBar = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Color.White };
            _search = Ui.Input("搜索地址、地标、小区名称", false, 320);
            _search.Location = new Point(16, 13);
            // Enter runs the search; SuppressKeyPress stops the key from also reaching the TextBox
            // as input.
            _search.KeyDown += async (s, e) =>
            {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; await DoSearch(); }
            };
            var btnSearch = Ui.GhostButton("搜索", async (s, e) => await DoSearch(), 72);
            btnSearch.Location = new Point(344, 12);
            // The zoom buttons call the panel directly; its SetZoom clamps to 3–18 and raises
            // ViewChanged only if the level changed, which then restarts the debounce.
            var btnZoomIn = Ui.GhostButton("＋", (s, e) => _map.ZoomIn(), 40);
            btnZoomIn.Location = new Point(428, 12);
            var btnZoomOut = Ui.GhostButton("－", (s, e) => _map.ZoomOut(), 40);
            btnZoomOut.Location = new Point(472, 12);
            var btnLocate = Ui.GhostButton("定位", async (s, e) => await DoIpLocate(), 64);
            btnLocate.Location = new Point(524, 12);

            topBar.Controls.Add(_search);
            topBar.Controls.Add(btnSearch);
            topBar.Controls.Add(btnZoomIn);
            topBar.Controls.Add(btnZoomOut);
            topBar.Controls.Add(btnLocate);

            // ── 地图区 ──
            _map = new TileMapPanel { Dock = DockStyle.Fill };
            // Panel changes reach the form only through this event: a drag release, a zoom change,
            // SetView or SetCenterGcj.
            _map.ViewChanged += (s, e) => OnMapMoved();

            // ── 搜索结果列表（顶栏下方）──
            _results = new ListBox
            {
                Dock = DockStyle.Top,
                Height = 0,
                Visible = false,
                Font = Theme.FBody,
                IntegralHeight = false,
                BorderStyle = BorderStyle.FixedSingle,
            };
            // A click and Enter both go through SelectPoi, which ignores the action when no row is
            // selected.
            _results.Click += (s, e) => SelectPoi();
            _results.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; SelectPoi(); }
            };

            // ── 底部面板：大头针/地址/坐标/消息/确认位置 ──
            var panel = new Panel { Dock = DockStyle.Bottom, Height = 150, BackColor = Color.White };
            var pin = new Label { Text = "📍", Font = Theme.FBody, ForeColor = Color.FromArgb(224, 55, 55), AutoSize = true, Location = new Point(18, 16), BackColor = Color.Transparent };
            _addrLine = new Label { Text = "移动地图选择位置", Font = Theme.FBody, ForeColor = Theme.Text, AutoSize = false, Location = new Point(42, 16), Width = 660, Height = 40, BackColor = Color.Transparent };
            _coordLine = new Label { Text = "", Font = Theme.FSmall, ForeColor = Theme.SubText, AutoSize = true, Location = new Point(42, 60), BackColor = Color.Transparent };
            _msg = new Label { Text = "", Font = Theme.FSmall, ForeColor = Theme.Danger, AutoSize = true, Location = new Point(42, 82), BackColor = Color.Transparent };
            _confirmBtn = Ui.PrimaryButton("确认位置", async (s, e) => await Confirm(), 180);
            _confirmBtn.Location = new Point(42, 104);
            panel.Controls.Add(pin);
            panel.Controls.Add(_addrLine);
            panel.Controls.Add(_coordLine);
            panel.Controls.Add(_msg);
            panel.Controls.Add(_confirmBtn);

            // Docked controls are laid out from the last added to the first, so the Fill map is
            // added first and gets the space left by the bottom panel, the top bar and the result
            // list; the top bar is added after the list so the list sits below it.
            Controls.Add(_map);      // Fill
            Controls.Add(_results);  // Top
            Controls.Add(topBar);    // Top
            Controls.Add(panel);     // Bottom

            _debounce = new Timer { Interval = 350 };
            _debounce.Tick += async (s, e) => { _debounce.Stop(); await ResolveCenter(); };
            // The view is set at Load, after every control has been created and added.
            Load += (s, e) => InitView();
        }

        // ======================================================
        // 初始化 / 地图移动
        // ======================================================
        private void InitView()
        {
            double lat = _initLat, lng = _initLng;
            // With no known position, the map falls back to the same fixed centre that
            // TileMapPanel starts with.
            if (lat == 0 && lng == 0) { lat = 30.860464; lng = 120.990915; }
            // SetView raises ViewChanged, so the debounce is already armed. The direct call below
            // starts a lookup at once. The later tick either finds that lookup still running and
            // queues a pass through _pendingResolve, or runs another lookup for the same point.
            _map.SetView(lat, lng, 16);
            UpdateCoordLine();
            _ = ResolveCenter();
        }

        /// <summary>中心变化 350ms 防抖后触发反查；同时立刻刷新坐标行（即时跟踪移动）。</summary>
        private void OnMapMoved()
        {
            // Stopping and then starting the timer restarts the 350 ms interval, so moving again
            // within it postpones the lookup.
            UpdateCoordLine();
            _debounce.Stop();
            _debounce.Start();
        }

        /// <summary>坐标行（GCJ-02）与记录的 Lng/Lat 同步。</summary>
        private void UpdateCoordLine()
        {
            // Confirm calls this again before closing, so the returned Lng/Lat are the panel
            // centre at that moment, not the point that was last looked up.
            _coordLine.Text = _map.CenterLatGcj.ToString("F6") + ", " + _map.CenterLngGcj.ToString("F6");
            Lng = _map.CenterLngGcj;
            Lat = _map.CenterLatGcj;
        }

        // ======================================================
        // 反查地址
        // ======================================================
        /// <summary>
        /// 反查 -&gt; 省市区 + 地址。并发时只置待续标记 ——
        /// 反查完成时对比实时中心，过时坐标的结果永不写入。
        /// </summary>
        private async Task ResolveCenter()
        {
            // Callers are UI event handlers, so a plain bool is enough to detect re-entry while an
            // earlier call is suspended at the await. Example: call A awaits for point P1, the
            // user drags to P2 and the tick calls B; B sets the pending flag and returns, then A
            // sees that the centre differs from P1, discards its result and loops to resolve P2.
            if (_resolving) { _pendingResolve = true; return; }
            // Any service exception ends the loop and drops queued passes; the finally still
            // clears the flag so later calls can run.
            _resolving = true;
            try
            {
                do
                {
                    // Cleared before the centre is snapshotted, so a request that arrives during
                    // this pass's await forces one more pass.
                    _pendingResolve = false;
                    double lng = _map.CenterLngGcj;
                    double lat = _map.CenterLatGcj;
                    var re = await TdtService.ReverseAsync(lng, lat);
                    // 反查期间中心已变为别的点 —— 旧坐标结果丢弃，立即按最新中心续跑
                    if (Math.Abs(lng - _map.CenterLngGcj) > 1e-9 || Math.Abs(lat - _map.CenterLatGcj) > 1e-9)
                    {
                        // The 1e-9 tolerance treats any real move as a change; continue jumps to
                        // the while test, which sees the flag just set and starts another pass.
                        _pendingResolve = true;
                        continue;
                    }
                    // lng and lat are the snapshot, which has just been shown to equal the current
                    // centre.
                    ApplyRegeo(re, lng, lat);
                }
                while (_pendingResolve);
            }
            catch { /* 反查失败：保持现有显示，不报错 */ }
            finally { _resolving = false; }
        }

        /// <summary>
        /// A result counts as a miss only when province, city, formatted address, detail address
        /// and street are all empty; a district on its own is not enough.
        /// </summary>
        private void ApplyRegeo(TdtRegeo re, double lng, double lat)
        {
            if (string.IsNullOrEmpty(re.Province) && string.IsNullOrEmpty(re.City)
                && string.IsNullOrEmpty(re.FormattedAddress) && string.IsNullOrEmpty(re.DetailAddress)
                && string.IsNullOrEmpty(re.Street))
            {
                // 反查不到地址：保留已有地址字段与地址行文本，尚无地址时提示
                if (string.IsNullOrEmpty(MergerName)) _addrLine.Text = "未能解析该点地址";
                _msg.Text = "";
                return;
            }
            // On a hit the region fields are replaced as a set, empty values included, so a
            // partial result clears values left from an earlier point.
            Province = re.Province;
            City = re.City;
            District = re.District;
            MergerName = JoinRegion(re.Province, re.City, re.District);
            // Fallbacks: ShortName prefers DetailAddress, then Street. Address prefers
            // FormattedAddress, then the joined region. The label shows DetailAddress, then the
            // joined region, then the placeholder. Example: with an empty detail, street "S" and
            // region "PCD", ShortName is "S" and the label shows "PCD".
            ShortName = !string.IsNullOrEmpty(re.DetailAddress) ? re.DetailAddress : re.Street;
            Address = !string.IsNullOrEmpty(re.FormattedAddress) ? re.FormattedAddress : MergerName;
            string display = !string.IsNullOrEmpty(re.DetailAddress) ? re.DetailAddress : MergerName;
            _addrLine.Text = string.IsNullOrEmpty(display) ? "未能解析该点地址" : display;
            _msg.Text = "";
        }

        /// <summary>省市区简单拼接。</summary>
        private static string JoinRegion(params string[] parts)
        {
            var sb = new StringBuilder();
            // No separator is inserted and null or empty parts are skipped: ("P", "C", null)
            // yields "PC"; all parts empty yields "", which Confirm tests for.
            foreach (var p in parts) if (!string.IsNullOrEmpty(p)) sb.Append(p);
            return sb.ToString();
        }

        // ======================================================
        // 搜索
        // ======================================================
        private async Task DoSearch()
        {
            // Whitespace-only input counts as empty and never reaches the service.
            string keyword = _search.Text.Trim();
            if (keyword.Length == 0) { _msg.Text = "请输入搜索关键词"; return; }
            _msg.Text = "搜索中…";
            try
            {
                // The result replaces _pois before the list is rebuilt, keeping rows and _pois
                // aligned. An exception is shown the same way as no matches.
                _pois = await TdtService.SearchAsync(keyword, "全国");
            }
            catch { _pois = new List<TdtPoi>(); }

            _results.Items.Clear();
            foreach (var po in _pois)
            {
                string name = po.Name;
                // The address is appended after two spaces only when present.
                string addr = string.IsNullOrEmpty(po.Address) ? "" : "  " + po.Address;
                _results.Items.Add(name + addr);
            }
            if (_pois.Count == 0)
            {
                _results.Visible = false;
                _results.Height = 0;
                _msg.Text = "未找到相关地点，请尝试其他关键词";
            }
            else
            {
                _msg.Text = "";
                // Each result gets 40 px, plus 2 for the border, capped at 200: 3 results give 122
                // px, and 5 or more give 200.
                _results.Height = Math.Min(200, _pois.Count * 40 + 2);
                _results.Visible = true;
                _results.BringToFront();
            }
        }

        private void SelectPoi()
        {
            int i = _results.SelectedIndex;
            // -1 means no row is selected; the upper bound keeps the index valid for _pois.
            if (i < 0 || i >= _pois.Count) return;
            var po = _pois[i];
            _results.Visible = false;
            _results.Height = 0;
            _search.Text = po.Name;
            // Picking a result always resets the zoom to 16. The move is then handled like any map
            // change, so the address shown comes from the reverse lookup, not from the search
            // result.
            _map.SetView(po.Lat, po.Lng, 16);
            OnMapMoved();
        }

        // ======================================================
        // 定位
        // ======================================================
        private async Task DoIpLocate()
        {
            if (_locating) return;
            _locating = true;
            _msg.Text = "定位中…";
            try
            {
                TdtIpLocation ip = await TdtService.IpLocateAsync();
                // A null result and an exception show the same message; the finally still clears
                // _locating after this early return.
                if (ip == null) { _msg.Text = "IP 定位失败，请手动搜索或拖动地图"; return; }
                _search.Text = "";
                _results.Visible = false;
                _results.Height = 0;
                _map.SetView(ip.Lat, ip.Lng, 16);
                // Region fields are filled from the IP result right away, so Confirm has text
                // before the reverse lookup returns. ShortName is set only when empty, and the
                // debounced lookup started below overwrites all of them if it finds an address.
                Province = ip.Province;
                City = ip.City;
                District = ip.District;
                MergerName = JoinRegion(ip.Province, ip.City, ip.District);
                if (string.IsNullOrEmpty(ShortName)) ShortName = MergerName;
                Address = MergerName;
                UpdateCoordLine();
                OnMapMoved();
            }
            catch { _msg.Text = "IP 定位失败，请手动搜索或拖动地图"; }
            finally { _locating = false; }
        }

        // ======================================================
        // 确认
        // ======================================================
        private async Task Confirm()
        {
            // Disabling the button stops a second Confirm from starting while this one awaits.
            _confirmBtn.Enabled = false;
            try
            {
                // 移动后的防抖反查还没跑完：等它，再按当前中心反查，地址与坐标一致再回传
                bool moved = _debounce.Enabled || _resolving;
                // moved is captured before the timer is stopped: a pending tick or a running
                // lookup means the shown address may belong to an older centre.
                _debounce.Stop();
                while (_resolving) await Task.Delay(50);
                // Polling every 50 ms lets a running lookup finish first, because calling
                // ResolveCenter while it runs would only set the pending flag and return. A fresh
                // lookup also runs when either name is still empty.
                if (moved || string.IsNullOrEmpty(MergerName) || string.IsNullOrEmpty(ShortName)) await ResolveCenter();
            }
            catch { }
            finally { _confirmBtn.Enabled = true; }
            // Syncs Lng/Lat with the final centre before the caller reads them.
            UpdateCoordLine();
            // The dialog stays open only when both names are empty; either one is enough to return
            // OK.
            if (string.IsNullOrEmpty(MergerName) && string.IsNullOrEmpty(ShortName))
            {
                _msg.Text = "未能获取位置信息，请稍后重试";
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is not in the Controls collection, so the form disposes it explicitly.
            if (disposing && _debounce != null) _debounce.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// 本地瓦片底图 + 水滴大头针。
    ///
    /// 坐标系：
    /// - 对外中心坐标为 GCJ-02（Center / SetView / 拖动均以 GCJ 中心表示）。
    /// - 瓦片渲染/拖动取中心 -> 转 WGS-84（Geo.Gcj02ToWgs84）后求瓦片坐标，拖动后再转回 GCJ-02（Geo.Wgs84ToGcj02）。
    ///
    /// 瓦片 URL 走本后端代理（Geo.TileUrl）。
    /// </summary>
    public class TileMapPanel : Control
    {
        /// <summary>
        /// Raised by SetView, SetCenterGcj and a changed zoom level; a drag raises it once, on
        /// mouse release, not for each pixel moved.
        /// </summary>
        public event EventHandler ViewChanged;

        private int _zoom = 16;
        /// <summary>
        /// These defaults match the form's fallback centre. The centre is stored as GCJ-02 and
        /// converted to WGS-84 only for tile math.
        /// </summary>
        private double _centerLatGcj = 30.860464, _centerLngGcj = 120.990915;

        /// <summary>zoom 上限（缩放钳制用）。</summary>
        public const int MaxZoomLevel = 18;
        public const int MinZoomLevel = 3;
        /// <summary>
        /// Counts cached bitmaps, and each tile position can hold two of them, one per layer type.
        /// </summary>
        private const int CacheLimit = 600;

        /// <summary>
        /// 已下载的瓦片位图缓存：key = type/z/x/y。
        /// 只保留最近 600 个瓦片（队列淘汰最早加入项）。
        /// </summary>
        private readonly Dictionary<string, Image> _cache = new Dictionary<string, Image>();
        /// <summary>
        /// Keys whose fetch is under way. StoreTile removes a key whether or not an image arrived,
        /// so a failed tile is requested again on a later paint.
        /// </summary>
        private readonly HashSet<string> _inflight = new HashSet<string>();
        /// <summary>
        /// The order is insertion, not use, so a tile drawn on every paint can still be the one
        /// evicted.
        /// </summary>
        private readonly List<string> _cacheOrder = new List<string>(); // 按加入顺序追踪，用于驱逐

        // ── 拖动状态 ──
        private bool _dragging;
        /// <summary>
        /// Last mouse position seen in a drag; each move is measured from it rather than from the
        /// press point, so it pans only by the new offset.
        /// </summary>
        private Point _dragLast;
        private bool _movedDuringDrag;  // 区分「按下即松开」单击（不触发 ViewChanged）与真正拖动

        /// <summary>
        /// Set at the start of Dispose and read by RequestTile and StoreTile, so a tile that
        /// arrives afterwards is disposed instead of cached.
        /// </summary>
        private bool _disposed;

        public TileMapPanel()
        {
            // Double buffering with AllPaintingInWmPaint keeps repaints from flickering while
            // panning; Selectable lets the panel take focus on a press, so wheel events reach it.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.FromArgb(233, 233, 233);  // 瓦片未加载前的底色
            Cursor = Cursors.SizeAll;
        }

        /// <summary>当前缩放等级。</summary>
        public int Zoom { get { return _zoom; } }
        /// <summary>当前中心纬度（GCJ-02）。</summary>
        public double CenterLatGcj { get { return _centerLatGcj; } }
        /// <summary>当前中心经度（GCJ-02）。</summary>
        public double CenterLngGcj { get { return _centerLngGcj; } }

        /// <summary>将中心设为给定 GCJ-02 坐标，并触发 ViewChanged。</summary>
        public void SetCenterGcj(double lat, double lng)
        {
            // Latitude clamps to ±85 degrees, near the Web Mercator limit, and longitude wraps
            // into -180..180: 190 becomes -170.
            _centerLatGcj = NormalizeLat(lat);
            _centerLngGcj = NormalizeLng(lng);
            Invalidate();
            RaiseViewChanged();
        }

        /// <summary>将给定 GCJ-02 坐标与 zoom 设为中心、按 zoom 钳制 3~18。</summary>
        public void SetView(double lat, double lng, int zoom)
        {
            _centerLatGcj = NormalizeLat(lat);
            _centerLngGcj = NormalizeLng(lng);
            _zoom = Math.Max(MinZoomLevel, Math.Min(MaxZoomLevel, zoom));
            Invalidate();
            RaiseViewChanged();
        }

        private static double NormalizeLat(double v)
        {
            if (v < -85) return -85; if (v > 85) return 85; return v;
        }
        private static double NormalizeLng(double v)
        {
            while (v > 180) v -= 360;
            while (v < -180) v += 360;
            return v;
        }

        private void RaiseViewChanged()
        {
            // The delegate is copied before the null test, so a handler removed between the test
            // and the call cannot cause a null call.
            var h = ViewChanged;
            if (h != null) h(this, EventArgs.Empty);
        }

        // ==================================================
        // 鼠标
        // ==================================================
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only the left button starts a drag; Focus lets later wheel events reach this
            // control.
            if (e.Button == MouseButtons.Left)
            {
                _dragging = true;
                _movedDuringDrag = false;
                _dragLast = e.Location;
                Focus();
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_dragging) return;
            int dx = e.X - _dragLast.X, dy = e.Y - _dragLast.Y;
            // Skips mouse moves with no offset, so a press without motion never sets
            // _movedDuringDrag.
            if (dx == 0 && dy == 0) return;  // 位置未变则跳过
            _dragLast = e.Location;
            _movedDuringDrag = true;   // 慢拖每步 1px 也已平移，松开时要通知
            // Panning repaints but does not raise ViewChanged; the form is told once, on release.
            PanByPixels(dx, dy);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);

            if (e.Button != MouseButtons.Left) return;
            _dragging = false;
            if (_movedDuringDrag) RaiseViewChanged();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Each wheel event moves one level, whatever the size of Delta.
            if (e.Delta > 0) ZoomIn();
            else if (e.Delta < 0) ZoomOut();
        }

        // ==================================================
        // 缩放 / 拖动
        // ==================================================
        public void ZoomIn() { SetZoom(_zoom + 1); }
        public void ZoomOut() { SetZoom(_zoom - 1); }
        public void SetZoom(int z)
        {
            // Clamping before comparing makes zoom requests beyond 3 or 18 do nothing and raise no
            // event.
            z = Math.Max(MinZoomLevel, Math.Min(MaxZoomLevel, z));
            if (z == _zoom) return;
            _zoom = z;
            Invalidate();
            RaiseViewChanged();
        }

        /// <summary>按屏幕像素位移平移中心（dx&gt;0 向右、dy&gt;0 向下）。</summary>
        private void PanByPixels(int dx, int dy)
        {
            // Pixel offsets are applied in WGS-84 Web Mercator world pixels, the same space the
            // tiles use, and the result is converted back to GCJ-02.
            Geo.Pt wgs = Geo.Gcj02ToWgs84(_centerLatGcj, _centerLngGcj);
            // Subtracting dx makes the map follow the cursor: dragging 10 px to the right moves
            // the centre 10 world pixels west.
            double wx = Geo.LngToWorldX(wgs.Lng, _zoom) - dx;
            double wy = Geo.LatToWorldY(wgs.Lat, _zoom) - dy;
            double nLng = Geo.WorldXToLng(wx, _zoom);
            double nLat = Geo.WorldYToLat(wy, _zoom);
            Geo.Pt gcj = Geo.Wgs84ToGcj02(nLat, nLng);
            _centerLatGcj = gcj.Lat;
            _centerLngGcj = gcj.Lng;
            Invalidate();
        }

        // ==================================================
        // 绘制
        // ==================================================
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Low interpolation and no antialiasing keep tile drawing cheap; DrawCenterPin
            // switches antialiasing on afterwards.
            g.InterpolationMode = InterpolationMode.Low;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            g.SmoothingMode = SmoothingMode.None;

            int w = ClientSize.Width, h = ClientSize.Height;
            // Nothing is painted while the control has zero width or height.
            if (w <= 0 || h <= 0) return;

            // 视窗左上角对应的世界像素坐标（中心 GCJ-02 → WGS-84 后计算）
            Geo.Pt c = Geo.Gcj02ToWgs84(_centerLatGcj, _centerLngGcj);
            double cwx = Geo.LngToWorldX(c.Lng, _zoom);
            double cwy = Geo.LatToWorldY(c.Lat, _zoom);
            // The origin is the world pixel under the control's top-left corner; every tile's
            // screen position is an offset from it.
            double originX = cwx - w / 2.0;
            double originY = cwy - h / 2.0;

            int n = 1 << _zoom;
            // Tile indices that cover the view. Example: w=760 with a centre world x of 1,000,000
            // gives originX=999,620, columns 3904 to 3907, and column 3904 drawn at sx=-196.
            int xMin = (int)Math.Floor(originX / 256.0);
            int xMax = (int)Math.Floor((originX + w) / 256.0);
            int yMin = (int)Math.Floor(originY / 256.0);
            int yMax = (int)Math.Floor((originY + h) / 256.0);

            for (int ty = yMin; ty <= yMax; ty++)
            {
                // Rows outside 0..2^z-1 lie above or below the map and are left as background.
                if (ty < 0 || ty >= n) continue;
                for (int tx = xMin; tx <= xMax; tx++)
                {
                    // Example at zoom 3 (n=8): tx=-1 fetches column 7 and tx=8 fetches column 0,
                    // while the screen position still uses the unwrapped tx.
                    int wx = ((tx % n) + n) % n;  // 经度方向按 2^z 回绕
                    int sx = (int)Math.Round(tx * 256 - originX);
                    int sy = (int)Math.Round(ty * 256 - originY);
                    // 底图层 vec_w，文字标注层 cva_w 在其上再叠一层
                    DrawTile(g, "vec_w", wx, ty, sx, sy);
                    // Both layers share a screen position; each is cached and fetched separately
                    // under its own key.
                    DrawTile(g, "cva_w", wx, ty, sx, sy);
                }
            }

            // 水滴大头针：恒在视区中心
            DrawCenterPin(g, w, h);
        }

        private void DrawTile(Graphics g, string type, int x, int y, int sx, int sy)
        {
            // The key uses the zoom at draw time and the wrapped x, so repeated copies of a column
            // share one cache entry.
            string key = type + "/" + _zoom + "/" + x + "/" + y;
            Image img;
            if (_cache.TryGetValue(key, out img) && img != null)
            {
                // Exceptions from DrawImage are swallowed so one bitmap cannot abort the whole
                // paint.
                try { g.DrawImage(img, sx, sy, 256, 256); }
                catch { }
            }
            else
            {
                // 暂无图像（加载中/失败）：画淡灰占位框，等图加载完成后自动 Invalidate
                using (var bg = new SolidBrush(Color.FromArgb(224, 224, 224)))
                    g.FillRectangle(bg, sx, sy, 256, 256);
                // Called on every paint that misses the cache; RequestTile drops duplicate
                // requests itself.
                RequestTile(type, x, y, _zoom, key);
            }
        }

        private void DrawCenterPin(Graphics g, int w, int h)
        {
            // 水滴大头针：红色圆头 + 底部尖点，围绕视区正中 (w/2,h/2) 绘制
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int cx = w / 2, cy = h / 2;
            // 阴影
            using (var sh = new SolidBrush(Color.FromArgb(40, 0, 0, 0)))
                g.FillEllipse(sh, cx - 5, cy + 14, 10, 5);
            float ps = 34f;   // 圆直径
            float pinH = 46f; // 圆顶到尖点
            float ox = cx - ps / 2f;
            // Geometry: the circle spans cy-40 to cy-6 and the tip sits at cy+6, so the head
            // stands above the centre and the small red dot at (cx, cy) marks the chosen point.
            float oy = cy - pinH + 6f;
            using (var path = new GraphicsPath())
            {
                path.AddEllipse(ox, oy, ps, ps);
                // 底部三角尖（指向 y 正方向）
                path.AddPolygon(new[]
                {
                    new PointF(cx - 7, oy + ps - 6),
                    new PointF(cx + 7, oy + ps - 6),
                    new PointF(cx, oy + pinH)
                });
                using (var fill = new SolidBrush(Color.FromArgb(224, 55, 55)))   // #E03737
                    g.FillPath(fill, path);
                using (var edge = new Pen(Color.White, 2.0f))
                    g.DrawPath(edge, path);
            }
            // 圆中心白点
            using (var wb = new SolidBrush(Color.White))
                g.FillEllipse(wb, cx - 6, oy + ps / 2f - 6, 12, 12);
            // 视区正中的小红点（中心参考点）
            using (var rb = new SolidBrush(Color.Red))
                g.FillEllipse(rb, cx - 3, cy - 3, 6, 6);
        }

        // ==================================================
        // 异步瓦片加载（本后端代理）
        // ==================================================
        private async void RequestTile(string type, int x, int y, int z, string key)
        {
            // Runs on the UI thread up to the first await, because DrawTile calls it during
            // OnPaint.
            if (_disposed) return;
            lock (_inflight)
            {
                // The check and the add happen under one lock, so the same key is never fetched
                // twice at once.
                if (_inflight.Contains(key) || _cache.ContainsKey(key)) return;
                _inflight.Add(key);
            }
            Image img = null;
            try
            {
                // With ConfigureAwait(false) the code below may run on a pool thread, hence the
                // handle check and BeginInvoke.
                img = await FetchTileAsync(type, x, y, z).ConfigureAwait(false);
            }
            catch { }
            // A failed or thrown fetch leaves img null, yet it still goes to StoreTile so that the
            // key leaves _inflight.
            if (_disposed) { if (img != null) img.Dispose(); return; }
            try
            {
                // 回到 UI 线程写缓存
                if (IsHandleCreated && InvokeRequired)
                {
                    // The image is handed to StoreTile, which either caches it or disposes it.
                    BeginInvoke(new Action(() => StoreTile(key, img)));
                    return;
                }
                // Reached when no marshalling is needed or the handle does not exist yet;
                // StoreTile then runs on the current thread.
                StoreTile(key, img);
            }
            catch { if (img != null) img.Dispose(); }
        }

        private void StoreTile(string key, Image img)
        {
            // Clearing the in-flight mark first lets the next paint retry a tile that did not
            // arrive.
            lock (_inflight) { _inflight.Remove(key); }
            if (_disposed) { if (img != null) img.Dispose(); return; }
            if (img == null) return;
            // If the same key was stored meanwhile, the new copy is disposed and the cached one is
            // kept.
            if (!_cache.ContainsKey(key))
            {
                _cache[key] = img;
                _cacheOrder.Add(key);
                // 驱逐：超过 CacheLimit 时淘汰最早加入项
                if (_cacheOrder.Count > CacheLimit)
                {
                    // The oldest insert goes first: the 601st stored tile evicts the earliest key
                    // and disposes its bitmap, and an evicted tile still in view is fetched again
                    // on a later paint.
                    string evictKey = _cacheOrder[0];
                    _cacheOrder.RemoveAt(0);
                    Image evicted;
                    if (_cache.TryGetValue(evictKey, out evicted))
                    {
                        _cache.Remove(evictKey);
                        if (evicted != null) evicted.Dispose();
                    }
                }
                Invalidate();
            }
            else
            {
                img.Dispose();
            }
        }

        private static async Task<Image> FetchTileAsync(string type, int x, int y, int z)
        {
            // A token failure is swallowed and the request is sent without the app headers.
            string appToken = null;
            try
            {
                appToken = await AppTokenStore.EnsureAsync().ConfigureAwait(false);
            }
            catch { }
            string url = Geo.TileUrl(Env.ApiBase, type, x, y, z);
            using (var req = new HttpRequestMessage(HttpMethod.Get, url))
            {
                if (!string.IsNullOrEmpty(appToken))
                {
                    // The app headers are added only when a token exists; TryAddWithoutValidation
                    // skips header format checks.
                    req.Headers.TryAddWithoutValidation("X-App-Id", AppConst.AppId);
                    req.Headers.TryAddWithoutValidation("X-App-Token", appToken);
                }
                using (var resp = await Http.Media.SendAsync(req).ConfigureAwait(false))
                {
                    // A non-success status or an empty body returns null rather than throwing, and
                    // the caller handles null as "no image".
                    if (!resp.IsSuccessStatusCode) return null;
                    byte[] bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    if (bytes == null || bytes.Length == 0) return null;
                    // Image.FromStream needs its stream open for the life of the image, so the
                    // pixels are copied into a new Bitmap before the stream and the temporary
                    // image are disposed.
                    using (var ms = new System.IO.MemoryStream(bytes))
                    using (var tmp = Image.FromStream(ms))
                        return new Bitmap(tmp);  // 克隆，脱离原 Stream
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // 释放时标记已释放并释放位图缓存
            _disposed = true;
            // _disposed is set before the disposing check, so it also holds on the finalizer path;
            // bitmaps are released only when disposing is true.
            if (disposing)
            {
                foreach (var kv in _cache)
                {
                    // Each bitmap is disposed on its own, with errors ignored, before both
                    // collections are cleared.
                    try { if (kv.Value != null) kv.Value.Dispose(); } catch { }
                }
                _cache.Clear();
                _cacheOrder.Clear();
            }
            base.Dispose(disposing);
        }
    }
}
