/*
 * GUI tests for LoginForm and RegisterForm covering the account and mobile-code tabs, their error
 * messages, remembered input and logging in after registering. The mobile code is not returned by
 * any call; SendCode redirects console output while the code is sent and pulls the six digits out
 * of it. Login results are checked through the static AuthStore and ApiClient state, not through
 * the form.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Brimetra.App;
using Brimetra.Core;
using Xunit;

namespace Brimetra.Tests
{
    [Collection("stub")]
    public class LoginTests
    {
        /// <summary>
        /// The fixture is requested only so the stub is running; login state lives in static
        /// stores, so no field is kept.
        /// </summary>
        public LoginTests(StubFixture stub) { }

        // 替身把验证码打印到控制台：截下来
        private static string SendCode(Action send)
        {
            // Console.Out is swapped for a StringWriter and restored in finally, so output goes
            // back to the console even if sending throws.
            var old = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            try { send(); } finally { Console.SetOut(old); }
            // The first six-digit run after the arrow is returned; if nothing matches, the group
            // value is an empty string.
            return Regex.Match(sw.ToString(), @"→ (\d{6})").Groups[1].Value;
        }

        [Fact]
        public void AccountAndMobileLoginWithFormMessages() => Gui.Run(() =>
        {
            using (var f = new LoginForm())
            {
                f.Show();
                var err = Gui.Field<Label>(f, "_err");
                var page = Gui.Field<TabControl>(f, "_tabs").TabPages[0];
                Gui.Button(page, "登录").PerformClick();
                Assert.Equal("请填写账号和密码", err.Text);

                // Tab index 2 is the mobile-code page; each page has its own login button, so the
                // button is looked up within that page.
                Gui.Field<TabControl>(f, "_tabs").SelectedIndex = 2;
                Gui.Field<TextBox>(f, "_mMobile").Text = "13800000003";
                Gui.Field<TextBox>(f, "_mCode").Text = "000000";
                Gui.Button(Gui.Field<TabControl>(f, "_tabs").TabPages[2], "登录").PerformClick();
                Gui.Pump(() => err.Text == "验证码错误");

                var code = SendCode(() => AuthStore.SendMobileCode("13800000003").Wait());
                Gui.Field<TextBox>(f, "_mCode").Text = code;
                Gui.Button(Gui.Field<TabControl>(f, "_tabs").TabPages[2], "登录").PerformClick();
                Gui.Pump(() => f.DialogResult == DialogResult.OK);
                Assert.Equal("旅人小王", AuthStore.NickName);
            }

            using (var f = new LoginForm())
            {
                f.Show();
                Assert.Equal("13800000003", Gui.Field<TextBox>(f, "_mMobile").Text);   // 记住上次输入
                Gui.Field<TextBox>(f, "_aId").Text = "demo";
                Gui.Field<TextBox>(f, "_aPwd").Text = "123456";
                Gui.Button(Gui.Field<TabControl>(f, "_tabs").TabPages[0], "登录").PerformClick();
                Gui.Pump(() => f.DialogResult == DialogResult.OK);
                Assert.Equal(1001, AuthStore.Uid);
                Assert.NotEqual("", ApiClient.BizToken);
            }
        });

        [Fact]
        public void RegisterThenLoginWithNewAccount() => Gui.Run(() =>
        {
            using (var f = new RegisterForm())
            {
                f.Show();
                Gui.Field<TextBox>(f, "_account").Text = "newbie";
                Gui.Field<TextBox>(f, "_pwd").Text = "abc";
                Gui.Field<TextBox>(f, "_nick").Text = "新人";
                Gui.Button(f, "注册").PerformClick();
                Assert.Equal("密码至少 6 位", Gui.Field<Label>(f, "_err").Text);
                // The first attempt with "abc" fails the length check, so no account exists yet
                // when this second attempt registers it.
                Gui.Field<TextBox>(f, "_pwd").Text = "abcdef ";   // 密码按原样保存，含尾部空格
                Gui.Button(f, "注册").PerformClick();
                Gui.Pump(() => f.DialogResult == DialogResult.OK);
            }
            using (var f = new LoginForm())
            {
                f.Show();
                Gui.Field<TextBox>(f, "_aId").Text = "newbie";
                // Logging in succeeds only if the password, trailing space included, matches what
                // registration stored.
                Gui.Field<TextBox>(f, "_aPwd").Text = "abcdef ";
                Gui.Button(Gui.Field<TabControl>(f, "_tabs").TabPages[0], "登录").PerformClick();
                Gui.Pump(() => f.DialogResult == DialogResult.OK);
            }
            Assert.Equal("新人", AuthStore.NickName);
        });
    }
}
