/*
 * Builds a WinForms seller centre with one tab per business type. For the selected type it shows
 * either a not-joined card that leads to a join application form, or the seller home: balance
 * actions, management entries and a paged order list. LoadAsync creates the tab strip and a
 * scrolling content panel. RenderBiz then resets all per-tab state, fetches the seller record and
 * picks the screen to draw. Secondary screens replace the content panel through ShowSub, which
 * stores the title and builder so OnViewportResized can rebuild whichever screen is current once
 * the card width changes by 8 pixels or more. Lists fetched for a tab stay cached in fields until
 * RenderBiz clears them, and a tab-key check plus an order-request counter drop responses that
 * arrive after the user has moved on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Brimetra.Core;

namespace Brimetra.App
{
    /// <summary>卖家中心：顶部 Tab（民宿/乡村旅行/风景区，对应 PC 端 villa_seller_centre）。
    /// 选中某 Tab 后渲染该业务类型的「卖家信息 + 账户余额 + 流水/提现 + 房屋管理 + 员工管理」。
    /// 纯 C# 实现，原生控件。</summary>
    public class SellerCenterView : ViewBase
    {
        /// <summary>
        /// Every screen draws into this scrolling top-down panel, which is cleared and refilled on
        /// each render; _tabs holds one button per business type.
        /// </summary>
        private FlowLayoutPanel _content;
        private FlowLayoutPanel _tabs;

        /// <summary>
        /// Key and label of the selected tab. RenderBiz sets them, and later callbacks read these
        /// fields instead of captured values, so a callback always acts on the latest tab. Such
        /// callbacks include back, load more, withdraw, edit and the employee actions.
        /// </summary>
        private string _biz = "Villa";
        private string _bizName = "民宿";
        private FlowLayoutPanel _orderList;
        /// <summary>
        /// Status filter sent with the order request; -1 means all and leaves the status key out of
        /// the request. The filter buttons use -1, 0, 1 and 2.
        /// </summary>
        private int _orderStatus = -1;
        /// <summary>
        /// Page last requested and page count reported by the server; "load more" is offered only
        /// while the page is below the count.
        /// </summary>
        private int _orderPage = 1;
        private int _orderPageCount = 1;
        /// <summary>
        /// True while an order request is pending; together with a page above 1 it makes
        /// RefreshOrders return at once.
        /// </summary>
        private bool _ordersLoading;
        private int _ordersSeq;   // 每次拉订单加一；切 Tab / 筛选后旧请求的响应作废
        /// <summary>
        /// Order rows gathered across pages: fetching page 1 replaces them, later pages append, and
        /// RenderBiz empties them when the tab changes.
        /// </summary>
        private readonly List<Dictionary<string, object>> _orderRows = new List<Dictionary<string, object>>();
        /// <summary>
        /// Seller record from the info request, kept so resize redraws and the edit form can use it
        /// without refetching.
        /// </summary>
        private object _sellerData;
        /// <summary>
        /// True only when the info response succeeded and its data carried an id.
        /// </summary>
        private bool _joined;
        /// <summary>
        /// True from the moment RenderBiz clears the content until the seller info response is
        /// handled; resize redraws are skipped in that window so they don't replace the loading
        /// text.
        /// </summary>
        private bool _bizLoading;
        /// <summary>
        /// Card width of the last full draw, compared on resize; -1 until the first render
        /// completes.
        /// </summary>
        private int _lastW = -1;
        /// <summary>
        /// Draft of the seller edit fields. BuildSellerInfoEdit reuses it while it is not null, so
        /// typed values survive a resize redraw. It is cleared after a successful save and on tab
        /// change.
        /// </summary>
        private Dictionary<string, string> _editForm;
        /// <summary>
        /// Optional tab key from the constructor; LoadAsync compares it with each configured biz
        /// key as is.
        /// </summary>
        private readonly string _initialBiz;
        // 每次渲染共用的字体（Label 不释放自己的 Font，逐次 new 会漏 GDI 句柄）
        private static readonly Font BalanceFont = new Font("Microsoft YaHei UI", 24, FontStyle.Bold);
        private static readonly Font NotJoinedIconFont = new Font("Segoe UI Emoji", 30);
        private static readonly Font EmptyIconFont = new Font("Segoe UI Emoji", 40);

        /// <summary>无参构造：默认「民宿」Tab。</summary>
        public SellerCenterView() { }

        /// <summary>指定初始 Tab（"民宿"→Villa / "乡村旅行"→Trip / "风景区"→Attraction）。</summary>
        public SellerCenterView(string biz) { _initialBiz = biz; }

        /// <inheritdoc />
        public override async System.Threading.Tasks.Task LoadAsync()
        {
            var body = InitPage("", "");

            // Tab 栏（第二级导航，实心高亮，对应 el-menu mode=horizontal）
            _tabs = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 46,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                BackColor = Theme.Bg,
            };

            // 内容区
            _content = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = Theme.Bg,
                Padding = new Padding(0, 8, 0, 8),
            };

            // The Fill panel is added before the Top-docked tab bar. WinForms docks the last-added
            // control first, so the tab bar takes the top strip and the content fills what
            // remains. Swapping the two adds would let the content extend under the tabs.
            body.Controls.Add(_content);
            body.Controls.Add(_tabs);

            // 按后台 bizType 排序渲染 Tab
            var order = RemoteConfig.BizTypeOrder;
            // Fallback order when remote config lists no types, which also guarantees that
            // order[0] exists below.
            if (order.Count == 0) order = new List<string> { "Villa", "Trip", "Attraction" };

            // The initial tab defaults to the first configured type and is replaced when
            // _initialBiz matches a key. Example: with Villa, Trip, Attraction and _initialBiz
            // "Trip", the Trip button is highlighted and rendered; an unmatched value leaves
            // Villa.
            Button firstBtn = null;
            string firstBiz = order[0];
            string firstName = RemoteConfig.BizTypeLabel(order[0]);

            for (int i = 0; i < order.Count; i++)
            {
                var biz = order[i];
                var name = RemoteConfig.BizTypeLabel(biz);
                var btn = TabButton(name);
                // biz, name and btn are declared inside the loop, so each handler captures its own
                // tab. A click highlights the tab, syncs the first-level navigation and renders
                // that business type.
                btn.Click += async (_, __) =>
                {
                    SetActiveTab(_tabs, btn);
                    // 第二级导航切换要实时 SetNavHighlight(key)，
                    // 否则一级菜单不跟随 Tab；传当前 Tab 的 nav key（无对应 key 则不改）。
                    var k = NavKeyForBiz(biz);
                    // NavKeyForBiz returns null when no nav entry matches; the highlight is then
                    // left unchanged.
                    if (!string.IsNullOrEmpty(k)) AppShell.SetNavHighlight(k);
                    await RenderBiz(biz, name);
                };
                _tabs.Controls.Add(btn);
                if (i == 0) firstBtn = btn;

                // 支持外部指定初始 Tab（TabId 下钻）
                if (!string.IsNullOrEmpty(_initialBiz) && biz == _initialBiz)
                {
                    firstBtn = btn;
                    firstBiz = biz;
                    firstName = name;
                }
            }

            if (firstBtn != null)
            {
                SetActiveTab(_tabs, firstBtn);
                // The initial render is awaited so LoadAsync completes only after the first tab's
                // seller info and orders have been handled.
                await RenderBiz(firstBiz, firstName);
            }
        }

        /// <summary>内容区当前可用宽度（按窗口变化自适应，而非固定 600）。</summary>
        private int CardWidth()
        {
            // Before the content panel exists the width is 600. A panel that has not been laid out
            // yet (width 0) borrows its parent's width, or 800 without a parent.
            if (_content == null) return 600;
            int w = _content.Width;
            if (w <= 0) w = _content.Parent != null ? _content.Parent.Width : 800;
            // FlowLayoutPanel 在 TopDown + 纵向滚动时会预留垂直滚动条宽度，
            // 卡片需扣除该宽度，否则右侧内容会被 ClipRect 裁掉。
            int usable = w - SystemInformation.VerticalScrollBarWidth - _content.Padding.Horizontal;
            // Example: panel width 1000 and a 17-pixel scroll bar give 983, since horizontal
            // padding here is 0. A 500-pixel panel still yields 600, so cards become wider than
            // the view and AutoScroll takes over.
            return Math.Max(600, usable);
        }

        #region Tab 栏

        /// <summary>
        /// Tab buttons start unhighlighted at a fixed 120×32; SetActiveTab applies the selected
        /// colours.
        /// </summary>
        private static Button TabButton(string text)
        {
            return new Button
            {
                Text = text,
                Font = Theme.FBody,
                FlatStyle = FlatStyle.Flat,
                AutoSize = false,
                Width = 120,
                Height = 32,
                Margin = new Padding(0, 4, 10, 0),
                Cursor = Cursors.Hand,
                BackColor = Color.White,
                ForeColor = Theme.SubText,
                FlatAppearance = { BorderColor = Theme.Border },
            };
        }

        /// <summary>
        /// Recolours every button in the strip by reference identity; non-button children are
        /// skipped.
        /// </summary>
        private static void SetActiveTab(FlowLayoutPanel tabs, Button active)
        {
            foreach (Control c in tabs.Controls)
            {
                if (!(c is Button b)) continue;
                bool isActive = ReferenceEquals(b, active);
                b.BackColor = isActive ? Theme.Primary : Color.White;
                b.ForeColor = isActive ? Color.White : Theme.SubText;
            }
        }

        /// <summary>业务类型 → 卖家中心一级 nav key（与 PC 端 tabs 一一对应）。</summary>
        private static string NavKeyForBiz(string biz)
        {
            // The first seller nav entry whose "biz" equals the key supplies the nav key; with no
            // match the method returns null.
            foreach (var m in RemoteConfig.NavSection("seller"))
            {
                if (Jx.Str(m, "biz", "") == biz) return Jx.Str(m, "key", "");
            }
            return null;
        }

        #endregion

        #region 渲染

        /// <summary>
        /// Resets every per-tab field and cache before fetching, so nothing from the previous tab
        /// or an earlier visit survives. Back buttons, a successful join and a successful
        /// withdrawal call it too, which reloads everything from the server. _bizLoading is raised
        /// before the content is cleared so a resize can't redraw in between.
        /// </summary>
        private async System.Threading.Tasks.Task RenderBiz(string biz, string name)
        {
            _biz = biz;
            _bizName = name;
            _orderStatus = -1;
            _orderPage = 1;
            _orderPageCount = 1;
            _orderRows.Clear();
            _orderInfo = null;
            _subTitle = null;
            _subBuild = null;
            _sellerData = null;
            _joined = false;
            _editForm = null;
            _joinForm = null;
            _joinStage = false;
            _houses = null;
            _housesMsg = null;
            _empRows = null;
            _empMsg = null;
            _remoteCache.Clear();
            _remoteMsg.Clear();
            _bizLoading = true;
            Ui.Clear(_content);

            // 卖家信息（自身），加载态防止切 Tab 时被 Resize 中途改布局
            _content.Controls.Add(Ui.Text("加载中…", Theme.FBody, Theme.SubText));
            // The await returns control to the UI thread, so the user may pick another tab before
            // the response arrives.
            var info = await ApiClient.PostAsync("/villa/seller/info", new Dictionary<string, object> { ["biz_type"] = biz });
            // Another RenderBiz changed _biz during the await, so this response belongs to a tab
            // that is no longer shown and is dropped.
            if (biz != _biz) return;   // 期间已切到别的 Tab：旧响应不渲染
            var data = Jx.Get(info, "data");
            // Counts as joined only when the response code is 0, data is present and data has an
            // id. For example, a successful response whose data lacks an id shows the not-joined
            // card.
            bool joined = Jx.Int(info, "code", 0) == 0 && data != null && Jx.Get(data, "id") != null;
            Ui.Clear(_content);
            // Cleared before drawing so resizes from here on redraw the screen.
            _bizLoading = false;
            if (!joined)
            {
                RenderNotJoined(biz, name);
                // The width used for this draw is recorded so the next resize compares against it.
                _lastW = CardWidth();
                return;
            }
            _joined = true;
            _sellerData = data;
            RenderHome(biz, name, data);
            _lastW = CardWidth();

            // 订单管理（与 PC 端同布局，只是数据只查当前 biz）
            await LoadOrders(biz);
        }

        /// <summary>窗口尺寸变化：按新卡片宽度重排。</summary>
        protected override void OnViewportResized()
        {
            // Skips redraws when there is no live content panel, while seller info is loading, and
            // while a secondary list is fetching (_subBusy), because clearing the panel then would
            // discard the controls the pending load fills.
            if (_content == null || _content.IsDisposed || _bizLoading || _subBusy) return;
            int w = CardWidth();
            // Changes under 8 pixels are ignored. Example: _lastW 900 and a new width of 905 do
            // nothing, while 910 triggers a redraw.
            if (Math.Abs(w - _lastW) < 8) return;
            _lastW = w;
            // A secondary screen is rebuilt from its stored builder; builders with cached data
            // redraw without a new request.
            if (_subBuild != null) { ShowSub(_subTitle, _subBuild); return; }
            Ui.Clear(_content);
            // The joined home redraws its order list from _orderRows with no new request. The join
            // form redraws from the _joinForm draft so typed text survives. Any other state falls
            // back to the not-joined card.
            if (_joined && _sellerData != null) { RenderHome(_biz, _bizName, _sellerData); RenderOrdersList(); }
            else if (_joinStage && _joinForm != null) RenderJoinForm(_biz, _bizName, RemoteConfig.IndividualAllowed(_biz));
            else RenderNotJoined(_biz, _bizName);
        }

        private void RenderNotJoined(string biz, string name)
        {
            // Leaving join stage makes later resizes draw this card instead of the form.
            _joinStage = false;
            Ui.Clear(_content);

            // Whether individuals may join this type decides the icon, title, default seller type
            // and fallback description.
            bool individual = RemoteConfig.IndividualAllowed(biz);
            int cardW = CardWidth();

            var card = Ui.Card();
            card.Margin = new Padding(0, 10, 0, 12);

            var icon = new Label
            {
                Text = individual ? "🏠" : "🏢",
                Font = NotJoinedIconFont,
                AutoSize = false,
                Size = new Size(64, 64),
                Location = new Point(24, 30),
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.Transparent,
            };
            card.Controls.Add(icon);

            string title = individual ? "还没有成为卖家" : "需要企业认证入驻";
            var t = new Label
            {
                Text = title,
                Font = Theme.FSubTitle,
                ForeColor = Theme.Text,
                AutoSize = true,
                Location = new Point(104, 34),
                BackColor = Color.Transparent,
            };
            card.Controls.Add(t);

            var btn = Ui.PrimaryButton("立即入驻", (_, __) =>
            {
                // Pressing join seeds a fresh draft, replacing any earlier one: seller type "1"
                // when individuals are allowed, otherwise "2", with all text fields empty.
                _joinForm = new Dictionary<string, string>
                {
                    ["sellerType"] = individual ? "1" : "2",
                    ["companyName"] = "", ["creditCode"] = "",
                    ["bankName"] = "", ["bankAccount"] = "", ["bankUser"] = "",
                };
                RenderJoinForm(biz, name, individual);
            }, 120);
            // 卡片内右对齐
            int btnX = cardW - 144;
            btn.Location = new Point(btnX, 34);
            card.Controls.Add(btn);

            var desc = new Label
            {
                Text = Jx.Str(RemoteConfig.BizTypeConfig(biz), "noSellerDesc",
                    individual ? "支持个人或企业入驻，审核通过后即可经营" : "入驻审核通过后即可查看卖家信息"),
                Font = Theme.FSmall,
                ForeColor = Theme.SubText,
                AutoSize = false,
                Width = Math.Max(240, btnX - 104 - 20),
                Height = 44,
                Location = new Point(104, 68),
                BackColor = Color.Transparent,
            };
            card.Controls.Add(desc);

            // Card height is the lowest of icon, description and button plus 24; the description
            // alone ends at 68 + 44 = 112, so the card is at least 136 tall.
            int h = Math.Max(Math.Max(icon.Bottom, desc.Bottom), btn.Bottom) + 24;
            card.Size = new Size(cardW, h);
            _content.Controls.Add(card);

            _content.Controls.Add(BottomSpacer());
        }

        #endregion

        #region 入驻流程（前端入驻提交）

        /// <summary>当前 biz 的入驻申请字段草稿（切 Tab 时重置）。</summary>
        private Dictionary<string, string> _joinForm;
        /// <summary>该申请是否完成类型选择并进入填写页。</summary>
        private bool _joinStage;

        /// <summary>入驻申请表单（对应 PC 端 SellerInfoCreate）。</summary>
        private void RenderJoinForm(string biz, string name, bool individual)
        {
            // Marks join stage so resize redraws this form. The whole form is rebuilt each time,
            // including after every seller-type switch.
            _joinStage = true;
            Ui.Clear(_content);
            int cardW = CardWidth();
            // Creates a default draft when none exists, using the same defaults as the join
            // button.
            if (_joinForm == null)
            {
                _joinForm = new Dictionary<string, string>
                {
                    ["sellerType"] = individual ? "1" : "2",
                    ["companyName"] = "", ["creditCode"] = "",
                    ["bankName"] = "", ["bankAccount"] = "", ["bankUser"] = "",
                };
            }
            // Normalises the seller type: an unparsable value becomes 1; a type that forbids
            // individuals forces 2; anything other than 2 becomes 1. Examples: "3" gives 1, and
            // "1" with individuals disallowed gives 2.
            int sellerType = int.TryParse(_joinForm["sellerType"], out var st) ? st : 1;
            if (!individual) sellerType = 2;          // 该 biz 强制企业
            if (sellerType != 2) sellerType = 1;
            bool company = sellerType == 2;

            var back = Ui.GhostButton("← 返回", (_, __) =>
            {
                // Going back drops the draft, so pressing join again starts with empty fields.
                _joinForm = null;
                _joinStage = false;
                RenderNotJoined(biz, name);
            }, 90);
            back.Margin = new Padding(0, 0, 0, 8);
            _content.Controls.Add(back);

            var hero = Ui.Card();
            hero.Margin = new Padding(0, 0, 0, 12);
            hero.Controls.Add(new Label
            {
                Text = name + " 入驻申请",
                Font = Theme.FSubTitle, ForeColor = Theme.Text,
                AutoSize = true, Location = new Point(20, 18), BackColor = Color.Transparent,
            });
            string tips = individual
                ? name + " 支持个人或企业入驻，请根据实际情况选择入驻类型"
                : name + " 仅限企业入驻，请准备好企业相关信息";
            var tipsLabel = new Label
            {
                Text = tips,
                Font = Theme.FSmall, ForeColor = Color.FromArgb(212, 136, 6),
                AutoSize = false, AutoEllipsis = true, Width = cardW - 40, Height = 22,
                Location = new Point(20, 46), BackColor = Color.Transparent,
            };
            hero.Controls.Add(tipsLabel);
            hero.Size = new Size(cardW, tipsLabel.Bottom + 16);
            _content.Controls.Add(hero);

            // 入驻类型选择（PC 端为两张卡片）
            if (individual)
            {
                var typeCard = Ui.Card();
                typeCard.Margin = new Padding(0, 0, 0, 12);
                typeCard.Controls.Add(new Label
                {
                    Text = "入驻类型", Font = Theme.FSubTitle, ForeColor = Theme.Text,
                    AutoSize = true, Location = new Point(20, 14), BackColor = Color.Transparent,
                });
                // Two columns with 20-pixel side margins and a 12-pixel gap. Example: cardW 900
                // gives colW 424, and the second card starts at 456.
                int colW = (cardW - 52) / 2;
                var personal = TypeChoice(20, 46, colW, "👤 个人入驻", "适合个人房东", sellerType == 1, () =>
                {
                    _joinForm["sellerType"] = "1";
                    RenderJoinForm(biz, name, individual);
                });
                var corp = TypeChoice(20 + colW + 12, 46, colW, "🏢 企业入驻", "适合公司运营", sellerType == 2, () =>
                {
                    _joinForm["sellerType"] = "2";
                    RenderJoinForm(biz, name, individual);
                });
                typeCard.Controls.Add(personal);
                typeCard.Controls.Add(corp);
                typeCard.Size = new Size(cardW, personal.Bottom + 18);
                _content.Controls.Add(typeCard);
            }

            // 身份信息
            var identity = Ui.Card();
            identity.Margin = new Padding(0, 0, 0, 12);
            // y is the running vertical cursor; each label and input pair uses 24 + 42 = 66
            // pixels.
            int y = 14;
            identity.Controls.Add(new Label
            {
                Text = "身份信息", Font = Theme.FSubTitle, ForeColor = Theme.Text,
                AutoSize = true, Location = new Point(20, y), BackColor = Color.Transparent,
            });
            y += 32;
            // The companyName and creditCode keys hold the person's name and ID number when the
            // seller is an individual; only the labels change.
            identity.Controls.Add(FieldLabel(company ? "企业名称 *" : "姓名 *", 20, y));
            y += 24;
            var nameInput = Ui.Input(_joinForm["companyName"], false, cardW - 40);
            nameInput.Location = new Point(20, y);
            // Each keystroke is written back to the draft, so redraws after a type switch or
            // resize show what was typed.
            nameInput.TextChanged += (_, __) => _joinForm["companyName"] = nameInput.Text;
            identity.Controls.Add(nameInput);
            y += 42;
            identity.Controls.Add(FieldLabel(company ? "统一社会信用代码 *" : "身份证号 *", 20, y));
            y += 24;
            var codeInput = Ui.Input(_joinForm["creditCode"], false, cardW - 40);
            codeInput.Location = new Point(20, y);
            codeInput.TextChanged += (_, __) => _joinForm["creditCode"] = codeInput.Text;
            identity.Controls.Add(codeInput);
            y += 42;
            identity.Size = new Size(cardW, y + 8);
            _content.Controls.Add(identity);

            // 收款账户
            var bank = Ui.Card();
            bank.Margin = new Padding(0, 0, 0, 12);
            int y2 = 14;
            bank.Controls.Add(new Label
            {
                Text = "收款账户", Font = Theme.FSubTitle, ForeColor = Theme.Text,
                AutoSize = true, Location = new Point(20, y2), BackColor = Color.Transparent,
            });
            y2 += 30;
            bank.Controls.Add(new Label
            {
                Text = "⚠️ 请填写" + (company ? "企业对公或法人个人" : "本人个人") + "银行账户",
                Font = Theme.FSmall, ForeColor = Color.FromArgb(212, 136, 6),
                AutoSize = false, AutoEllipsis = true, Width = cardW - 40, Height = 22,
                Location = new Point(20, y2), BackColor = Color.Transparent,
            });
            y2 += 28;
            // The three bank fields share one layout; the handler captures fld so each input
            // updates its own key.
            foreach (var field in new[] { "bankName", "bankAccount", "bankUser" })
            {
                string label = field == "bankName" ? "开户银行 *"
                             : field == "bankAccount" ? "银行账号 *" : "开户姓名 *";
                bank.Controls.Add(FieldLabel(label, 20, y2));
                y2 += 24;
                var input = Ui.Input(_joinForm[field], false, cardW - 40);
                input.Location = new Point(20, y2);
                string fld = field;
                input.TextChanged += (_, __) => _joinForm[fld] = input.Text;
                bank.Controls.Add(input);
                y2 += 42;
            }
            bank.Size = new Size(cardW, y2 + 4);
            _content.Controls.Add(bank);

            // Fields are checked in display order and the first blank one raises a toast and
            // stops. Values are trimmed before sending. sellerType is the normalised value
            // captured at render time, so a company-only type always sends 2.
            var submit = Ui.PrimaryButton("提交入驻申请", async (_, __) =>
            {
                if (string.IsNullOrWhiteSpace(_joinForm["companyName"]))
                { Ui.Toast(company ? "请输入企业名称" : "请输入姓名"); return; }
                if (string.IsNullOrWhiteSpace(_joinForm["creditCode"]))
                { Ui.Toast(company ? "请输入统一社会信用代码" : "请输入身份证号"); return; }
                if (string.IsNullOrWhiteSpace(_joinForm["bankName"]))
                { Ui.Toast("请输入开户银行"); return; }
                if (string.IsNullOrWhiteSpace(_joinForm["bankAccount"]))
                { Ui.Toast("请输入银行账号"); return; }
                if (string.IsNullOrWhiteSpace(_joinForm["bankUser"]))
                { Ui.Toast("请输入开户姓名"); return; }
                var res = await ApiClient.PostAsync("/villa/seller/create", new Dictionary<string, object>
                {
                    ["biz_type"] = biz,
                    ["seller_type"] = sellerType,
                    ["company_name"] = _joinForm["companyName"].Trim(),
                    ["credit_code"] = _joinForm["creditCode"].Trim(),
                    ["bank_name"] = _joinForm["bankName"].Trim(),
                    ["bank_account"] = _joinForm["bankAccount"].Trim(),
                    ["bank_user"] = _joinForm["bankUser"].Trim(),
                });
                Ui.Toast(Jx.Int(res, "code", 0) == 0 ? "入驻申请已提交，等待审核" : Jx.Str(res, "msg", "提交失败"));
                // On success the draft is cleared and RenderBiz refetches seller info, which now
                // decides which screen appears. On failure the form and its draft remain for
                // another attempt.
                if (Jx.Int(res, "code", 0) == 0)
                {
                    _joinForm = null;
                    await RenderBiz(biz, name);
                }
            }, cardW);
            submit.Height = 44;
            submit.Margin = new Padding(0, 0, 0, 12);
            _content.Controls.Add(submit);
            _content.Controls.Add(BottomSpacer());
        }

        private static Label FieldLabel(string text, int x, int y)
            => new Label
            {
                Text = text,
                Font = Theme.FBody,
                ForeColor = Theme.SubText,
                AutoSize = true,
                Location = new Point(x, y),
                BackColor = Color.Transparent,
            };

        /// <summary>入驻类型选择卡片（对应 el-radio 两张卡）。</summary>
        private static Control TypeChoice(int x, int y, int width, string title, string desc, bool active, Action onClick)
        {
            // A 66-high choice card with a light tint when active.
            var p = new Panel
            {
                Size = new Size(width, 66),
                Location = new Point(x, y),
                BackColor = active ? Color.FromArgb(26, 24, 144, 255) : Color.White,
                Cursor = Cursors.Hand,
            };
            // The border is painted on every Paint with a pen disposed right away. Drawing at
            // Width-1 and Height-1 keeps the right and bottom edges inside the client area.
            p.Paint += (_, e) =>
            {
                using (var pen = new Pen(active ? Color.FromArgb(24, 144, 255) : Theme.Border))
                    e.Graphics.DrawRectangle(pen, 0, 0, p.Width - 1, p.Height - 1);
            };
            p.Controls.Add(new Label
            {
                Text = title, Font = Theme.FBold, ForeColor = active ? Theme.Primary : Theme.Text,
                AutoSize = true, Location = new Point(12, 12), BackColor = Color.Transparent,
            });
            p.Controls.Add(new Label
            {
                Text = desc, Font = Theme.FSmall, ForeColor = Theme.SubText,
                AutoSize = true, Location = new Point(12, 36), BackColor = Color.Transparent,
            });
            // The same handler is attached to the panel and its labels, so clicking the text also
            // selects the option.
            EventHandler click = (_, __) => onClick();
            p.Click += click;
            foreach (Control c in p.Controls) c.Click += click;
            return p;
        }

        /// <summary>
        /// Draws the joined home in a fixed order: balance card, seller info entry, role buttons
        /// (status 1 only), employee entry, then the order section. A missing balance shows "--".
        /// </summary>
        private void RenderHome(string biz, string name, object data)
        {
            var d = Jx.Map(data);
            int id = Jx.Int(d, "id", 0);
            int status = Jx.Int(d, "status", 0);
            var balance = Jx.Get(d, "balance");
            int cardW = CardWidth();

            // 主卡片（按 PC 端：账户余额 + 标题 + 操作按钮；点击打开卖家信息）
            var main = Ui.Card();
            main.BackColor = Theme.Primary;
            main.BorderColor = Theme.Primary;
            main.Margin = new Padding(0, 0, 0, 12);
            main.Cursor = Cursors.Hand;
            // The whole card opens seller info, using the record passed in rather than re-reading
            // _sellerData.
            main.Click += (_, __) => ShowSub("卖家信息", p => BuildSellerInfo(p, data));

            int y = 16;
            main.Controls.Add(new Label { Text = name + " 账户", Font = Theme.FBody, ForeColor = Color.FromArgb(230, 255, 255, 255), AutoSize = true, Location = new Point(20, y), BackColor = Color.Transparent });
            y += 24;
            main.Controls.Add(new Label { Text = "¥", Font = Theme.FBody, ForeColor = Color.White, AutoSize = true, Location = new Point(20, y + 8), BackColor = Color.Transparent });
            var lblBalance = new Label
            {
                Text = balance != null ? Jx.ToStr(balance, "") : "--",
                Font = BalanceFont,
                ForeColor = Color.White,
                AutoSize = true,
                Location = new Point(36, y),
                BackColor = Color.Transparent,
            };
            main.Controls.Add(lblBalance);
            // The action row starts 16 pixels below the balance label, whose height comes from
            // auto-sizing the large balance font.
            y = lblBalance.Bottom + 16;

            // 主卡三按钮作用区内均分卡片宽度，避免左右超出
            int btnW = Math.Max(90, (cardW - 56) / 3);
            var btnFlow = PillAction("📊 流水", (_, __) => ShowSub("资金流水", p => BuildTransaction(p)));
            var btnWithdraw = PillAction("💰 提现", (_, __) => ShowWithdraw(data));
            var btnList = PillAction("📝 提现记录", (_, __) => ShowSub("提现记录", p => BuildWithdrawList(p)));
            btnFlow.Size = new Size(btnW, 34); btnWithdraw.Size = new Size(btnW, 34); btnList.Size = new Size(btnW, 34);
            btnFlow.Location = new Point(20, y); btnWithdraw.Location = new Point(20 + btnW + 8, y); btnList.Location = new Point(20 + (btnW + 8) * 2, y);
            main.Controls.Add(btnFlow); main.Controls.Add(btnWithdraw); main.Controls.Add(btnList);

            main.Size = new Size(cardW, btnList.Bottom + 20);
            _content.Controls.Add(main);

            // 卖家信息 → 原地二级视图
            _content.Controls.Add(EntryRow("👤 卖家信息", () => ShowSub("卖家信息", p => BuildSellerInfo(p, data))));

            // 角色定制（状态=已上架）。Villa 区分
            // 「发布新房屋 / 我的房屋→云端列表」；
            // Trip/Attraction 与 PC villa_seller_centre 一致只给「查看/管理」。
            if (status == 1)
            {
                int cardWidth = CardWidth();
                var rolePanel = new FlowLayoutPanel
                {
                    FlowDirection = FlowDirection.LeftToRight,
                    AutoSize = false,
                    WrapContents = false,
                    Size = new Size(cardWidth, 44),
                    BackColor = Theme.Bg,
                    Margin = new Padding(0, 0, 0, 12),
                };
                // Villa gets publish and manage side by side; other types get one full-width
                // manage button. Both manage paths open BuildMyHouses.
                if (biz == "Villa")
                {
                    // Two halves with a 12-pixel gap; for example cardWidth 900 gives 444 each.
                    int bw = (cardWidth - 12) / 2;
                    var publishBtn = Ui.PrimaryButton("➕ 发布" + name, (_, __) => AppShell.OpenInline(new HousePublishForm(0)), bw);
                    publishBtn.Height = 44;
                    publishBtn.Margin = Padding.Empty;
                    var manageBtn = Ui.GhostButton("🏠 " + RemoteConfig.ManageLabel(biz), (_, __) => ShowSub(RemoteConfig.ManageLabel(biz), p => BuildMyHouses(p)), bw);
                    manageBtn.Height = 44;
                    manageBtn.Margin = new Padding(12, 0, 0, 0);
                    rolePanel.Controls.Add(publishBtn);
                    rolePanel.Controls.Add(manageBtn);
                }
                else
                {
                    var btnOnly = Ui.GhostButton("📋 " + RemoteConfig.ManageLabel(biz), (_, __) => ShowSub(RemoteConfig.ManageLabel(biz), p => BuildMyHouses(p)), cardWidth);
                    btnOnly.Height = 44;
                    btnOnly.Margin = Padding.Empty;
                    rolePanel.Controls.Add(btnOnly);
                }
                _content.Controls.Add(rolePanel);
            }

            // 员工管理
            _content.Controls.Add(EntryRow("👥 员工管理", () => ShowSub("员工管理", p => BuildEmployees(p))));

            // 订单管理：本 Tab 卖家的订单（状态筛选+列表，对齐 PC 端）
            BuildOrdersSection(biz);

            _content.Controls.Add(new Panel { Width = 1, Height = 1, Margin = new Padding(0, 0, 0, 12), BackColor = Color.Transparent });
        }

        /// <summary>子视图底部留白，避免最后一项贴底。</summary>
        private static Control BottomSpacer(int height = 12)
            => new Panel { Width = 1, Height = 1, Margin = new Padding(0, 0, 0, height), BackColor = Color.Transparent };

        /// <summary>
        /// Borderless flat button on the balance card with a lighter hover colour; the click
        /// handler is optional.
        /// </summary>
        private static Button PillAction(string text, EventHandler onClick)
        {
            var b = new Button
            {
                Text = text,
                Font = Theme.FBody,
                ForeColor = Color.White,
                BackColor = Color.FromArgb(66, 150, 120),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
            };
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(76, 165, 133);
            if (onClick != null) b.Click += onClick;
            return b;
        }

        /// <summary>功能入口行（卡片式，点击可交互；高 52）。</summary>
        private Control EntryRow(string text, Action onClick)
        {
            // Fixed 52-high card with a chevron 30 pixels from the right edge. The click is wired
            // on the card and both labels so any part of the row responds.
            int cardWidth = CardWidth();
            var row = Ui.Card();
            row.Size = new Size(cardWidth, 52);
            row.Margin = new Padding(0, 0, 0, 10);
            row.Cursor = Cursors.Hand;
            row.Controls.Add(new Label
            {
                Text = text,
                Font = Theme.FBody,
                ForeColor = Theme.Text,
                AutoSize = true,
                Location = new Point(18, 16),
                BackColor = Color.Transparent,
            });
            row.Controls.Add(new Label
            {
                Text = "›",
                Font = Theme.FSubTitle,
                ForeColor = Color.FromArgb(200, 200, 200),
                AutoSize = true,
                Location = new Point(cardWidth - 30, 14),
                BackColor = Color.Transparent,
            });
            EventHandler click = (_, __) => onClick();
            row.Click += click;
            foreach (Control c in row.Controls) c.Click += click;
            return row;
        }

        #endregion

        #region 二级视图（原地切换，返回恢复）

        /// <summary>
        /// Current secondary screen title and builder; both null means the main screen is showing.
        /// RenderBiz clears them.
        /// </summary>
        private string _subTitle;
        private Action<FlowLayoutPanel> _subBuild;
        /// <summary>
        /// True while a secondary list is being fetched; OnViewportResized waits until it is false.
        /// </summary>
        private bool _subBusy;

        /// <summary>用二级视图替换内容区，标题行带「返回」。</summary>
        private void ShowSub(string title, Action<FlowLayoutPanel> build)
        {
            // The builder is stored before drawing so a resize can call ShowSub again with it.
            _subTitle = title;
            _subBuild = build;
            // Suspends layout while the panel is cleared and refilled, so the panel lays out once
            // when the controls are in place.
            _content.SuspendLayout();
            Ui.Clear(_content);

            var header = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                BackColor = Theme.Bg,
                Margin = new Padding(0, 0, 0, 8),
            };
            // Back reruns RenderBiz, which refetches seller info and drops all cached lists, so
            // secondary screens load fresh next time.
            var back = Ui.GhostButton("← 返回", async (_, __) => await RenderBiz(_biz, _bizName), 90);
            header.Controls.Add(back);
            var lbl = Ui.Text(title, Theme.FSubTitle, Theme.Text);
            lbl.Margin = new Padding(12, 8, 0, 0);
            header.Controls.Add(lbl);
            _content.Controls.Add(header);

            var panel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                BackColor = Theme.Bg,
                Margin = new Padding(0, 0, 0, 0),
            };
            _content.Controls.Add(panel);
            // Async builders return at their first await, so layout resumes with only the loading
            // text in place; their data fills the panel later.
            build(panel);

            _content.ResumeLayout();
        }

        private void ShowWithdraw(object data)
        {
            // Withdraw passes the seller record so the balance and bank account come from it.
            ShowSub("提现", p => BuildWithdraw(p, data));
        }

        /// <summary>当前 Tab 卖家的订单区（标题+状态筛选+列表，对齐 PC 端 orderIndex）。</summary>
        private void BuildOrdersSection(string biz)
        {
            var head = Ui.Card();
            head.Size = new Size(CardWidth(), 60);
            head.Margin = new Padding(0, 4, 0, 10);
            head.Controls.Add(new Label { Text = "订单管理", Font = Theme.FSubTitle, ForeColor = Theme.Primary, AutoSize = true, Location = new Point(16, 18), BackColor = Color.Transparent });
            _content.Controls.Add(head);

            // The filter labels map to status values -1 (all), 0, 1 and 2. Initial colours come
            // from _orderStatus, so a redraw after resize keeps the chosen filter highlighted.
            var filter = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, BackColor = Theme.Bg, Margin = new Padding(0, 0, 0, 8) };
            var names = new[] { "全部", "待支付", "已支付", "已取消" };
            var vals = new[] { -1, 0, 1, 2 };
            var buttons = new List<Button>();
            for (int i = 0; i < names.Length; i++)
            {
                int val = vals[i];
                var b = new Button
                {
                    Text = names[i], Font = Theme.FSmall, FlatStyle = FlatStyle.Flat, AutoSize = false, Width = 84, Height = 30,
                    Margin = new Padding(0, 0, 8, 0), Cursor = Cursors.Hand,
                    BackColor = val == _orderStatus ? Theme.Primary : Color.White,
                    ForeColor = val == _orderStatus ? Color.White : Theme.SubText,
                };
                b.FlatAppearance.BorderColor = Theme.Border;
                b.Click += async (_, __) =>
                {
                    // Status is set and paging reset before the request, so RefreshOrders fetches
                    // page 1 and replaces the rows.
                    _orderStatus = val;
                    _orderPage = 1;
                    _orderPageCount = 1;
                    // buttons is complete by the time any click runs, so every filter button is
                    // recoloured.
                    foreach (var o in buttons)
                    {
                        bool act = ReferenceEquals(o, b);
                        o.BackColor = act ? Theme.Primary : Color.White;
                        o.ForeColor = act ? Color.White : Theme.SubText;
                    }
                    await RefreshOrders(biz);
                };
                buttons.Add(b);
                filter.Controls.Add(b);
            }
            _content.Controls.Add(filter);

            // A new list panel is created on every home draw; RenderOrdersList refills it from
            // _orderRows.
            _orderList = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                BackColor = Theme.Bg,
                Margin = new Padding(0, 0, 0, 0),
            };
            _content.Controls.Add(_orderList);
        }

        /// <summary>拉取并渲染订单列表（data.list 可能为 null 时显示暂无订单）。</summary>
        private async System.Threading.Tasks.Task LoadOrders(string biz)
        {
            // No order panel means the home was never drawn, for example when not joined, so
            // nothing is fetched.
            if (_orderList == null) return;
            await RefreshOrders(biz);
        }

        private string _orderInfo;

        private async System.Threading.Tasks.Task RefreshOrders(string biz)
        {
            // Returns immediately when there is no panel, or when a request is pending and the
            // page is above 1.
            if (_orderList == null || (_ordersLoading && _orderPage > 1)) return;
            _ordersLoading = true;
            // Each call takes a new sequence number. After the await, a mismatch means a later
            // call started, such as a filter click, and this result is dropped without touching
            // the rows.
            int seq = ++_ordersSeq;
            Ui.Clear(_orderList);
            // Existing rows are replaced by the loading text until the response arrives;
            // RenderOrdersList then draws all accumulated rows again.
            _orderList.Controls.Add(Ui.Text("加载中…", Theme.FBody, Theme.SubText));
            try
            {
                // Ten rows per page, filtered to this tab's business type.
                var p = new Dictionary<string, object> { { "type", "seller" }, { "biz_type", biz }, { "page", _orderPage }, { "perPage", 10 } };
                if (_orderStatus >= 0) p["status"] = _orderStatus;
                var res = await ApiClient.PostAsync("/villa/order/list", p);
                if (seq != _ordersSeq) return;

                // Page 1 replaces the rows, later pages append to them.
                if (_orderPage <= 1) _orderRows.Clear();
                _orderInfo = null;
                // On failure the error text is kept, and RenderOrdersList shows it only when no
                // rows remain.
                if (Jx.Int(res, "code", 0) != 0)
                {
                    if (_orderPage > 1) _orderPage--;   // 加载更多失败：页码退回
                    _orderInfo = "加载失败：" + Jx.Str(res, "msg", "");
                    RenderOrdersList();
                    return;
                }
                var data = Jx.Get(res, "data");
                var list = Jx.GetList(data, "list");
                // A missing page count falls back to the current page, which hides "load more".
                // Example: page 2 with pageCount 3 shows the button; without a count it becomes 2
                // and the button disappears.
                _orderPageCount = Jx.Int(data, "pageCount", _orderPage);
                // The empty text appears only when _orderRows is empty, so an empty later page
                // keeps the earlier rows visible.
                if (list.Count == 0) _orderInfo = "暂无订单";
                foreach (var item in list)
                {
                    var m = Jx.Map(item);
                    if (m != null) _orderRows.Add(m);
                }

                RenderOrdersList();
            }
            finally { if (seq == _ordersSeq) _ordersLoading = false; }
        }

        private void RenderOrdersList()
        {
            // Draws every accumulated row, then the message when there are no rows, then "load
            // more" while pages remain.
            if (_orderList == null || _orderList.IsDisposed) return;
            _orderList.SuspendLayout();
            Ui.Clear(_orderList);
            int cardW = CardWidth();
            foreach (var o in _orderRows) _orderList.Controls.Add(BuildOrderRow(o, cardW));
            if (_orderRows.Count == 0 && !string.IsNullOrEmpty(_orderInfo))
                _orderList.Controls.Add(Ui.Text(_orderInfo, Theme.FBody, Theme.SubText));

            if (_orderPage < _orderPageCount)
            {
                // Load more advances the page before refreshing, and reads _biz at click time.
                var more = Ui.GhostButton("加载更多", async (_, __) => { _orderPage++; await RefreshOrders(_biz); }, 120);
                more.Margin = new Padding(0, 6, 0, 0);
                _orderList.Controls.Add(more);
            }
            _orderList.Controls.Add(BottomSpacer());
            _orderList.ResumeLayout();
        }

        private CardPanel BuildOrderRow(Dictionary<string, object> o, int width)
        {
            var card = Ui.Card();
            // Order cards are at least 560 wide.
            card.Size = new Size(Math.Max(560, width), 92);
            card.Margin = new Padding(0, 0, 0, 8);
            int status = Jx.Int(o, "status", 0);
            // Status 0, 1 and 2 get labels; any other value shows as unknown in the subdued
            // colour.
            string st = status == 0 ? "待支付" : status == 1 ? "已支付" : status == 2 ? "已取消" : "未知";
            Color stColor = status == 1 ? Theme.Primary : status == 0 ? Theme.Warn : Theme.SubText;
            string title = Jx.Str(o, "houseTitle", "");
            if (string.IsNullOrEmpty(title)) title = "乡居度假·订单";

            card.Controls.Add(new Label { Text = title, Font = Theme.FBold, ForeColor = Theme.Text, AutoSize = false, Width = Math.Max(200, card.Width - 180), Height = 22, Location = new Point(16, 14), AutoEllipsis = true, BackColor = Color.Transparent });
            card.Controls.Add(new Label { Text = "订单号：" + Jx.Str(o, "orderNo", ""), Font = Theme.FSmall, ForeColor = Theme.SubText, AutoSize = true, Location = new Point(18, 42), BackColor = Color.Transparent });
            card.Controls.Add(new Label { Text = Jx.Str(o, "createdAt", ""), Font = Theme.FSmall, ForeColor = Theme.SubText, AutoSize = true, Location = new Point(18, 62), BackColor = Color.Transparent });
            // The status label (width 90, 106 from the right) and the price label (width 140, 156
            // from the right) both leave a 16-pixel right margin.
            card.Controls.Add(new Label { Text = st, Font = Theme.FSmallBold, ForeColor = stColor, AutoSize = false, Width = 90, Height = 22, Location = new Point(card.Width - 106, 14), TextAlign = ContentAlignment.TopRight, BackColor = Color.Transparent });
            // Price reads totalPrice, then totalAmount, then "0".
            card.Controls.Add(new Label { Text = "¥" + Jx.Str(o, "totalPrice", Jx.Str(o, "totalAmount", "0")), Font = Theme.FSubTitle, ForeColor = Theme.Primary, AutoSize = false, Width = 140, Height = 28, Location = new Point(card.Width - 156, 40), TextAlign = ContentAlignment.TopRight, BackColor = Color.Transparent });

            int detailId = Jx.Int(o, "id", 0);
            // The detail form receives a callback that resets to page 1 and refetches orders for
            // the current tab.
            EventHandler click = (_, __) => AppShell.OpenInline(new OrderDetailForm(detailId, () => { _orderPage = 1; RefreshOrders(_biz); }));
            card.Click += click;
            foreach (Control c in card.Controls) c.Click += click;
            return card;
        }

        /// <summary>卖家信息（驳回原因语义区分 + 编辑表单）。</summary>
        private void BuildSellerInfo(FlowLayoutPanel panel, object data)
        {
            // Any status other than 1 gets a banner first: 2 shows the rejection remark, anything
            // else the pending notice.
            var d = Jx.Map(data);
            int sellerStatus = Jx.Int(d, "status", 0);
            if (sellerStatus != 1)
            {
                // 待审核(0) / 已拒绝(2) 须友好提示，不可直接暴露字段空白
                bool rejected = sellerStatus == 2;
                var tip = Ui.Card();
                tip.Margin = new Padding(0, 0, 0, 12);
                tip.BackColor = rejected ? Color.FromArgb(255, 235, 238) : Color.FromArgb(255, 243, 224);
                string tipText = rejected
                    ? "审核未通过：" + Jx.Str(d, "remark", "")
                    : "入驻申请审核中，请耐心等待";
                var tipLabel = new Label
                {
                    Text = (rejected ? "❌" : "⏳") + tipText,
                    Font = Theme.FBody,
                    ForeColor = rejected ? Color.FromArgb(229, 57, 53) : Color.FromArgb(255, 107, 53),
                    AutoSize = false, AutoEllipsis = true, Width = CardWidth() - 28, Height = 22,
                    Location = new Point(14, 13), BackColor = Color.Transparent,
                };
                tip.Controls.Add(tipLabel);
                tip.Size = new Size(CardWidth(), tipLabel.Bottom + 13);
                panel.Controls.Add(tip);
            }

            var card = Ui.Card();
            card.Margin = new Padding(0, 0, 0, 12);
            card.Controls.Add(Ui.Text(_bizName + "卖家信息", Theme.FSubTitle, Theme.Text));
            // The title is the first control added, so index 0 addresses it.
            card.Controls[0].Location = new Point(16, 14);

            int y = 46;
            // Each field is read under its camelCase key first, then its snake_case key. A seller
            // type of 2 is shown as enterprise and any other value as individual.
            AddInfoRow(card, CardWidth(), "卖家类型", Jx.Int(d, "sellerType", Jx.Int(d, "seller_type", 0)) == 2 ? "企业商户" : "个人", ref y);
            string statusText = sellerStatus == 1 ? "审核通过" : sellerStatus == 2 ? "已拒绝" : "待审核";
            var statusColor = sellerStatus == 1 ? Color.FromArgb(46, 125, 50)
                : sellerStatus == 2 ? Color.FromArgb(229, 57, 53) : Color.FromArgb(255, 107, 53);
            AddInfoRow(card, CardWidth(), "审核状态", statusText, ref y, statusColor);
            card.Size = new Size(CardWidth(), y + 8);
            panel.Controls.Add(card);

            var companyName = Jx.Str(d, "companyName", Jx.Str(d, "company_name", ""));
            // The company card appears only when a company name is present.
            if (!string.IsNullOrEmpty(companyName))
            {
                var companyCard = Ui.Card();
                companyCard.Margin = new Padding(0, 0, 0, 12);
                companyCard.Controls.Add(Ui.Text("企业信息", Theme.FSubTitle, Theme.Text));
                companyCard.Controls[0].Location = new Point(16, 14);
                int y2 = 46;
                AddInfoRow(companyCard, CardWidth(), "企业名称", companyName, ref y2);
                AddInfoRow(companyCard, CardWidth(), "信用代码", Jx.Str(d, "creditCode", Jx.Str(d, "credit_code", "-")), ref y2);
                companyCard.Size = new Size(CardWidth(), y2 + 8);
                panel.Controls.Add(companyCard);
            }

            var bank = Ui.Card();
            bank.Margin = new Padding(0, 0, 0, 12);
            bank.Controls.Add(Ui.Text("收款账户", Theme.FSubTitle, Theme.Text));
            bank.Controls[0].Location = new Point(16, 14);
            int y3 = 46;
            AddInfoRow(bank, CardWidth(), "开户银行", Jx.Str(d, "bankName", Jx.Str(d, "bank_name", "-")), ref y3);
            AddInfoRow(bank, CardWidth(), "银行账号", Jx.Str(d, "bankAccount", Jx.Str(d, "bank_account", "-")), ref y3);
            AddInfoRow(bank, CardWidth(), "开户姓名", Jx.Str(d, "bankUser", Jx.Str(d, "bank_user", "-")), ref y3);
            bank.Size = new Size(CardWidth(), y3 + 8);
            panel.Controls.Add(bank);

            panel.Controls.Add(EntryRow("👥 员工管理", () => ShowSub("员工管理", p => BuildEmployees(p))));

            // Editing is offered only to approved sellers.
            if (sellerStatus == 1)
            {
                var editBtn = Ui.PrimaryButton("编辑信息", (_, __) => ShowSub("编辑卖家信息", p => BuildSellerInfoEdit(p)), CardWidth());
                editBtn.Height = 44;
                editBtn.Margin = new Padding(0, 8, 0, 0);
                panel.Controls.Add(editBtn);
            }

            panel.Controls.Add(BottomSpacer());
        }

        /// <summary>信息行：标签固定起点、值列保底宽度 + 截断，避免与标签碰撞、接近左右框（高 28 对齐）。</summary>
        private static void AddInfoRow(Control card, int cardW, string label, string value, ref int y, Color? valueColor = null)
        {
            // The label sits at x 20 and the value column at x 160, cut with an ellipsis. The
            // value width is cardW − 184 with a floor of 80: cardW 900 gives 716. Each row
            // advances y by 28.
            card.Controls.Add(new Label
            {
                Text = label,
                Font = Theme.FBody,
                ForeColor = Theme.SubText,
                AutoSize = true,
                Location = new Point(20, y),
                BackColor = Color.Transparent,
            });
            card.Controls.Add(new Label
            {
                Text = value,
                Font = Theme.FBody,
                ForeColor = valueColor ?? Theme.Text,
                AutoSize = false,
                AutoEllipsis = true,
                Width = Math.Max(80, cardW - 160 - 24),
                Height = 24,
                Location = new Point(160, y),
                BackColor = Color.Transparent,
            });
            y += 28;
        }

        /// <summary>卖家信息编辑表单（统一社会信用代码 / 银行账户 / 开户姓名）。</summary>
        private void BuildSellerInfoEdit(FlowLayoutPanel panel)
        {
            // The draft is filled from the cached seller record only when none exists, so a resize
            // redraw keeps edits. The seller type is display-only and not part of the update
            // request.
            var d = Jx.Map(_sellerData);
            bool isCompany = Jx.Int(d, "sellerType", Jx.Int(d, "seller_type", 0)) == 2;
            if (_editForm == null)
            {
                _editForm = new Dictionary<string, string>
                {
                    ["companyName"] = Jx.Str(d, "companyName", Jx.Str(d, "company_name", "")),
                    ["creditCode"] = Jx.Str(d, "creditCode", Jx.Str(d, "credit_code", "")),
                    ["bankName"] = Jx.Str(d, "bankName", Jx.Str(d, "bank_name", "")),
                    ["bankAccount"] = Jx.Str(d, "bankAccount", Jx.Str(d, "bank_account", "")),
                    ["bankUser"] = Jx.Str(d, "bankUser", Jx.Str(d, "bank_user", "")),
                };
            }

            var identity = Ui.Card();
            identity.Margin = new Padding(0, 0, 0, 12);
            int y = 16;
            identity.Controls.Add(Ui.Text("身份信息", Theme.FSubTitle, Theme.Text));
            identity.Controls[0].Location = new Point(16, y);
            y += 36;
            AddInfoRow(identity, CardWidth(), "卖家类型", isCompany ? "企业商户" : "个人", ref y);
            y += 4; // 额外上下间距
            var nameLbl = new Label { Text = (isCompany ? "企业名称" : "姓名") + " *", Font = Theme.FBody, ForeColor = Theme.SubText, AutoSize = true, Location = new Point(20, y), BackColor = Color.Transparent };
            identity.Controls.Add(nameLbl);
            y += 24;
            var nameInput = Ui.Input(_editForm["companyName"], false, CardWidth() - 40);
            nameInput.Location = new Point(20, y);
            nameInput.TextChanged += (_, __) => _editForm["companyName"] = nameInput.Text;
            identity.Controls.Add(nameInput);
            y += 40;
            var codeLbl = new Label { Text = (isCompany ? "统一社会信用代码" : "身份证号") + " *", Font = Theme.FBody, ForeColor = Theme.SubText, AutoSize = true, Location = new Point(20, y), BackColor = Color.Transparent };
            identity.Controls.Add(codeLbl);
            y += 24;
            var codeInput = Ui.Input(_editForm["creditCode"], false, CardWidth() - 40);
            codeInput.Location = new Point(20, y);
            codeInput.TextChanged += (_, __) => _editForm["creditCode"] = codeInput.Text;
            identity.Controls.Add(codeInput);
            y += 40;
            identity.Size = new Size(CardWidth(), y + 8);
            panel.Controls.Add(identity);

            var bank = Ui.Card();
            bank.Margin = new Padding(0, 0, 0, 12);
            int y2 = 16;
            bank.Controls.Add(Ui.Text("收款账户", Theme.FSubTitle, Theme.Text));
            bank.Controls[0].Location = new Point(16, y2);
            y2 += 32;
            var tip = new Label { Text = "ℹ️ 请填写" + (isCompany ? "企业" : "个人") + "银行账户", Font = Theme.FSmall, ForeColor = Color.FromArgb(212, 136, 6), AutoSize = true, Location = new Point(20, y2), BackColor = Color.Transparent };
            bank.Controls.Add(tip);
            y2 += 28;
            foreach (var field in new[] { "bankName", "bankAccount", "bankUser" })
            {
                string label = field == "bankName" ? "开户银行 *"
                             : field == "bankAccount" ? "银行账号 *" : "开户姓名 *";
                var bl = new Label { Text = label, Font = Theme.FBody, ForeColor = Theme.SubText, AutoSize = true, Location = new Point(20, y2), BackColor = Color.Transparent };
                bank.Controls.Add(bl);
                y2 += 24;
                var input = Ui.Input(_editForm[field], false, CardWidth() - 40);
                input.Location = new Point(20, y2);
                string fld = field;
                input.TextChanged += (_, __) => _editForm[fld] = input.Text;
                bank.Controls.Add(input);
                y2 += 40;
            }
            bank.Size = new Size(CardWidth(), y2 + 8);
            panel.Controls.Add(bank);

            var save = Ui.PrimaryButton("保存", async (_, __) =>
            {
                // Same required-field order and messages as the join form; values are trimmed
                // before sending.
                if (string.IsNullOrWhiteSpace(_editForm["companyName"])) { Ui.Toast(isCompany ? "请输入企业名称" : "请输入姓名"); return; }
                if (string.IsNullOrWhiteSpace(_editForm["creditCode"])) { Ui.Toast(isCompany ? "请输入统一社会信用代码" : "请输入身份证号"); return; }
                if (string.IsNullOrWhiteSpace(_editForm["bankName"])) { Ui.Toast("请输入开户银行"); return; }
                if (string.IsNullOrWhiteSpace(_editForm["bankAccount"])) { Ui.Toast("请输入银行账号"); return; }
                if (string.IsNullOrWhiteSpace(_editForm["bankUser"])) { Ui.Toast("请输入开户姓名"); return; }
                var res = await ApiClient.PostAsync("/villa/seller/update", new Dictionary<string, object>
                {
                    ["biz_type"] = _biz,
                    ["company_name"] = _editForm["companyName"].Trim(),
                    ["credit_code"] = _editForm["creditCode"].Trim(),
                    ["bank_name"] = _editForm["bankName"].Trim(),
                    ["bank_account"] = _editForm["bankAccount"].Trim(),
                    ["bank_user"] = _editForm["bankUser"].Trim(),
                });
                if (Jx.Int(res, "code", 0) == 0)
                {
                    Ui.Toast("保存成功");
                    _editForm = null;
                    // After a successful save the record is refetched; when that response has no
                    // data the previous record is kept. Seller info is then shown with the
                    // refreshed record.
                    _sellerData = Jx.Get(await ApiClient.PostAsync("/villa/seller/info", new Dictionary<string, object> { ["biz_type"] = _biz }), "data") ?? _sellerData;
                    ShowSub("卖家信息", p => BuildSellerInfo(p, _sellerData));
                }
                else { Ui.Toast("保存失败：" + Jx.Str(res, "msg", "")); }
            }, CardWidth());
            save.Height = 44;
            save.Margin = new Padding(0, 8, 0, 0);
            panel.Controls.Add(save);
            panel.Controls.Add(BottomSpacer());
        }

        /// <summary>
        /// Pairs of the raw house record (status, address) and its mapped form (id, title, cover,
        /// price, location); null means not fetched for this tab yet.
        /// </summary>
        private List<KeyValuePair<Dictionary<string, object>, Dictionary<string, object>>> _houses;
        private string _housesMsg;

        private async void BuildMyHouses(FlowLayoutPanel panel)
        {
            // Cached houses are drawn at once; otherwise the first 50 rows are fetched.
            if (_houses != null) { RenderMyHouses(panel); return; }
            _subBusy = true;
            try
            {
                Ui.Clear(panel);
                panel.Controls.Add(Ui.Text("加载中…", Theme.FBody, Theme.SubText));
                var res = await ApiClient.PostAsync("/villa/house/myList", new Dictionary<string, object> { ["page"] = 1, ["perPage"] = 50 });
                // The list is created before the response code is checked, so a failure is cached
                // too, with its message, until a reload or RenderBiz clears it.
                _houses = new List<KeyValuePair<Dictionary<string, object>, Dictionary<string, object>>>();
                if (Jx.Int(res, "code", 0) != 0) { _housesMsg = "加载失败：" + Jx.Str(res, "msg", ""); }
                else
                {
                    var data = Jx.Get(res, "data");
                    var list = Jx.GetList(data, "list");
                    // A non-null message makes RenderMyHouses show it instead of rows; it is null
                    // only when rows arrived.
                    _housesMsg = list.Count == 0 ? "暂无房屋，点击上方「发布民宿」创建第一间" : null;
                    foreach (var r in list)
                    {
                        var raw = Jx.Map(r);
                        var mapped = ListMappers.MapHouse(r);
                        _houses.Add(new KeyValuePair<Dictionary<string, object>, Dictionary<string, object>>(raw, mapped));
                    }
                }
                RenderMyHouses(panel);
            }
            finally { _subBusy = false; }
        }

        private void RenderMyHouses(FlowLayoutPanel panel)
        {
            Ui.Clear(panel);
            var bar = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, BackColor = Theme.Bg, Margin = new Padding(0, 0, 0, 10) };
            bar.Controls.Add(Ui.PrimaryButton("➕ 发布民宿", (_, __) => AppShell.OpenInline(new HousePublishForm(0)), 130));
            panel.Controls.Add(bar);

            var content = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, BackColor = Theme.Bg, Margin = new Padding(0, 0, 0, 0) };
            if (!string.IsNullOrEmpty(_housesMsg)) { content.Controls.Add(Ui.Text(_housesMsg, Theme.FBody, Theme.SubText)); }
            else
            {
                int cardW = CardWidth();
                foreach (var pair in _houses)
                {
                    // 「行内上下架」（PC 端 send 同款，/villa/house/status 的 status=上架目标 1/2）成功则重载
                    content.Controls.Add(BuildHouseRow(pair.Key, pair.Value, cardW, () => { _houses = null; BuildMyHouses(panel); }));
                }
            }
            content.Controls.Add(BottomSpacer());
            panel.Controls.Add(content);
        }

        /// <summary>「我的房屋」行：左文 + 右三按钮「编辑 / 套餐 / 上下架」（对齐 PC）。
        /// 上下架 → /villa/house/status（status=上架目标 1/2），经 ApiClient。</summary>
        private CardPanel BuildHouseRow(Dictionary<string, object> rawItem, Dictionary<string, object> item, int width, Action reload)
        {
            var card = Ui.Card();
            card.Size = new Size(width, 96);
            card.Margin = new Padding(0, 0, 0, 10);

            // The id comes from the mapped record and the status from the raw one; status labels
            // are 0 pending, 1 listed, 2 delisted, anything else unknown.
            int id = Jx.ToInt(Jx.Get(item, "id"), 0);
            int status = Jx.Int(rawItem, "status", 0); // 0待审核 1已上架 2已下架
            string statusText = status == 0 ? "待审核" : status == 1 ? "已上架" : status == 2 ? "已下架" : "未知";
            var statusColor = status == 1 ? Theme.Primary : status == 2 ? Theme.SubText : Theme.Warn;

            string cover = Jx.ToStr(Jx.Get(item, "cover"), "");
            int leftX = 16;
            // A cover image shifts the text column from 16 to 124.
            if (!string.IsNullOrEmpty(cover))
            {
                var pic = new PictureBox
                {
                    Size = new Size(96, 72),
                    Location = new Point(12, 12),
                    SizeMode = PictureBoxSizeMode.Zoom,
                    BackColor = Theme.PrimaryLight,
                };
                Ui.LoadImage(pic, ImageUtil.BuildImageUrl(cover));
                card.Controls.Add(pic);
                leftX = 124;
            }

            // 260 pixels stay reserved on the right for the action buttons. Example: width 900
            // with a cover gives 900 − 124 − 260 = 516, at least 160.
            int txtW = Math.Max(160, width - leftX - 260);
            card.Controls.Add(new Label { Text = Jx.ToStr(Jx.Get(item, "title"), ""), Font = Theme.FBold, ForeColor = Theme.Text, AutoSize = false, Width = txtW, Height = 22, Location = new Point(leftX, 14), AutoEllipsis = true, BackColor = Color.Transparent });
            card.Controls.Add(new Label { Text = Jx.ToStr(Jx.Get(item, "priceText"), ""), Font = Theme.FBody, ForeColor = Theme.Warn, AutoSize = true, Location = new Point(leftX, 42), BackColor = Color.Transparent });
            string addr = Jx.ToStr(Jx.Get(item, "locText"), "");
            if (string.IsNullOrEmpty(addr)) addr = Jx.Str(rawItem, "address", "");
            card.Controls.Add(new Label { Text = addr, Font = Theme.FSmall, ForeColor = Theme.SubText, AutoSize = false, Width = txtW, Height = 20, Location = new Point(leftX, 66), AutoEllipsis = true, BackColor = Color.Transparent });
            card.Controls.Add(new Label { Text = statusText, Font = Theme.FSmallBold, ForeColor = statusColor, AutoSize = true, Location = new Point(leftX + 120, 44), BackColor = Color.Transparent });

            // 右侧三按钮，视觉左→右为 编辑/套餐/上下架，与 PC 端一致。
            var actionFlow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Color.Transparent,
                Location = new Point(width - 220, 30),
            };

            actionFlow.Controls.Add(Ui.GhostButton("编辑", (_, __) => AppShell.OpenInline(new HousePublishForm(id)), 60));
            actionFlow.Controls.Add(Ui.GhostButton("套餐", (_, __) =>
            {
                // The package dialog is modal, owned by the window holding this view, and disposed
                // when it closes.
                using (var dlg = new PackageManageForm(id))
                {
                    dlg.ShowDialog(this.FindForm());
                }
            }, 60));
            // Listed rows offer delisting; every other status, pending included, offers listing.
            string toggleText = status == 1 ? "下架" : "上架";
            actionFlow.Controls.Add(Ui.GhostButton(toggleText, async (_, __) =>
            {
                // 「行内上下架」（PC 端 send 同款）：POST /villa/house/status，
                // status=目标状态；成功则重载列表。
                int targetOnline = status == 1 ? 2 : 1; // 已上架→下架(2)，其余→上架(1)
                var res = await ApiClient.PostAsync("/villa/house/status", new Dictionary<string, object>
                {
                    ["id"] = id,
                    ["status"] = targetOnline,
                });
                Ui.Toast(Jx.Int(res, "code", 0) == 0 ? "已" + toggleText : toggleText + "失败：" + Jx.Str(res, "msg", ""));
                // Only a successful toggle reloads the list, so the row keeps its old status text
                // after a failure.
                if (Jx.Int(res, "code", 0) == 0) reload();
            }, 60));
            card.Controls.Add(actionFlow);

            // Margins are set before PerformLayout so the auto-sized flow width includes them. The
            // flow is then right-aligned 16 pixels from the edge; a flow measuring 192 in a
            // 900-wide card lands at x 692.
            foreach (Control cc in actionFlow.Controls)
            {
                cc.Margin = new Padding(4, 4, 0, 4);
            }
            if (actionFlow.Controls.Count > 0)
                actionFlow.Controls[actionFlow.Controls.Count - 1].Margin = new Padding(4, 4, 0, 4);
            actionFlow.PerformLayout();
            actionFlow.Location = new Point(width - 16 - actionFlow.Width, 30);

            return card;
        }

        /// <summary>
        /// Employee rows and message for this tab, cached like houses; null rows means not fetched.
        /// </summary>
        private List<Dictionary<string, object>> _empRows;
        private string _empMsg;
        /// <summary>
        /// Fetches the first 50 employees for the current type, caching even a failure with its
        /// message; _subBusy holds off resize redraws meanwhile.
        /// </summary>
        private async void BuildEmployees(FlowLayoutPanel panel)
        {
            if (_empRows != null) { RenderEmployees(panel); return; }
            _subBusy = true;
            try
            {
                Ui.Clear(panel);
                panel.Controls.Add(Ui.Text("加载中…", Theme.FBody, Theme.SubText));
                var res = await ApiClient.PostAsync("/villa/seller/employee/list",
                    new Dictionary<string, object> { ["biz_type"] = _biz, ["page"] = 1, ["perPage"] = 50 });
                _empRows = new List<Dictionary<string, object>>();
                if (Jx.Int(res, "code", 0) != 0) _empMsg = "加载失败：" + Jx.Str(res, "msg", "");
                else
                {
                    var data = Jx.Get(res, "data");
                    var list = Jx.GetList(data, "list");
                    _empMsg = list.Count == 0 ? "暂无员工" : null;
                    foreach (var r in list)
                    {
                        var m = Jx.Map(r);
                        if (m != null) _empRows.Add(m);
                    }
                }
                RenderEmployees(panel);
            }
            finally { _subBusy = false; }
        }

        /// <summary>员工管理：统一「添加员工」卡片（输入用户ID + 添加）+ 员工列表。</summary>
        private void RenderEmployees(FlowLayoutPanel panel)
        {
            // Draws the add card above the list; the add input is rebuilt empty on every render.
            Ui.Clear(panel);

            // 添加员工卡片（对齐 PC 端员工添加区）
            var add = Ui.Card();
            add.Size = new Size(CardWidth(), 76);
            add.Margin = new Padding(0, 0, 0, 12);
            add.Controls.Add(new Label { Text = "添加员工", Font = Theme.FBold, ForeColor = Theme.Text, AutoSize = true, Location = new Point(16, 16), BackColor = Color.Transparent });
            add.Controls.Add(new Label { Text = "请输入用户ID", Font = Theme.FSmall, ForeColor = Theme.SubText, AutoSize = true, Location = new Point(16, 46), BackColor = Color.Transparent });
            var input = Ui.Input("", false, 220);
            input.Location = new Point(120, 22);
            var btn = Ui.PrimaryButton("添加", null, 90);
            btn.Location = new Point(add.Width - 106, 22);
            // Anchored right so the button keeps its distance from the card's right edge if the
            // card width changes.
            btn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btn.Click += async (_, __) =>
            {
                // Accepts only a positive integer: "0", "-5" or "abc" all produce the invalid-ID
                // toast with no request.
                if (!int.TryParse(input.Text.Trim(), out var uid) || uid <= 0) { Ui.Toast("请输入有效用户ID"); return; }
                var res = await ApiClient.PostAsync("/villa/seller/employee/add",
                    new Dictionary<string, object> { ["biz_type"] = _biz, ["employee_user_id"] = uid });
                Ui.Toast(Jx.Int(res, "code", 0) == 0 ? "添加成功" : "添加失败：" + Jx.Str(res, "msg", ""));
                // Success drops the cache and refetches; BuildEmployees is async void, so it is
                // started, not awaited.
                if (Jx.Int(res, "code", 0) == 0) { _empRows = null; _empMsg = null; BuildEmployees(panel); }
            };
            add.Controls.Add(input);
            add.Controls.Add(btn);
            panel.Controls.Add(add);

            // 员工列表 / 空态
            var content = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, BackColor = Theme.Bg, Margin = new Padding(0, 0, 0, 0) };
            // The illustrated empty card appears only for an empty list with no message. An empty
            // successful fetch sets a message, so that case shows the plain text branch.
            if (_empRows != null && _empRows.Count == 0 && string.IsNullOrEmpty(_empMsg))
            {
                var empty = Ui.Card();
                empty.Size = new Size(CardWidth(), 140);
                empty.Margin = new Padding(0, 0, 0, 12);
                empty.Controls.Add(new Label { Text = "👥", Font = EmptyIconFont, AutoSize = false, Width = empty.Width, Height = 56, Location = new Point(0, 22), TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Transparent });
                empty.Controls.Add(new Label { Text = "暂无员工", Font = Theme.FBody, ForeColor = Theme.SubText, AutoSize = false, Width = empty.Width, Height = 24, Location = new Point(0, 88), TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Transparent });
                content.Controls.Add(empty);
            }
            else if (!string.IsNullOrEmpty(_empMsg))
            {
                content.Controls.Add(Ui.Text(_empMsg, Theme.FBody, Theme.SubText));
            }
            else
            {
                int cardW = CardWidth();
                foreach (var row in _empRows)
                {
                    // The user id is read from userId, then employee_user_id, then id; the
                    // employee id shown below is always read from id.
                    int uid = Jx.Int(row, "userId", Jx.Int(row, "employee_user_id", Jx.Int(row, "id", 0)));
                    int empId = Jx.Int(row, "id", 0);
                    var card = Ui.Card();
                    card.Size = new Size(cardW, 76);
                    card.Margin = new Padding(0, 0, 0, 10);
                    var avatar = new Panel { Size = new Size(44, 44), Location = new Point(16, 16), BackColor = Color.FromArgb(26, 24, 144, 255) };
                    avatar.Controls.Add(new Label { Text = uid.ToString(), Font = Theme.FSmallBold, ForeColor = Theme.Primary, AutoSize = false, Width = 44, Height = 44, Location = new Point(0, 0), TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Transparent });
                    card.Controls.Add(avatar);
                    card.Controls.Add(new Label { Text = "用户ID: " + uid, Font = Theme.FBody, ForeColor = Theme.Text, AutoSize = true, Location = new Point(72, 16), BackColor = Color.Transparent });
                    card.Controls.Add(new Label { Text = "员工ID: " + empId, Font = Theme.FSmall, ForeColor = Theme.SubText, AutoSize = true, Location = new Point(72, 42), BackColor = Color.Transparent });
                    var del = new Button { Text = "删除", Font = Theme.FSmall, ForeColor = Color.FromArgb(229, 57, 53), BackColor = Color.White, FlatStyle = FlatStyle.Flat, Size = new Size(72, 30), Cursor = Cursors.Hand };
                    del.FlatAppearance.BorderColor = Color.FromArgb(229, 57, 53);
                    // Deletion sends the user id, not the employee id.
                    del.Click += async (_, __) =>
                    {
                        var res = await ApiClient.PostAsync("/villa/seller/employee/delete",
                            new Dictionary<string, object> { ["biz_type"] = _biz, ["employee_user_id"] = uid });
                        Ui.Toast(Jx.Int(res, "code", 0) == 0 ? "已删除" : "操作失败：" + Jx.Str(res, "msg", ""));
                        if (Jx.Int(res, "code", 0) == 0)
                        {
                            // The list refetch is started first; identities and sessions are
                            // reloaded afterwards from the server.
                            _empRows = null; _empMsg = null; BuildEmployees(panel);
                            // 删除成功后从服务端重拉身份 + 会话数量，避免会话入口残留。
                            await ReloadIdentityAndSessionsAsync();
                        }
                    };
                    del.Location = new Point(card.Width - 88, 23);
                    card.Controls.Add(del);
                    content.Controls.Add(card);
                }
                content.Controls.Add(BottomSpacer());
            }
            panel.Controls.Add(content);
        }

        /// <summary>员工变更后重拉身份与会话数量。</summary>
        private static async System.Threading.Tasks.Task ReloadIdentityAndSessionsAsync()
        {
            // Each reload has its own try so a failure in the first still lets the session refresh
            // run; exceptions are swallowed so the delete handler never throws.
            try { await AuthStore.LoadSellerIdentitiesAsync(); } catch { }
            try { await MessageStore.Instance.RefreshSessions(); } catch { }
        }

        // 提现页：余额 → 金额输入 → 收款账户（自动带入）→ 提交
        private void BuildWithdraw(FlowLayoutPanel panel, object data)
        {
            // The balance and bank account come from the record passed in when the screen opened;
            // a missing balance shows "0".
            var d = Jx.Map(data);
            int w = CardWidth();
            var bal = Jx.Get(d, "balance");
            string balStr = bal != null ? Jx.ToStr(bal, "") : "0";

            // 余额大卡（与 main 主卡同款）
            var balCard = Ui.Card();
            balCard.BackColor = Theme.Primary;
            balCard.BorderColor = Theme.Primary;
            balCard.Margin = new Padding(0, 0, 0, 12);
            int by = 16;
            balCard.Controls.Add(new Label { Text = "当前余额", Font = Theme.FBody, ForeColor = Color.FromArgb(230, 255, 255, 255), AutoSize = true, Location = new Point(20, by), BackColor = Color.Transparent });
            by += 24;
            balCard.Controls.Add(new Label { Text = "¥", Font = Theme.FBody, ForeColor = Color.White, AutoSize = true, Location = new Point(20, by + 8), BackColor = Color.Transparent });
            balCard.Controls.Add(new Label { Text = balStr, Font = BalanceFont, ForeColor = Color.White, AutoSize = true, Location = new Point(36, by), BackColor = Color.Transparent });
            // The last control added is the balance label, so the card ends 20 pixels below it.
            balCard.Size = new Size(w, balCard.Controls[balCard.Controls.Count - 1].Bottom + 20);
            panel.Controls.Add(balCard);

            // 金额输入
            var amtCard = Ui.Card();
            amtCard.Margin = new Padding(0, 0, 0, 12);
            int y = 16;
            amtCard.Controls.Add(new Label { Text = "提现金额", Font = Theme.FSubTitle, ForeColor = Theme.Text, AutoSize = true, Location = new Point(20, y), BackColor = Color.Transparent });
            y += 32;
            var amount = Ui.Input("", false, Math.Max(240, w - 40));
            amount.Location = new Point(20, y);
            amtCard.Controls.Add(amount);
            amtCard.Size = new Size(w, amount.Bottom + 20);
            panel.Controls.Add(amtCard);

            // 收款账户（自动带入）
            var bank = Ui.Card();
            bank.Margin = new Padding(0, 0, 0, 12);
            int y2 = 16;
            bank.Controls.Add(new Label { Text = "收款信息", Font = Theme.FSubTitle, ForeColor = Theme.Text, AutoSize = true, Location = new Point(20, y2), BackColor = Color.Transparent });
            y2 += 32;
            var warnPanel = new Panel { Size = new Size(w - 40, 36), Location = new Point(20, y2), BackColor = Color.FromArgb(255, 243, 224) };
            warnPanel.Controls.Add(new Label { Text = "⚠ 请确认收款账户信息正确", Font = Theme.FSmall, ForeColor = Color.FromArgb(212, 136, 6), AutoSize = true, Location = new Point(12, 10), BackColor = Color.Transparent });
            bank.Controls.Add(warnPanel);
            y2 += warnPanel.Height + 12;
            // Bank details are display-only here; the request sends only the type and amount.
            var bankName = Jx.Str(d, "bankName", Jx.Str(d, "bank_name", "-"));
            var bankAccount = Jx.Str(d, "bankAccount", Jx.Str(d, "bank_account", "-"));
            var bankUser = Jx.Str(d, "bankUser", Jx.Str(d, "bank_user", "-"));
            bank.Controls.Add(new Label { Text = "开户银行：" + bankName, Font = Theme.FBody, ForeColor = Theme.Text, AutoSize = true, Location = new Point(20, y2), BackColor = Color.Transparent });
            y2 += 28;
            bank.Controls.Add(new Label { Text = "银行账号：" + bankAccount, Font = Theme.FBody, ForeColor = Theme.Text, AutoSize = true, Location = new Point(20, y2), BackColor = Color.Transparent });
            y2 += 28;
            var bankUserLabel = new Label { Text = "开户姓名：" + bankUser, Font = Theme.FBody, ForeColor = Theme.Text, AutoSize = true, Location = new Point(20, y2), BackColor = Color.Transparent };
            bank.Controls.Add(bankUserLabel);
            bank.Size = new Size(w, bankUserLabel.Bottom + 16);
            panel.Controls.Add(bank);

            var submit = Ui.PrimaryButton("提交提现申请", async (_, __) =>
            {
                // Parsing uses the current culture's number format. Examples: "12.5" is accepted
                // as 12.5, while "0", "-3" or blank raise the toast.
                if (!double.TryParse(amount.Text.Trim(), out var amt) || amt <= 0)
                { Ui.Toast("请输入有效的提现金额"); return; }
                var res = await ApiClient.PostAsync("/villa/seller/withdraw", new Dictionary<string, object>
                {
                    ["biz_type"] = _biz,
                    ["amount"] = amt,
                });
                if (Jx.Int(res, "code", 0) == 0)
                {
                    Ui.Toast("提现申请已提交");
                    // Success reruns RenderBiz, which refetches seller info so the home shows the
                    // new balance.
                    await RenderBiz(_biz, _bizName);
                }
                else { Ui.Toast(Jx.Str(res, "msg", "提交失败")); }
            }, w);
            submit.Height = 44;
            submit.Margin = new Padding(0, 0, 0, 12);
            panel.Controls.Add(submit);
            panel.Controls.Add(BottomSpacer());
        }

        // 资金流水：/villa/seller/transaction-list
        private async void BuildTransaction(FlowLayoutPanel panel)
        {
            // Each transaction row maps to title (falling back to remark, then a fixed label),
            // amount and creation time.
            await BuildRemoteList(panel, "/villa/seller/transaction-list", "暂无流水记录",
                row => new[] { Jx.Str(row, "title", Jx.Str(row, "remark", "资金变动")), "¥" + Jx.Str(row, "amount", "0"), Jx.Str(row, "createdAt", "") });
        }

        // 提现记录：/villa/seller/withdraw-list
        private async void BuildWithdrawList(FlowLayoutPanel panel)
        {
            // Each withdrawal maps to amount, then status text falling back to the raw status,
            // then creation time.
            await BuildRemoteList(panel, "/villa/seller/withdraw-list", "暂无提现记录",
                row => new[] { "提现 ¥" + Jx.Str(row, "amount", "0"), Jx.Str(row, "statusText", Jx.Str(row, "status", "")), Jx.Str(row, "createdAt", "") });
        }

        /// <summary>
        /// 通用二级列表加载 + 缓存（按请求路径缓存结果与提示文本）。
        /// </summary>
        private readonly Dictionary<string, List<Dictionary<string, object>>> _remoteCache
            = new Dictionary<string, List<Dictionary<string, object>>>();
        /// <summary>
        /// Message per request path; a null value means the cached rows should be drawn. RenderBiz
        /// empties both dictionaries.
        /// </summary>
        private readonly Dictionary<string, string> _remoteMsg = new Dictionary<string, string>();

        private async System.Threading.Tasks.Task BuildRemoteList(
            FlowLayoutPanel panel, string path, string emptyText,
            Func<Dictionary<string, object>, string[]> map)
        {
            // A cached path draws immediately without a request, even when the cached result was a
            // failure.
            if (_remoteCache.ContainsKey(path))
            {
                RenderRemoteList(panel, path, emptyText, map);
                return;
            }
            _subBusy = true;
            try
            {
                Ui.Clear(panel);
                panel.Controls.Add(Ui.Text("加载中…", Theme.FBody, Theme.SubText));
                // Every request asks for the current type's first 50 rows.
                var res = await ApiClient.PostAsync(path, new Dictionary<string, object> { ["biz_type"] = _biz, ["page"] = 1, ["perPage"] = 50 });
                var list = new List<Dictionary<string, object>>();
                if (Jx.Int(res, "code", 0) != 0) _remoteMsg[path] = "加载失败：" + Jx.Str(res, "msg", "");
                else
                {
                    var data = Jx.Get(res, "data");
                    var rows = Jx.GetList(data, "list");
                    _remoteMsg[path] = rows.Count == 0 ? emptyText : null;
                    foreach (var r in rows)
                    {
                        var m = Jx.Map(r);
                        if (m != null) list.Add(m);
                    }
                }
                // The list is cached even after a failure, so the error stays until RenderBiz
                // clears the cache.
                _remoteCache[path] = list;
                RenderRemoteList(panel, path, emptyText, map);
            }
            finally { _subBusy = false; }
        }

        /// <summary>渲染缓存内容。</summary>
        private void RenderRemoteList(FlowLayoutPanel panel, string path, string emptyText,
            Func<Dictionary<string, object>, string[]> map)
        {
            // A stored message takes precedence over rows.
            Ui.Clear(panel);
            var content = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, BackColor = Theme.Bg };
            _remoteMsg.TryGetValue(path, out var info);
            if (!string.IsNullOrEmpty(info))
            {
                content.Controls.Add(Ui.Text(info, Theme.FBody, Theme.SubText));
            }
            else
            {
                int cardW = CardWidth();
                foreach (var row in _remoteCache[path])
                {
                    var texts = map(row);
                    var card = Ui.Card();
                    card.Size = new Size(cardW, 52);
                    card.Margin = new Padding(0, 0, 0, 8);
                    card.Controls.Add(new Label { Text = texts[0], Font = Theme.FBody, ForeColor = Theme.Text, AutoSize = true, Location = new Point(16, 16), BackColor = Color.Transparent });
                    // The mapper may return fewer than three texts. The amount column starts 320
                    // pixels from the card's right edge, the time column 170 from it.
                    if (texts.Length > 1)
                        card.Controls.Add(new Label { Text = texts[1], Font = Theme.FBold, ForeColor = Theme.Primary, AutoSize = false, Width = 160, Height = 22, Location = new Point(cardW - 320, 16), TextAlign = ContentAlignment.MiddleRight, BackColor = Color.Transparent });
                    if (texts.Length > 2)
                        card.Controls.Add(new Label { Text = texts[2], Font = Theme.FSmall, ForeColor = Theme.SubText, AutoSize = false, Width = 150, Height = 22, Location = new Point(cardW - 170, 16), TextAlign = ContentAlignment.MiddleRight, BackColor = Color.Transparent });
                    content.Controls.Add(card);
                }
                content.Controls.Add(BottomSpacer());
            }
            panel.Controls.Add(content);
        }

        #endregion
    }
}
