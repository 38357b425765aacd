/*
 * Two dialog forms let the user publish a new trip post or edit an existing one through the remote
 * API. On Load, each form shows a loading label. When editing, it posts the id to its prefix's
 * /info endpoint, picks the record out of the reply, and rebuilds the panel with inputs filled
 * from that record. PublishForm takes its endpoint prefix from a menu key passed in.
 * CarpoolPublishForm uses the carpool menu entry and also keeps map coordinates and region names
 * from the location picker. Submitting checks the required text fields, posts a body built from
 * the inputs, and then either closes the form on a zero code or shows the server message in red.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Brimetra.Core;

namespace Brimetra.App
{
    /// <summary>
    /// General publish and edit form for a menu section given by key. The key is used only to find
    /// the endpoint prefix, and a location pick stores only the chosen name, with no coordinates.
    /// </summary>
    public class PublishForm : Form
    {
        /// <summary>
        /// Key looked up in RemoteConfig to find the API prefix; it is also the fallback prefix
        /// segment when the menu item has no api value.
        /// </summary>
        private readonly string _menuKey;
        /// <summary>
        /// Record id sent to /info and /edit; it plays no part when creating.
        /// </summary>
        private readonly int _id;
        private readonly bool _isEdit;
        private readonly FlowLayoutPanel _stack;
        /// <summary>
        /// These input fields stay null until BuildForm runs after loading, which is why
        /// StretchInputs checks _topic before touching any of them.
        /// </summary>
        private TextBox _topic;
        private ComboBox _style;
        private DateTimePicker _date;
        private TextBox _departure;
        private TextBox _arrive;
        private NumericUpDown _provide;
        private TextBox _outlay;
        private TextBox _detail;
        /// <summary>
        /// Red label that shows the first failed check or the server's error text.
        /// </summary>
        private Label _msg;

        public PublishForm(string menuKey, int id, bool isEdit)
        {
            _menuKey = menuKey;
            _id = id;
            _isEdit = isEdit;
            Text = isEdit ? "编辑" : "发布";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(560, 720);
            MinimumSize = new Size(480, 640);
            BackColor = Theme.Bg;
            Font = Theme.FBody;

            // Top-down, non-wrapping, scrolling panel, so the order of the Controls.Add calls in
            // BuildForm is the order on screen.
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
            // Resize can fire before BuildForm has created the inputs; StretchInputs returns early
            // in that case.
            _stack.Resize += (_, __) => StretchInputs();
            // Fetching and building happen on Load, not in the constructor; until then the panel
            // is empty.
            Load += async (_, __) => await LoadAsync();
        }

        /// <summary>
        /// Sizes the wide and half-width inputs from the panel's client width, with floors of 360
        /// and 280 pixels.
        /// </summary>
        private void StretchInputs()
        {
            if (_topic == null) return;
            // Example: with the panel 600 wide, a 17-pixel scroll bar and 24+24 padding, full is
            // 600-17-48=535; with the panel 400 wide it computes 335, which is raised to 360.
            var full = Math.Max(360, _stack.Width - SystemInformation.VerticalScrollBarWidth - _stack.Padding.Horizontal);
            _topic.Width = full;
            _detail.Width = full;
            // The start and end boxes are 100 pixels narrower than full, leaving room for the
            // picker buttons; with full 535 they get 435, and with full 360 they get 280 (the
            // floor).
            var half = Math.Max(280, full - 100);
            _departure.Width = half;
            _arrive.Width = half;
        }

        /// <summary>
        /// Computed on every access. It uses the menu item's api value when that is non-empty, and
        /// otherwise "/" plus the key, so key abc gives /abc.
        /// </summary>
        private string Prefix
        {
            get
            {
                var item = RemoteConfig.MenuItem(_menuKey);
                var p = item != null ? Jx.Str(item, "api", "") : "";
                return string.IsNullOrEmpty(p) ? "/" + _menuKey : p;
            }
        }

        /// <summary>
        /// Shows a loading label, fetches the record only when editing, then clears the panel and
        /// builds the form. When the fetch returns a nonzero code or no data, the form is built
        /// empty with defaults.
        /// </summary>
        private async Task LoadAsync()
        {
            _stack.Controls.Clear();
            _stack.Controls.Add(new Label
            {
                Text = "加载中…",
                Font = Theme.FBody,
                ForeColor = Theme.SubText,
                AutoSize = true
            });

            Dictionary<string, object> existing = null;
            if (_isEdit)
            {
                // The request body carries only the id.
                var r = await ApiClient.PostAsync(Prefix + "/info", new Dictionary<string, object> { { "id", _id } });
                if (Jx.Int(r, "code", 0) == 0 && Jx.Get(r, "data") != null)
                {
                    var data = Jx.Get(r, "data");
                    // The record may sit under one of three named entries, and the first one
                    // present in the order carpooling, operation, cabin is used. If none is
                    // present, the whole data object is treated as the record.
                    if (Jx.Get(data, "carpooling") != null)
                        existing = Jx.Map(Jx.Get(data, "carpooling"));
                    else if (Jx.Get(data, "operation") != null)
                        existing = Jx.Map(Jx.Get(data, "operation"));
                    else if (Jx.Get(data, "cabin") != null)
                        existing = Jx.Map(Jx.Get(data, "cabin"));
                    else
                        existing = Jx.Map(data);
                }
            }

            // Removes the loading label before building, so only the finished form remains.
            _stack.Controls.Clear();
            BuildForm(existing);
        }

        /// <summary>
        /// Adds each field's caption and then its input, in display order, filling values from
        /// existing when it is given. Title and button texts depend on edit mode.
        /// </summary>
        private void BuildForm(Dictionary<string, object> existing)
        {
            _stack.Controls.Add(new Label
            {
                Text = _isEdit ? "编辑" : "发布",
                Font = Theme.FTitle,
                ForeColor = Theme.Text,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 16)
            });

            _stack.Controls.Add(new Label
            {
                Text = "标题 *",
                Font = Theme.FBody,
                ForeColor = Theme.Text,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 4)
            });
            _topic = Ui.Input("", false, 460);
            _topic.Text = existing != null ? Jx.Str(existing, "topic", "") : "";
            _stack.Controls.Add(_topic);

            _stack.Controls.Add(new Label
            {
                Text = "行程类型 *",
                Font = Theme.FBody,
                ForeColor = Theme.Text,
                AutoSize = true,
                Margin = new Padding(0, 12, 0, 4)
            });
            _style = new ComboBox
            {
                Font = Theme.FBody,
                Width = 200,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // Index 0 is one-way and index 1 is round trip. Submit sends the selected index as
            // style, so the order of these items is the value the server gets.
            _style.Items.AddRange(new object[] { "单程", "往返" });
            // Only a stored style of 1 selects round trip; a 0, a missing key or any other number
            // selects index 0.
            if (existing != null)
            {
                var s = Jx.Int(existing, "style", 0);
                _style.SelectedIndex = s == 1 ? 1 : 0;
            }
            else
                _style.SelectedIndex = 0;
            _stack.Controls.Add(_style);

            _stack.Controls.Add(new Label
            {
                Text = "出发日期 *",
                Font = Theme.FBody,
                ForeColor = Theme.Text,
                AutoSize = true,
                Margin = new Padding(0, 12, 0, 4)
            });
            // New posts default to tomorrow's date.
            _date = new DateTimePicker
            {
                Font = Theme.FBody,
                Width = 200,
                Format = DateTimePickerFormat.Short,
                Value = DateTime.Today.AddDays(1)
            };
            DateTime d;
            // An empty or unparseable stored date keeps the default of tomorrow.
            if (existing != null && !string.IsNullOrEmpty(Jx.Str(existing, "date", ""))
                && DateTime.TryParse(Jx.Str(existing, "date", ""), out d))
                _date.Value = d;
            _stack.Controls.Add(_date);

            _stack.Controls.Add(new Label
            {
                Text = "起点 *",
                Font = Theme.FBody,
                ForeColor = Theme.Text,
                AutoSize = true,
                Margin = new Padding(0, 12, 0, 4)
            });
            _departure = Ui.Input("", false, 360);
            // Read-only, so the start point can only be filled through the map picker button below
            // it.
            _departure.ReadOnly = true;
            _departure.Text = existing != null ? Jx.Str(existing, "departure", "") : "";
            _stack.Controls.Add(_departure);
            // Both picker buttons share PickLocation, and the string argument chooses which box
            // receives the result.
            var depBtn = Ui.GhostButton("地图选点", (_, __) => PickLocation("departure"), 90);
            depBtn.Margin = new Padding(0, 4, 0, 0);
            _stack.Controls.Add(depBtn);

            _stack.Controls.Add(new Label
            {
                Text = "终点 *",
                Font = Theme.FBody,
                ForeColor = Theme.Text,
                AutoSize = true,
                Margin = new Padding(0, 12, 0, 4)
            });
            _arrive = Ui.Input("", false, 360);
            _arrive.ReadOnly = true;
            _arrive.Text = existing != null ? Jx.Str(existing, "arrive", "") : "";
            _stack.Controls.Add(_arrive);
            var arriveBtn = Ui.GhostButton("地图选点", (_, __) => PickLocation("arrive"), 90);
            arriveBtn.Margin = new Padding(0, 4, 0, 0);
            _stack.Controls.Add(arriveBtn);

            _stack.Controls.Add(new Label
            {
                Text = "人数 *",
                Font = Theme.FBody,
                ForeColor = Theme.Text,
                AutoSize = true,
                Margin = new Padding(0, 12, 0, 4)
            });
            _provide = new NumericUpDown
            {
                Font = Theme.FBody,
                Width = 120,
                Minimum = 1,
                Maximum = 10,
                Value = 1
            };
            // Clamped first because NumericUpDown throws when Value falls outside
            // Minimum..Maximum; a stored 15 becomes 10 and a stored 0 becomes 1.
            if (existing != null) _provide.Value = Math.Max(1, Math.Min(10, Jx.Int(existing, "provide", 1)));
            _stack.Controls.Add(_provide);

            _stack.Controls.Add(new Label
            {
                Text = "人均费用",
                Font = Theme.FBody,
                ForeColor = Theme.Text,
                AutoSize = true,
                Margin = new Padding(0, 12, 0, 4)
            });
            // Starts at "0" and is sent as trimmed text, not parsed as a number; it is the only
            // field without a required check.
            _outlay = Ui.Input("0", false, 120);
            if (existing != null) _outlay.Text = Jx.Str(existing, "outlay", "0");
            _stack.Controls.Add(_outlay);

            _stack.Controls.Add(new Label
            {
                Text = "行程描述 *",
                Font = Theme.FBody,
                ForeColor = Theme.Text,
                AutoSize = true,
                Margin = new Padding(0, 12, 0, 4)
            });
            _detail = new TextBox
            {
                Font = Theme.FBody,
                Width = 460,
                Height = 100,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical
            };
            _detail.Text = existing != null ? Jx.Str(existing, "detail", "") : "";
            _stack.Controls.Add(_detail);

            _msg = new Label
            {
                Text = "",
                Font = Theme.FSmall,
                ForeColor = Theme.Danger,
                AutoSize = true,
                Margin = new Padding(0, 8, 0, 0)
            };
            _stack.Controls.Add(_msg);

            // The sender is the button itself. Re-enabling runs once Submit returns, including
            // after a validation message has been shown.
            var btn = Ui.PrimaryButton(_isEdit ? "确认编辑" : "确认发布", async (s, __) => { var b = (Control)s; b.Enabled = false; await Submit(); b.Enabled = true; }, 140);   // 提交中不再受理点击
            btn.Margin = new Padding(0, 16, 0, 0);
            _stack.Controls.Add(btn);
            // Invisible spacer whose bottom margin leaves 20 pixels below the button at the end of
            // the scrolled content.
            _stack.Controls.Add(new Panel { Width = 1, Height = 1, Margin = new Padding(0, 0, 0, 20), BackColor = Color.Transparent });
            // Applies the width rules at once, because no Resize has to follow the build.
            StretchInputs();
        }

        /// <summary>
        /// Opens the picker modally and copies only its location name into the chosen box; a
        /// cancelled dialog leaves the box unchanged. Any type other than "departure" writes to the
        /// end box.
        /// </summary>
        private void PickLocation(string type)
        {
            using (var picker = new LocationPickerForm())
            {
                if (picker.ShowDialog() == DialogResult.OK)
                {
                    if (type == "departure") _departure.Text = picker.LocationName;
                    else _arrive.Text = picker.LocationName;
                }
            }
        }

        /// <summary>
        /// Checks title, start, end and description in that order and stops at the first blank one,
        /// showing its message; whitespace-only text counts as blank.
        /// </summary>
        private async Task Submit()
        {
            if (string.IsNullOrWhiteSpace(_topic.Text)) { _msg.Text = "标题不能为空"; return; }
            if (string.IsNullOrWhiteSpace(_departure.Text)) { _msg.Text = "起点不能为空"; return; }
            if (string.IsNullOrWhiteSpace(_arrive.Text)) { _msg.Text = "终点不能为空"; return; }
            if (string.IsNullOrWhiteSpace(_detail.Text)) { _msg.Text = "行程描述不能为空"; return; }

            // The date goes out as the picked day with a fixed midnight time, so any time part of
            // the picker value is dropped.
            var body = new Dictionary<string, object>
            {
                { "topic", _topic.Text.Trim() },
                { "style", _style.SelectedIndex },
                { "date", _date.Value.ToString("yyyy-MM-dd") + " 00:00:00" },
                { "departure", _departure.Text.Trim() },
                { "arrive", _arrive.Text.Trim() },
                { "provide", (int)_provide.Value },
                { "outlay", _outlay.Text.Trim() },
                { "detail", _detail.Text.Trim() }
            };
            // Edits add the id and post to /edit; new posts go to /create with no id.
            if (_isEdit) body["id"] = _id;
            object r;
            if (_isEdit)
                r = await ApiClient.PostAsync(Prefix + "/edit", body);
            else
                r = await ApiClient.PostAsync(Prefix + "/create", body);

            // A missing code reads as 0 and counts as success, which shows a toast and closes the
            // form. For any other code, the server's msg (or a generic failure text) is shown and
            // the form stays open for another try.
            if (Jx.Int(r, "code", 0) == 0)
            {
                Ui.Toast(_isEdit ? "编辑成功" : "发布成功");
                Close();
            }
            else
                _msg.Text = Jx.Str(r, "msg", "操作失败");
        }
    }

    /// <summary>
    /// Carpool variant of the publish form, with a fixed menu entry, its own /update edit endpoint,
    /// and coordinates plus region names that are saved with the post.
    /// </summary>
    public class CarpoolPublishForm : Form
    {
        private readonly int _id;
        private readonly bool _isEdit;
        private readonly FlowLayoutPanel _stack;
        private TextBox _topic;
        private ComboBox _style;
        private DateTimePicker _date;
        private TextBox _departure;
        private TextBox _arrive;
        private NumericUpDown _provide;
        private TextBox _outlay;
        private TextBox _detail;
        private Label _msg;
        private double _lng, _lat;       // 出发地坐标
        /// <summary>
        /// Arrival coordinates; only the end-point pick or a loaded record sets them.
        /// </summary>
        private double _arriveLng, _arriveLat;
        /// <summary>
        /// Region fields are set only from the departure pick or the loaded record. They start as
        /// empty strings, so the body always carries strings.
        /// </summary>
        private string _mergerName = "", _province = "", _city = "", _district = "";

        /// <summary>
        /// Same lookup as PublishForm but on the carpool menu entry, falling back to /carpooling.
        /// </summary>
        private static string Prefix
        {
            get
            {
                var item = RemoteConfig.MenuItem("carpool");
                var p = item != null ? Jx.Str(item, "api", "") : "";
                return string.IsNullOrEmpty(p) ? "/carpooling" : p;
            }
        }

        public CarpoolPublishForm(int id, bool isEdit)
        {
            _id = id;
            _isEdit = isEdit;
            Text = isEdit ? "编辑拼车" : "发布拼车";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(560, 760);
            MinimumSize = new Size(480, 640);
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
            _stack.Resize += (_, __) => StretchInputs();
            Load += async (_, __) => await LoadAsync();
        }

        private void StretchInputs()
        {
            if (_topic == null) return;
            var full = Math.Max(360, _stack.Width - SystemInformation.VerticalScrollBarWidth - _stack.Padding.Horizontal);
            _topic.Width = full;
            _detail.Width = full;
            var half = Math.Max(280, full - 100);
            _departure.Width = half;
            _arrive.Width = half;
        }

        private async Task LoadAsync()
        {
            _stack.Controls.Clear();
            _stack.Controls.Add(new Label
            {
                Text = "加载中…",
                Font = Theme.FBody,
                ForeColor = Theme.SubText,
                AutoSize = true
            });

            Dictionary<string, object> existing = null;
            if (_isEdit)
            {
                var r = await ApiClient.PostAsync(Prefix + "/info", new Dictionary<string, object> { { "id", _id } });
                if (Jx.Int(r, "code", 0) == 0 && Jx.Get(r, "data") != null)
                {
                    var data = Jx.Get(r, "data");
                    // Uses the carpooling entry when it maps to a non-null value, and the whole
                    // data object otherwise.
                    existing = Jx.Map(Jx.Get(data, "carpooling")) ?? Jx.Map(data);
                }
            }

            _stack.Controls.Clear();
            BuildForm(existing);
        }

        private void BuildForm(Dictionary<string, object> existing)
        {
            _stack.Controls.Add(new Label
            {
                Text = _isEdit ? "编辑拼车" : "发布拼车",
                Font = Theme.FTitle,
                ForeColor = Theme.Text,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 16)
            });

            _stack.Controls.Add(FieldLabel("* 标题", 0, 4));
            _topic = Ui.Input("", false, 460);
            if (existing != null) _topic.Text = Jx.Str(existing, "topic", "");
            _stack.Controls.Add(_topic);

            _stack.Controls.Add(FieldLabel("* 行程类型", 12, 4));
            _style = new ComboBox { Font = Theme.FBody, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
            _style.Items.AddRange(new object[] { "单程", "往返" });
            // The same rule as PublishForm: only a stored 1 selects round trip.
            _style.SelectedIndex = existing != null && Jx.Int(existing, "style", 0) == 1 ? 1 : 0;
            _stack.Controls.Add(_style);

            _stack.Controls.Add(FieldLabel("* 出发日期", 12, 4));
            // New carpool posts default to today, not tomorrow.
            _date = new DateTimePicker
            {
                Font = Theme.FBody,
                Width = 200,
                Format = DateTimePickerFormat.Short,
                Value = DateTime.Today
            };
            DateTime d;
            // TryParse fails on the empty default, so a missing date keeps today.
            if (existing != null && DateTime.TryParse(Jx.Str(existing, "date", ""), out d))
                _date.Value = d;
            _stack.Controls.Add(_date);

            _stack.Controls.Add(FieldLabel("* 起点", 12, 4));
            _departure = Ui.Input("", false, 360); _departure.ReadOnly = true;
            if (existing != null) _departure.Text = Jx.Str(existing, "departure", "");
            _stack.Controls.Add(_departure);
            // true targets the start point and false the end point.
            var depBtn = Ui.GhostButton("地图选点", (_, __) => PickLocation(true), 90);
            depBtn.Margin = new Padding(0, 4, 0, 0);
            _stack.Controls.Add(depBtn);

            _stack.Controls.Add(FieldLabel("* 终点", 12, 4));
            _arrive = Ui.Input("", false, 360); _arrive.ReadOnly = true;
            if (existing != null) _arrive.Text = Jx.Str(existing, "arrive", "");
            _stack.Controls.Add(_arrive);
            var arriveBtn = Ui.GhostButton("地图选点", (_, __) => PickLocation(false), 90);
            arriveBtn.Margin = new Padding(0, 4, 0, 0);
            _stack.Controls.Add(arriveBtn);

            _stack.Controls.Add(FieldLabel("* 人数", 12, 4));
            _provide = new NumericUpDown { Font = Theme.FBody, Width = 120, Minimum = 1, Maximum = 10, Value = 1 };
            if (existing != null) _provide.Value = Math.Max(1, Math.Min(10, Jx.Int(existing, "provide", 1)));
            _stack.Controls.Add(_provide);

            _stack.Controls.Add(FieldLabel("人均费用", 12, 4));
            _outlay = Ui.Input("0", false, 120);
            if (existing != null) _outlay.Text = Jx.Str(existing, "outlay", "0");
            _stack.Controls.Add(_outlay);

            _stack.Controls.Add(FieldLabel("* 行程描述", 12, 4));
            _detail = new TextBox { Font = Theme.FBody, Width = 460, Height = 100, Multiline = true, ScrollBars = ScrollBars.Vertical };
            if (existing != null) _detail.Text = Jx.Str(existing, "detail", "");
            _stack.Controls.Add(_detail);

            // Coordinates and region names are restored only when editing. A new post keeps zeros
            // and empty strings until a location is picked, and since both location boxes are
            // required and read-only, a pick is needed before submitting.
            if (existing != null)
            {
                _lng = Jx.Dbl(existing, "lng", 0d);
                _lat = Jx.Dbl(existing, "lat", 0d);
                // The camelCase key is read first; the snake_case key serves as its default, and 0
                // is the default after that.
                _arriveLng = Jx.Dbl(existing, "arriveLng", Jx.Dbl(existing, "arrive_lng", 0d));
                _arriveLat = Jx.Dbl(existing, "arriveLat", Jx.Dbl(existing, "arrive_lat", 0d));
                _mergerName = Jx.Str(existing, "merger_name", "");
                _province = Jx.Str(existing, "province", "");
                _city = Jx.Str(existing, "city", "");
                _district = Jx.Str(existing, "district", "");
                // When both departure coordinates are zero, a fixed pair is used instead, and
                // PickLocation then opens the picker at it. The arrival pair gets no such
                // replacement.
                if (_lng == 0 && _lat == 0) { _lng = 120.990915; _lat = 30.860464; }
            }

            _msg = new Label { Text = "", Font = Theme.FSmall, ForeColor = Theme.Danger, AutoSize = true, Margin = new Padding(0, 8, 0, 0) };
            _stack.Controls.Add(_msg);

            var btn = Ui.PrimaryButton(_isEdit ? "确认编辑" : "确认发布", async (s, __) => { var b = (Control)s; b.Enabled = false; await Submit(); b.Enabled = true; }, 140);   // 提交中不再受理点击
            btn.Margin = new Padding(0, 16, 0, 0);
            _stack.Controls.Add(btn);
            _stack.Controls.Add(new Panel { Width = 1, Height = 1, Margin = new Padding(0, 0, 0, 20), BackColor = Color.Transparent });
            StretchInputs();
        }

        /// <summary>
        /// Builds a field caption with the given top and bottom margins in pixels; (12, 4) leaves
        /// 12 above and 4 below.
        /// </summary>
        private static Label FieldLabel(string text, int top, int bottom)
        {
            return new Label
            {
                Text = text,
                Font = Theme.FBody,
                ForeColor = Theme.Text,
                AutoSize = true,
                Margin = new Padding(0, top, 0, bottom)
            };
        }

        /// <summary>
        /// Opens the picker at the stored coordinates of the chosen end, so an edit reopens near
        /// the saved point.
        /// </summary>
        private void PickLocation(bool departure)
        {
            var lat = departure ? _lat : _arriveLat;
            var lng = departure ? _lng : _arriveLng;
            using (var picker = new LocationPickerForm(lat, lng))
            {
                if (picker.ShowDialog() != DialogResult.OK) return;
                if (departure)
                {
                    // Shows the short name when the picker gives one, and the merger name
                    // otherwise.
                    _departure.Text = string.IsNullOrEmpty(picker.ShortName) ? picker.MergerName : picker.ShortName;
                    _lng = picker.Lng;
                    _lat = picker.Lat;
                    // Region names come only from the departure pick; choosing an end point leaves
                    // them describing the start.
                    _mergerName = picker.MergerName;
                    _province = picker.Province;
                    _city = picker.City;
                    _district = picker.District;
                }
                else
                {
                    _arrive.Text = string.IsNullOrEmpty(picker.ShortName) ? picker.MergerName : picker.ShortName;
                    _arriveLng = picker.Lng;
                    _arriveLat = picker.Lat;
                }
            }
        }

        /// <summary>
        /// Same checks, in the same order, as PublishForm's Submit; the coordinates and region
        /// fields are not checked.
        /// </summary>
        private async Task Submit()
        {
            if (string.IsNullOrWhiteSpace(_topic.Text)) { _msg.Text = "标题不能为空"; return; }
            if (string.IsNullOrWhiteSpace(_departure.Text)) { _msg.Text = "起点不能为空"; return; }
            if (string.IsNullOrWhiteSpace(_arrive.Text)) { _msg.Text = "终点不能为空"; return; }
            if (string.IsNullOrWhiteSpace(_detail.Text)) { _msg.Text = "行程描述不能为空"; return; }

            // Arrival coordinates are sent under snake_case keys, whichever key they were loaded
            // from.
            var body = new Dictionary<string, object>
            {
                { "topic", _topic.Text.Trim() },
                { "style", _style.SelectedIndex },
                { "date", _date.Value.ToString("yyyy-MM-dd") + " 00:00:00" },
                { "departure", _departure.Text.Trim() },
                { "arrive", _arrive.Text.Trim() },
                { "provide", (int)_provide.Value },
                { "outlay", _outlay.Text.Trim() },
                { "detail", _detail.Text.Trim() },
                { "lng", _lng },
                { "lat", _lat },
                { "arrive_lng", _arriveLng },
                { "arrive_lat", _arriveLat },
                { "merger_name", _mergerName },
                { "province", _province },
                { "city", _city },
                { "district", _district }
            };
            if (_isEdit) body["id"] = _id;
            // Edits post to /update here, while PublishForm uses /edit.
            var r = await ApiClient.PostAsync(Prefix + (_isEdit ? "/update" : "/create"), body);

            // Success closes the form; failure shows the server's msg, or a generic text, and
            // keeps the inputs.
            if (Jx.Int(r, "code", 0) == 0)
            {
                Ui.Toast(_isEdit ? "编辑成功" : "发布成功");
                Close();
            }
            else
                _msg.Text = Jx.Str(r, "msg", "操作失败");
        }
    }
}
