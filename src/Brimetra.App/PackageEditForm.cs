/*
 * Creates or edits one package belonging to a house. An existing record dictionary, if given,
 * pre-fills every field. BuildForm stacks labelled inputs, facility and service checkbox grids,
 * and a media picker into a scrolling column, and StretchFields re-widens the wide controls on
 * every resize. Image and video files are uploaded one at a time and their URLs are added to the
 * picker. Submit validates the inputs, packs facilities, services and media into JSON strings, and
 * posts to the create or update endpoint, closing with DialogResult.OK on success. The shared
 * _busy flag stops an upload and a submit from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Brimetra.Core;
using static Brimetra.Core.Jx;

namespace Brimetra.App
{
    public class PackageEditForm : Form
    {
        private readonly int _houseId;
        /// <summary>
        /// Record being edited, or null when creating; it is read when pre-filling fields and for
        /// the id on update.
        /// </summary>
        private readonly Dictionary<string, object> _existing;
        private readonly bool _isEdit;
        private readonly FlowLayoutPanel _stack;
        private TextBox _title;
        private NumericUpDown _people, _days;
        private TextBox _price;
        private ComboBox _priceUnit;
        private DateTimePicker _startDate, _endDate;
        private WrapPanel _facPanel, _svcPanel;
        private HouseImagePicker _media;
        private TextBox _description;
        private NumericUpDown _sort;
        private Label _msg;
        private Button _submitBtn;
        /// <summary>
        /// Set during an upload batch or a submit; while it is true, both UploadMedia and Submit
        /// return immediately.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Checkbox lists kept in option order; Submit reads their Text and Checked state to build
        /// the facilities and services arrays.
        /// </summary>
        private readonly List<CheckBox> _facilityCbs = new List<CheckBox>();
        private readonly List<CheckBox> _serviceCbs = new List<CheckBox>();
        /// <summary>
        /// Example: a stack 632 wide with a 17-pixel scrollbar and 48 pixels of horizontal padding
        /// gives 567. The result is never below 400.
        /// </summary>
        private int FieldWidth => Math.Max(400, _stack.Width - SystemInformation.VerticalScrollBarWidth - _stack.Padding.Horizontal);

        public PackageEditForm(int houseId, Dictionary<string, object> existing)
        {
            _houseId = houseId;
            _existing = existing;
            // Edit mode needs both a record and a positive id. A record without one still
            // pre-fills the form but is saved as a new package.
            _isEdit = existing != null && Int(existing, "id") > 0;

            Text = _isEdit ? "编辑套餐" : "新增套餐";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(680, 800);
            MinimumSize = new Size(560, 600);
            BackColor = Theme.Bg;
            Font = Theme.FBody;

            _stack = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(24, 20, 24, 20),
                BackColor = Theme.Bg
            };
            Controls.Add(_stack);
            _stack.Resize += delegate { StretchFields(); };

            BuildForm();
        }

        /// <summary>
        /// 表单填满可视区。输入框与复选区按“列”撑满，而不是按内容量撑
        /// 滚动区宽度，否则滚动条会随内容出现/消失而反复跳动。
        /// </summary>
        private void StretchFields()
        {
            // Resize can fire before BuildForm has created _title, so stretching is skipped until
            // the fields exist.
            if (_title == null || _stack == null) return;
            int w = FieldWidth;
            _title.Width = w;
            if (_description != null) _description.Width = w;
            if (_facPanel != null) _facPanel.SetWidth(w);
            if (_svcPanel != null) _svcPanel.SetWidth(w);
            if (_media != null) _media.SetWidth(w);
        }

        private void BuildForm()
        {
            var e = _existing;
            _stack.Controls.Add(new Label
            {
                Text = Text,
                Font = Theme.FTitle,
                ForeColor = Theme.Text,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 10)
            });

            _stack.Controls.Add(Field("套餐名称 *"));
            // The 520 starting width is replaced by StretchFields at the end of BuildForm.
            _title = Ui.Input("", false, 520);
            _title.Text = e != null ? Str(e, "title") : "";
            _stack.Controls.Add(_title);

            _stack.Controls.Add(Field("适用人数 *"));
            _people = Number(1, 1000, e != null ? Int(e, "people", 2) : 2);
            _stack.Controls.Add(_people);

            _stack.Controls.Add(Field("包含天数 *"));
            _days = Number(1, 10000, e != null ? Int(e, "days", 1) : 1);
            _stack.Controls.Add(_days);

            _stack.Controls.Add(Field("价格（元）*"));
            _price = Ui.Input("", false, 240);
            _price.Text = e != null ? ToStr(Get(e, "price"), "0") : "0";
            _stack.Controls.Add(_price);

            _stack.Controls.Add(Field("计价单位"));
            _priceUnit = new ComboBox { Font = Theme.FBody, Width = 240, DropDownStyle = ComboBoxStyle.DropDownList };
            _priceUnit.Items.Add("按人");
            _priceUnit.Items.Add("按套");
            // Reads price_unit, falls back to priceUnit, then to 1. Only 2 selects index 1 (按套);
            // any other value selects 按人. Submit maps index 1 back to 2 and index 0 to 1.
            int pu = e != null ? Int(e, "price_unit", Int(e, "priceUnit", 1)) : 1;
            _priceUnit.SelectedIndex = pu == 2 ? 1 : 0;
            _stack.Controls.Add(_priceUnit);

            _stack.Controls.Add(Field("生效开始日期 *"));
            // Both snake_case and camelCase date keys are accepted. A missing or unparseable date
            // leaves the picker unchecked.
            _startDate = DateInput(e != null ? Str(e, "start_date", Str(e, "startDate")) : "");
            _stack.Controls.Add(_startDate);

            _stack.Controls.Add(Field("生效结束日期 *"));
            _endDate = DateInput(e != null ? Str(e, "end_date", Str(e, "endDate")) : "");
            _stack.Controls.Add(_endDate);

            // 提供设施 / 服务：多选复选框，网格铺开便于勾选
            _stack.Controls.Add(SectionTitle("提供设施"));
            _facPanel = new WrapPanel { BackColor = Theme.Bg, Margin = new Padding(0, 0, 0, 4) };
            var selFac = SelectedSet(e, "facilities");
            // Only names present in RemoteConfig get a checkbox. A stored name that is not among
            // the options is not shown and is dropped on save, because only checkbox texts are
            // submitted.
            foreach (string name in RemoteConfig.FacilityOptions)
            {
                var cb = new CheckBox { Text = name, Font = Theme.FSmall, AutoSize = true, Checked = selFac.Contains(name), Margin = new Padding(0) };
                _facilityCbs.Add(cb);
                _facPanel.Controls.Add(cb);
            }
            _stack.Controls.Add(_facPanel);

            _stack.Controls.Add(SectionTitle("提供服务"));
            _svcPanel = new WrapPanel { BackColor = Theme.Bg, Margin = new Padding(0, 0, 0, 4) };
            var selSvc = SelectedSet(e, "services");
            foreach (string name in RemoteConfig.ServiceOptions)
            {
                var cb = new CheckBox { Text = name, Font = Theme.FSmall, AutoSize = true, Checked = selSvc.Contains(name), Margin = new Padding(0) };
                _serviceCbs.Add(cb);
                _svcPanel.Controls.Add(cb);
            }
            _stack.Controls.Add(_svcPanel);

            _stack.Controls.Add(SectionTitle("套餐图片 / 视频"));
            _media = new HouseImagePicker { Max = 8, AllowVideo = true, BackColor = Theme.Bg };
            // Each add request from the picker starts an upload; the video flag controls the file
            // filter and how the URL is added.
            _media.AddRequested += async delegate { await UploadMedia(false); };
            _media.AddVideoRequested += async delegate { await UploadMedia(true); };
            _stack.Controls.Add(_media);
            _stack.Controls.Add(Hint("图片与视频合计最多 8 个，其中视频最多 1 个（MP4）"));
            if (e != null)
            {
                // Stored media entries may be plain URL strings or maps with a url key. Entries
                // with an empty URL are skipped.
                foreach (object img in ListMappers.ParseList(Get(e, "images")))
                {
                    string url = img as string ?? Str(img, "url");
                    if (!string.IsNullOrEmpty(url)) _media.AddExisting(url, ListMappers.IsVideo(img));
                }
            }

            _stack.Controls.Add(Field("套餐说明"));
            _description = new TextBox
            {
                Font = Theme.FBody,
                Width = 520,
                Height = 66,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.FixedSingle
            };
            _description.Text = e != null ? Str(e, "description") : "";
            _stack.Controls.Add(_description);

            _stack.Controls.Add(Field("排序（越大越靠前）"));
            // Higher sort values are listed earlier; new packages default to 100.
            _sort = Number(0, 1000000, e != null ? Int(e, "sort", 100) : 100);
            _stack.Controls.Add(_sort);

            _msg = new Label { Text = "", Font = Theme.FSmall, ForeColor = Theme.Danger, AutoSize = true, Margin = new Padding(0, 8, 0, 0) };
            _stack.Controls.Add(_msg);
            _submitBtn = Ui.PrimaryButton("保存", async delegate { await Submit(); }, 150);
            _submitBtn.Margin = new Padding(0, 14, 0, 0);
            _stack.Controls.Add(_submitBtn);
            // Spacer that leaves bottom room under the button when the column is scrolled to its
            // end.
            _stack.Controls.Add(new Panel { Width = 1, Height = 1, Margin = new Padding(0, 0, 0, 20), BackColor = Color.Transparent });

            // Applies the real column width once every stretchable control exists.
            StretchFields();
        }

        private static NumericUpDown Number(int min, int max, int value)
        {
            return new NumericUpDown
            {
                Font = Theme.FBody,
                Width = 240,
                Minimum = min,
                Maximum = max,
                Value = Math.Max(min, Math.Min(max, value))
            };
        }

        private static DateTimePicker DateInput(string value)
        {
            var p = new DateTimePicker
            {
                Font = Theme.FBody,
                Width = 240,
                Format = DateTimePickerFormat.Short,
                ShowCheckBox = true,
                Checked = false
            };
            // Parsing uses the current culture. On failure the picker keeps its default value and
            // stays unchecked.
            if (DateTime.TryParse(value, out DateTime d))
            {
                p.Value = d;
                p.Checked = true;
            }
            return p;
        }

        private static Label SectionTitle(string text)
        {
            return new Label
            {
                Text = text,
                Font = Theme.FSubTitle,
                ForeColor = Theme.Text,
                AutoSize = true,
                Margin = new Padding(0, 14, 0, 6)
            };
        }

        private static Label Field(string text)
        {
            return new Label { Text = text, Font = Theme.FBody, ForeColor = Theme.Text, AutoSize = true, Margin = new Padding(0, 8, 0, 4) };
        }

        private static Label Hint(string text)
        {
            return new Label { Text = text, Font = Theme.FSmall, ForeColor = Theme.SubText, AutoSize = true, Margin = new Padding(0, 2, 0, 4) };
        }

        /// <summary>
        /// Builds the set of pre-selected names. A list item may be a non-empty string, or a map
        /// whose name is read from name with title as fallback. Returns an empty set for a new
        /// package.
        /// </summary>
        private static HashSet<string> SelectedSet(Dictionary<string, object> e, string key)
        {
            var set = new HashSet<string>();
            if (e == null) return set;
            foreach (object v in ListMappers.ParseList(Get(e, key)))
            {
                string s = v as string;
                if (s != null)
                {
                    if (s.Length > 0) set.Add(s);
                    continue;
                }
                var m = Map(v);
                if (m != null)
                {
                    string name = Str(m, "name", Str(m, "title"));
                    if (name.Length > 0) set.Add(name);
                }
            }
            return set;
        }

        // ===== 媒体 =====
        private async Task UploadMedia(bool video)
        {
            // The picker holds at most Max items (8 here), of which at most one is a video. Clicks
            // while busy or already full are ignored.
            if (_busy || _media.Count >= _media.Max || (video && _media.VideoCount >= 1)) return;
            using (var dlg = new OpenFileDialog
            {
                Multiselect = !video,
                Filter = video ? "MP4 视频|*.mp4" : "图片|*.jpg;*.jpeg;*.png;*.gif;*.webp"
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                _busy = true; _msg.ForeColor = Theme.SubText; _msg.Text = "上传中…";
                try
                {
                    // The limit is re-checked for each file because a multi-selection can exceed
                    // the free slots. For example, with 6 items present and 4 files chosen, only 2
                    // are uploaded.
                    foreach (string file in dlg.FileNames)
                    {
                        if (_media.Count >= _media.Max || (video && _media.VideoCount >= 1)) break;
                        var r = await ApiClient.UploadAsync("/upload/upload", file, "file",
                            new Dictionary<string, object> { { "service", "villa" }, { "module", "package" } });
                        // A failed file shows its error and the loop moves on to the next file, so
                        // one failure does not stop the batch.
                        if (Int(r, "code") != 0) { _msg.ForeColor = Theme.Danger; _msg.Text = Str(r, "msg", "媒体上传失败"); continue; }
                        object data = Get(r, "data");
                        // The URL is taken from data.url, or from data.path if url is missing;
                        // with neither, the file counts as failed.
                        string url = data != null ? Str(data, "url", Str(data, "path", "")) : "";
                        if (string.IsNullOrEmpty(url)) { _msg.ForeColor = Theme.Danger; _msg.Text = "媒体上传失败"; continue; }
                        if (video) _media.AddVideo(url); else _media.Add(url);
                        // Within a batch, the Danger colour on _msg works as the record that an
                        // earlier file failed.
                        if (_msg.ForeColor != Theme.Danger) _msg.Text = "";   // 前面有失败项时留着提示
                    }
                }
                catch (Exception ex) { _msg.ForeColor = Theme.Danger; _msg.Text = "媒体上传失败：" + ex.Message; }
                finally { _busy = false; }
            }
        }

        private async Task Submit()
        {
            if (_busy) return;
            if (string.IsNullOrWhiteSpace(_title.Text)) { Fail("请填写套餐名称"); return; }
            // Price must parse as a non-negative decimal after trimming; 0 is accepted.
            if (!decimal.TryParse(_price.Text.Trim(), out decimal price) || price < 0) { Fail("请填写正确的价格"); return; }
            if (!_startDate.Checked) { Fail("请选择生效开始日期"); return; }
            if (!_endDate.Checked) { Fail("请选择生效结束日期"); return; }
            // Only calendar dates are compared, so a package may start and end on the same day.
            if (_startDate.Value.Date > _endDate.Value.Date) { Fail("开始日期不能晚于结束日期"); return; }

            var facilities = _facilityCbs.Where(c => c.Checked).Select(c => (object)c.Text).ToList();
            var services = _serviceCbs.Where(c => c.Checked).Select(c => (object)c.Text).ToList();

            var images = new List<object>();
            List<string> urls = _media.Urls;
            // URLs and IsVideo are paired by index, so their order must match the picker's own
            // ordering.
            for (int i = 0; i < urls.Count; i++)
            {
                var img = new Dictionary<string, object> { { "url", urls[i] } };
                if (_media.IsVideo(i)) img["type"] = "video";
                images.Add(img);
            }

            // Facilities, services and images go out as JSON strings inside the payload. Prices
            // are sent as decimal, and dates as yyyy-MM-dd text.
            var data = new Dictionary<string, object>
            {
                { "house_id", _houseId },
                { "title", _title.Text.Trim() },
                { "people", (int)_people.Value },
                { "days", (int)_days.Value },
                { "facilities", Json.Stringify(facilities) },
                { "services", Json.Stringify(services) },
                { "price", price },
                { "price_unit", _priceUnit.SelectedIndex == 1 ? 2 : 1 },
                { "start_date", _startDate.Value.ToString("yyyy-MM-dd") },
                { "end_date", _endDate.Value.ToString("yyyy-MM-dd") },
                { "images", Json.Stringify(images) },
                { "description", _description.Text.Trim() },
                { "sort", (int)_sort.Value }
            };
            if (_isEdit)
            {
                data["id"] = Int(_existing, "id");
                // Only in edit mode, the URLs removed in the picker are sent as delimg, with empty
                // entries and duplicates removed.
                var removed = _media.DeletedUrls.Where(u => !string.IsNullOrEmpty(u)).Distinct().ToList();
                if (removed.Count > 0) data["delimg"] = removed;
            }

            // The button stays disabled during the request, and _busy also blocks new uploads.
            _busy = true; _submitBtn.Enabled = false;
            try
            {
                var resp = await ApiClient.PostAsync(_isEdit ? "/villa/package/update" : "/villa/package/create", data);
                if (Int(resp, "code") == 0)
                {
                    Ui.Toast("保存成功");
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else Fail(Str(resp, "msg", "保存失败"));
            }
            catch (Exception ex) { Fail("保存失败：" + ex.Message); }
            finally { _busy = false; if (!IsDisposed) _submitBtn.Enabled = true; }
        }

        /// <summary>
        /// Shows a validation or server error in red under the form; the form stays open for
        /// correction.
        /// </summary>
        private void Fail(string msg) { _msg.ForeColor = Theme.Danger; _msg.Text = msg; }
    }
}
