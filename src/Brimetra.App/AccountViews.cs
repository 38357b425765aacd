/*
 * Builds an avatar control and three account screens for a WinForms app. RoundAvatar downloads one
 * image, copies it into a standalone bitmap and paints it clipped to a circle. With no image it
 * paints a letter instead, and it can add an online dot. MobileView lays out three QR cards,
 * centres them on every resize, then fetches all three images at once, trying each host in turn.
 * OrdersView pages through the order API into _rows and rebuilds every card from that list; tab
 * switches and cancellations restart at page 1, and a request counter discards stale responses.
 * ProfileView shows a static card and refreshes the real-name line after fetching user info.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Net.Http;
using Brimetra.Core;
using System.Diagnostics;

namespace Brimetra.App
{
    // =========================================================================================
    // 圆形头像控件
    // =========================================================================================
    public class RoundAvatar : Control
    {
        /// <summary>
        /// Owned by this control and released in Dispose; once it is set, LoadUrl returns at once,
        /// so a later call with another URL never replaces it.
        /// </summary>
        private Image _img;
        private bool _online;
        /// <summary>
        /// Never null or empty, because the Letter setter turns those into "?"; it is drawn
        /// whenever _img is null.
        /// </summary>
        private string _letter = "?";

        public RoundAvatar()
        {
            // SupportsTransparentBackColor must be on before BackColor is set to Transparent on
            // the next line, or that assignment throws; the other styles make OnPaint draw all
            // pixels into a double buffer.
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Size = new Size(44, 44);
        }

        public string Letter { get => _letter; set { _letter = string.IsNullOrEmpty(value) ? "?" : value; Invalidate(); } }
        public bool ShowOnline { get => _online; set { _online = value; Invalidate(); } }

        /// <summary>
        /// async void, so callers cannot await it or see failures. If url is empty, fallback
        /// becomes the primary; fallback is retried only when it differs. Example: url "" and
        /// fallback "b" try "b" once and never again.
        /// </summary>
        public async void LoadUrl(string url, string fallback = null)
        {
            string primary = string.IsNullOrEmpty(url) ? fallback : url;
            if (string.IsNullOrEmpty(primary) || _img != null) { return; }
            if (await TryLoad(primary)) { return; }
            if (!string.IsNullOrEmpty(fallback) && fallback != primary) { await TryLoad(fallback); }
        }

        /// <summary>
        /// Any exception, from the network or from a byte array that is not an image, yields false
        /// and leaves _img unchanged.
        /// </summary>
        private async Task<bool> TryLoad(string url)
        {
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which setting _img and calling
                // Invalidate require.
                byte[] data = await Http.Shared.GetByteArrayAsync(url).ConfigureAwait(true);
                using (var ms = new System.IO.MemoryStream(data))
                using (var src = Image.FromStream(ms))
                {
                    // 复制为独立位图，源图与流随后释放
                    _img = new Bitmap(src);
                }
                Invalidate();
                return true;
            }
            catch { return false; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // d is the side of the largest square at the top-left corner; the ellipse uses d-1 so
            // its right and bottom edges stay inside the client area.
            int d = Math.Min(Width, Height);
            Rectangle r = new Rectangle(0, 0, Math.Max(0, d - 1), Math.Max(0, d - 1));
            // Controls 0 or 1 pixel wide draw nothing at all, not even the online dot.
            if (r.Width <= 0) { return; }
            using (GraphicsPath p = new GraphicsPath())
            {
                p.AddEllipse(r);
                // The grey disc is the background for the letter and shows through any transparent
                // pixels in the image.
                using (SolidBrush bg = new SolidBrush(Color.FromArgb(204, 204, 204))) { g.FillPath(bg, p); }
                if (_img != null)
                {
                    // Saving and restoring the state keeps the circular clip from cutting off the
                    // online dot, which is drawn outside the circle's path.
                    GraphicsState st = g.Save();
                    g.SetClip(p);
                    // 等比 cover（center-crop 的整幅拉伸版）
                    float sc = Math.Max((float)r.Width / _img.Width, (float)r.Height / _img.Height);
                    // sc is the larger ratio, so the image covers the circle and the clip crops
                    // the overflow. Example: r is 43x43 and the image 100x50, so sc = 0.86, dw =
                    // 86, dh = 43, dx = -21, dy = 0.
                    int dw = (int)Math.Ceiling(_img.Width * sc), dh = (int)Math.Ceiling(_img.Height * sc);
                    int dx = r.X + (r.Width - dw) / 2, dy = r.Y + (r.Height - dh) / 2;
                    g.DrawImage(_img, new Rectangle(dx, dy, dw, dh));
                    g.Restore(st);
                }
                else
                {
                    // Font size is 40% of the diameter with a 9pt floor; a 44 px control gets
                    // 17.6.
                    using (Font f = new Font("Microsoft YaHei UI", Math.Max(9f, d * 0.4f), FontStyle.Bold))
                    using (SolidBrush b = new SolidBrush(Color.White))
                    using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    {
                        // Centred in the full d x d square, not in the d-1 ellipse rectangle.
                        g.DrawString(_letter, f, b, new RectangleF(0, 0, d, d), sf);
                    }
                }
            }
            if (_online)
            {
                // The dot is a quarter of d with a minimum of 9 (11 for 44 px). It sits 2 px in
                // from the control's actual bottom-right, so on a non-square control it can lie
                // outside the circle.
                int dot = Math.Max(9, d / 4), border = 2;
                Rectangle ring = new Rectangle(Width - dot - 2, Height - dot - 2, dot, dot);
                using (SolidBrush wh = new SolidBrush(Color.White)) { g.FillEllipse(wh, ring); }
                // Shrinking by border on every side leaves a white ring; an 11 px dot gets a 7 px
                // green centre.
                Rectangle inner = new Rectangle(ring.X + border, ring.Y + border, ring.Width - border * 2, ring.Height - border * 2);
                using (SolidBrush green = new SolidBrush(Color.FromArgb(7, 193, 96))) { g.FillEllipse(green, inner); }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Only on a disposing call; the bitmap came from TryLoad's copy, so nothing else holds
            // it.
            if (disposing && _img != null) { _img.Dispose(); _img = null; }
            base.Dispose(disposing);
        }
    }

    // =========================================================================================
    // 移动端 · 扫码
    // =========================================================================================
    public class MobileView : ViewBase
    {
        // /qr/apk.png /qr/mini.png /qr/mp.png
        private static readonly string[] Hosts = new string[] { "https://img.qr-cdn.example", "https://img2.qr-cdn.example" };

        /// <summary>
        /// A 180 px picture at x 20 inside a 220 px card leaves 20 px on each side; the caption at
        /// y 206 sits just below the picture, which ends at y 196.
        /// </summary>
        private const int QrSize = 180, CardW = 220, CardH = 252;

        public override async Task LoadAsync()
        {
            Panel body = InitPage("移动端", "扫码下载 APP、使用小程序、关注公众号");
            string[] titles = { "乡居度假APP", "微信小程序", "微信公众号" };
            string[] files = { "apk.png", "mini.png", "mp.png" };

            // Kept in arrays so the resize handler and the code after the image download can reach
            // each card and picture.
            var cards = new CardPanel[3];
            var pics = new PictureBox[3];

            for (int i = 0; i < 3; i++)
            {
                CardPanel card = new CardPanel { Size = new Size(CardW, CardH), Radius = 8 };
                PictureBox pb = new PictureBox
                {
                    Size = new Size(QrSize, QrSize),
                    Location = new Point(20, 16),
                    SizeMode = PictureBoxSizeMode.Zoom,
                    BackColor = Color.White,
                    Cursor = Cursors.Hand
                };
                Label lbl = new Label
                {
                    Text = titles[i],
                    Font = Theme.FBody,
                    ForeColor = Theme.Text,
                    AutoSize = false,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Size = new Size(CardW, 30),
                    Location = new Point(0, 206),
                    BackColor = Color.Transparent
                };
                // Copied into a local so each click closure captures its own file name rather than
                // the loop variable.
                string file = files[i];
                // The picture and the caption share one handler, so either opens that QR image
                // from the first host.
                EventHandler onClick = (s, e) => { OpenQr(file); };
                pb.Click += onClick;
                lbl.Click += onClick;
                card.Controls.Add(pb);
                card.Controls.Add(lbl);
                body.Controls.Add(card);
                cards[i] = card;
                pics[i] = pb;
            }

            // 三张卡片按可视宽度水平居中（宽度变化时重新计算）
            body.Resize += (s, e) =>
            {
                int avail = body.ClientSize.Width;
                // 756 is three 220 px cards plus two 48 px gaps. Example: avail 1000 gives startX
                // 122 and cards at 122, 390 and 658, the last ending at 878. Narrower bodies clamp
                // startX to 0 and the cards run off the right edge.
                int need = 756; // 220×3+48
                int startX = Math.Max(0, (avail - need) / 2);
                for (int i = 0; i < 3; i++)
                {
                    cards[i].Location = new Point(startX + i * (CardW + 48), 30);
                }
            };
            // 首次立刻排版一次
            { int avail = body.ClientSize.Width; int need = 756; int startX = Math.Max(0, (avail - need) / 2);
                // Same placement as the Resize handler, done once now because Resize fires only
                // when the size later changes.
                for (int i = 0; i < 3; i++) cards[i].Location = new Point(startX + i * (CardW + 48), 30); }

            // 异步加载二维码
            Image[] imgs = await Task.WhenAll(files.Select(LoadQrAsync));
            // Images for one card may be null when every host failed, which leaves a blank white
            // box. If the view was closed during the download, the picture is disposed and the new
            // bitmap is disposed here so it does not leak.
            for (int i = 0; i < 3; i++)
            {
                if (imgs[i] == null) { continue; }
                if (pics[i].IsDisposed) { imgs[i].Dispose(); continue; }
                pics[i].Image = imgs[i];
            }
        }

        private static void OpenQr(string file)
        {
            // Any exception from Process.Start is swallowed, so a click can silently do nothing.
            try { Process.Start(Hosts[0] + "/qr/" + file); } catch { }
        }

        private static async Task<Image> LoadQrAsync(string file)
        {
            // Hosts are tried in order and the first successful decode wins. ConfigureAwait(false)
            // is fine here because nothing touches controls; LoadAsync's own await resumes on the
            // UI context.
            foreach (string h in Hosts)
            {
                try
                {
                    byte[] data = await Http.Media.GetByteArrayAsync(h + "/qr/" + file).ConfigureAwait(false);
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream(data))
                    using (Image src = Image.FromStream(ms))
                    {
                        // 复制为独立位图：FromStream 的图在流释放后不能再画
                        return new Bitmap(src);
                    }
                }
                catch { }
            }
            // Reached only when every host threw while downloading or decoding.
            return null;
        }
    }

    // =========================================================================================
    // 我的订单
    // =========================================================================================
    public class OrdersView : ViewBase
    {
        public bool BuyerOnly { get; set; }
        /// <summary>
        /// Parallel to _statusNames; -1 means all statuses, and LoadOrders then omits the status
        /// parameter.
        /// </summary>
        private readonly int[] _statusValues = { -1, 0, 1, 2 };
        private readonly string[] _statusNames = { "全部", "待支付", "已支付", "已取消" };
        private int _queryStatus = -1;
        private int _page = 1;
        private int _pageCount = 1;
        /// <summary>
        /// Rows from every page loaded so far; it is cleared only when a reset request gets its
        /// response.
        /// </summary>
        private readonly List<Dictionary<string, object>> _rows = new List<Dictionary<string, object>>();
        private FlowLayoutPanel _list;
        /// <summary>
        /// Stops "load more" from overlapping an active request; resets bypass it.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Each LoadOrders call takes the next number, and only the holder of the latest number may
        /// touch _rows or clear _loading.
        /// </summary>
        private int _loadSeq;   // 每次请求加一；切换状态 Tab 后旧请求的响应作废
        /// <summary>
        /// Message shown only when _rows is empty: an empty result or a server error.
        /// </summary>
        private string _info;

        public override async Task LoadAsync()
        {
            Panel body = InitPage("我的订单", "");

            // 状态 Tab
            FlowLayoutPanel tabs = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, BackColor = Theme.Bg, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
            // Shared by every tab's click handler so a click can recolour all tabs.
            List<Button> tabBtns = new List<Button>();
            for (int i = 0; i < _statusValues.Length; i++)
            {
                // Captured per iteration so each button sets its own status value.
                int val = _statusValues[i];
                Button b = TabButton(_statusNames[i], val == _queryStatus);
                b.Click += async (s, e) =>
                {
                    _queryStatus = val;
                    foreach (Button x in tabBtns)
                    {
                        bool a = x == b;
                        x.BackColor = a ? Theme.Primary : Color.White;
                        x.ForeColor = a ? Color.White : Theme.SubText;
                    }
                    // Paging restarts before the reset load; otherwise the new filter would ask
                    // for a later page.
                    _page = 1; _pageCount = 1;
                    await LoadOrders(reset: true);
                };
                tabBtns.Add(b);
                tabs.Controls.Add(b);
            }

            _list = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = Theme.Bg
            };

            // The Fill list is added before the Top tab strip, so docking gives the tabs the top
            // edge first and the list fills the rest instead of running under them.
            body.Controls.Add(_list);
            body.Controls.Add(tabs);
            await LoadOrders(reset: true);
        }

        /// <summary>
        /// The colours must match the ones the tab click handler assigns.
        /// </summary>
        private static Button TabButton(string text, bool active) => new Button
        {
            Text = text,
            Font = Theme.FBody,
            FlatStyle = FlatStyle.Flat,
            AutoSize = false,
            Width = 96,
            Height = 32,
            Margin = new Padding(0, 4, 10, 0),
            Cursor = Cursors.Hand,
            BackColor = active ? Theme.Primary : Color.White,
            ForeColor = active ? Color.White : Theme.SubText,
            FlatAppearance = { BorderColor = Theme.Border }
        };

        /// <summary>
        /// Requests the page in _page for the current status. A reset replaces _rows; a non-reset
        /// call appends to it. A tab click during a pending load starts a new request, and the
        /// older one's response is dropped at the sequence check.
        /// </summary>
        private async Task LoadOrders(bool reset)
        {
            if (_loading && !reset) { return; }
            _loading = true;
            int seq = ++_loadSeq;
            try
            {
                // type is always buyer and the page size comes from RemoteConfig.
                var p = new Dictionary<string, object> { ["type"] = "buyer", ["page"] = _page, ["perPage"] = RemoteConfig.PerPage };
                if (_queryStatus >= 0) { p["status"] = _queryStatus; }
                object r = await ApiClient.PostAsync("/villa/order/list", p);
                // A newer request has started, so this response is stale; finally leaves _loading
                // to that newer request.
                if (seq != _loadSeq) { return; }
                // The list is cleared only after the response arrives, so old cards stay visible
                // while the request is pending.
                if (reset) { _rows.Clear(); _info = null; }
                // On a failed load-more, _page is rolled back so the next click asks for the same
                // page again. On a failed reset, rows are already cleared and the message shows
                // alone.
                if (Jx.Int(r, "code", 0) != 0) { if (!reset) { _page--; } _info = Jx.Str(r, "msg", "加载失败"); RenderRows(); return; }
                object d = Jx.Get(r, "data");
                List<object> list = Jx.GetList(d, "list");
                // With no pageCount, the current page counts as the last, which hides the
                // load-more button.
                _pageCount = Jx.Int(d, "pageCount", _page);
                foreach (object o in list)
                {
                    Dictionary<string, object> m = Jx.Map(o);
                    if (m != null) { _rows.Add(m); }
                }
                // An empty later page adds no message, because old rows remain.
                if (list.Count == 0 && _page == 1) { _info = "暂无订单"; }
                RenderRows();
            }
            finally { if (seq == _loadSeq) { _loading = false; } }
        }

        /// <summary>
        /// Rebuilds every control from _rows: cards first, then the info label when there are no
        /// rows, then load-more while pages remain, then a spacer.
        /// </summary>
        private void RenderRows()
        {
            _list.SuspendLayout();
            Ui.Clear(_list);
            foreach (Dictionary<string, object> o in _rows) { _list.Controls.Add(BuildCard(o)); }
            if (_rows.Count == 0 && !string.IsNullOrEmpty(_info)) { AddInfo(_info); }
            if (_page < _pageCount)
            {
                // The task is not awaited. _page is bumped before the call, and LoadOrders rolls
                // it back on failure.
                Button more = Ui.GhostButton("加载更多", (s, e) => { if (_loading) { return; } _page++; LoadOrders(reset: false); }, 120);
                more.Margin = new Padding(0, 6, 0, 0);
                _list.Controls.Add(more);
            }
            // 底部留白（避免最后一行贴死滚动区边缘）
            _list.Controls.Add(new Panel { Width = 1, Height = 1, Margin = new Padding(0, 0, 0, 12), BackColor = Color.Transparent });
            int avail = _list.Width - SystemInformation.VerticalScrollBarWidth - _list.Padding.Horizontal;
            // Records the width the cards were built at, with the same 600 floor BuildCard uses,
            // for the resize threshold.
            _lastW = Math.Max(600, avail);
            _list.ResumeLayout();
        }

        // 窗口缩放时按新宽度重建卡片
        protected override void OnViewportResized()
        {
            // Skipped while loading because the pending response re-renders anyway.
            if (_list == null || _list.IsDisposed || _loading) { return; }
            int avail = _list.Width - SystemInformation.VerticalScrollBarWidth - _list.Padding.Horizontal;
            // Example: built at 800, a new width of 805 is skipped and 820 rebuilds. Both sides
            // clamp to 600, so resizing below 600 never rebuilds.
            if (Math.Abs(Math.Max(600, avail) - _lastW) < 8) { return; }   // 粗颗粒阈值
            RenderRows();
        }
        /// <summary>
        /// -1 until the first render, so the first resize always rebuilds.
        /// </summary>
        private int _lastW = -1;

        private void AddInfo(string text)
        {
            _list.Controls.Add(new Label
            {
                Text = text,
                Font = Theme.FBody,
                ForeColor = Theme.SubText,
                AutoSize = true,
                Margin = new Padding(4, 8, 0, 0)
            });
        }

        /// <summary>
        /// The three known types map to fixed labels; anything else is looked up through
        /// RemoteConfig, and an empty type becomes a generic label.
        /// </summary>
        private static string BizLabel(string biz)
        {
            if (string.IsNullOrEmpty(biz)) { return "订单"; }
            Dictionary<string, string> m = new Dictionary<string, string>
            {
                { "Villa", "民宿" }, { "Trip", "旅游" }, { "Attraction", "景点" }
            };
            string label;
            if (m.TryGetValue(biz, out label)) { return label; }
            return RemoteConfig.BizTypeLabel(biz);
        }

        private CardPanel BuildCard(Dictionary<string, object> o)
        {
            CardPanel card = Ui.Card();
            // Card width follows the list width minus a scrollbar allowance, with a 600 px floor;
            // the right-hand column is placed from card.Width.
            int avail = _list.Width - SystemInformation.VerticalScrollBarWidth - _list.Padding.Horizontal;
            int w = Math.Max(600, avail);
            card.Size = new Size(w, 132);
            card.Margin = new Padding(0, 0, 0, 10);
            int status = Jx.Int(o, "status", 0);
            // Only 0, 1 and 2 have names; any other value shows as unknown.
            string statusText = status == 0 ? "待支付" : (status == 1 ? "已支付" : (status == 2 ? "已取消" : "未知"));
            // Cancelled and unknown statuses share the grey colour.
            Color statColor = status == 0 ? Theme.Warn : (status == 1 ? Theme.Primary : Theme.SubText);

            card.Controls.Add(new Label
            {
                Text = BizLabel(Jx.Str(o, "bizType", "")),
                Font = Theme.FBold,
                ForeColor = Theme.Text,
                AutoSize = true,
                Location = new Point(16, 14),
                BackColor = Color.Transparent
            });

            Label statusLbl = new Label
            {
                Text = statusText,
                Font = Theme.FSmallBold,
                ForeColor = statColor,
                AutoSize = false,
                Width = 90,
                Height = 22,
                Location = new Point(card.Width - 106, 14),
                TextAlign = ContentAlignment.TopRight,
                BackColor = Color.Transparent
            };
            card.Controls.Add(statusLbl);

            string title = Jx.Str(o, "houseTitle", "");
            if (string.IsNullOrEmpty(title)) { title = "乡居度假"; }
            card.Controls.Add(new Label
            {
                Text = title,
                Font = Theme.FBold,
                ForeColor = Theme.Text,
                AutoSize = false,
                Width = Math.Max(200, card.Width - 180),
                Height = 22,
                Location = new Point(16, 42),
                AutoEllipsis = true,
                BackColor = Color.Transparent
            });

            // The date line takes y 70 and pushes the guest line to 90; without a date, the guest
            // line moves up to 70.
            int rowY = 70;
            if (!string.IsNullOrEmpty(Jx.Str(o, "inDate", "")))
            {
                card.Controls.Add(new Label
                {
                    Text = "📅 " + Jx.Str(o, "inDate", "") + " ~ " + Jx.Str(o, "outDate", ""),
                    Font = Theme.FSmall, ForeColor = Theme.SubText,
                    AutoSize = true, Location = new Point(16, rowY), BackColor = Color.Transparent
                });
                rowY += 20;
            }
            if (!string.IsNullOrEmpty(Jx.Str(o, "guestName", "")))
            {
                card.Controls.Add(new Label
                {
                    Text = "👤 " + Jx.Str(o, "guestName", ""),
                    Font = Theme.FSmall, ForeColor = Theme.SubText,
                    AutoSize = true, Location = new Point(16, rowY), BackColor = Color.Transparent
                });
            }
            // Uses totalAmount, then totalPrice, then "0".
            Label priceLbl = new Label
            {
                Text = "¥" + Jx.Str(o, "totalAmount", Jx.Str(o, "totalPrice", "0")),
                Font = Theme.FSubTitle,
                ForeColor = Theme.Warn,
                AutoSize = false,
                Width = 140,
                Height = 28,
                Location = new Point(card.Width - 156, 44),
                TextAlign = ContentAlignment.TopRight,
                BackColor = Color.Transparent
            };
            card.Controls.Add(priceLbl);

            Label timeLbl = new Label
            {
                Text = Jx.Str(o, "createdAt", ""),
                Font = Theme.FSmall,
                ForeColor = Theme.SubText,
                AutoSize = false,
                Width = 220,
                Height = 20,
                Location = new Point(card.Width - 236, 74),
                TextAlign = ContentAlignment.TopRight,
                BackColor = Color.Transparent
            };
            card.Controls.Add(timeLbl);

            // 宽度变化时重新右对齐
            card.Resize += (s, e) =>
            {
                // These offsets must match the initial Locations above, or the labels jump on the
                // first resize.
                statusLbl.Location = new Point(card.Width - 106, 14);
                priceLbl.Location = new Point(card.Width - 156, 44);
                timeLbl.Location = new Point(card.Width - 236, 74);
            };

            // Only pending orders (status 0) get the cancel and pay buttons.
            if (status == 0)
            {
                int orderId = Jx.Int(o, "id", 0);
                Button cancel = Ui.GhostButton("取消", async (s, e) =>
                {
                    object x = await ApiClient.PostAsync("/villa/order/cancel", new Dictionary<string, object> { { "id", orderId } });
                    Ui.Toast(Jx.Int(x, "code", 0) == 0 ? "已取消" : "取消失败：" + Jx.Str(x, "msg", ""));
                    // A successful cancel reloads from page 1, because the order's status and its
                    // place in the filtered list change.
                    if (Jx.Int(x, "code", 0) == 0) { _page = 1; _pageCount = 1; await LoadOrders(reset: true); }
                }, 84);
                cancel.Location = new Point(card.Width - 190, 96);
                Button pay = Ui.PrimaryButton("去支付", (s, e) =>
                {
                    // The pay button only shows a message; no payment happens here.
                    Ui.Toast("本工作台不提供支付，请在统一用户中心完成");
                }, 84);
                pay.Location = new Point(card.Width - 100, 96);
                card.Controls.Add(cancel);
                card.Controls.Add(pay);
                // 底部两按钮跟 Resize 右对齐
                card.Resize += (s, e) =>
                {
                    cancel.Location = new Point(card.Width - 190, 96);
                    pay.Location = new Point(card.Width - 100, 96);
                };
            }
            // 整卡点击进详情（按钮除外）
            int detailId = Jx.Int(o, "id", 0);
            // The detail form's callback reloads from page 1; that reload is not awaited.
            EventHandler onClick = (s, e) => { AppShell.OpenInline(new OrderDetailForm(detailId, () => { _page = 1; _pageCount = 1; LoadOrders(reset: true); })); };
            card.Click += onClick;
            // Only the children present now get the handler, so clicking a label opens details
            // while buttons keep their own action.
            foreach (Control c in card.Controls) { if (!(c is Button)) { c.Click += onClick; } }
            return card;
        }
    }

    // =========================================================================================
    // 个人资料
    // =========================================================================================
    public class ProfileView : ViewBase
    {
        public override async Task LoadAsync()
        {
            Panel body = InitPage("个人资料", "用户相关操作请去统一用户中心操作");
            CardPanel card = Ui.Card();
            // 卡片宽度 = body 可用宽度 - 右侧滚动条 - padding
            // ⚠️ 首次进入时 body.Width 可能为 0（控件未排版），需要 fallback 到最小宽度 620
            int initW = body.Width - SystemInformation.VerticalScrollBarWidth;
            // Body is the fallback when the page body has no width yet.
            if (initW <= 0 && Body != null) { initW = Body.Width - SystemInformation.VerticalScrollBarWidth; }
            if (initW <= 0) { initW = 620; }
            // Example: no width is known, so initW is 620; minus 40 px padding that gives 580,
            // which the floor lifts back to 620.
            card.Size = new Size(Math.Max(620, initW - body.Padding.Horizontal), 280);
            card.Location = new Point(0, 10);
            card.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // The handler repeats the same fallback chain and 620 floor, so the card never shrinks
            // below 620.
            body.Resize += (s, e) =>
            {
                int avail = body.Width - SystemInformation.VerticalScrollBarWidth;
                if (avail <= 0 && Body != null) { avail = Body.Width - SystemInformation.VerticalScrollBarWidth; }
                if (avail <= 0) { avail = 620; }
                int cw = avail - body.Padding.Horizontal;
                card.Width = Math.Max(620, cw);
            };

            card.Controls.Add(new Label
            {
                Text = "用户相关操作请去统一用户中心操作",
                Font = Theme.FSubTitle,
                ForeColor = Theme.Text,
                AutoSize = true,
                Location = new Point(24, 24),
                BackColor = Color.Transparent
            });

            // 打开统一用户中心
            Button openBtn = Ui.PrimaryButton("打开统一用户中心", (s, e) =>
            {
                // The Dev flag picks the address; it must stay in step with urlText below.
                string url = Env.Dev ? "https://usercenter-dev.example" : "https://usercenter.example";
                Process.Start(url);
            }, 180);
            openBtn.Location = new Point(24, 70);
            card.Controls.Add(openBtn);

            card.Controls.Add(new Label
            {
                Text = "统一用户中心地址：",
                Font = Theme.FSmall,
                ForeColor = Theme.SubText,
                AutoSize = true,
                Location = new Point(24, 130),
                BackColor = Color.Transparent
            });

            string urlText = Env.Dev ? "https://usercenter-dev.example" : "https://usercenter.example";
            Label urlLbl = new Label
            {
                Text = urlText,
                Font = Theme.FSmall,
                ForeColor = Theme.Primary,
                AutoSize = true,
                Location = new Point(24, 156),
                Cursor = Cursors.Hand,
                BackColor = Color.Transparent
            };
            urlLbl.Click += (s, e) =>
            {
                // Clipboard access can throw when another process holds it, which shows the
                // failure message.
                try { Clipboard.SetText(urlText); Ui.Toast("已复制到剪贴板"); } catch { Ui.Toast("复制失败"); }
            };
            card.Controls.Add(urlLbl);

            card.Controls.Add(new Label
            {
                Text = "点击上方地址可复制",
                Font = Theme.FSmall,
                ForeColor = Theme.SubText,
                AutoSize = true,
                Location = new Point(24, 186),
                BackColor = Color.Transparent
            });

            // 实名认证状态
            // 若后端尚未返回 realName（为空）就被渲染成"未实名"会误导用户；
            // 因此先主动拉一次最新用户信息，再刷新显示。
            Label realnameLabel = new Label
            {
                Text = AuthStore.IsRealName ? "实名认证：已实名" : "实名认证：未实名（点击去认证）",
                Font = Theme.FSubTitle,
                ForeColor = AuthStore.IsRealName ? Color.FromArgb(22, 163, 74) : Theme.Primary,
                AutoSize = true,
                Location = new Point(24, 216),
                Cursor = AuthStore.IsRealName ? Cursors.Default : Cursors.Hand,
                BackColor = Color.Transparent
            };
            // The check runs at click time, so after the refresh below an already verified user
            // clicks to no effect.
            realnameLabel.Click += (s, e) =>
            {
                if (!AuthStore.IsRealName)
                {
                    // The link is the same base address as the label with a path appended.
                    Process.Start(urlText + "/user/realname");
                }
            };
            card.Controls.Add(realnameLabel);

            body.Controls.Add(card);

            // 异步拉取最新的 realName，拉到就刷新 Label 文案 & 颜色（失败不影响退化显示）
            try { await AuthStore.MyInfoAsync(); } catch { }
            // The view may have closed during the await; the refresh runs whether or not
            // MyInfoAsync threw, using whatever state AuthStore holds.
            if (!realnameLabel.IsDisposed)
            {
                // These expressions repeat the label's initial ones and must stay in sync with
                // them.
                realnameLabel.Text = AuthStore.IsRealName ? "实名认证：已实名" : "实名认证：未实名（点击去认证）";
                realnameLabel.ForeColor = AuthStore.IsRealName ? Color.FromArgb(22, 163, 74) : Theme.Primary;
                realnameLabel.Cursor = AuthStore.IsRealName ? Cursors.Default : Cursors.Hand;
            }
        }
    }
}
