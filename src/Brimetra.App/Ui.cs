using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Brimetra.Core;

namespace Brimetra.App
{
    /// <summary>常用控件与界面小工具。</summary>
    public static class Ui
    {
        /// <summary>主窗口（AppShell）；弹窗、Toast 与 Post 以它为宿主。</summary>
        public static Form Main { get; set; }

        /// <summary>
        /// The fixed size and 12 px bottom margin are starting values; callers resize cards as
        /// needed.
        /// </summary>
        public static CardPanel Card() => new CardPanel { Size = new Size(600, 100), Margin = new Padding(0, 0, 0, 12) };

        public static Button PrimaryButton(string text, EventHandler onClick, int width)
        {
            var b = Btn(text, onClick, width);
            b.BackColor = Theme.Primary;
            b.ForeColor = Color.White;
            // Primary buttons have no border. Ghost buttons keep the flat border in the primary
            // colour.
            b.FlatAppearance.BorderSize = 0;
            return b;
        }

        public static Button GhostButton(string text, EventHandler onClick, int width)
        {
            var b = Btn(text, onClick, width);
            b.BackColor = Color.White;
            b.ForeColor = Theme.Primary;
            b.FlatAppearance.BorderColor = Theme.Primary;
            return b;
        }

        private static Button Btn(string text, EventHandler onClick, int width)
        {
            var b = new Button { Text = text, Width = width, Height = 34, Font = Theme.FBody, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            // A null handler is allowed, giving a button with no click action.
            if (onClick != null) b.Click += onClick;
            return b;
        }

        /// <summary>输入框：text 是占位提示，框空时灰字显示（Mono 不认 EM_SETCUEBANNER，用框内的 Label 画）。</summary>
        public static TextBox Input(string text, bool password = false, int width = 240)
        {
            var tb = new TextBox { UseSystemPasswordChar = password, Width = width, Font = Theme.FBody };
            // Without placeholder text, no hint label is created.
            if (string.IsNullOrEmpty(text)) return tb;
            // The hint is a label inside the box at (3,1) with the box's background colour.
            // Clicking it forwards focus to the box, because the label takes the click.
            var hint = new Label { Text = text, Font = Theme.FBody, ForeColor = Theme.SubText, BackColor = tb.BackColor, AutoSize = true, Location = new Point(3, 1), Cursor = Cursors.IBeam };
            hint.Click += (s, e) => tb.Focus();
            // The hint shows only while the box is empty. Setting Text in code also raises
            // TextChanged, so it hides then too.
            tb.TextChanged += (s, e) => hint.Visible = tb.TextLength == 0;
            tb.Controls.Add(hint);
            return tb;
        }

        public static Label Text(string text, Font font, Color color) =>
            new Label { Text = text, Font = font, ForeColor = color, AutoSize = true, BackColor = Color.Transparent };

        /// <summary>轻提示：主窗口底部浮出，2.5 秒后自动消失。</summary>
        public static void Toast(string msg)
        {
            Post(() =>
            {
                // The owner is used only for positioning. Without one, the toast is placed on the
                // primary screen's working area.
                var owner = Main != null && !Main.IsDisposed ? Main : Form.ActiveForm;
                var f = new Form
                {
                    Text = msg, FormBorderStyle = FormBorderStyle.None, ShowInTaskbar = false, TopMost = true,
                    StartPosition = FormStartPosition.Manual, BackColor = Color.FromArgb(50, 50, 50), Opacity = 0.92
                };
                var lbl = new Label { Text = msg, Font = Theme.FBody, ForeColor = Color.White, AutoSize = true, Padding = new Padding(16, 10, 16, 10) };
                f.Controls.Add(lbl);
                f.Size = lbl.PreferredSize;
                var area = owner != null ? owner.Bounds : Screen.PrimaryScreen.WorkingArea;
                // The toast is centred horizontally with its bottom 60 px above the owner's bottom
                // edge.
                f.Location = new Point(area.Left + (area.Width - f.Width) / 2, area.Bottom - f.Height - 60);
                // A WinForms Timer ticks on the UI thread. Disposing it in its own first tick
                // makes it fire only once.
                var timer = new Timer { Interval = 2500 };
                timer.Tick += (s, e) => { timer.Dispose(); f.Close(); };
                f.Show();
                timer.Start();
            });
        }

        public static bool Confirm(string msg, string title) =>
            MessageBox.Show(Main != null && !Main.IsDisposed ? Main : null, msg, title, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK;

        /// <summary>切回界面线程执行（无窗口时直接执行）。</summary>
        public static void Post(Action action)
        {
            // The host must already have a handle, because BeginInvoke on a control without one
            // throws InvalidOperationException.
            var host = Main != null && Main.IsHandleCreated && !Main.IsDisposed ? Main
                : Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.IsHandleCreated && !f.IsDisposed);
            // With no usable form, the action runs synchronously on the caller's thread.
            if (host == null) action();
            else host.BeginInvoke(action);
        }

        /// <summary>清空容器并释放移出的子控件（Controls.Clear 只移出，窗口句柄还在）；keep 只移出、留作复用。</summary>
        public static void Clear(Control host, Control keep = null)
        {
            // The list is copied first because removing controls while enumerating the live
            // collection would break the loop.
            foreach (var c in host.Controls.Cast<Control>().ToList())
            {
                host.Controls.Remove(c);
                if (c != keep) c.Dispose();
            }
        }

        /// <summary>异步下载图片放进 PictureBox。</summary>
        public static async void LoadImage(PictureBox pb, string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            try
            {
                var bytes = await Http.Media.GetByteArrayAsync(url);
                // The PictureBox may have been disposed while the download ran.
                if (pb.IsDisposed) return;
                using (var ms = new System.IO.MemoryStream(bytes))
                using (var img = Image.FromStream(ms))
                    pb.Image = new Bitmap(img);
            }
            catch (Exception e) { Log.Warn("图片加载失败 " + url + "：" + e.Message); }
        }
    }
}
