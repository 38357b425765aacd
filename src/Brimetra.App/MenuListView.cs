/*
 * Shows a paged, card-based list for one or more menu configuration objects. LoadAsync builds the
 * page header and a tab strip, then selects the first menu. Selecting a menu resets paging and
 * calls LoadPage, which posts to that menu's list path, maps each row through the menu's fieldset
 * mapper into _items, and calls RenderItems to rebuild every card. The load-more button and
 * viewport resizes lead back into LoadPage and RenderItems. _loadSeq and _loading coordinate
 * overlapping requests so that only the newest response changes the shared list state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Brimetra.Core;

namespace Brimetra.App
{
    public class MenuListView : ViewBase
    {
        /// <summary>
        /// Menu configuration objects, read through Jx. Null entries get no tab.
        /// </summary>
        private readonly object[] _menus;
        private readonly Panel _tabBar;
        private readonly FlowLayoutPanel _list;
        /// <summary>
        /// Created once and reused. RebuildMore moves it to the end of the list instead of making a
        /// new button.
        /// </summary>
        private readonly Button _more;
        private object _current; // {key,name,icon,desc,fieldset,api}
        /// <summary>
        /// Mapped rows from every page loaded so far for the current menu. RenderItems rebuilds all
        /// cards from this list.
        /// </summary>
        private readonly List<Dictionary<string, object>> _items = new List<Dictionary<string, object>>();
        /// <summary>
        /// True while a request is in flight. It blocks LoadMore and resize re-renders, but a reset
        /// load ignores it.
        /// </summary>
        private bool _loading;
        private int _loadSeq;   // 每次请求加一；切换 Tab 后旧请求的响应作废
        /// <summary>
        /// _page is the 1-based page last requested and _pageCount comes from the server.
        /// SelectMenu sets both back to 1.
        /// </summary>
        private int _page = 1, _pageCount = 1;
        /// <summary>
        /// Shown only when _items is empty. Null means there is nothing to show.
        /// </summary>
        private string _emptyMsg;
        // 渲染时的卡片宽度基准；resize 时与之相差 8px 以上才重渲染
        private int _lastW = -1;

        /// <summary>
        /// Only builds controls. Nothing is fetched until LoadAsync runs.
        /// </summary>
        public MenuListView(object[] menus)
        {
            _menus = menus;
            _tabBar = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Theme.Bg };
            _list = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = Theme.Bg
            };
            _more = Ui.GhostButton("加载更多", (s, e) => LoadMore(), 120);
            _more.Margin = new Padding(0, 6, 0, 0);
        }

        public override async Task LoadAsync()
        {
            // Single menu uses its own name and description as page title.
            string pageTitle = "发现";
            string pageSub = "浏览个人业务与乡居资源";
            if (_menus.Length == 1 && _menus[0] != null) { pageTitle = Jx.Str(_menus[0], "name", "发现"); pageSub = Jx.Str(_menus[0], "desc", ""); }
            Panel page = InitPage(pageTitle, pageSub);

            // Tab bar (pills)
            FlowLayoutPanel tabs = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, Height = 44,
                FlowDirection = FlowDirection.LeftToRight, BackColor = Theme.Bg,
                Padding = new Padding(0, 4, 0, 4)
            };
            // With several menus, each non-null menu gets a fixed-width pill labelled icon plus
            // name, falling back to key.
            if (_menus.Length > 1)
            {
                foreach (object m in _menus)
                {
                    if (m == null) continue;
                    Button b = new Button
                    {
                        Text = Jx.Str(m, "icon", "•") + " " + Jx.Str(m, "name", Jx.Str(m, "key", "")),
                        Font = Theme.FBody, FlatStyle = FlatStyle.Flat,
                        AutoSize = false, Width = 130, Height = 32, Margin = new Padding(0, 0, 10, 0),
                        Cursor = Cursors.Hand, BackColor = Color.White, ForeColor = Theme.SubText
                    };
                    b.FlatAppearance.BorderColor = Theme.Border;
                    // The lambda captures this iteration's menu and button, so each pill selects
                    // and highlights itself.
                    b.Click += (s, e) => SelectMenu(m, b);
                    tabs.Controls.Add(b);
                }
            }
            else if (_menus.Length == 1 && _menus[0] != null)
            {
                // A single menu gets a publish button instead of tabs. SelectMenu later highlights
                // it as the selected button.
                Button btn = Ui.PrimaryButton("发布" + Jx.Str(_menus[0], "name", ""), (s, e) => PublishCurrent(), 120);
                btn.Margin = new Padding(0, 0, 0, 0);
                tabs.Controls.Add(btn);
            }
            _tabBar.Controls.Add(tabs);
            // The Fill list is added before the Top tab bar so that, in the docking order, the bar
            // takes the top strip and the list fills the rest.
            page.Controls.Add(_list);
            page.Controls.Add(_tabBar);

            if (_menus.Length > 0)
            {
                Button first = null;
                // The first button in the strip is either the first pill or the single publish
                // button. It is null when there are no buttons.
                if (_tabBar.Controls.Count > 0 && ((FlowLayoutPanel)_tabBar.Controls[0]).Controls.Count > 0)
                {
                    first = ((FlowLayoutPanel)_tabBar.Controls[0]).Controls[0] as Button;
                }
                // With zero menus nothing is selected or loaded.
                SelectMenu(_menus[0], first);
            }
        }

        private void SelectMenu(object menu, Button btn)
        {
            _current = menu;
            // highlight selected tab
            if (_tabBar.Controls.Count > 0)
            {
                foreach (Control c in ((FlowLayoutPanel)_tabBar.Controls[0]).Controls)
                {
                    Button b = c as Button;
                    if (b != null)
                    {
                        // If btn is null, every button is drawn unselected.
                        bool sel = ReferenceEquals(b, btn);
                        b.BackColor = sel ? Theme.Primary : Color.White;
                        b.ForeColor = sel ? Color.White : Theme.SubText;
                    }
                }
            }
            _page = 1; _pageCount = 1;
            _items.Clear(); _emptyMsg = null;
            Ui.Clear(_list, _more);
            // Not awaited: the call returns at its first await, and LoadPage handles its own
            // errors. A reset load runs even if an older request is still pending.
            LoadPage(true);
        }

        /// <summary>
        /// For example, an api of "/a" gives "/a/list", and an empty api gives "/list".
        /// </summary>
        private string ListPath(object menu)
        {
            // 路径 = 配置表的 api
            return Jx.Str(menu, "api", "") + "/list";
        }

        private async Task LoadPage(bool reset)
        {
            // A reset load skips the busy check so that switching tabs is never blocked. LoadMore
            // relies on this guard to avoid double requests.
            if ((_loading && !reset) || _current == null) return;
            _loading = true;
            // Token for this request. Any later request increments _loadSeq, so the checks below
            // drop this response once it is stale.
            int seq = ++_loadSeq;
            // Failures by code and by exception are handled the same way. The finally block clears
            // _loading only for the newest request, so a stale request cannot unblock a newer one.
            try
            {
                Dictionary<string, object> req = new Dictionary<string, object>();
                req["page"] = _page;
                req["perPage"] = RemoteConfig.PerPage;
                object resp = await ApiClient.PostAsync(ListPath(_current), req);
                if (seq != _loadSeq) return;
                // Clearing happens after the response arrives, so the old cards stay visible while
                // a tab switch is loading.
                if (reset) { _items.Clear(); _emptyMsg = null; }
                if (Jx.Int(resp, "code", 0) != 0)
                {
                    // Example: LoadMore raised _page from 1 to 2 and the request failed, so _page
                    // goes back to 1. Since 1 < _pageCount, the button reappears and retries page
                    // 2.
                    if (!reset) _page--;   // 加载更多失败：页码退回，下次重取这一页
                    _emptyMsg = Jx.Str(resp, "msg", "加载失败");
                    RenderItems();
                    return;
                }
                object data = Jx.Get(resp, "data");
                List<object> list = Jx.GetList(data, "list");
                // If pageCount is missing it equals the current page, so no load-more button is
                // shown.
                _pageCount = Jx.Int(data, "pageCount", _page);
                Func<object, Dictionary<string, object>> map = ListMappers.FieldMapper(Jx.Str(_current, "fieldset", ""));
                foreach (object o in list) _items.Add(map(o));
                // An empty later page adds nothing and shows no message.
                if (list.Count == 0 && _page == 1) _emptyMsg = "暂无数据";
                RenderItems();
            }
            catch (Exception ex) { if (seq != _loadSeq) return; if (!reset) _page--; _emptyMsg = "网络错误：" + ex.Message; RenderItems(); }
            finally { if (seq == _loadSeq) _loading = false; }
        }

        /// <summary>
        /// Rebuilds every card from _items on each call rather than appending. This also applies
        /// the current width to every card.
        /// </summary>
        private void RenderItems()
        {
            // 渲染时临时暂停布局，避免逐张追加时列表反复重排
            if (_current == null) return;
            string menuKey = Jx.Str(_current, "key", "");
            _list.SuspendLayout();
            Ui.Clear(_list, _more);
            foreach (Dictionary<string, object> it in _items)
                _list.Controls.Add(BuildCard(it, menuKey));
            // After a failed load-more the items remain, so the error message is not shown.
            if (_items.Count == 0 && !string.IsNullOrEmpty(_emptyMsg)) AddInfo(_emptyMsg);
            // Called after the cards so the load-more button sits below them and above the spacer.
            RebuildMore();
            // 一像素占位：给最后一张卡片留出尾距
            _list.Controls.Add(new Panel { Width = 1, Height = 1, Margin = new Padding(0, 0, 0, 12), BackColor = Color.Transparent });
            // 卡片宽度 = 可视宽度 - 滚动条宽度 - 内边距，最小 600
            int cardW = _list.Width - SystemInformation.VerticalScrollBarWidth - _list.Padding.Horizontal;
            // Example: list width 1000, scrollbar 17, padding 0 gives 983. A narrow list of 500
            // gives 483, which is raised to 600.
            _lastW = Math.Max(600, cardW);
            _list.ResumeLayout();
        }

        /// <summary>Rebuilds the cards when the usable width changed noticeably.</summary>
        protected override void OnViewportResized()
        {
            // Skipped while loading, because the pending response will render anyway.
            if (_list == null || _list.IsDisposed || _loading) return;
            int cardW = _list.Width - SystemInformation.VerticalScrollBarWidth - _list.Padding.Horizontal;
            int newW = Math.Max(600, cardW);
            // Example: _lastW 983 and a new width of 988 differ by 5, so there is no rebuild. A
            // new width of 995 triggers one.
            if (Math.Abs(newW - _lastW) < 8) return;
            RenderItems();   // 用最新可视宽度重建卡片
        }

        private async Task LoadMore()
        {
            if (_loading || _page >= _pageCount) return;
            // Incremented before the request. LoadPage undoes the increment if the request fails.
            _page++;
            await LoadPage(false);
        }

        private void RebuildMore()
        {
            // Removing the button first keeps it from being duplicated and lets it be re-added at
            // the end, only while more pages exist.
            _list.Controls.Remove(_more);
            if (_page < _pageCount)
            {
                _more.Text = "加载更多";
                _list.Controls.Add(_more);
            }
        }

        /// <summary>
        /// Passes id 0 and false, whereas a card's edit button passes the item's id and true.
        /// </summary>
        private void PublishCurrent()
        {
            object cur = _current;
            if (cur == null) return;
            AppShell.OpenPublish(Jx.Str(cur, "key", ""), 0, false);
        }

        private void AddInfo(string text)
        {
            _list.Controls.Add(new Label
            {
                Text = text, Font = Theme.FBody, ForeColor = Theme.SubText,
                AutoSize = true, Margin = new Padding(4, 8, 0, 0)
            });
        }

        private CardPanel BuildCard(Dictionary<string, object> item, string menuKey)
        {
            // A missing or non-numeric id gives 0.
            int id = Jx.ToInt(Jx.Get(item, "id"), 0);
            // Uses the same width formula and 600 minimum as RenderItems. This keeps _lastW
            // consistent with the actual card width.
            int cw = Math.Max(600, _list.Width - SystemInformation.VerticalScrollBarWidth - _list.Padding.Horizontal);
            CardPanel card = new CardPanel
            {
                Size = new Size(cw, 96),
                Margin = new Padding(0, 0, 0, 10),
                Cursor = Cursors.Hand
            };

            // Title falls back from title to topic to contact, then to a fixed placeholder.
            string title = Jx.ToStr(Jx.Get(item, "title"), "");
            if (string.IsNullOrEmpty(title)) title = Jx.ToStr(Jx.Get(item, "topic"), "");
            if (string.IsNullOrEmpty(title)) title = Jx.ToStr(Jx.Get(item, "contact"), "");
            if (string.IsNullOrEmpty(title)) title = "未命名";
            string cover = Jx.ToStr(Jx.Get(item, "cover"), "");

            int textX = 16;
            if (!string.IsNullOrEmpty(cover))
            {
                PictureBox pic = new PictureBox
                {
                    Size = new Size(96, 72), Location = new Point(12, 12),
                    SizeMode = PictureBoxSizeMode.Zoom, BackColor = Theme.PrimaryLight
                };
                Ui.LoadImage(pic, ImageUtil.BuildImageUrl(cover));
                card.Controls.Add(pic);
                // 124 = picture left 12 + width 96 + gap 16, which keeps the text clear of the
                // cover.
                textX = 124;
            }

            Label lblTitle = new Label
            {
                Text = title, Font = Theme.FBold, ForeColor = Theme.Text, AutoSize = true,
                Location = new Point(textX, 10), BackColor = Color.Transparent
            };
            string loc = Jx.ToStr(Jx.Get(item, "locText"), "");
            string from = Jx.ToStr(Jx.Get(item, "departure"), "");
            string to = Jx.ToStr(Jx.Get(item, "arrive"), "");
            // locText wins. Otherwise departure "A" and arrive "B" give "A → B", and an empty
            // arrive gives just "A".
            string line = !string.IsNullOrEmpty(loc) ? loc : (from + (string.IsNullOrEmpty(to) ? "" : " → " + to));
            string price = Jx.ToStr(Jx.Get(item, "priceText"), "");
            if (string.IsNullOrEmpty(price)) price = Jx.ToStr(Jx.Get(item, "outlay"), "");
            Label lblLine = new Label
            {
                Text = line, Font = Theme.FSmall, ForeColor = Theme.SubText, AutoSize = true,
                Location = new Point(textX + 2, 34), BackColor = Color.Transparent
            };
            Label lblDate = new Label
            {
                Text = Jx.ToStr(Jx.Get(item, "disText"), ""), Font = Theme.FSmall, ForeColor = Theme.SubText, AutoSize = true,
                Location = new Point(textX + 2, 54), BackColor = Color.Transparent
            };
            // Price box spans card.Width-200 to card.Width-20. For an 800 card that is 600 to 780,
            // with the text right-aligned.
            Label lblPrice = new Label
            {
                Text = price, Font = Theme.FSubTitle, ForeColor = Theme.Primary, AutoSize = false,
                Width = 180, Height = 30, Location = new Point(card.Width - 200, 10),
                TextAlign = ContentAlignment.MiddleRight, BackColor = Color.Transparent
            };
            // Right column of action buttons, right-aligned at card.Width - 16.
            FlowLayoutPanel flActions = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Color.Transparent,
                Location = new Point(card.Width - 200, 50),
                Margin = new Padding(0, 0, 0, 0)
            };
            Button btnEdit = Ui.GhostButton("编辑", (s, e2) => AppShell.OpenPublish(menuKey, id, true), 60);
            Button btnDetail = Ui.GhostButton("详情", (s, e2) => AppShell.OpenDetail(menuKey, id), 60);
            flActions.Controls.Add(btnEdit);
            flActions.Controls.Add(btnDetail);

            // 卡片宽度变化时重排右栏（右对齐）
            card.Resize += (s, e) =>
            {
                // The price and actions are placed from card.Width, so they must be moved whenever
                // the card is resized.
                lblPrice.Location = new Point(card.Width - 200, 10);
                RepositionActions();
            };

            card.Controls.Add(lblTitle);
            card.Controls.Add(lblLine);
            card.Controls.Add(lblDate);
            card.Controls.Add(lblPrice);
            card.Controls.Add(flActions);
            // Runs after the buttons are added so the auto-sized panel width is known. For an 800
            // card, a panel 128 wide lands at x = 784 - 128 = 656.
            RepositionActions();
            // The card and all four labels open the detail view. The picture box and action panel
            // do not get this handler.
            EventHandler toDetail = (s, e2) => AppShell.OpenDetail(menuKey, id);
            card.Click += toDetail;
            lblTitle.Click += toDetail;
            lblLine.Click += toDetail;
            lblDate.Click += toDetail;
            lblPrice.Click += toDetail;
            return card;

            // 编辑 + 详情右对齐，从卡片右边界回退
            void RepositionActions()
            {
                // PerformLayout refreshes the auto-sized width before it is used. Without it, the
                // right-edge alignment would use a stale width.
                foreach (Control c in flActions.Controls) c.Margin = new Padding(4, 4, 0, 4);
                if (flActions.Controls.Count > 0) flActions.Controls[flActions.Controls.Count - 1].Margin = new Padding(4, 4, 0, 4);
                flActions.PerformLayout();
                int right = card.Width - 16;      // 16 = card inner right edge (matches title x=16)
                flActions.Location = new Point(right - flActions.Width, 50);
            }
        }
    }
}
