/*
 * A modal registration dialog that lets the user register by username, email or mobile. Changing
 * the mode relabels the account field and shows the code row and send button only for email and
 * mobile. DoRegister checks the fields in a fixed order, stopping at the first failure, and then
 * builds the payload with AuthStore.BuildRegisterData. It sends that with CreateUser and, on reply
 * code 0, shows a toast and closes with DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Threading.Tasks;
using Brimetra.Core;

namespace Brimetra.App
{
    public class RegisterForm : Form
    {
        ComboBox _mode;
        TextBox _account, _code, _pwd, _nick;
        ComboBox _sex;
        DateTimePicker _birthday;
        Button _sendBtn;
        Label _err;
        Label _accountLabel, _codeLabel;

        public RegisterForm()
        {
            Text = "注册账号"; Icon = AppShell.AppIcon;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            Size = new Size(420, 520); BackColor = Color.White; Font = Theme.FBody;

            var title = new Label { Text = "注册新账号", Font = new Font("Microsoft YaHei UI", 16, FontStyle.Bold), ForeColor = Theme.PrimaryDark, AutoSize = true, Location = new Point(34, 24) };
            Controls.Add(title);

            Controls.Add(Lbl("注册方式", 24, 72));
            _mode = new ComboBox { Font = Theme.FBody, Location = new Point(110, 68), Width = 240, DropDownStyle = ComboBoxStyle.DropDownList };
            _mode.Items.AddRange(new object[] { "用户名", "邮箱", "手机号" });
            _mode.SelectedIndex = 0;
            // The handler is attached after SelectedIndex is set, so it does not fire during
            // construction. The call at the end of the constructor sets the first state instead.
            _mode.SelectedIndexChanged += (s, e) => UpdateSendVisible();
            Controls.Add(_mode);

            // This starting text is replaced by UpdateSendVisible, which sets "账号" for the default
            // username mode.
            _accountLabel = Lbl("手机号", 24, 116);
            Controls.Add(_accountLabel);
            _account = Ui.Input("", false, 240); _account.Location = new Point(110, 112); Controls.Add(_account);

            _codeLabel = Lbl("验证码", 24, 160);
            Controls.Add(_codeLabel);
            _code = Ui.Input("", false, 150); _code.Location = new Point(110, 156); Controls.Add(_code);
            _sendBtn = Ui.GhostButton("发送验证码", async (s, e) =>
            {
                var acc = _account.Text.Trim();
                if (acc.Length == 0) { Err("请输入账号"); return; }
                // Index 2 sends to a mobile number and any other index sends to an email. The
                // button is only visible for indexes 1 and 2.
                var r = _mode.SelectedIndex == 2 ? await AuthStore.SendMobileCode(acc) : await AuthStore.SendEmailCode(acc);
                Ui.Toast(Jx.Int(r, "code") == 0 ? "验证码已发送" : Jx.Str(r, "msg", "发送失败"));
            }, 100);
            _sendBtn.Location = new Point(266, 154);
            Controls.Add(_sendBtn);

            Controls.Add(Lbl("密码", 24, 204));
            _pwd = Ui.Input("", true, 240); _pwd.Location = new Point(110, 200); Controls.Add(_pwd);

            Controls.Add(Lbl("昵称", 24, 248));
            _nick = Ui.Input("", false, 240); _nick.Location = new Point(110, 244); Controls.Add(_nick);

            Controls.Add(Lbl("性别", 24, 292));
            _sex = new ComboBox { Font = Theme.FBody, Location = new Point(110, 288), Width = 240, DropDownStyle = ComboBoxStyle.DropDownList };
            _sex.Items.AddRange(new object[] { "保密", "男", "女" }); _sex.SelectedIndex = 0;
            Controls.Add(_sex);

            Controls.Add(Lbl("生日", 24, 336));
            _birthday = new DateTimePicker { Format = DateTimePickerFormat.Short, Font = Theme.FBody, Location = new Point(110, 332), Width = 240 };
            Controls.Add(_birthday);

            _err = new Label { Text = "", Font = Theme.FSmall, ForeColor = Theme.Danger, AutoSize = false, Width = 340, Height = 20, Location = new Point(36, 378) };
            Controls.Add(_err);
            var btn = Ui.PrimaryButton("注册", async (s, e) => await DoRegister(), 240);
            btn.Location = new Point(110, 406);
            Controls.Add(btn);

            // The labels and the send button exist only from here on, so this is the first point
            // where the initial mode can be applied.
            UpdateSendVisible();
        }

        void UpdateSendVisible()
        {
            var i = _mode.SelectedIndex;
            _accountLabel.Text = i == 1 ? "邮箱" : (i == 0 ? "账号" : "手机号");
            bool verify = i != 0;
            _codeLabel.Visible = verify; _code.Visible = verify; _sendBtn.Visible = verify;
            // Switching to username mode empties the hidden code box, so the code sent with the
            // payload is empty.
            _code.Enabled = verify; if (!verify) _code.Text = "";
        }

        static Label Lbl(string t, int x, int y) => new Label { Text = t, Font = Theme.FBody, ForeColor = Theme.Text, AutoSize = true, Location = new Point(x, y) };
        void Err(string msg) => _err.Text = msg;

        async Task DoRegister()
        {
            Err("");
            // The combo's item order maps to the mode strings: 0 username, 1 email, 2 mobile.
            var mode = _mode.SelectedIndex == 0 ? "username" : (_mode.SelectedIndex == 1 ? "email" : "mobile");
            var account = _account.Text.Trim();
            var pwd = _pwd.Text; var nick = _nick.Text.Trim(); var code = _code.Text.Trim();
            if (account.Length == 0) { Err("请输入账号"); return; }
            if (mode == "mobile" && account.Length != 11) { Err("请输入 11 位手机号"); return; }
            // The length counts the untrimmed password, so " abc  " has 6 characters and passes.
            if (pwd.Length < 6) { Err("密码至少 6 位"); return; }
            if (nick.Length == 0) { Err("请输入昵称"); return; }
            if (mode != "username" && code.Length == 0) { Err("请输入验证码"); return; }

            // Sex is sent as the list index: 0 保密, 1 男, 2 女. The birthday keeps only its date, so
            // 5 March 2000 becomes "2000-03-05 0:00:00".
            var data = AuthStore.BuildRegisterData(mode, account, pwd, nick, _sex.SelectedIndex, _birthday.Value.ToString("yyyy-MM-dd") + " 0:00:00", code);
            var resp = await AuthStore.CreateUser(data);
            // A reply code of 0 means success; otherwise the server's "msg" is shown, or the
            // generic failure text.
            if (Jx.Int(resp, "code") == 0) { Ui.Toast("注册成功，请登录"); DialogResult = DialogResult.OK; Close(); }
            else Err(Jx.Str(resp, "msg", "注册失败"));
        }
    }
}
