/*
 * A fixed-size sign-in dialog with three tabs: account and password, email code, and mobile code.
 * Each tab's login button, and the Enter key on the current tab, call DoLogin with a mode number.
 * DoLogin checks the inputs for that mode, calls the matching AuthStore login and reads the
 * reply's "code" field. On success it saves the typed identifiers to LocalStore, tries to load the
 * profile and closes with DialogResult.OK. Identifiers saved earlier are filled back in when the
 * form is built.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Threading.Tasks;
using Brimetra.Core;

namespace Brimetra.App
{
    public class LoginForm : Form
    {
        TextBox _mMobile, _mCode;
        TextBox _eEmail, _eCode;
        TextBox _aId, _aPwd;
        Label _err;
        TabControl _tabs;

        private const string LastAccountKey = "login.last.account";
        private const string LastEmailKey = "login.last.email";
        private const string LastMobileKey = "login.last.mobile";

        public LoginForm()
        {
            Text = "normevia · 登录"; Icon = AppShell.AppIcon;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(470, 540);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            BackColor = Color.White;
            Font = Theme.FBody;
            KeyPreview = true;

            var title = new Label { Text = "normevia", Font = new Font("Microsoft YaHei UI", 18, FontStyle.Bold), ForeColor = Theme.PrimaryDark, AutoSize = true, Location = new Point(40, 34) };
            var titles = RemoteConfig.Titles;
            // Picks a random entry from the remote titles on each open, and uses the built-in line
            // when the list is empty.
            string tips = titles.Count > 0 ? titles[new Random().Next(titles.Count)] : "诗酒田园 · 换城避暑";
            var sub = new Label { Text = tips, Font = Theme.FSmall, ForeColor = Theme.SubText, AutoSize = true, Location = new Point(42, 74) };
            Controls.Add(title); Controls.Add(sub);

            _tabs = new TabControl
            {
                Location = new Point(40, 108), Size = new Size(380, 300), Font = Theme.FBody,
                SelectedIndex = 0,
            };
            // The order of the tabs sets SelectedIndex as 0 account, 1 email, 2 mobile, which
            // CurrentMode and FocusedTextBox depend on.
            _tabs.TabPages.Add(BuildAccountPage());
            _tabs.TabPages.Add(BuildEmailPage());
            _tabs.TabPages.Add(BuildMobilePage());
            Controls.Add(_tabs);

            // This must come after the Build*Page calls, because those methods create the text
            // boxes read here.
            _aId.Text = LocalStore.GetStr(LastAccountKey, "");
            _eEmail.Text = LocalStore.GetStr(LastEmailKey, "");
            _mMobile.Text = LocalStore.GetStr(LastMobileKey, "");

            // Because KeyPreview is on, the form sees Enter before the focused box does.
            // SuppressKeyPress stops the key from reaching that box, and the login task is started
            // without being awaited.
            KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Return) return;
                e.SuppressKeyPress = true;
                e.Handled = true;
                _ = DoLogin(CurrentMode());
            };

            _err = new Label { Text = "", Font = Theme.FSmall, ForeColor = Theme.Danger, AutoSize = false, Width = 330, Height = 20, Location = new Point(42, 418) };
            Controls.Add(_err);

            var reg = new Label { Text = "没有账号？立即注册", Font = Theme.FSmall, ForeColor = Theme.Primary, AutoSize = true, Location = new Point(42, 452), Cursor = Cursors.Hand };
            reg.Click += (s, e) => { using (var r = new RegisterForm()) r.ShowDialog(this); };
            Controls.Add(reg);

            // Focus is set on Shown, once the controls can take it. SelectAll lets a pre-filled
            // value be typed over.
            Shown += (s, e) =>
            {
                var focus = FocusedTextBox();
                if (focus != null) { focus.Focus(); focus.SelectAll(); }
            };
        }

        /// <summary>
        /// Turns the tab index into DoLogin's mode number, which uses a different order. Tab 2
        /// (mobile) gives 0, tab 1 (email) gives 1, and tab 0 (account) gives 2.
        /// </summary>
        int CurrentMode() => _tabs.SelectedIndex == 2 ? 0 : (_tabs.SelectedIndex == 1 ? 1 : 2);

        TextBox FocusedTextBox()
        {
            switch (_tabs.SelectedIndex)
            {
                case 1: return _eEmail;
                // When a mobile number is already filled in, focus jumps to the code box.
                case 2: return string.IsNullOrEmpty(_mMobile.Text) ? _mMobile : _mCode;
                default: return _aId;
            }
        }

        TabPage BuildMobilePage()
        {
            var p = NewPage("手机验证码");
            p.Controls.Add(FieldLabel("手机号", 20));
            _mMobile = Ui.Input("", false, 220); _mMobile.Location = new Point(20, 52); _mMobile.MaxLength = 11; p.Controls.Add(_mMobile);
            var send = Ui.GhostButton("发送验证码", async (s, e) =>
            {
                // The number must be exactly 11 characters after trimming. MaxLength only limits
                // typing, so spaces around the number are still possible.
                if (_mMobile.Text.Trim().Length != 11) { Err("请输入 11 位手机号"); return; }
                var r = await AuthStore.SendMobileCode(_mMobile.Text.Trim());
                // A reply code of 0 means the code was sent; otherwise the server's "msg" is
                // shown, or a generic message.
                Ui.Toast(Jx.Int(r, "code") == 0 ? "验证码已发送" : Jx.Str(r, "msg", "发送失败"));
            }, 110);
            send.Location = new Point(250, 50); p.Controls.Add(send);
            p.Controls.Add(FieldLabel("验证码", 100));
            _mCode = Ui.Input("", false, 220); _mCode.Location = new Point(20, 132); p.Controls.Add(_mCode);
            var btn = Ui.PrimaryButton("登录", async (s, e) => await DoLogin(0), 320);
            btn.Location = new Point(20, 190); p.Controls.Add(btn);
            return p;
        }

        TabPage BuildEmailPage()
        {
            var p = NewPage("邮箱验证码");
            p.Controls.Add(FieldLabel("邮箱", 20));
            _eEmail = Ui.Input("", false, 220); _eEmail.Location = new Point(20, 52); p.Controls.Add(_eEmail);
            var send = Ui.GhostButton("发送验证码", async (s, e) =>
            {
                if (_eEmail.Text.Trim().Length == 0) { Err("请输入邮箱"); return; }
                var r = await AuthStore.SendEmailCode(_eEmail.Text.Trim());
                Ui.Toast(Jx.Int(r, "code") == 0 ? "验证码已发送" : Jx.Str(r, "msg", "发送失败"));
            }, 110);
            send.Location = new Point(250, 50); p.Controls.Add(send);
            p.Controls.Add(FieldLabel("验证码", 100));
            _eCode = Ui.Input("", false, 220); _eCode.Location = new Point(20, 132); p.Controls.Add(_eCode);
            var btn = Ui.PrimaryButton("登录", async (s, e) => await DoLogin(1), 320);
            btn.Location = new Point(20, 190); p.Controls.Add(btn);
            return p;
        }

        TabPage BuildAccountPage()
        {
            var p = NewPage("账号密码");
            p.Controls.Add(FieldLabel("账号（用户名/已绑定邮箱/已绑定手机号）", 20));
            _aId = Ui.Input("", false, 320); _aId.Location = new Point(20, 52); p.Controls.Add(_aId);
            p.Controls.Add(FieldLabel("密码", 100));
            _aPwd = Ui.Input("", true, 320); _aPwd.Location = new Point(20, 132); p.Controls.Add(_aPwd);
            var btn = Ui.PrimaryButton("登录", async (s, e) => await DoLogin(2), 320);
            btn.Location = new Point(20, 190); p.Controls.Add(btn);
            return p;
        }

        static TabPage NewPage(string text)
        {
            return new TabPage(text) { BackColor = Color.White, Padding = new Padding(0) };
        }
        static Label FieldLabel(string text, int y) => new Label { Text = text, Font = Theme.FSmall, ForeColor = Theme.SubText, AutoSize = true, Location = new Point(20, y) };

        void Err(string msg) => _err.Text = msg;

        /// <summary>
        /// The mode numbers are 0 mobile, 1 email and 2 account. Each branch reads only its own
        /// tab's fields, whichever tab is showing.
        /// </summary>
        async Task DoLogin(int mode)
        {
            Err("");
            object resp;
            if (mode == 0)
            {
                if (_mMobile.Text.Trim().Length != 11 || _mCode.Text.Trim().Length == 0) { Err("请填写手机号和验证码"); return; }
                // The code only has to parse as an int, so "0123" passes and "12a4" is rejected.
                if (!int.TryParse(_mCode.Text.Trim(), out _)) { Err("验证码格式错误"); return; }
                resp = await AuthStore.LoginMobile(_mMobile.Text.Trim(), _mCode.Text.Trim());
            }
            else if (mode == 1)
            {
                if (_eEmail.Text.Trim().Length == 0 || _eCode.Text.Trim().Length == 0) { Err("请填写邮箱和验证码"); return; }
                resp = await AuthStore.LoginEmail(_eEmail.Text.Trim(), _eCode.Text.Trim());
            }
            else
            {
                // The emptiness check trims the password, so a password of only spaces is refused
                // even though it is sent untrimmed.
                if (_aId.Text.Trim().Length == 0 || _aPwd.Text.Trim().Length == 0) { Err("请填写账号和密码"); return; }
                resp = await AuthStore.LoginSystem(_aId.Text.Trim(), _aPwd.Text);   // 密码按原样，与注册一致
            }
            // A reply that is not a dictionary, including null, counts as failure with the generic
            // message.
            var dic = resp as Dictionary<string, object>;
            if (dic != null && Jx.Int(dic, "code") == 0)
            {
                RememberInput();
                // A failed profile fetch is ignored, so a successful login still closes the
                // dialog.
                try { await AuthStore.MyInfoAsync(); } catch { }
                DialogResult = DialogResult.OK; Close();
            }
            else Err(dic != null ? Jx.Str(dic, "msg", "登录失败") : "登录失败");
        }

        /// <summary>
        /// Saves every non-empty identifier on all three tabs, not just the one used to log in. An
        /// empty box leaves its earlier stored value unchanged, and storage errors are ignored.
        /// </summary>
        void RememberInput()
        {
            try
            {
                if (_aId.Text.Trim().Length > 0) LocalStore.Set(LastAccountKey, _aId.Text.Trim());
                if (_eEmail.Text.Trim().Length > 0) LocalStore.Set(LastEmailKey, _eEmail.Text.Trim());
                if (_mMobile.Text.Trim().Length > 0) LocalStore.Set(LastMobileKey, _mMobile.Text.Trim());
            }
            catch { }
        }
    }
}
