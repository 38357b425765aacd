/*
 * Builds a customer-service page from two stacked cards: a clickable contact card that opens the
 * platform support chat, and an author card with rows whose values copy to the clipboard when
 * clicked. LoadAsync and every viewport resize both call BuildCards, which clears the body and
 * lays everything out again from the current width. Clicking the contact card stores a chat
 * session on MessageView and then navigates to the message view. A nested panel paints the round
 * avatar.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Brimetra.Core;

namespace Brimetra.App
{
    /// <summary>客服中心：直接点「客服」跳转到平台客服聊天。</summary>
    public class CustomerServiceView : ViewBase
    {
        public override System.Threading.Tasks.Task LoadAsync()
        {
            InitPage("客服中心", "在线咨询，为您解答疑问");
            BuildCards();
            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Card widths and the right-aligned arrow and value columns depend on the body width, so
        /// the cards are rebuilt on resize rather than stretched.
        /// </summary>
        protected override void OnViewportResized()
        {
            // A resize can arrive after the body is gone, and the rebuild would otherwise add
            // controls to a disposed container.
            if (Body == null || Body.IsDisposed) return;
            BuildCards();
        }

        private void BuildCards()
        {
            // ClearBody is called before anything is added, so each rebuild starts from the body's
            // cleared state.
            ClearBody();
            // Card width is the body width minus the scrollbar width, with 560 as the minimum. For
            // example, with a scrollbar width of 17, a 900-wide body gives 883, while a 500-wide
            // body gives 483, which is raised to 560.
            int bw = Math.Max(560, (Body != null ? Body.Width : ClientSize.Width - 48) - SystemInformation.VerticalScrollBarWidth);

            CardPanel contact = Ui.Card();
            contact.Size = new Size(bw, 76);
            contact.Location = new Point(0, 8);
            contact.Cursor = Cursors.Hand;
            CsAvatar av = new CsAvatar { Size = new Size(44, 44), Location = new Point(16, 16) };
            contact.Controls.Add(av);
            contact.Controls.Add(new Label {
                Text = "平台客服", Font = Theme.FBold, ForeColor = Theme.Text,
                AutoSize = true, Location = new Point(72, 16), BackColor = Color.Transparent
            });
            contact.Controls.Add(new Label {
                Text = "在线咨询，为您解答疑问", Font = Theme.FSmall, ForeColor = Theme.SubText,
                AutoSize = true, Location = new Point(72, 42), BackColor = Color.Transparent
            });
            contact.Controls.Add(new Label {
                Text = "›", Font = Theme.FSubTitle, ForeColor = Color.FromArgb(200, 200, 200),
                AutoSize = true, Location = new Point(bw - 30, 24), BackColor = Color.Transparent
            });
            EventHandler enter = (s, e) => ContactCs();
            contact.Click += enter;
            // Child controls receive their own clicks, so the handler is also attached to the
            // avatar and every label. This loop must run after all the children are added.
            foreach (Control c in contact.Controls) c.Click += enter;

            CardPanel auth = Ui.Card();
            auth.Size = new Size(bw, 190);
            auth.Location = new Point(0, contact.Bottom + 16);
            auth.Controls.Add(new Label {
                Text = "👤 联系作者", Font = Theme.FSubTitle, ForeColor = Theme.Text,
                AutoSize = true, Location = new Point(20, 18), BackColor = Color.Transparent
            });
            auth.Controls.Add(new Label {
                Text = "如遇问题也可直接联系作者", Font = Theme.FSmall, ForeColor = Theme.SubText,
                AutoSize = true, Location = new Point(20, 48), BackColor = Color.Transparent
            });
            // Each AddCopyRow moves ay down by 32, so the three rows sit at 82, 114 and 146,
            // inside the 190-high card.
            int ay = 82;
            AddCopyRow(auth, "💬", "微信", "demo_wechat", bw, ref ay);
            AddCopyRow(auth, "📱", "手机", "13800000000", bw, ref ay);
            AddCopyRow(auth, "📧", "邮箱", "support@contact.example", bw, ref ay);

            Body.Controls.Add(contact);
            Body.Controls.Add(auth);
        }

        private static void AddCopyRow(Control card, string icon, string label, string value, int cardW, ref int y)
        {
            Label li = new Label { Text = icon, Font = Theme.FSmall, AutoSize = true, Location = new Point(22, y + 2), BackColor = Color.Transparent };
            Label ll = new Label { Text = label, Font = Theme.FBody, ForeColor = Theme.SubText, AutoSize = true, Location = new Point(52, y), BackColor = Color.Transparent };
            // The 220-wide value box starts at cardW - 244, so its right-aligned text ends 24
            // pixels from the card edge.
            Label lv = new Label { Text = value, Font = Theme.FBody, ForeColor = Theme.Text, AutoSize = false, Width = 220, Height = 22, Location = new Point(cardW - 244, y), TextAlign = ContentAlignment.MiddleRight, BackColor = Color.Transparent, Cursor = Cursors.Hand };
            // Clipboard.SetText can throw, for example when another process holds the clipboard.
            // In that case a failure toast is shown instead.
            EventHandler copy = (s, e) => { try { Clipboard.SetText(value); Ui.Toast("已复制"); } catch { Ui.Toast("复制失败"); } };
            lv.Click += copy;
            card.Controls.Add(li);
            card.Controls.Add(ll);
            card.Controls.Add(lv);
            y += 32;
        }

        /// <summary>联系客服：直接进入平台客服聊天。</summary>
        private void ContactCs()
        {
            // PendingSelect is assigned before Navigate, so the session is already in place when
            // the message view opens.
            MessageView.PendingSelect = MessageStore.Instance.EnsureSession("cs", 0, "平台客服", "", "平台客服");
            AppShell.Navigate("message");
        }

        /// <summary>橙色圆形客服头像（人像徽标）。</summary>
        private class CsAvatar : Panel
        {
            public CsAvatar()
            {
                // UserPaint together with SupportsTransparentBackColor lets the Transparent
                // background take effect. Double buffering avoids flicker while the avatar
                // repaints.
                SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Color.Transparent;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // An alpha of 26 out of 255, about 10%, gives a faint tint of the orange used for
                // the glyph. Math.Max keeps the ellipse size from going negative on a zero-sized
                // panel.
                using (SolidBrush bg = new SolidBrush(Color.FromArgb(26, 255, 107, 53)))
                    g.FillEllipse(bg, 0, 0, Math.Max(0, Width - 1), Math.Max(0, Height - 1));
                using (Font f = new Font("Segoe UI Emoji", 18f))
                using (SolidBrush br = new SolidBrush(Color.FromArgb(255, 107, 53)))
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString("🧑\u200D💼", f, br, new RectangleF(0, 0, Width, Height), sf);
            }
        }
    }
}
