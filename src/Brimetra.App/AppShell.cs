using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Brimetra.Core;

namespace Brimetra.App
{
    /// <summary>主窗口：左侧导航（按远程配置分组）+ 右侧内容区；静态方法供各页面跳转。</summary>
    public class AppShell : Form
    {
        /// <summary>
        /// The last constructed shell is the one all static helpers act on.
        /// </summary>
        private static AppShell _inst;
        private readonly FlowLayoutPanel _nav;
        private readonly Panel _content;
        private readonly Dictionary<string, Button> _navButtons = new Dictionary<string, Button>();
        private Control _view;
        private string _viewKey = "home";

        /// <summary>由「退出登录」关闭时为 true，Program 据此回到登录窗。</summary>
        public bool LoggedOut { get; private set; }

        /// <summary>不随程序发布图标文件，用系统应用图标。</summary>
        public static Icon AppIcon => SystemIcons.Application;

        public AppShell()
        {
            _inst = this;
            Ui.Main = this;
            Text = AppConst.AppName + " · " + RemoteConfig.AppTitle;
            Icon = AppIcon;
            Size = new Size(1280, 820);
            MinimumSize = new Size(1000, 640);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Bg;
            Font = Theme.FBody;

            _content = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
            _nav = new FlowLayoutPanel { Dock = DockStyle.Left, Width = 200, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Color.White, Padding = new Padding(8, 12, 8, 12) };
            // Fill is added before the Left panel so the nav takes its 200px first and the content
            // fills the rest.
            Controls.Add(_content);
            Controls.Add(_nav);
            BuildNav();

            // Runs on Load, once the window handle exists.
            Load += (s, e) => { SseClient.Start(); Navigate("home"); };
        }

        private void BuildNav()
        {
            _nav.Controls.Add(new Label { Text = AppConst.AppName, Font = Theme.FSubTitle, ForeColor = Theme.PrimaryDark, AutoSize = true, Margin = new Padding(8, 0, 0, 12) });
            AddNavButton("home", "🏠", "首页");
            foreach (var section in new[] { "individual", "seller", "account" })
            {
                var items = RemoteConfig.NavSection(section);
                // Sections with no items get no header.
                if (items.Count == 0) continue;
                _nav.Controls.Add(new Label { Text = RemoteConfig.NavGroupTitle(section), Font = Theme.FSmall, ForeColor = Theme.SubText, AutoSize = true, Margin = new Padding(8, 14, 0, 4) });
                foreach (var it in items) AddNavButton(Jx.Str(it, "key"), Jx.Str(it, "icon", "•"), Jx.Str(it, "name"));
            }
        }

        private void AddNavButton(string key, string icon, string name)
        {
            var b = new Button
            {
                Text = icon + "  " + name, Width = 164, Height = 36, FlatStyle = FlatStyle.Flat, TextAlign = ContentAlignment.MiddleLeft,
                Font = Theme.FBody, ForeColor = Theme.Text, BackColor = Color.White, Cursor = Cursors.Hand, Margin = new Padding(0, 1, 0, 1)
            };
            b.FlatAppearance.BorderSize = 0;
            b.Click += (s, e) => Navigate(key);
            // With a duplicate key, both buttons stay in the nav but only the last one gets
            // highlighted.
            _navButtons[key] = b;
            _nav.Controls.Add(b);
        }

        /// <summary>
        /// Does nothing before a shell exists.
        /// </summary>
        public static void Navigate(string key) => _inst?.ShowView(key);

        private async void ShowView(string key)
        {
            // The highlight is set before CreateView, so keys that open a form are highlighted
            // too.
            SetNavHighlight(key);
            var view = CreateView(key);
            // For the trust keys, CreateView has already put a form in the content area. _viewKey
            // is left unchanged, so closing the form returns to the previous page.
            if (view == null) return;
            _viewKey = key;
            ClearContent();
            _view = view;
            _content.Controls.Add(view);
            // Load failures are logged and toasted instead of escaping the async void.
            try { await view.LoadAsync(); }
            catch (Exception e) { Log.Error("页面加载失败 " + key, e); Ui.Toast("页面加载失败：" + e.Message); }
        }

