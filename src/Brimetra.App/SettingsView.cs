/*
 * Builds a settings page as one card of absolutely positioned labels, check boxes and buttons.
 * Their handlers call shared static services for live messages, voice prompts, local storage,
 * updates, navigation and logout, and one button opens a modal about dialog. The card's width
 * follows the page body on every resize, and one guarded relayout handler then moves the logout
 * button and grows the card to fit its lowest control. The same namespace holds a self-contained
 * QR encoder. It turns text into UTF-8 bytes, picks the smallest version from 1 to 15 that fits,
 * adds Reed-Solomon error correction, lays out the module matrix with mask 0 and draws it into a
 * bitmap.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Brimetra.Core;

namespace Brimetra.App
{
    /// <summary>设置页：运行环境、更新、缓存、关于、退出登录。</summary>
    public class SettingsView : ViewBase
    {
        /// <summary>
        /// Runs synchronously despite the Task signature: it builds every control, runs one
        /// relayout, adds the card to the body and returns a completed task.
        /// </summary>
        public override Task LoadAsync()
        {
            var body = InitPage("设置", "\u73AF\u5883\u3001\u901A\u77E5\u4E0E\u7F13\u5B58");
            var card = Ui.Card();

            // Computes the card width as the body width minus a vertical scrollbar, less the
            // body's horizontal padding and never under 640. While the page is not yet sized it
            // falls back to Body, then to 640. Example: body 900 wide, scrollbar 17 and padding 40
            // give 843; a body 500 wide gives 640.
            int CardInnerWidth()
            {
                int w = body.Width - SystemInformation.VerticalScrollBarWidth;
                if (w <= 0 && Body != null) w = Body.Width - SystemInformation.VerticalScrollBarWidth;
                if (w <= 0) w = 640;
                return Math.Max(640, w - body.Padding.Horizontal);
            }

            card.Width = CardInnerWidth();
            card.Location = new Point(0, 10);
            card.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            body.Resize += (_, __) => card.Width = CardInnerWidth();

            card.Controls.Add(new Label { Text = "运行环境", Font = Theme.FBold, ForeColor = Theme.Text, AutoSize = true, Location = new Point(24, 20), BackColor = Color.Transparent });
            card.Controls.Add(new Label { Text = "生产环境（api/img.service.example）", Font = Theme.FBody, ForeColor = Theme.SubText, AutoSize = true, Location = new Point(26, 56), BackColor = Color.Transparent });
            card.Controls.Add(new Label { Text = "正式版不可切换环境", Font = Theme.FSmall, ForeColor = Theme.SubText, AutoSize = true, Location = new Point(26, 82), BackColor = Color.Transparent });
            card.Controls.Add(new Label { Text = "实时消息通知", Font = Theme.FBold, ForeColor = Theme.Text, AutoSize = true, Location = new Point(24, 112), BackColor = Color.Transparent });

            // 实时消息开关
            var chkNotify = new CheckBox
            {
                Text = "\u5F00\u542F\u5B9E\u65F6\u6D88\u606F\uFF08SSE \u957F\u8FDE\u63A5\uFF09", Font = Theme.FBody, ForeColor = Theme.Text,
                AutoSize = true, Location = new Point(26, 140), Checked = SseClient.Enabled, BackColor = Color.Transparent
            };
            // Stores the preference first, then starts or stops the connection to match, so the
            // toggle takes effect at once; the toast text is picked by the new state.
            chkNotify.CheckedChanged += (_, __) =>
            {
                SseClient.SetEnabled(chkNotify.Checked, true);
                if (chkNotify.Checked) SseClient.Start(); else SseClient.Stop();
                Ui.Toast(chkNotify.Checked ? "\u5DF2\u5F00\u542F\u5B9E\u65F6\u6D88\u606F" : "\u5DF2\u5173\u95ED\u5B9E\u65F6\u6D88\u606F");
            };
            card.Controls.Add(chkNotify);

            // 语音播报开关
            var chkVoice = new CheckBox
            {
                Text = "\u65B0\u6D88\u606F\u63D0\u793A\uFF08\u4F1A\u8BDD\u9875\u77ED\u97F3\uFF0C\u5176\u5B83\u8BED\u97F3\u64AD\u62A5\uFF09", Font = Theme.FBody, ForeColor = Theme.Text,
                AutoSize = true, Location = new Point(26, 164), Checked = Notifier.Enabled, BackColor = Color.Transparent
            };
            // Only the preference changes here; nothing is started or stopped.
            chkVoice.CheckedChanged += (_, __) =>
            {
                Notifier.SetEnabled(chkVoice.Checked);
                Ui.Toast(chkVoice.Checked ? "\u5DF2\u5F00\u542F\u8BED\u97F3\u63D0\u793A" : "\u5DF2\u5173\u95ED\u8BED\u97F3\u63D0\u793A");
            };
            card.Controls.Add(chkVoice);

            card.Controls.Add(new Label { Text = "缓存与数据", Font = Theme.FBold, ForeColor = Theme.Text, AutoSize = true, Location = new Point(24, 196), BackColor = Color.Transparent });
            var btnCache = Ui.GhostButton("清理配置缓存", (_, __) =>
            {
                // Removes exactly these four stored keys, so later reads find none of them; other
                // LocalStore entries stay.
                LocalStore.Remove("remoteConfig"); LocalStore.Remove("appToken"); LocalStore.Remove("remoteConfig.lm"); LocalStore.Remove("remoteConfig.sig");
                Ui.Toast("\u5DF2\u6E05\u7406\u914D\u7F6E\u7F13\u5B58");
            }, 130);
            // The four buttons are 130 wide and sit 144 apart at x 26, 170, 314 and 458, all on
            // the row at y 222.
            btnCache.Location = new Point(26, 222);
            // 打开数据目录
            var btnDataDir = Ui.GhostButton("打开数据目录", (_, __) =>
            {
                // Creates the directory first so explorer opens an existing folder. Any failure,
                // including one from Process.Start, becomes a toast with the exception message
                // instead of escaping the click handler.
                try { Directory.CreateDirectory(Log.Dir); Process.Start("explorer.exe", Log.Dir); }
                catch (Exception ex) { Ui.Toast("\u6253\u5F00\u5931\u8D25\uFF1A" + ex.Message); }
            }, 130);
            btnDataDir.Location = new Point(170, 222);
            // 移动端二维码：打开专用面板
            var btnQr = Ui.GhostButton("移动端二维码", (_, __) => AppShell.Navigate("mobile"), 130);
            btnQr.Location = new Point(314, 222);
            // Declared before assignment so the async handler can refer to its own button.
            Button checkUpdate = null;
            checkUpdate = Ui.GhostButton("检查更新", async (_, __) =>
            {
                // Disabled while the check runs so repeated clicks cannot start overlapping
                // checks; the finally block re-enables it on every outcome, exceptions included.
                checkUpdate.Enabled = false;
                try
                {
                    var r = await Updater.CheckAsync(true);
                    // Reads the result in a fixed order: an error text wins, then no update, then
                    // an already downloaded update, and only otherwise the plain found message
                    // with its version.
                    if (!string.IsNullOrEmpty(r.Error)) Ui.Toast("\u68C0\u67E5\u66F4\u65B0\u5931\u8D25\uFF1A" + r.Error);
                    else if (!r.HasUpdate) Ui.Toast("\u5DF2\u662F\u6700\u65B0\u7248\u672C v" + Updater.CurrentVersionText);
                    else if (r.Downloaded) Ui.Toast("\u65B0\u7248\u672C v" + r.Version + " \u5DF2\u4E0B\u8F7D\uFF0C\u9000\u51FA\u540E\u81EA\u52A8\u66F4\u65B0");
                    else Ui.Toast("\u53D1\u73B0\u65B0\u7248\u672C v" + r.Version);
                }
                catch (Exception ex) { Ui.Toast("\u68C0\u67E5\u66F4\u65B0\u5931\u8D25\uFF1A" + ex.Message); }
                finally { checkUpdate.Enabled = true; }
            }, 130);
            checkUpdate.Location = new Point(458, 222);
            card.Controls.Add(btnCache);
            card.Controls.Add(btnDataDir);
            card.Controls.Add(btnQr);
            card.Controls.Add(checkUpdate);

            card.Controls.Add(new Label { Text = "\u5173\u4E8E", Font = Theme.FBold, ForeColor = Theme.Text, AutoSize = true, Location = new Point(24, 258), BackColor = Color.Transparent });
            var btnAbout = Ui.GhostButton("关于平台", (_, __) => ShowAbout(), 110);
            btnAbout.Location = new Point(26, 282);
            card.Controls.Add(btnAbout);
            // MaximumSize of width 360 and height 0 makes the AutoSize label wrap a long data
            // directory path onto more lines instead of growing wider.
            var about = new Label
            {
                Text = "\u4E03\u5BB6\u5761\u5DE5\u4F5C\u53F0\u3000v" + Updater.CurrentVersionText + "\n\u6570\u636E\u76EE\u5F55\uFF1A" + Log.Dir,
                Font = Theme.FSmall, ForeColor = Theme.SubText, AutoSize = true,
                MaximumSize = new Size(360, 0),
                Location = new Point(26, 322), BackColor = Color.Transparent
            };
            card.Controls.Add(about);
            // 退出登录按钮（红色）位于右下角，跟随布局
            var logout = Ui.PrimaryButton("退出登录", (_, __) => AppShell.Logout(), 120);
            logout.BackColor = Theme.Danger;
            logout.FlatAppearance.MouseOverBackColor = Color.FromArgb(180, 50, 46);
            // Without turning visual styles off, the custom BackColor would not be drawn.
            logout.UseVisualStyleBackColor = false;
            card.Controls.Add(logout);
            // Puts the button on top of the z-order so any sibling it overlaps draws beneath it.
            logout.BringToFront();

            // 卡片高度 = 所有控件最下沿 + 底部内边距
            bool relayingOut = false;
            // Guarded by relayingOut because setting card.Height raises Resize and Layout on the
            // card, which call back here. The flag turns that nested call into a no-op, and
            // finally clears it even if a step throws.
            EventHandler relayout = delegate
            {
                if (relayingOut) return;
                relayingOut = true;
                try
                {
                    // Places the logout button 156 pixels left of the card's right edge and 8
                    // below the about label, so it moves right as the card widens and down when
                    // the about text wraps.
                    logout.Location = new Point(card.Width - 156, about.Bottom + 8);
                    int bottom = 0;
                    // Takes the height from the lowest control, the just-moved logout button
                    // included, plus 16. Example: an about label ending at 360 puts logout at 368;
                    // a 36-tall button would end at 404, giving a card 420 high.
                    foreach (Control c in card.Controls) bottom = Math.Max(bottom, c.Bottom);
                    int desired = bottom + 16;
                    // Sets the height only when it differs, so no needless Resize is raised.
                    if (card.Height != desired) card.Height = desired;
                }
                finally { relayingOut = false; }
            };
            card.Resize += relayout;
            card.Layout += (s, e) => relayout(s, e);
            // body 宽度每次外层布局时重算，避免侧栏折叠 / 主窗口最大化时闭包中的宽度已过期
            body.Resize += (_, __) =>
            {
                card.Width = CardInnerWidth();
                relayout(card, EventArgs.Empty);
            };
            // This first explicit run places logout and sizes the card before the card joins the
            // body.
            relayout(card, EventArgs.Empty);
            body.Controls.Add(card);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Builds a fixed-size modal dialog whose height follows the measured text. It shows the
        /// dialog over the owning form, or Ui.Main when the view has no form, and the using block
        /// disposes it after it closes.
        /// </summary>
        void ShowAbout()
        {
            using (var dlg = new Form
            {
                Text = "关于平台", Font = Theme.FBody, BackColor = Theme.Bg,
                FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false
            })
            {
                var titleSize = TextRenderer.MeasureText("normevia", Theme.FTitle);
                var lblTitle = new Label
                {
                    Text = "normevia", Font = Theme.FTitle, ForeColor = Theme.Text, AutoSize = true,
                    Location = new Point(24, 20), BackColor = Color.Transparent
                };
                // 388 is the 436 content edge minus 24-pixel margins on each side; the button's
                // right edge also sits at 436, and the client width of 460 leaves 24 on the right.
                const int contentWidth = 436 - 24 * 2;
                var body = "乡居度假是平台品牌，覆盖 Web 主站、安卓 APP、微信小程序与本工作台；七家坡爱心驿站是公益信任名，永不更名。平台由独立开发者自研自维护，公益核心服务永久免费，商务合作见官网。";
                // Measures with WordBreak at that width and unbounded height, so the fixed-size
                // label gets exactly the wrapped text height.
                var bodyH = TextRenderer.MeasureText(body, Theme.FBody, new Size(contentWidth, int.MaxValue), TextFormatFlags.WordBreak).Height;
                // Sits 10 pixels below the measured title, whose top is at 20.
                var lblBody = new Label
                {
                    Text = body, Font = Theme.FBody, ForeColor = Theme.SubText, AutoSize = false,
                    Size = new Size(contentWidth, bodyH),
                    Location = new Point(24, 20 + titleSize.Height + 10), BackColor = Color.Transparent
                };
                var btn = Ui.PrimaryButton("知道了", (_, __) => dlg.Close(), 100);
                // Right-aligned at 436 and 18 pixels below the text.
                btn.Location = new Point(436 - btn.Width, lblBody.Bottom + 18);
                // Lets Enter close the dialog.
                dlg.AcceptButton = btn;
                dlg.Controls.Add(lblTitle);
                dlg.Controls.Add(lblBody);
                dlg.Controls.Add(btn);
                // Ends the client area 24 pixels below the button.
                dlg.ClientSize = new Size(460, btn.Bottom + 24);
                dlg.ShowDialog(FindForm() ?? Ui.Main);
            }
        }
    }

    /// <summary>内置二维码生成：字节模式、版本 1-15、纠错等级 L、掩码 0。依据 ISO/IEC 18004 编码模型。</summary>
    internal static class QrCode
    {
        /// <summary>
        /// Per-version tables indexed 1 to 15, with slot 0 unused: ecc codewords per block, block
        /// count and total codewords. Data capacity is the total minus ecc times blocks.
        /// </summary>
        static readonly int[] EccPerBlock = { 0, 7, 10, 15, 20, 26, 18, 20, 24, 30, 18, 20, 24, 26, 30, 22 }; // EC level L
        static readonly int[] NumBlocks = { 0, 1, 1, 1, 1, 1, 2, 2, 2, 2, 4, 4, 4, 4, 4, 6 };
        static readonly int[] RawCodewords = { 0, 26, 44, 70, 100, 134, 172, 196, 242, 292, 346, 404, 466, 532, 581, 655 };
        /// <summary>
        /// Alignment-pattern center coordinates per version, used on both axes; versions 0 and 1
        /// have none.
        /// </summary>
        static readonly int[][] AlignPos =
        {
            new int[0], new int[0], new[] { 6, 18 }, new[] { 6, 22 }, new[] { 6, 26 }, new[] { 6, 30 }, new[] { 6, 34 },
            new[] { 6, 22, 38 }, new[] { 6, 24, 42 }, new[] { 6, 26, 46 }, new[] { 6, 28, 50 }, new[] { 6, 30, 54 },
            new[] { 6, 32, 58 }, new[] { 6, 34, 62 }, new[] { 6, 26, 46, 66 }, new[] { 6, 26, 48, 70 }
        };

        /// <summary>
        /// Throws ArgumentException when the bytes exceed version 15. Null or empty text encodes
        /// zero bytes and yields version 1.
        /// </summary>
        public static Bitmap Generate(string text, int modulePixels = 4, int quietZone = 2)
        {
            byte[] data = string.IsNullOrEmpty(text) ? new byte[0] : Encoding.UTF8.GetBytes(text);
            int ver = 1;
            while (ver <= 15)
            {
                // Example for 20 bytes: version 1 holds 26 − 7 = 19 data codewords, too few for 20
                // plus 2 header bytes; version 2 holds 44 − 10 = 34 and is chosen.
                int cap = RawCodewords[ver] - EccPerBlock[ver] * NumBlocks[ver];
                // Covers 4 mode bits plus an 8-bit count up to version 9, or a 16-bit count after
                // it, rounded up to whole bytes.
                int header = ver <= 9 ? 2 : 4;
                if (data.Length + header <= cap) break;
                ver++;
            }
            if (ver > 15) throw new ArgumentException("内容过长，超出本地二维码容量（约 520 字节）");

            int ecc = EccPerBlock[ver];
            int blocks = NumBlocks[ver];
            int dataCw = RawCodewords[ver] - ecc * blocks;

            // 构造比特流：模式位 + 计数 + 数据 + 终止符 + 补齐 + 填充字节
            var bits = new System.Collections.Generic.List<bool>();
            // 0100 is the byte-mode indicator.
            Append(bits, 4, 0b0100);
            Append(bits, ver <= 9 ? 8 : 16, data.Length);
            foreach (byte b in data) Append(bits, 8, b);
            int capBits = dataCw * 8;
            // Adds a terminator of up to four zero bits, fewer when capacity is nearly full and
            // never a negative count.
            Append(bits, Math.Min(4, Math.Max(0, capBits - bits.Count)), 0);
            while (bits.Count % 8 != 0) bits.Add(false);
            // After byte alignment, pad bytes alternate 0xEC and 0x11 until the capacity is full.
            byte pad = 0xEC;
            while (bits.Count < capBits)
            {
                Append(bits, 8, pad);
                pad = (byte)(pad == 0xEC ? 0x11 : 0xEC);
            }
            // Packs the bits most significant first into data codewords.
            var codewords = new byte[dataCw];
            for (int i = 0; i < dataCw; i++)
            {
                for (int j = 0; j < 8; j++)
                    if (bits[i * 8 + j]) codewords[i] |= (byte)(1 << (7 - j));
            }

            // 纠错编码，交织数据块与纠错块
            int shortLen = dataCw / blocks;
            int extra = dataCw % blocks;
            var dataBlocks = new System.Collections.Generic.List<byte[]>();
            var eccBlocks = new System.Collections.Generic.List<byte[]>();
            int offset = 0;
            for (int b = 0; b < blocks; b++)
            {
                // The last extra blocks get one more byte. Example: version 14 has 581 − 4 × 30 =
                // 461 data codewords in 4 blocks, so the lengths are 115, 115, 115 and 116.
                int len = shortLen + (b >= blocks - extra ? 1 : 0);
                var dblk = new byte[len];
                Buffer.BlockCopy(codewords, offset, dblk, 0, len);
                offset += len;
                dataBlocks.Add(dblk);
                eccBlocks.Add(RsRemainder(dblk, ecc));
            }
            var final = new System.Collections.Generic.List<byte>();
            // Interleaves byte i of every block in turn, skipping shorter blocks at the last
            // index, then appends every ecc byte column by column.
            int maxLen = shortLen + (extra > 0 ? 1 : 0);
            for (int i = 0; i < maxLen; i++)
                foreach (var blk in dataBlocks) if (i < blk.Length) final.Add(blk[i]);
            for (int i = 0; i < ecc; i++)
                foreach (var blk in eccBlocks) final.Add(blk[i]);

            // 矩阵布局
            int size = ver * 4 + 17;
            // Side length is 4 × version + 17, e.g. 21 for version 1 and 77 for version 15.
            // isFunction marks modules owned by fixed patterns so data filling and masking skip
            // them.
            var modules = new bool[size, size];
            var isFunction = new bool[size, size];
            DrawFinder(modules, isFunction, 3, 3);
            DrawFinder(modules, isFunction, size - 4, 3);
            DrawFinder(modules, isFunction, 3, size - 4);
            // Timing patterns run along row 6 and column 6 between the finders, dark at even
            // indices.
            for (int i = 8; i < size - 8; i++)
            {
                SetFunc(modules, isFunction, 6, i, i % 2 == 0);
                SetFunc(modules, isFunction, i, 6, i % 2 == 0);
            }
            // Each pair of centers gets a pattern except the three corner pairs, which would
            // overlap the finders.
            int[] centers = AlignPos[ver];
            for (int i = 0; i < centers.Length; i++)
                for (int j = 0; j < centers.Length; j++)
                    if (!((i == 0 && j == 0) || (i == 0 && j == centers.Length - 1) || (i == centers.Length - 1 && j == 0)))
                        DrawAlign(modules, isFunction, centers[i], centers[j]);
            // 格式信息区预留
            for (int i = 0; i <= 8; i++) { isFunction[8, i] = true; isFunction[i, 8] = true; }
            // Only reserves these modules; DrawFormat writes them after masking, so the mask never
            // flips them.
            for (int i = 0; i < 8; i++) { isFunction[8, size - 1 - i] = true; isFunction[size - 1 - i, 8] = true; }

            // 版本信息 BCH 编码（版本 >= 7）
            if (ver >= 7)
            {
                // Version info is 6 version bits followed by the 12-bit remainder of division by
                // 0x1F25. Its 18 bits are written as a 3×6 block beside the top-right finder and
                // mirrored beside the bottom-left one.
                int rem = ver;
                for (int i = 0; i < 12; i++) rem = (rem << 1) ^ ((rem >> 11) * 0x1F25);
                int bchCode = (ver << 12) | rem;
                for (int i = 0; i < 18; i++)
                {
                    bool bit = ((bchCode >> i) & 1) != 0;
                    int a = size - 11 + i % 3, bpos = i / 3;
                    SetFunc(modules, isFunction, a, bpos, bit);
                    SetFunc(modules, isFunction, bpos, a, bit);
                }
            }

            // 数据比特蛇形填充
            int bitIndex = 0;
            // Fills two-column strips from the right edge, alternately upward and downward; column
            // 6 holds timing, so that strip shifts to columns 5 and 4. Example for size 25: the
            // strip at 24 goes up because (25 & 2) is 0, and the strip at 22 goes down.
            for (int right = size - 1; right >= 1; right -= 2)
            {
                if (right == 6) right = 5;
                for (int vert = 0; vert < size; vert++)
                {
                    for (int j = 0; j < 2; j++)
                    {
                        int x = right - j;
                        bool up = ((right + 1) & 2) == 0;
                        int y = up ? size - 1 - vert : vert;
                        // Places bits most significant first; once every codeword is placed, the
                        // free modules left over stay light.
                        if (!isFunction[y, x] && bitIndex < final.Count * 8)
                        {
                            modules[y, x] = ((final[bitIndex >> 3] >> (7 - (bitIndex & 7))) & 1) != 0;
                            bitIndex++;
                        }
                    }
                }
            }

            // 套用掩码 0 ((x+y) % 2 == 0)
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    if (!isFunction[y, x] && ((x + y) % 2 == 0)) modules[y, x] = !modules[y, x];

            // 格式信息：L + 掩码 0
            DrawFormat(modules, isFunction, size, 1, 0);

            // 栅格化
            int border = quietZone;
            // Example: 25 modules with quiet zone 2 at 4 pixels each gives (25 + 4) × 4 = 116
            // pixels; the caller owns and disposes the bitmap.
            int px = (size + 2 * border) * modulePixels;
            var bmp = new Bitmap(px, px);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                using (var brush = new SolidBrush(Color.Black))
                    for (int y = 0; y < size; y++)
                        for (int x = 0; x < size; x++)
                            if (modules[y, x])
                                g.FillRectangle(brush, (x + border) * modulePixels, (y + border) * modulePixels, modulePixels, modulePixels);
            }
            return bmp;
        }

        /// <summary>
        /// Appends the low len bits of value, most significant first; len 0 appends nothing.
        /// </summary>
        static void Append(System.Collections.Generic.List<bool> bits, int len, int value)
        {
            for (int i = len - 1; i >= 0; i--) bits.Add(((value >> i) & 1) != 0);
        }

        /// <summary>
        /// Takes x, y but indexes [y, x].
        /// </summary>
        static void SetFunc(bool[,] m, bool[,] f, int x, int y, bool dark) { m[y, x] = dark; f[y, x] = true; }

        /// <summary>
        /// Draws the 9×9 area around (x, y), with the rings at distance 2 and 4 light and the rest
        /// dark; cells outside the matrix are skipped, which clips the light border at the edges.
        /// </summary>
        static void DrawFinder(bool[,] m, bool[,] f, int x, int y)
        {
            for (int dy = -4; dy <= 4; dy++)
                for (int dx = -4; dx <= 4; dx++)
                {
                    int dist = Math.Max(Math.Abs(dx), Math.Abs(dy));
                    int xx = x + dx, yy = y + dy;
                    if (xx < 0 || yy < 0 || xx >= m.GetLength(0) || yy >= m.GetLength(1)) continue;
                    SetFunc(m, f, xx, yy, dist != 2 && dist != 4);
                }
        }

        /// <summary>
        /// Draws 5×5 with a light ring at distance 1; there is no bounds check, since the tabled
        /// centers lie inside the matrix.
        /// </summary>
        static void DrawAlign(bool[,] m, bool[,] f, int x, int y)
        {
            for (int dy = -2; dy <= 2; dy++)
                for (int dx = -2; dx <= 2; dx++)
                    SetFunc(m, f, x + dx, y + dy, Math.Max(Math.Abs(dx), Math.Abs(dy)) != 1);
        }

        /// <summary>
        /// Builds 15 bits from 2 level bits, 3 mask bits and a 10-bit remainder by 0x537, XORed
        /// with 0x5412. One copy wraps the top-left finder, stepping over row and column 6; the
        /// other is split along the bottom-left and top-right edges.
        /// </summary>
        static void DrawFormat(bool[,] m, bool[,] f, int size, int ecFormatBits, int mask)
        {
            int data = (ecFormatBits << 3) | mask;
            int rem = data;
            for (int i = 0; i < 10; i++) rem = (rem << 1) ^ ((rem >> 9) * 0x537);
            int bits = ((data << 10) | rem) ^ 0x5412;
            for (int i = 0; i <= 5; i++) SetFunc(m, f, 8, i, ((bits >> i) & 1) != 0);
            SetFunc(m, f, 8, 7, ((bits >> 6) & 1) != 0);
            SetFunc(m, f, 8, 8, ((bits >> 7) & 1) != 0);
            SetFunc(m, f, 7, 8, ((bits >> 8) & 1) != 0);
            for (int i = 9; i < 15; i++) SetFunc(m, f, 14 - i, 8, ((bits >> i) & 1) != 0);
            for (int i = 0; i < 8; i++) SetFunc(m, f, size - 1 - i, 8, ((bits >> i) & 1) != 0);
            for (int i = 8; i < 15; i++) SetFunc(m, f, 8, size - 15 + i, ((bits >> i) & 1) != 0);
            // This module, beside the bottom-left finder, is always dark.
            SetFunc(m, f, 8, size - 8, true);
        }

        /// <summary>
        /// Multiplies in GF(256) from b's top bit down, reducing by 0x11D whenever the running
        /// product passes 8 bits.
        /// </summary>
        static byte GfMul(byte a, byte b)
        {
            int r = 0;
            for (int i = 7; i >= 0; i--) { r = (r << 1) ^ ((r >> 7) * 0x11D); r ^= ((b >> i) & 1) * a; }
            return (byte)r;
        }

        /// <summary>
        /// Builds the generator as the product of (x − r) for r = 1, 2, 4, …, with the leading 1
        /// dropped and highest terms first. Long division of the data by it then leaves degree
        /// remainder bytes, the ecc block. Degree must be at least 1.
        /// </summary>
        static byte[] RsRemainder(byte[] data, int degree)
        {
            var result = new byte[degree];
            result[degree - 1] = 1;
            byte root = 1;
            for (int i = 0; i < degree; i++)
            {
                for (int j = 0; j < result.Length; j++)
                {
                    result[j] = GfMul(result[j], root);
                    if (j + 1 < result.Length) result[j] ^= result[j + 1];
                }
                root = GfMul(root, 0x02);
            }
            var rem = new byte[degree];
            foreach (byte b in data)
            {
                // Each data byte cancels the top remainder term, shifts the remainder and adds the
                // generator scaled by that factor.
                byte factor = (byte)(b ^ rem[0]);
                Array.Copy(rem, 1, rem, 0, degree - 1);
                rem[degree - 1] = 0;
                for (int i = 0; i < degree; i++) rem[i] ^= GfMul(result[i], factor);
            }
            return rem;
        }
    }
}
