/*
 * Shows one record's details for a menu section: house, carpool or operation, with every other key
 * drawn as a cabin. When the form loads, it posts the id to the section's info endpoint and
 * unwraps the record. For houses it also pages through the packages. Render then rebuilds the
 * vertical panel by dispatching on the menu key. Labels and cards take a fixed width from
 * ContentWidth when they are built, so a resize queues one deferred full rebuild rather than
 * reflowing. House details end with an offline booking card, and carpool details offer join and
 * quit actions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Brimetra.Core;

namespace Brimetra.App
{
    /// <summary>
    /// 玩法详情页。
    /// </summary>
    public class DetailForm : Form
    {
        /// <summary>
        /// Selects the info endpoint through Prefix and which renderer Render dispatches to.
        /// </summary>
        private readonly string _menuKey;
        private readonly int _id;
        private readonly FlowLayoutPanel _stack;
        /// <summary>
        /// Usable width inside the panel: its width minus the scrollbar and horizontal padding,
        /// never below 480. For example, a 712px panel with a 17px scrollbar and 48px padding gives
        /// 647, while a 500px panel gives 435, which is raised to 480.
        /// </summary>
        private int ContentWidth
        {
            get { return Math.Max(480, _stack.Width - SystemInformation.VerticalScrollBarWidth - _stack.Padding.Horizontal); }
        }
        /// <summary>
        /// The unwrapped record; null until the first successful info response, which QueueRerender
        /// checks before rendering.
        /// </summary>
        private Dictionary<string, object> _info;
        /// <summary>
        /// Set only around the info request so that a resize in that window does not draw over the
        /// loading placeholder.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Collapses a burst of Resize events into a single posted callback.
        /// </summary>
        private bool _rerenderQueued;
        /// <summary>
        /// Filled by LoadPackages for houses and read by RenderHouse; cleared at the start of each
        /// load.
        /// </summary>
        private readonly List<Dictionary<string, object>> _packages = new List<Dictionary<string, object>>();
        /// <summary>
        /// ContentWidth at the last Render; starts at -1 so the first width comparison always
        /// counts as a change.
        /// </summary>
        private int _lastW = -1;

        public DetailForm(string menuKey, int id)
        {
            _menuKey = menuKey; _id = id;
            var item = RemoteConfig.MenuItem(menuKey);
            // The window title comes from the menu item's configured name and falls back to 详情
            // when the item or its name is missing.
            Text = item != null ? Jx.Str(item, "name", "详情") : "详情";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(760, 680); MinimumSize = new Size(560, 480);
            BackColor = Theme.Bg; Font = Theme.FBody;

            _stack = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, AutoScroll = true,
                Padding = new Padding(24, 20, 24, 20), BackColor = Theme.Bg
            };
            // Every size change of the panel asks for a rebuild, because the built controls keep
            // the width they were created with.
            _stack.Resize += delegate
            {
                QueueRerender();
            };
            Controls.Add(_stack);
            // Loading starts from the Load event, so the request begins only once the form is
            // being shown.
            Load += async delegate { await LoadInfo(); };
        }

        /// <summary>
        /// Posts at most one rerender at a time to the UI message queue. The flag stays set until
        /// the posted callback runs, so later Resize events in the same burst return at once.
        /// </summary>
        private void QueueRerender()
        {
            if (_rerenderQueued) return;
            _rerenderQueued = true;
            try
            {
                // If BeginInvoke throws, for example before the window handle exists, the catch
                // clears the flag so later resizes can queue again.
                BeginInvoke(new Action(delegate
                {
                    // Cleared first so that a resize that happens during Render can queue another
                    // pass.
                    _rerenderQueued = false;
                    if (IsDisposed) return;
                    // Skips small changes: going from 647 to 652 (a difference of 5) does nothing,
                    // while 647 to 660 rebuilds. It also skips while info is loading or before any
                    // record exists.
                    if (Math.Abs(ContentWidth - _lastW) < 8 || _loading || _info == null) return;
                    Render();
                }));
            }
            catch
            {
                _rerenderQueued = false;
            }
        }

        /// <summary>
        /// Base API path: the menu item's configured api if it is non-empty, otherwise "/" plus the
        /// key. For example, key carpool with no api gives /carpool, so info is posted to
        /// /carpool/info.
        /// </summary>
        private string Prefix
        {
            get
            {
                var item = RemoteConfig.MenuItem(_menuKey);
                var api = item != null ? Jx.Str(item, "api", "") : "";
                return string.IsNullOrEmpty(api) ? "/" + _menuKey : api;
            }
        }

        /// <summary>
        /// Replaces the panel with a loading label, posts the id, and then clears the panel again.
        /// A nonzero code or missing data leaves only a failure label with the server's msg, and
        /// _info stays unset.
        /// </summary>
        private async Task LoadInfo()
        {
            _loading = true;
            Ui.Clear(_stack);
            _stack.Controls.Add(Info("加载中…"));
            var r = await ApiClient.PostAsync(Prefix + "/info", new Dictionary<string, object> { { "id", _id } });
            Ui.Clear(_stack);
            _loading = false;
            if (Jx.Int(r, "code", 0) != 0 || Jx.Get(r, "data") == null)
            {
                _stack.Controls.Add(Info("加载失败：" + Jx.Str(r, "msg", "")));
                return;
            }
            var data = Jx.Get(r, "data");
            // 兼容详情响应形态：详情可能包在 carpooling/operation/cabin/house 下，也可能直接返回一级对象。
            if (data != null && Jx.Get(data, "carpooling") != null) _info = Jx.Map(Jx.Get(data, "carpooling"));
            else if (data != null && Jx.Get(data, "operation") != null) _info = Jx.Map(Jx.Get(data, "operation"));
            else if (data != null && Jx.Get(data, "cabin") != null) _info = Jx.Map(Jx.Get(data, "cabin"));
            else if (data != null && Jx.Get(data, "house") != null) _info = Jx.Map(Jx.Get(data, "house"));
            else _info = data != null ? Jx.Map(data) : new Dictionary<string, object>();
            // Packages are awaited before Render because RenderHouse reads _packages only once
            // while building.
            if (_menuKey == "house") await LoadPackages();
            Render();
        }

        /// <summary>
        /// Fetches house packages 100 per page starting at page 1. pageCount defaults to the
        /// current page, so a response without it stops after one page; an empty list also stops
        /// the loop. For example, pageCount 3 requests pages 1, 2 and 3. A nonzero code returns
        /// early and keeps the rows gathered from earlier pages. Entries that do not map to a
        /// dictionary are dropped.
        /// </summary>
        private async Task LoadPackages()
        {
            _packages.Clear();
            int page = 1, pageCount = 1;
            do
            {
                var r = await ApiClient.PostAsync("/villa/package/list",
                    new Dictionary<string, object> { { "house_id", _id }, { "page", page }, { "perPage", 100 } });
                if (Jx.Int(r, "code", 0) != 0) return;
                var d = Jx.Get(r, "data");
                var list = Jx.GetList(d, "list");
                foreach (var raw in list)
                {
                    var row = Jx.Map(raw);
                    if (row != null) _packages.Add(row);
                }
                pageCount = Jx.Int(d, "pageCount", page);
                if (list.Count == 0) break;
                page++;
            }
            while (page <= pageCount);
        }

        /// <summary>
        /// Rebuilds the whole panel from _info. Every run clears the previous controls first, so
        /// repeated calls do not stack content.
        /// </summary>
        private void Render()
        {
            _stack.SuspendLayout();   // 避免逐个添加控件时反复重排
            Ui.Clear(_stack);
            // Any key other than house, carpool or operation is drawn as a cabin.
            if (_menuKey == "house") RenderHouse();
            else if (_menuKey == "carpool") RenderCarpool();
            else if (_menuKey == "operation") RenderLine();
            else RenderCabin();
            // 末尾垫 20px 留白
            _stack.Controls.Add(new Panel { Width = 1, Height = 1, Margin = new Padding(0, 0, 0, 20), BackColor = Color.Transparent });
            // Records the width this layout was built for, which QueueRerender compares against.
            _lastW = ContentWidth;
            _stack.ResumeLayout();
        }

        /// <summary>
        /// Status text for loading and failure; unlike the helpers below it has no width cap, so it
        /// never wraps.
        /// </summary>
        private static Label Info(string text)
        {
            return new Label { Text = text, Font = Theme.FBody, ForeColor = Theme.SubText,
                AutoSize = true, Margin = new Padding(0, 6, 0, 6) };
        }
        /// <summary>
        /// MaximumSize with height 0 leaves the height unlimited, so AutoSize wraps the text at
        /// ContentWidth and grows downward.
        /// </summary>
        private Label H(string text)
        {
            return new Label { Text = text, Font = Theme.FTitle, ForeColor = Theme.Text,
                AutoSize = true, MaximumSize = new Size(ContentWidth, 0), Margin = new Padding(0, 0, 0, 10) };
        }
        /// <summary>
        /// A label-value line joined with a full-width colon, wrapped at ContentWidth.
        /// </summary>
        private Label Row(string label, string value)
        {
            return new Label { Text = label + "：" + value, Font = Theme.FBody, ForeColor = Theme.Text,
                AutoSize = true, MaximumSize = new Size(ContentWidth, 0), Margin = new Padding(0, 0, 0, 6) };
        }
        private Label Desc(string text)
        {
            return new Label { Text = text, Font = Theme.FBody, ForeColor = Theme.SubText,
                AutoSize = true, MaximumSize = new Size(ContentWidth, 0), Margin = new Padding(0, 8, 0, 8) };
        }
        /// <summary>
        /// Appends the controls to the panel in argument order, which is also their top-to-bottom
        /// order.
        /// </summary>
        private void Add(params Control[] cs) { foreach (var c in cs) _stack.Controls.Add(c); }

        /// <summary>详情页操作区：背景同页面，左对齐横排。</summary>
        private FlowLayoutPanel ActionBar()
        {
            // A horizontal row of buttons whose width is fixed at ContentWidth when it is created;
            // AutoSize can still change its size afterward.
            return new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true, Width = ContentWidth,
                BackColor = Theme.Bg, Margin = new Padding(0, 10, 0, 0)
            };
        }

        // ===== 房源 =====
        private void RenderHouse()
        {
            // The house layout runs top to bottom: cover, video button, title and facts,
            // description, seller contact, packages, then the booking card.
            var m = ListMappers.MapHouse(_info);
            var media = ListMappers.ParseList(Jx.Get(_info, "images"));
            // The cover image is shown only when the mapped cover URL is non-empty.
            var cover = Jx.ToStr(m["cover"], "");
            if (!string.IsNullOrEmpty(cover))
            {
                var pb = new PictureBox { Width = ContentWidth, Height = 240, SizeMode = PictureBoxSizeMode.Zoom,
                    BackColor = Theme.PrimaryLight, Margin = new Padding(0, 0, 0, 10) };
                Ui.LoadImage(pb, cover);
                Add(pb);
            }
            // Only the first video found in the images list gets a play button.
            var video = media.FirstOrDefault(ListMappers.IsVideo);
            if (video != null)
            {
                var bar = ActionBar(); bar.Margin = new Padding(0, 0, 0, 4);
                var url = MediaUrl(video);
                bar.Controls.Add(Ui.GhostButton("▶ 播放视频", (s, e) => OpenVideo(url), 120));
                Add(bar);
            }
            Add(H(Jx.ToStr(m["title"], "")));
            Add(Row("价格", Jx.ToStr(m["priceText"], "")));
            Add(Row("类型", Jx.ToStr(m["typeText"], "")));
            Add(Row("位置", Jx.ToStr(m["locText"], "")));
            // Jx.Str is used here, unlike the rows above, so a missing disText shows 未知.
            Add(Row("距离", Jx.Str(m, "disText", "未知")));

            // description takes priority, and detail is used when description is missing.
            var descV = Jx.Str(_info, "description", Jx.Str(_info, "detail", ""));
            if (!string.IsNullOrEmpty(descV)) Add(Desc(descV));

            // Seller id lookup order: seller.id, then seller.sellerId, then the top-level
            // sellerId, then seller_id. The contact button appears only for a positive id.
            int sellerId = 0; var sl = Jx.Map(Jx.Get(_info, "seller"));
            if (sl != null) sellerId = Jx.Int(sl, "id", Jx.Int(sl, "sellerId", 0));
            if (sellerId == 0) sellerId = Jx.Int(_info, "sellerId", Jx.Int(_info, "seller_id", 0));
            if (sellerId > 0)
            {
                var bar = ActionBar();
                bar.Controls.Add(Ui.GhostButton("联系卖家", (s, e) => OpenChannelChat("seller", sellerId, "卖家"), 110));
                Add(bar);
            }

            // The package heading and cards appear only when LoadPackages returned at least one
            // row.
            if (_packages.Count > 0)
            {
                Add(H("🎁 套餐"));
                foreach (var pkg in _packages) Add(BuildPackageCard(pkg));
            }

            Add(BuildHouseBooking(sellerId));
        }

        /// <summary>
        /// Lays out one package card by absolute positions with a running y. Each optional line
        /// moves y down, and the card's height is set from the final y.
        /// </summary>
        private Control BuildPackageCard(Dictionary<string, object> pkg)
        {
            var width = ContentWidth;
            var card = Ui.Card();
            card.Width = width;
            card.Margin = new Padding(0, 0, 0, 10);

            // The title is capped at width-220 so it never runs under the price. The price box
            // sits at width-206 and is 190 wide, so its right edge falls 16px from the card's
            // edge.
            var title = new Label { Text = Jx.Str(pkg, "title", "未命名套餐"),
                Font = Theme.FBold, ForeColor = Theme.Text, AutoSize = true,
                MaximumSize = new Size(width - 220, 0), Location = new Point(16, 14), BackColor = Color.Transparent };
            card.Controls.Add(title);
            // price_unit is read first, with priceUnit as a fallback. A value of 1 means per
            // person (人); any other value means per set (套).
            var priceUnit = Jx.Int(pkg, "price_unit", Jx.Int(pkg, "priceUnit", 1));
            var price = new Label { Text = "¥" + Jx.ToStr(Jx.Get(pkg, "price"), "0") + "/" + (priceUnit == 1 ? "人" : "套"),
                Font = Theme.FSubTitle, ForeColor = Theme.Warn, AutoSize = false, Width = 190, Height = 28,
                Location = new Point(width - 206, 10), TextAlign = ContentAlignment.MiddleRight, BackColor = Color.Transparent };
            card.Controls.Add(price);

            // The content below starts 6px under whichever of the title and price is taller.
            var y = Math.Max(title.Bottom, price.Bottom) + 6;

            var media = ListMappers.ParseList(Jx.Get(pkg, "images"))
                .Where(x => !string.IsNullOrEmpty(MediaUrl(x))).ToList();
            if (media.Count > 0)
            {
                // 图片/视频缩略
                var innerW = width - 16 - 16;
                // Each thumbnail takes 80px plus an 8px right margin, so 88px per column. For
                // example, width 647 gives innerW 615, which allows 6 per row; 13 items need 3
                // rows, and each row is 72px (64 plus the 8px bottom margin), so the strip is
                // 216px high.
                var perRow = Math.Max(1, innerW / 88);
                var rows = (media.Count + perRow - 1) / perRow;
                var strip = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight,
                    WrapContents = true, Width = innerW, Height = rows * 72, Location = new Point(16, y),
                    BackColor = Color.Transparent, Margin = Padding.Empty };
                foreach (var mv in media)
                {
                    var url = MediaUrl(mv);
                    // A video item gets a play button rather than a thumbnail; the URL is captured
                    // per item for its click handler.
                    if (ListMappers.IsVideo(mv))
                    {
                        var vBtn = Ui.GhostButton("▶ 视频", (s, e) => OpenVideo(url), 80);
                        vBtn.Height = 64; vBtn.Margin = new Padding(0, 0, 8, 8);
                        strip.Controls.Add(vBtn);
                    }
                    else
                    {
                        var pb = new PictureBox { Width = 80, Height = 64, SizeMode = PictureBoxSizeMode.Zoom,
                            BackColor = Theme.PrimaryLight, Margin = new Padding(0, 0, 8, 8) };
                        Ui.LoadImage(pb, ImageUtil.BuildImageUrl(url));
                        strip.Controls.Add(pb);
                    }
                }
                card.Controls.Add(strip);
                y = strip.Bottom + 6;
            }

            var days = Jx.Int(pkg, "days", 0);
            // Nights are days minus one, never below zero. For example, days 3 shows 3天(2晚), and
            // days 0 shows 0天(0晚).
            y = AddPackageLine(card, Jx.Int(pkg, "people", 0) + "人 · " + days + "天(" + Math.Max(0, days - 1) + "晚)", width, y, Theme.FBody, Theme.Text);

            var start = Jx.Str(pkg, "start_date", Jx.Str(pkg, "startDate", ""));
            var end = Jx.Str(pkg, "end_date", Jx.Str(pkg, "endDate", ""));
            // The validity line appears when either date is present, so a missing end still prints
            // an empty slot after 至.
            if (!string.IsNullOrEmpty(start) || !string.IsNullOrEmpty(end))
                y = AddPackageLine(card, "有效期：" + start + " 至 " + end, width, y, Theme.FSmall, Theme.SubText);

            var facilities = JoinNames(Jx.Get(pkg, "facilities"));
            if (!string.IsNullOrEmpty(facilities)) y = AddPackageLine(card, "设施：" + facilities, width, y, Theme.FSmall, Theme.SubText);
            var services = JoinNames(Jx.Get(pkg, "services"));
            if (!string.IsNullOrEmpty(services)) y = AddPackageLine(card, "服务：" + services, width, y, Theme.FSmall, Theme.SubText);
            var note = Jx.Str(pkg, "description", "");
            // The free-text note gets 2px of extra space above it.
            if (!string.IsNullOrEmpty(note)) y = AddPackageLine(card, note, width, y + 2, Theme.FSmall, Theme.SubText);

            // Adds a 12px bottom inset below the last line.
            card.Height = y + 12;
            return card;
        }

        /// <summary>
        /// Adds a wrapped line at the card's 16px left inset, with width-32 matching both side
        /// insets, and returns the next y as the label's bottom plus 4.
        /// </summary>
        private static int AddPackageLine(Control card, string text, int width, int y, Font font, Color color)
        {
            var l = new Label { Text = text, Font = font, ForeColor = color, AutoSize = true,
                MaximumSize = new Size(width - 32, 0), Location = new Point(16, y), BackColor = Color.Transparent };
            card.Controls.Add(l);
            return l.Bottom + 4;
        }

        /// <summary>设施/服务可能是名称数组或 {name: 'x'} 形态。</summary>
        private static string JoinNames(object raw)
        {
            var names = new List<string>();
            foreach (var item in ListMappers.ParseList(raw))
            {
                // Plain strings are used as they are. Objects use name, falling back to title, and
                // empty results are dropped before joining with 、.
                var n = (item as string) ?? Jx.Str(item, "name", Jx.Str(item, "title", ""));
                if (!string.IsNullOrEmpty(n)) names.Add(n);
            }
            return string.Join("、", names.ToArray());
        }

        /// <summary>
        /// A media entry is either a bare URL string or an object with a url field; anything else
        /// gives an empty string.
        /// </summary>
        private static string MediaUrl(object media)
        {
            return media as string ?? Jx.Str(media, "url", "");
        }

        /// <summary>用系统默认程序打开视频。</summary>
        private static void OpenVideo(string url)
        {
            // The path is expanded through ImageUtil, and only an absolute http or https result is
            // handed to Process.Start; any other result returns silently. Exceptions become a
            // toast.
            if (string.IsNullOrEmpty(url)) return;
            try
            {
                var target = ImageUtil.BuildImageUrl(url);
                Uri uri;
                if (!Uri.TryCreate(target, UriKind.Absolute, out uri)
                    || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return;
                System.Diagnostics.Process.Start(target);
            }
            catch (Exception ex) { Ui.Toast("视频打开失败：" + ex.Message); }
        }

        // ===== 拼车 =====
        private void RenderCarpool()
        {
            Add(H(Jx.Str(_info, "topic", "暂无标题")));
            var route = Jx.Str(_info, "departure", "出发地未设置") + " → " + Jx.Str(_info, "arrive", "目的地未设置");
            Add(Row("路线", route));
            var style = Jx.Int(_info, "style", -1);
            // style 1 is a round trip (往返) and 0 is one-way (单程); a missing or other value shows
            // 未知.
            Add(Row("类型", style == 1 ? "往返" : (style == 0 ? "单程" : "未知")));
            Add(Row("日期", Jx.Str(_info, "date", "日期未设置")));
            // Shown as current count over offered seats, for example 2/4.
            Add(Row("人数", Jx.Str(_info, "exist", "0") + "/" + Jx.Str(_info, "provide", "0")));
            Add(Row("费用", "¥" + Jx.Str(_info, "outlay", "0")));
            Add(Row("距离", Jx.Str(_info, "dis", Jx.Str(_info, "distance", "未知"))));
            var detail = Jx.Str(_info, "detail", "");
            if (!string.IsNullOrEmpty(detail)) Add(Desc("行程说明：" + detail));

            var user = Jx.Get(_info, "user");
            if (user != null)
            {
                var u = Jx.Map(user);
                Add(Row("楼主", Jx.Str(u, "nickName", "未设置昵称")));
            }

            // The current user's id is 0 when nobody is logged in. Join and quit appear only when
            // the post's userId (falling back to uid) differs from that id.
            var myId = AuthStore.User != null ? Jx.Int(AuthStore.User, "id", Jx.Int(AuthStore.User, "userId", 0)) : 0;
            if (Jx.Int(_info, "userId", Jx.Int(_info, "uid", 0)) != myId)
            {
                var bar = ActionBar();
                var join = Ui.PrimaryButton("加入拼车", null, 110);
                // Both buttons post the same record id; the result reaches the user only through
                // Act's toast.
                join.Click += async delegate { await Act("/carpooling/join", "已加入拼车"); };
                var quit = Ui.GhostButton("退出拼车", null, 110);
                quit.Click += async delegate { await Act("/carpooling/out", "已退出拼车"); };
                bar.Controls.Add(join);
                bar.Controls.Add(quit);
                Add(bar);
            }
        }

        // ===== 线路 =====
        private void RenderLine()
        {
            Add(H(Jx.Str(_info, "topic", "暂无标题")));
            var route = Jx.Str(_info, "departure", "出发地未设置") + " → " + Jx.Str(_info, "arrive", "目的地未设置");
            Add(Row("路线", route));
            var style = Jx.Int(_info, "style", -1);
            // For routes, style 1 means recurring (循环) and 0 means single (单次).
            Add(Row("类型", style == 1 ? "循环" : (style == 0 ? "单次" : "未知")));
            var updatedAt = Jx.Long(_info, "updatedAt", 0);
            if (updatedAt > 0)
            {
                // updatedAt is read as Unix seconds and shown as a local date; for example, 86400
                // is 1970-01-02 in UTC.
                var t = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(updatedAt).ToLocalTime();
                Add(Row("更新", t.ToString("yyyy-MM-dd")));
            }
            Add(Row("距离", Jx.Str(_info, "dis", Jx.Str(_info, "distance", "未知"))));
            var desc = Jx.Str(_info, "description", "");
            if (!string.IsNullOrEmpty(desc)) Add(Desc("简介：" + desc));
            var detail = Jx.Str(_info, "detail", "");
            if (!string.IsNullOrEmpty(detail)) Add(Desc("行程说明：" + detail));
            var user = Jx.Get(_info, "user");
            if (user != null)
            {
                var u = Jx.Map(user);
                Add(Row("作者", Jx.Str(u, "nickName", "未设置昵称")));
            }
        }

        // ===== 小屋 =====
        private void RenderCabin()
        {
            Add(H(Jx.Str(_info, "topic", "暂无标题")));
            Add(Row("联系人", Jx.Str(_info, "name", "佚名")));
            Add(Row("联系方式", Jx.Str(_info, "phone", "待查证")));
            // The location shows departure first and falls back to address.
            Add(Row("位置", Jx.Str(_info, "departure", Jx.Str(_info, "address", "未知"))));
            Add(Row("距离", Jx.Str(_info, "dis", Jx.Str(_info, "distance", "未知"))));
            var desc = Jx.Str(_info, "description", "");
            if (!string.IsNullOrEmpty(desc)) Add(Desc("简介：" + desc));
            var detail = Jx.Str(_info, "detail", "");
            if (!string.IsNullOrEmpty(detail)) Add(Desc("小屋说明：" + detail));
            var user = Jx.Get(_info, "user");
            if (user != null) { var u = Jx.Map(user); Add(Row("楼主", Jx.Str(u, "nickName", "未设置昵称"))); }
        }

        /// <summary>
        /// Makes sure a session exists for this channel type and id, adopts its id, and only then
        /// opens the chat with it.
        /// </summary>
        private void OpenChannelChat(string ct, int cid, string name)
        {
            var s = MessageStore.Instance.EnsureSession(ct, cid, name, "", "");
            MessageStore.Instance.AdoptSessionId(ct, cid);
            AppShell.OpenChat(s);
        }


        /// <summary>
        /// Posts the record id to the given path and toasts either the success message or the
        /// server's msg, defaulting to 操作失败.
        /// </summary>
        private async Task Act(string path, string okMsg)
        {
            var r = await ApiClient.PostAsync(path, new Dictionary<string, object> { { "id", _id } });
            Ui.Toast(Jx.Int(r, "code", 0) == 0 ? okMsg : Jx.Str(r, "msg", "操作失败"));
        }

        /// <summary>
        /// 线下预订面板（工作台不提供在线支付）：
        /// 入住/退房/人数 + 联系人/电话 + 租期/总价 + 备注，提交 biz_type=Villa 的线下预订。
        /// </summary>
        private Control BuildHouseBooking(int sellerId)
        {
            // The card has a fixed 258px height and absolute positions: inputs in two columns at x
            // 90 and x 360, with their labels at x 16 and x 300.
            var card = Ui.Card();
            card.Width = ContentWidth;
            card.Height = 258;
            card.Margin = new Padding(0, 10, 0, 0);

            card.Controls.Add(new Label { Text = "预订（工作台不提供在线支付）", Font = Theme.FBold, ForeColor = Theme.Text,
                AutoSize = true, Location = new Point(16, 12), BackColor = Color.Transparent });

            // Check-in defaults to tomorrow and check-out to the day after, which is one night.
            var inDate = new DateTimePicker { Format = DateTimePickerFormat.Short, Font = Theme.FBody, Location = new Point(90, 48), Width = 160, Value = DateTime.Today.AddDays(1) };
            var outDate = new DateTimePicker { Format = DateTimePickerFormat.Short, Font = Theme.FBody, Location = new Point(90, 84), Width = 160, Value = DateTime.Today.AddDays(2) };
            var people = new NumericUpDown { Font = Theme.FBody, Location = new Point(90, 120), Width = 160, Minimum = 1, Maximum = 50, Value = 2 };
            // The contact fields are prefilled from the logged-in user's nickname and phone.
            var guestName = Ui.Input("", false, 160); guestName.Location = new Point(90, 156); guestName.Text = AuthStore.NickName;
            var guestPhone = Ui.Input("", false, 160); guestPhone.Location = new Point(90, 192); guestPhone.Text = AuthStore.Phone;
            var rentType = new ComboBox { Font = Theme.FBody, Location = new Point(360, 48), Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
            var rentLabels = RemoteConfig.RentTypeLabels;
            // Each item is stored as key|label so the key can be recovered on submit by splitting
            // on |. A key with no configured label shows the key itself.
            foreach (var key in RemoteConfig.RentTypeOrder)
                rentType.Items.Add(key + "|" + (rentLabels.ContainsKey(key) ? rentLabels[key] : key));
            if (rentType.Items.Count > 0) rentType.SelectedIndex = 0;
            var totalPrice = Ui.Input("", false, 160); totalPrice.Location = new Point(360, 84);
            var remark = Ui.Input("", false, 160); remark.Location = new Point(360, 120);

            card.Controls.Add(new Label { Text = "入住", Font = Theme.FBody, ForeColor = Theme.Text, AutoSize = true, Location = new Point(16, 52), BackColor = Color.Transparent });
            card.Controls.Add(new Label { Text = "退房", Font = Theme.FBody, ForeColor = Theme.Text, AutoSize = true, Location = new Point(16, 88), BackColor = Color.Transparent });
            card.Controls.Add(new Label { Text = "人数", Font = Theme.FBody, ForeColor = Theme.Text, AutoSize = true, Location = new Point(16, 124), BackColor = Color.Transparent });
            card.Controls.Add(new Label { Text = "联系人", Font = Theme.FBody, ForeColor = Theme.Text, AutoSize = true, Location = new Point(16, 160), BackColor = Color.Transparent });
            card.Controls.Add(new Label { Text = "电话", Font = Theme.FBody, ForeColor = Theme.Text, AutoSize = true, Location = new Point(16, 196), BackColor = Color.Transparent });
            card.Controls.Add(new Label { Text = "租期", Font = Theme.FBody, ForeColor = Theme.Text, AutoSize = true, Location = new Point(300, 52), BackColor = Color.Transparent });
            card.Controls.Add(new Label { Text = "总价", Font = Theme.FBody, ForeColor = Theme.Text, AutoSize = true, Location = new Point(300, 88), BackColor = Color.Transparent });
            card.Controls.Add(new Label { Text = "备注", Font = Theme.FBody, ForeColor = Theme.Text, AutoSize = true, Location = new Point(300, 124), BackColor = Color.Transparent });
            card.Controls.Add(inDate); card.Controls.Add(outDate); card.Controls.Add(people);
            card.Controls.Add(guestName); card.Controls.Add(guestPhone); card.Controls.Add(rentType); card.Controls.Add(totalPrice); card.Controls.Add(remark);

            var submit = Ui.PrimaryButton("提交预订", async delegate
            {
                // Check-out must be at least one day after check-in; the same day is rejected.
                if (outDate.Value.Date <= inDate.Value.Date) { Ui.Toast("退房日期需晚于入住日期"); return; }
                // day is sent when nothing is selected, which happens when the configured order
                // list is empty.
                var rentKey = rentType.SelectedItem != null ? rentType.SelectedItem.ToString().Split('|')[0] : "day";
                var req = new Dictionary<string, object>
                {
                    { "biz_type", "Villa" }, { "house_id", _id },
                    { "in_date", inDate.Value.ToString("yyyy-MM-dd") }, { "out_date", outDate.Value.ToString("yyyy-MM-dd") },
                    { "people_count", (int)people.Value }, { "rent_type", rentKey },
                    { "total_price", totalPrice.Text.Trim() },
                    { "guest_name", guestName.Text.Trim() }, { "guest_phone", guestPhone.Text.Trim() },
                    { "remark", remark.Text.Trim() },
                    { "channel", "Offline" }, { "method", "Qr" }
                };
                var rr = await ApiClient.PostAsync("/villa/order/create", req);
                Ui.Toast(Jx.Int(rr, "code", 0) == 0 ? "预订成功，请在我的订单中查看" : "预订失败：" + Jx.Str(rr, "msg", ""));
            }, 120);
            // Right-aligned 16px from the card's edge, level with the contact row; the anchor
            // keeps it on the right if the card widens.
            submit.Location = new Point(card.Width - 16 - submit.Width, 156);
            submit.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            card.Controls.Add(submit);

            return card;
        }
    }
}