        private void ClearContent() => Ui.Clear(_content);

        // 导航 key → 页面；数字托付两项打开窗体，不换页面
        private static ViewBase CreateView(string key)
        {
            switch (key)
            {
                case "home": return new HomeView();
                case "orders": return new OrdersView();
                case "message": return new MessageView();
                case "profile": return new ProfileView();
                case "settings": return new SettingsView();
                case "mobile": return new MobileView();
                case "customerservice": return new CustomerServiceView();
                case "trust": OpenInline(new TrustEditorForm(0)); return null;
                case "trustQuery": OpenInline(new TrustPublicForm("")); return null;
            }
            // Lookup order: fixed keys, then seller sections, then menu items. An unknown key
            // yields null.
            var biz = RemoteConfig.NavSection("seller").FirstOrDefault(it => Jx.Str(it, "key") == key);
            if (biz != null) return new SellerCenterView(Jx.Str(biz, "biz"));
            var item = RemoteConfig.MenuItem(key);
            if (item == null) return null;
            var views = RemoteConfig.MenuViews(key);
            return new MenuListView(views.Count > 0 ? views.ToArray() : new[] { item });
        }

        /// <summary>把窗体嵌进内容区；它关闭后回到（并刷新）之前的页面。</summary>
        public static void OpenInline(Form form)
        {
            var shell = _inst;
            // Without a shell, the form opens as a separate window.
            if (shell == null) { form.Show(); return; }
            // A Form can only be added as a child control after TopLevel is false.
            form.TopLevel = false;
            form.FormBorderStyle = FormBorderStyle.None;
            form.Dock = DockStyle.Fill;
            // The key is captured now; closing the form recreates that page, which also refreshes
            // it.
            var key = shell._viewKey;
            shell.ClearContent();
            shell._content.Controls.Add(form);
            // BeginInvoke defers the rebuild until the close has finished. It is skipped when the
            // shell is gone or logging out.
            form.FormClosed += (s, e) => { if (!shell.IsDisposed && !shell.LoggedOut) shell.BeginInvoke((Action)(() => shell.ShowView(key))); };
            form.Show();
        }

        public static void OpenPublish(string key, int id, bool isEdit)
        {
            switch (key)
            {
                case "house": OpenInline(new HousePublishForm(id)); break;
                case "carpool": OpenInline(new CarpoolPublishForm(id, isEdit)); break;
                case "operation": OpenInline(new OperationPublishForm(id, isEdit)); break;
                case "cabin": OpenInline(new CabinPublishForm(id, isEdit)); break;
                default: OpenInline(new PublishForm(key, id, isEdit)); break;
            }
        }

        public static void OpenDetail(string key, int id) => OpenInline(new DetailForm(key, id));

        /// <summary>独立聊天窗口。</summary>
        public static void OpenChat(ChatSession session) => new ChatForm(session).Show(_inst);

        public static void SetNavHighlight(string key)
        {
            // Keys without a nav button leave the current highlight as it is.
            if (_inst == null || !_inst._navButtons.ContainsKey(key)) return;
            foreach (var kv in _inst._navButtons)
            {
                kv.Value.BackColor = kv.Key == key ? Theme.PrimaryLight : Color.White;
                kv.Value.ForeColor = kv.Key == key ? Theme.PrimaryDark : Theme.Text;
            }
        }

        /// <summary>退出登录：断开实时连接、清掉登录状态，关闭主窗口回到登录。</summary>
        public static void Logout()
        {
            // State is cleared even when no shell exists.
            SseClient.Stop();
            AuthStore.Clear();
            MessageStore.Instance.Clear();
            if (_inst == null) return;
            // LoggedOut is set before Close so that the OpenInline close handlers skip rebuilding
            // a page.
            _inst.LoggedOut = true;
            _inst.Close();
        }
    }
}
