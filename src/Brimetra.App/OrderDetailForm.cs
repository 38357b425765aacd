/*
 * Shows one order, fetched by id, as a vertical stack of cards. The cards are a coloured header
 * with a status icon, a title and pills, then listing, booking, order and fee cards, plus a cancel
 * button while the order awaits payment. LoadInfo runs on form load and again after a successful
 * cancel. It keeps the response both as a flat map (_order) and as the raw object (_raw), and
 * Render reads from both. Render rebuilds every control at the current content width, and stack
 * resizes call it again through Rerender; _rendering and _lastW stop a resize caused by rendering
 * from starting another render.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Brimetra.Core;

namespace Brimetra.App
{
    /// <summary>
    /// 订单详情：展示订单状态、业务类型、房源/预订/订单信息和费用明细，待支付订单可取消。
    /// </summary>
    public class OrderDetailForm : Form
    {
        /// <summary>
        /// Order id sent to both the info request and the cancel request.
        /// </summary>
        private readonly int _id;
        /// <summary>
        /// Callback run only after a successful cancel, once the order has been reloaded; it may be
        /// null.
        /// </summary>
        private readonly Action _onChanged;
        private readonly FlowLayoutPanel _stack;
        /// <summary>
        /// Flat order map; it is null while loading or when the order was not found, and then
        /// Rerender does nothing.
        /// </summary>
        private Dictionary<string, object> _order;
        /// <summary>
        /// Raw response data kept beside _order, so that nested objects such as house, villa or
        /// package can be read by key during Render.
        /// </summary>
        private object _raw;
        /// <summary>
        /// True for the whole of Render, so that resize events raised while the stack is rebuilt do
        /// not queue another render.
        /// </summary>
        private bool _rendering;
        /// <summary>
        /// Content width at the last render; -1 means nothing has been rendered yet, so any width
        /// counts as a change.
        /// </summary>
        private int _lastW = -1;
        // 状态图标共用一个字体（Label 不释放自己的 Font）
        private static readonly Font StatusIconFont = new Font("Segoe UI Emoji", 30f);

        public OrderDetailForm(int id, Action onChanged)
        {
            _id = id;
            _onChanged = onChanged;
            BackColor = Theme.Bg;
            Font = Theme.FBody;
            _stack = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(24, 20, 24, 24),
                BackColor = Theme.Bg
            };
            Controls.Add(_stack);
            // Every card is sized to ContentWidth, so a resize has to rebuild the layout rather
            // than just stretch it.
            _stack.Resize += delegate { Rerender(); };
            Load += async delegate { await LoadInfo(); };
        }

        /// <summary>
        /// Usable card width is the stack width minus one scrollbar width and the stack's
        /// horizontal padding (24 + 24), with a floor of 480. For example, a 700-pixel stack with a
        /// 17-pixel scrollbar gives 700 - 17 - 48 = 635.
        /// </summary>
        private int ContentWidth { get { return Math.Max(480, _stack.Width - SystemInformation.VerticalScrollBarWidth - _stack.Padding.Horizontal); } }

        /// <summary>
        /// Maps a bizType value to its display label; unknown values are shown unchanged.
        /// </summary>
        private static string BizLabel(string biz)
        {
            if (biz == "Villa") return "民宿";
            if (biz == "Trip") return "旅游";
            if (biz == "Attraction") return "景点";
            return biz;
        }

        /// <summary>
        /// Heading for the listing card; any bizType other than Trip or Attraction, including
        /// Villa, gets the house heading.
        /// </summary>
        private static string ListingTitle(string biz)
        {
            if (biz == "Trip") return "行程信息";
            if (biz == "Attraction") return "景点信息";
            return "房源信息";
        }

        /// <summary>
        /// Looks the rent type up in the remotely loaded label table, and falls back to the raw
        /// value when it is empty or has no entry.
        /// </summary>
        private static string RentLabel(string rentType)
        {
            string label;
            return !string.IsNullOrEmpty(rentType) && RemoteConfig.RentTypeLabels.TryGetValue(rentType, out label) ? label : rentType;
        }

        private async Task LoadInfo()
        {
            // The stack is cleared both before and after the request, so the loading label shows
            // only while the request is awaited.
            Ui.Clear(_stack);
            // _order is cleared first so that Rerender cannot draw stale data while the request is
            // pending.
            _order = null;
            _raw = null;
            _stack.Controls.Add(Muted("加载中…"));
            var resp = await ApiClient.PostAsync("/villa/order/info", new Dictionary<string, object> { { "id", _id } });
            Ui.Clear(_stack);
            // A non-zero response code is handled like a missing order: data becomes null and the
            // not-found label is shown.
            var data = Jx.Int(resp, "code", 0) == 0 ? Jx.Get(resp, "data") : null;
            if (data == null || Jx.Get(data, "id") == null)
            {
                _stack.Controls.Add(Muted("订单不存在"));
                return;
            }
            _order = Jx.Map(data);
            _raw = data;
            Render();
        }

        private void Rerender()
        {
            // Skips the work while a render is running, before data has loaded, or once the stack
            // is disposed.
            if (_rendering || _order == null || _stack == null || _stack.IsDisposed) return;
            // Width changes under 8 pixels are ignored. For example, 635 to 640 (a difference of
            // 5) keeps the layout, while 635 to 645 (a difference of 10) rebuilds it.
            if (Math.Abs(ContentWidth - _lastW) < 8) return;
            // BeginInvoke runs the render after the current Resize event has finished, instead of
            // rebuilding the stack inside its own handler.
            BeginInvoke((MethodInvoker)delegate { Render(); });
        }

        private void Render()
        {
            // The flag is set before the stack is cleared, so resize events raised while controls
            // are removed and added are ignored by Rerender.
            _rendering = true;
            try
            {
                // The width is captured once, so every card in this pass has the same width.
                var w = ContentWidth;
                _stack.SuspendLayout();
                Ui.Clear(_stack);

                var o = _order;
                var raw = _raw;
                // Status 0 is awaiting payment, 1 is paid and 2 is cancelled; any other value
                // shows as unknown.
                var status = Jx.Int(o, "status", 0);
                var statusText = status == 0 ? "待支付"
                    : status == 1 ? "已支付"
                    : status == 2 ? "已取消" : "未知";
                var statusEmoji = status == 0 ? "⏳"
                    : status == 1 ? "✅"
                    : status == 2 ? "❌" : "❓";
                var title = Jx.Str(o, "houseTitle");
                if (string.IsNullOrEmpty(title)) title = "乡居度假·订单";
                // A missing bizType is handled as Villa, which also picks the house and villa keys
                // further down.
                var biz = Jx.Str(o, "bizType", "Villa");

                // 顶部标题卡
                var headerCard = Ui.Card();
                headerCard.BackColor = Theme.Primary;
                headerCard.BorderColor = Theme.Primary;
                headerCard.Width = w;
                headerCard.Margin = new Padding(0, 0, 0, 12);
                // hy is the running top offset inside the header card. Each row moves it down by
                // its height plus a gap, and its final value becomes the card height.
                var hy = 24;
                headerCard.Controls.Add(Make(statusEmoji, StatusIconFont, Color.White, 0, hy, w, 48, ContentAlignment.MiddleCenter)); hy += 52;
                headerCard.Controls.Add(Make(title, Theme.FSubTitle, Color.White, 0, hy, w, 26, ContentAlignment.MiddleCenter)); hy += 30;
                if (!string.IsNullOrEmpty(biz))
                {
                    var bizPill = Pill(BizLabel(biz));
                    headerCard.Controls.Add(bizPill);
                    // The pill is centred using its auto-sized width. For example, an 80-pixel
                    // pill in a 635-pixel card goes at x = (635 - 80) / 2 = 277.
                    bizPill.Location = new Point((w - bizPill.Width) / 2, hy);
                    hy += bizPill.Height + 8;
                }
                var statusPill = Pill(statusText);
                headerCard.Controls.Add(statusPill);
                statusPill.Location = new Point((w - statusPill.Width) / 2, hy);
                hy += statusPill.Height + 20;
                headerCard.Height = hy;
                _stack.Controls.Add(headerCard);

                // 按业务类型取关联对象
                var roomKey = biz == "Trip" ? "travel" : biz == "Attraction" ? "sight" : "house";
                // The related listing object sits under travel, sight or house, depending on
                // bizType. The card is skipped when address, layout and city are all empty.
                var roomInfo = Jx.Get(raw, roomKey);
                var listingRows = new List<string[]>();
                if (roomInfo != null)
                {
                    var addr = Jx.Str(roomInfo, "address");
                    var layout = Jx.Str(roomInfo, "layout");
                    var city = Jx.Str(roomInfo, "city");
                    if (!string.IsNullOrEmpty(addr)) listingRows.Add(new[] { "地址", addr });
                    if (!string.IsNullOrEmpty(layout)) listingRows.Add(new[] { "户型", layout });
                    if (!string.IsNullOrEmpty(city)) listingRows.Add(new[] { "城市", city });
                }
                if (listingRows.Count > 0) _stack.Controls.Add(InfoCard(ListingTitle(biz), listingRows, w));

                // 预订信息
                var bizInfoKey = biz == "Trip" ? "trip" : biz == "Attraction" ? "attraction" : "villa";
                // Booking details come from trip, attraction or villa. The package is read
                // separately so that it can still be shown when there is no booking object.
                var bizInfo = Jx.Get(raw, bizInfoKey);
                var pkg = Jx.Get(raw, "package");
                var bookRows = new List<string[]>();
                if (bizInfo != null)
                {
                    var room = Jx.Str(bizInfo, "room");
                    var inDate = Jx.Str(bizInfo, "inDate");
                    var outDate = Jx.Str(bizInfo, "outDate");
                    // Accepts the camelCase key first and then the snake_case key.
                    var rentType = Jx.Str(bizInfo, "rentType", Jx.Str(bizInfo, "rent_type", ""));
                    var guest = Jx.Str(bizInfo, "guestName");
                    var people = Jx.Int(bizInfo, "peopleCount", 0);
                    var remark = Jx.Str(bizInfo, "remark");
                    if (!string.IsNullOrEmpty(room)) bookRows.Add(new[] { "房间", room });
                    if (!string.IsNullOrEmpty(inDate)) bookRows.Add(new[] { "入住", inDate });
                    if (!string.IsNullOrEmpty(outDate)) bookRows.Add(new[] { "退房", outDate });
                    // The package rent type gets its own label and is not looked up in the remote
                    // table.
                    if (!string.IsNullOrEmpty(rentType)) bookRows.Add(new[] { "租法", rentType == "package" ? "套餐" : RentLabel(rentType) });
                    if (pkg != null)
                    {
                        // A priceUnit of 1 means per person and any other value means per set;
                        // when neither key is present it defaults to 1.
                        var priceUnit = Jx.Int(pkg, "priceUnit", Jx.Int(pkg, "price_unit", 1));
                        // Example: title A, 3 days, price 599 and unit 1 become A（3天，¥599/人）.
                        bookRows.Add(new[] { "套餐", Jx.Str(pkg, "title") + "（" + Jx.Int(pkg, "days", 0) + "天，¥" + Jx.ToStr(Jx.Get(pkg, "price"), "0") + "/" + (priceUnit == 1 ? "人" : "套") + "）" });
                    }
                    if (!string.IsNullOrEmpty(guest)) bookRows.Add(new[] { "联系人", guest });
                    // A people count of zero or less is left out.
                    if (people > 0) bookRows.Add(new[] { "人数", people + "人" });
                    if (!string.IsNullOrEmpty(remark)) bookRows.Add(new[] { "备注", remark });
                }
                else if (pkg != null)
                {
                    var priceUnit = Jx.Int(pkg, "priceUnit", Jx.Int(pkg, "price_unit", 1));
                    bookRows.Add(new[] { "套餐", Jx.Str(pkg, "title") + "（" + Jx.Int(pkg, "days", 0) + "天，¥" + Jx.ToStr(Jx.Get(pkg, "price"), "0") + "/" + (priceUnit == 1 ? "人" : "套") + "）" });
                }
                if (bookRows.Count > 0) _stack.Controls.Add(InfoCard("预订信息", bookRows, w));

                // 订单信息
                var orderRows = new List<string[]> { new[] { "订单编号", Jx.Str(o, "orderNo") } };
                if (!string.IsNullOrEmpty(biz)) orderRows.Add(new[] { "业务类型", BizLabel(biz) });
                orderRows.Add(new[] { "创建时间", Jx.Str(o, "createdAt") });
                var chan = Jx.Str(o, "payChannel");
                // The payment row appears only when a channel is present, and it joins the channel
                // and the method.
                if (!string.IsNullOrEmpty(chan)) orderRows.Add(new[] { "支付方式", chan + " · " + Jx.Str(o, "payMethod") });
                // Unlike the listing and booking cards, the order card is added every time, even
                // with empty values.
                _stack.Controls.Add(InfoCard("订单信息", orderRows, w));

                // 费用明细（订单金额行）
                var amount = Jx.Str(o, "totalAmount", Jx.Str(o, "totalPrice", "0"));
                // The amount uses totalAmount, then totalPrice, then "0".
                var feeCard = Ui.Card();
                feeCard.Width = w;
                feeCard.Margin = new Padding(0, 0, 0, 12);
                var fy = 14;
                feeCard.Controls.Add(Make("费用明细", Theme.FSubTitle, Theme.Text, 16, fy, 300, 24, ContentAlignment.MiddleLeft)); fy += 34;
                feeCard.Controls.Add(Make("订单金额", Theme.FBody, Theme.Text, 16, fy + 6, 200, 22, ContentAlignment.MiddleLeft));
                // The amount is right-aligned in a 240-pixel label that ends 16 pixels from the
                // card's right edge (x = w - 256).
                feeCard.Controls.Add(Make("¥" + amount, Theme.FTitle, Theme.Warn, w - 256, fy - 2, 240, 34, ContentAlignment.MiddleRight)); fy += 40;
                feeCard.Height = fy + 14;
                _stack.Controls.Add(feeCard);

                // 取消按钮（仅待支付）
                if (status == 0)
                {
                    // After the user confirms, a toast shows the result. Only on success is the
                    // order reloaded and _onChanged invoked, in that order.
                    var cancel = Ui.GhostButton("取消订单", async delegate
                    {
                        if (!Ui.Confirm("确定要取消订单吗？", "取消订单")) return;
                        var r = await ApiClient.PostAsync("/villa/order/cancel", new Dictionary<string, object> { { "id", _id } });
                        Ui.Toast(Jx.Int(r, "code", 0) == 0 ? "订单已取消" : Jx.Str(r, "msg", "取消失败"));
                        if (Jx.Int(r, "code", 0) == 0) { await LoadInfo(); if (_onChanged != null) _onChanged(); }
                    }, w);
                    cancel.Height = 40; cancel.Margin = new Padding(0, 14, 0, 0);
                    _stack.Controls.Add(cancel);
                }
                // 1-pixel spacer whose bottom margin leaves 24 pixels of scroll room below the
                // last control.
                var tail = new Panel { Width = 1, Height = 1, Margin = new Padding(0, 0, 0, 24), BackColor = Color.Transparent };
                _stack.Controls.Add(tail);
            }
            finally
            {
                // Layout is resumed and the flag is cleared even if building a card throws.
                _stack.ResumeLayout();
                // The width is recorded after layout resumes, and Rerender compares later resizes
                // against it.
                _lastW = ContentWidth;
                _rendering = false;
            }
        }

        private static Label Make(string text, Font font, Color color, int x, int y, int w, int h, ContentAlignment align)
        {
            // Fixed-size, transparent label placed at absolute coordinates inside a card.
            return new Label { Text = text, Font = font, ForeColor = color, AutoSize = false, Width = w, Height = h, Location = new Point(x, y), TextAlign = align, BackColor = Color.Transparent };
        }

        private static Label Pill(string text)
        {
            // Auto-sized white text on a translucent white fill (alpha 70), meant for the
            // primary-coloured header.
            return new Label { Text = text, Font = Theme.FBody, ForeColor = Color.White, BackColor = Color.FromArgb(70, 255, 255, 255), AutoSize = true, Padding = new Padding(16, 5, 16, 5) };
        }

        private static Label Muted(string text)
        {
            return new Label { Text = text, Font = Theme.FBody, ForeColor = Theme.SubText, AutoSize = true, Margin = new Padding(0, 6, 0, 6) };
        }

        /// <summary>
        /// Builds a titled card with one line per row: row[0] is the caption in an 80-pixel column
        /// at x 16, and row[1] is the value at x 100.
        /// </summary>
        private static Control InfoCard(string title, List<string[]> rows, int w)
        {
            var card = Ui.Card();
            card.Width = w;
            card.Margin = new Padding(0, 0, 0, 12);
            var y = 14;
            card.Controls.Add(Make(title, Theme.FSubTitle, Theme.Text, 16, y, 300, 24, ContentAlignment.MiddleLeft));
            y += 34;
            foreach (var row in rows)
            {
                card.Controls.Add(Make(row[0], Theme.FSmall, Theme.SubText, 16, y + 3, 80, 20, ContentAlignment.MiddleLeft));
                // The value wraps at w - 116 pixels, so long text grows downward instead of past
                // the card edge.
                var v = new Label { Text = row[1], Font = Theme.FSmall, ForeColor = Theme.Text, AutoSize = true, MaximumSize = new Size(w - 116, 0), Location = new Point(100, y + 3), BackColor = Color.Transparent };
                card.Controls.Add(v);
                // Each row takes at least 26 pixels, or the value height plus 12. For example, a
                // 36-pixel two-line value moves y by 48.
                y += Math.Max(26, v.Height + 12);
            }
            // Ten pixels of padding are added below the last row.
            card.Height = y + 10;
            return card;
        }
    }
}
