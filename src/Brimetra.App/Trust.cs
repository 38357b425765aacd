/*
 * Provides two dialogs for trust records held on the server: one creates or edits a draft, and one
 * looks up a published record by its 32-character public number. The editor loads an existing
 * record from "/trust/record/my/info" when given a positive id. It lets the user fill text fields
 * and pick a map point, then posts everything to a create or update endpoint and closes with OK on
 * success. The lookup form posts the number to "/trust/public/info" and writes title, body,
 * parties, links, hash and canonical JSON into one read-only text box. Both treat a reply "code"
 * of 0 as success and fall back to empty maps when parts of the reply are missing.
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
    /// 数字托付 · 新建/编辑。
    /// </summary>
    internal class TrustEditorForm : Form
    {
        private readonly TextBox _title = Ui.Input("", false, 420);
        private readonly TextBox _body = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Width = 420, Height = 100, Font = Theme.FBody };
        private readonly ComboBox _type = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180, Font = Theme.FBody };
        private readonly TextBox _location = Ui.Input("", false, 420);
        /// <summary>
        /// Location parts are set by PickLocation or LoadRecord and sent unchanged by Save; the
        /// read-only _location box only displays them.
        /// </summary>
        private string _province = "", _city = "", _district = "", _locationName = "";
        private readonly NumericUpDown _interval = new NumericUpDown { Minimum = 1, Maximum = 365, Value = 7, Width = 100, Font = Theme.FBody };
        private readonly TextBox _parties = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Width = 420, Height = 58, Font = Theme.FBody };
        private readonly TextBox _repos = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Width = 420, Height = 58, Font = Theme.FBody };
        /// <summary>
        /// Zero or less means a new record; the same test picks the title, the button text, the
        /// endpoint and whether trust_id is sent.
        /// </summary>
        private readonly int _trustId;
        /// <summary>
        /// A value of zero or less means no point has been picked; PickLocation and RenderLocation
        /// both test for a positive value.
        /// </summary>
        private double _lng, _lat;

        /// <summary>
        /// Turns a JSON value into a string and returns def when the value is null.
        /// </summary>
        private static string S(object o, string def = "") { return o == null ? def : Jx.ToStr(o, def); }

        public TrustEditorForm(int trustId)
        {
            _trustId = trustId;
            Text = trustId > 0 ? "编辑托付" : "新建托付";
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true; MinimizeBox = false; StartPosition = FormStartPosition.CenterParent; BackColor = Theme.Bg;
            ClientSize = new Size(500, 800);
            MinimumSize = new Size(460, 560);

            // Item order matters: index 0 is saved as "direct" and index 1 as "trigger", and
            // LoadRecord maps back the same way.
            _type.Items.AddRange(new object[] { "发布即公开", "签到到期公开" });
            _type.SelectedIndex = 0;

            var bar = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = Theme.Bg };
            var save = Ui.PrimaryButton(trustId > 0 ? "保存修改" : "创建草稿", (s, e) => Save(), 110);
            save.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            save.Location = new Point(bar.Width - 130, 12);
            bar.Controls.Add(save);
            var cancel = Ui.GhostButton("取消", (s, e) => { DialogResult = DialogResult.Cancel; Close(); }, 80);
            cancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            cancel.Location = new Point(bar.Width - 250, 12);
            bar.Controls.Add(cancel);
            // Re-places both buttons from the bar's right edge (130 and 250 px in) whenever the
            // bar's size changes, so they stay right-aligned as the window resizes.
            bar.Resize += (s, e) => { save.Left = bar.Width - 130; cancel.Left = bar.Width - 250; };
            Controls.Add(bar);

            var body = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Bg, Padding = new Padding(20, 16, 20, 16) };
            Controls.Add(body);
            // y is the running top offset; each AddRow advances it by the row height plus 34 (an
            // 18 px label gap and 16 px spacing), e.g. the title row at 8 moves y to 8+30+34=72.
            int y = 8;
            AddRow(body, "标题", _title, ref y, 30);
            AddRow(body, "正文", _body, ref y, 100);
            AddRow(body, "公开方式", _type, ref y, 30);
            AddRow(body, "签到周期（天）", _interval, ref y, 30);
            var locLabel = Ui.Text("位置（可选，用于公开列表按地区展示）", Theme.FSmall, Theme.SubText); locLabel.Location = new Point(20, y); body.Controls.Add(locLabel);
            _location.Location = new Point(20, y + 18); _location.Width = 300; _location.ReadOnly = true; body.Controls.Add(_location);
            var pickBtn = Ui.GhostButton("地图选点", (s, e) => PickLocation(), 90); pickBtn.Location = new Point(330, y + 18); body.Controls.Add(pickBtn);
            // The location row is placed by hand with a fixed 70 px step because it holds a text
            // box and a button side by side.
            y += 70;
            AddRow(body, "当事方（每行：名称|备注）", _parties, ref y, 58);
            AddRow(body, "资料地址（每行：地址|说明）", _repos, ref y, 58);
            // The scroll extent is the final y plus 72 px of slack, so the last row stays
            // reachable when the window is shrunk.
            body.AutoScrollMinSize = new Size(0, y + 72);

            // LoadRecord is not awaited, so the form opens at once and its fields fill in when the
            // request completes.
            if (trustId > 0) LoadRecord();
        }

        private void AddRow(Panel host, string label, Control control, ref int y, int height)
        {
            var l = Ui.Text(label, Theme.FSmall, Theme.SubText);
            l.Location = new Point(20, y);
            host.Controls.Add(l);
            control.Location = new Point(20, y + 18);
            control.Height = height;
            host.Controls.Add(control);
            y += height + 34;
        }

        private void PickLocation()
        {
            // Starts the picker at the current point when one is set, otherwise at a fixed default
            // position.
            double baseLat = _lat > 0 ? _lat : 30.860464;
            double baseLng = _lng > 0 ? _lng : 120.990915;
            using (var dlg = new LocationPickerForm(baseLat, baseLng))
            {
                // Cancelling the picker leaves every location field unchanged.
                if (dlg.ShowDialog() != DialogResult.OK) return;
                _lng = dlg.Lng;
                _lat = dlg.Lat;
                _province = dlg.Province;
                _city = dlg.City;
                _district = dlg.District;
                // The display name prefers ShortName, then Address, then MergerName.
                _locationName = !string.IsNullOrEmpty(dlg.ShortName) ? dlg.ShortName : (!string.IsNullOrEmpty(dlg.Address) ? dlg.Address : dlg.MergerName);
                // Empty parts are skipped so the joined text has no doubled spaces.
                _location.Text = string.Join(" ", new[] { _province, _city, _district, _locationName }.Where(x => !string.IsNullOrEmpty(x)));
            }
        }

        private void RenderLocation()
        {
            // The box is cleared only when there are no coordinates and no name; coordinates are
            // appended in parentheses only when lng is positive, e.g. lng 120.5 and lat 30.2 add
            // "（120.5, 30.2）".
            if (_lng <= 0 && _lat <= 0 && string.IsNullOrEmpty(_locationName)) { _location.Text = ""; return; }
            _location.Text = string.Join(" ", new[] { _province, _city, _district, _locationName }.Where(x => !string.IsNullOrEmpty(x))) + (_lng > 0 ? $"（{_lng}, {_lat}）" : "");
        }

        private async Task LoadRecord()
        {
            var r = await ApiClient.GetAsync("/trust/record/my/info", new Dictionary<string, object> { { "trust_id", _trustId } });
            if (Jx.Int(r, "code") != 0) { Ui.Toast(Jx.Str(r, "msg", "加载失败")); return; }
            var rec = Jx.Map(Jx.Get(r, "data")) ?? new Dictionary<string, object>();
            // Only records with status 0 are loaded for editing; any other status shows a toast
            // and closes the form with Cancel.
            if (Jx.Int(rec, "status") != 0) { Ui.Toast("已发布记录不可编辑，请先下架"); DialogResult = DialogResult.Cancel; Close(); return; }
            var content = Jx.Map(Jx.Get(Jx.Map(Jx.Get(rec, "payload")), "content")) ?? new Dictionary<string, object>();
            // The title comes from payload.content, falling back to the record's top-level title
            // when content has none.
            _title.Text = S(Jx.Get(content, "title"), S(Jx.Get(rec, "title")));
            _body.Text = S(Jx.Get(content, "body"));
            // Only the value "trigger" selects the second item; any other or missing value selects
            // the first.
            _type.SelectedIndex = S(Jx.Get(rec, "publicType")) == "trigger" ? 1 : 0;
            // NumericUpDown.Value throws when given a value outside Minimum..Maximum, so the
            // server value is clamped first: 400 becomes 365 and 0 becomes 1.
            _interval.Value = Math.Max(1, Math.Min(365, Jx.Int(rec, "checkinIntervalDays", 7)));
            _province = S(Jx.Get(rec, "province"));
            _city = S(Jx.Get(rec, "city"));
            _district = S(Jx.Get(rec, "district"));
            _locationName = S(Jx.Get(rec, "locationName"));
            _lat = Jx.Dbl(rec, "lat", 0);
            _lng = Jx.Dbl(rec, "lng", 0);
            RenderLocation();
            // Entries are rebuilt as "name|note" lines, the same format Save parses; entries with
            // an empty name are dropped.
            _parties.Lines = Jx.GetList(content, "parties").Select(x => { var m = Jx.Map(x) ?? new Dictionary<string, object>(); return S(Jx.Get(m, "display_name")) + "|" + S(Jx.Get(m, "note")); }).Where(x => x.Split('|')[0].Length > 0).ToArray();
            _repos.Lines = Jx.GetList(content, "repositories").Select(x => { var m = Jx.Map(x) ?? new Dictionary<string, object>(); return S(Jx.Get(m, "url")) + "|" + S(Jx.Get(m, "note")); }).Where(x => x.Split('|')[0].Length > 0).ToArray();
        }

        private async Task Save()
        {
            var title = _title.Text.Trim();
            var body = _body.Text.Trim();
            // Both fields are trimmed first, so whitespace-only input counts as empty.
            if (title.Length == 0 || body.Length == 0) { Ui.Toast("标题和正文均为必填"); return; }
            bool trigger = _type.SelectedIndex == 1;
            var parties = new List<object>();
            foreach (var line in _parties.Lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                // The split is limited to two parts so the note keeps any further '|': "a|b|c"
                // gives name "a" and note "b|c", and a line without '|' gets an empty note.
                var parts = line.Split(new[] { '|' }, 2);
                parties.Add(new Dictionary<string, object> { { "display_name", parts[0].Trim() }, { "note", parts.Length > 1 ? parts[1].Trim() : "" } });
            }
            var repos = new List<object>();
            foreach (var line in _repos.Lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                var parts = line.Split(new[] { '|' }, 2);
                var url = parts[0].Trim();
                // One invalid address aborts the whole save with a toast, and nothing is posted.
                if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) { Ui.Toast("资料地址需以 http:// 或 https:// 开头"); return; }
                repos.Add(new Dictionary<string, object> { { "url", url }, { "note", parts.Length > 1 ? parts[1].Trim() : "" } });
            }
            // Request keys are snake_case, while LoadRecord reads the reply with camelCase names
            // such as publicType and checkinIntervalDays.
            var data = new Dictionary<string, object>
            {
                { "title", title },
                { "body", body },
                { "public_type", trigger ? "trigger" : "direct" },
                { "checkin_interval_days", (int)_interval.Value },
                { "parties", parties },
                { "repositories", repos },
                { "province", _province },
                { "city", _city },
                { "district", _district },
                { "location_name", _locationName },
                { "lng", _lng },
                { "lat", _lat }
            };
            if (_trustId > 0) data["trust_id"] = _trustId;
            var r = await ApiClient.PostAsync(_trustId > 0 ? "/trust/record/update" : "/trust/record/create", data);
            // On failure the form stays open with the user's input intact.
            if (Jx.Int(r, "code") != 0) { Ui.Toast(Jx.Str(r, "msg", "保存失败")); return; }
            DialogResult = DialogResult.OK; Close();
        }
    }

    /// <summary>
    /// 数字托付 · 公开查询。
    /// </summary>
    internal class TrustPublicForm : Form
    {
        /// <summary>
        /// The text argument is the placeholder hint.
        /// </summary>
        private readonly TextBox _no = Ui.Input("32 位公开编号", false, 400);
        private readonly TextBox _result = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = Theme.FBody, WordWrap = false };

        private static string S(object o, string def = "") { return o == null ? def : Jx.ToStr(o, def); }

        /// <summary>
        /// Converts a Unix timestamp in seconds to local time, e.g. 86400 is 1970-01-02 00:00 UTC
        /// before conversion to local time; null, zero or negative values give a dash.
        /// </summary>
        private static string TimeText(object ts)
        {
            long v = ts == null ? 0 : Jx.ToLong(ts);
            if (v <= 0) return "—";
            // AddSeconds throws when the result falls outside the DateTime range, and the catch
            // turns that into a dash.
            try { return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(v).ToLocalTime().ToString("yyyy-MM-dd HH:mm"); }
            catch { return "—"; }
        }

        public TrustPublicForm(string trustNo)
        {
            Text = "数字托付 · 公开查询";
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true; MinimizeBox = false; StartPosition = FormStartPosition.CenterParent; BackColor = Theme.Bg;
            ClientSize = new Size(680, 620);
            MinimumSize = new Size(520, 420);
            // A null number is treated as empty, and the query runs automatically only when a
            // non-empty number was passed in.
            _no.Text = trustNo ?? "";
            var head = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = Theme.Bg };
            var nol = Ui.Text("公开编号", Theme.FSmall, Theme.SubText); nol.Location = new Point(20, 8); head.Controls.Add(nol);
            _no.Location = new Point(20, 30); _no.Width = 420; head.Controls.Add(_no);
            var query = Ui.PrimaryButton("查询", (s, e) => Query(), 90);
            query.Location = new Point(450, 28); head.Controls.Add(query);
            var copyAll = Ui.GhostButton("复制全部结果", (s, e) => Copy(_result.Text, "查询结果"), 110);
            copyAll.Location = new Point(550, 28); head.Controls.Add(copyAll);
            // Keeps both buttons at fixed offsets (230 and 130 px) from the header's right edge.
            head.Resize += (s, e) => { query.Left = head.Width - 230; copyAll.Left = head.Width - 130; };
            Controls.Add(head);
            var tip = Ui.Text("公开内容与哈希凭证（原文与元数据与 Web/APP 一致，可一键复制）", Theme.FSmall, Theme.SubText); tip.Dock = DockStyle.Top; tip.Padding = new Padding(20, 6, 0, 6);
            Controls.Add(tip);
            _result.Dock = DockStyle.Fill; _result.Margin = new Padding(20);
            Controls.Add(_result);
            _result.BringToFront();   // 最后停靠：只占页头下方的空间
            if (!string.IsNullOrEmpty(_no.Text)) Query();
        }

        /// <summary>
        /// Empty text is refused with a toast; a failure while setting the clipboard shows a
        /// fallback message instead of throwing.
        /// </summary>
        private static void Copy(string text, string label)
        {
            if (string.IsNullOrEmpty(text)) { Ui.Toast("无可复制内容"); return; }
            try { Clipboard.SetText(text); Ui.Toast(label + "已复制"); }
            catch { Ui.Toast("复制失败，请手动选择文本复制"); }
        }

        private async Task Query()
        {
            var no = _no.Text.Trim();
            // The only check done locally is an exact length of 32 after trimming.
            if (no.Length != 32) { Ui.Toast("请输入 32 位公开编号"); return; }
            // This text shows while the request is pending and is replaced by either the result or
            // the error.
            _result.Text = "正在查询…";
            var r = await ApiClient.PostAsync("/trust/public/info", new Dictionary<string, object> { { "trust_no", no } });
            // The error text includes the server message and its numeric code.
            if (Jx.Int(r, "code") != 0) { _result.Text = "查询失败：" + Jx.Str(r, "msg", "服务异常") + "（code=" + Jx.Int(r, "code") + "）"; return; }
            var data = Jx.Map(Jx.Get(r, "data")) ?? new Dictionary<string, object>();
            var payload = Jx.Map(Jx.Get(data, "payload")) ?? new Dictionary<string, object>();
            var content = Jx.Map(Jx.Get(payload, "content")) ?? new Dictionary<string, object>();
            // The public view lists party names and link URLs only; notes are not shown, and
            // entries with an empty value are dropped.
            var parties = Jx.GetList(content, "parties").Select(x => S(Jx.Get(Jx.Map(x) ?? new Dictionary<string, object>(), "display_name"))).Where(x => x.Length > 0).ToArray();
            var repos = Jx.GetList(content, "repositories").Select(x => S(Jx.Get(Jx.Map(x) ?? new Dictionary<string, object>(), "url"))).Where(x => x.Length > 0).ToArray();
            // canonicalJson is shown verbatim so it can be copied to recompute the hash; algorithm
            // and canonicalization names fall back to defaults when the server omits them.
            var canonical = S(Jx.Get(data, "canonicalJson"));
            var hash = S(Jx.Get(data, "payloadHash"));
            var algo = S(Jx.Get(data, "hashAlgorithm"), "SHA-256");
            var canon = S(Jx.Get(data, "canonicalization"), "TRUST-CANONICAL-JSON-v1");
            // The public type is read from content's public_type here; "effective" yields text
            // only when it is a JSON boolean, and otherwise shows a dash.
            _result.Text =
                "标题：" + S(Jx.Get(content, "title"), S(Jx.Get(data, "title"))) + Environment.NewLine +
                "公开编号：" + S(Jx.Get(data, "trustNo"), no) + Environment.NewLine +
                "生效时间：" + TimeText(Jx.Get(data, "releasedAt")) + "    公开方式：" + (S(Jx.Get(content, "public_type")) == "trigger" ? "签到到期公开" : "发布即公开") +
                "    生效状态：" + (Jx.Get(data, "effective") is bool b ? (b ? "已生效" : "未生效") : "—") + Environment.NewLine + Environment.NewLine +
                S(Jx.Get(content, "body")) + Environment.NewLine + Environment.NewLine +
                "当事方：" + (parties.Length > 0 ? string.Join("、", parties) : "无") + Environment.NewLine +
                "资料地址：" + (repos.Length > 0 ? string.Join("、", repos) : "无") + Environment.NewLine + Environment.NewLine +
                "内容哈希：" + hash + Environment.NewLine +
                "算法：" + algo + " / 规范：" + canon + Environment.NewLine + Environment.NewLine +
                "【原始存证内容 canonicalJson（可整段复制复算哈希）】" + Environment.NewLine + (string.IsNullOrEmpty(canonical) ? "—" : canonical) + Environment.NewLine + Environment.NewLine +
                "本服务仍为公益基础服务，如有商业需求可联系作者另起一套专门的服务而不影响本公益。";
        }
    }
}
