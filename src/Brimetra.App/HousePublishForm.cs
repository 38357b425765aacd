/*
 * A WinForms dialog that creates a new house listing, or edits an existing one when given a
 * positive id, building its whole layout in code inside one scrolling top-down panel. On Load,
 * edit mode posts the id to the info endpoint and keeps the returned record. BuildForm then
 * creates every field, seeded from that record, and restores rooms before handing stored images to
 * the house picker or to the room editors. Uploads and submission share the _busy flag and report
 * progress or errors through the one _msg label. Submit validates the input, flattens prices,
 * checkboxes, house media and room images into a payload, and posts either create or update; on
 * success it closes the form.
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
    /// <summary>发布 / 编辑民宿（/villa/house/info、create、update）。图片分两类：
    /// 房源图片 / 视频（无房间）保存为 images 里 roomIndex = -1 的项；
    /// 各房间图片挂在该房间下（roomIndex 为房间序号）。保存时把两者按顺序
    /// 汇总成一个 images 提交。</summary>
    public class HousePublishForm : Form
    {
        /// <summary>
        /// Values of zero or below put the form in create mode; _isEdit and the choice of endpoint
        /// both come from this.
        /// </summary>
        private readonly int _id;
        private readonly bool _isEdit;
        private readonly FlowLayoutPanel _stack;

        private TextBox _title;
        private TextBox _description;
        private TextBox _province, _city, _district, _address;
        private TextBox _area;
        private TextBox _layout;
        private ComboBox _houseType, _rentWay, _ownerType;
        /// <summary>
        /// Keyed by the rent-type keys of RemoteConfig.RentTypeOrder; Submit walks the same key
        /// order to read the boxes back.
        /// </summary>
        private readonly Dictionary<string, TextBox> _priceCtrls = new Dictionary<string, TextBox>();
        private HouseImagePicker _houseImages;      // 房源图片（无房间），保存 roomIndex=-1
        private FlowLayoutPanel _roomsHost;         // 房间列表容器
        /// <summary>
        /// Position in this list is the room index: it is sent as roomIndex for that room's images,
        /// and RemoveRoom renumbers Sort from it.
        /// </summary>
        private readonly List<HouseRoomEditor> _rooms = new List<HouseRoomEditor>();
        /// <summary>
        /// Filled only by RemoveRoom and merged into delimg at submit time, which happens only in
        /// edit mode.
        /// </summary>
        private readonly List<string> _extraDelimg = new List<string>();   // 已移除房间的图片 URL（保存时一并删除）
        private Button _addRoomBtn;
        private WrapPanel _facPanel;
        private readonly List<CheckBox> _facilityCbs = new List<CheckBox>();
        private WrapPanel _svcPanel;
        private readonly List<CheckBox> _serviceCbs = new List<CheckBox>();
        private Label _msg;
        private Button _submitBtn;
        /// <summary>
        /// Set while an upload or a submit is running; all three entry points return early when it
        /// is true.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Zero means "no location chosen yet". Submit rejects zero coordinates, and PickLocation
        /// never overwrites them with zero.
        /// </summary>
        private double _lng;
        private double _lat;
        /// <summary>
        /// Every row built by MakePriceRow is registered here so StretchFields can widen it.
        /// </summary>
        private readonly List<Panel> _priceRows = new List<Panel>();
        /// <summary>
        /// Stays null in create mode, and also when the info request fails, so every field then
        /// starts empty.
        /// </summary>
        private Dictionary<string, object> _existing;

        public HousePublishForm(int id)
        {
            _id = id;
            _isEdit = id > 0;
            Text = _isEdit ? "编辑民宿" : "发布民宿";
            StartPosition = FormStartPosition.CenterParent;
            // 默认比较高，内容多时自带垂直滚动
            Size = new Size(680, 820);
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
                BackColor = Theme.Bg,
            };
            Controls.Add(_stack);
            // 窗口大小变化时：一律跟随新宽度（内容宽、按钮、房间卡片都撑满），而不是仍停在最初创建时写死的宽度
            _stack.Resize += (s, e) => StretchFields();
            // Building is deferred to Load so the "loading" placeholder is visible while the info
            // request is awaited.
            Load += async (s, e) => await LoadAsync();
        }

        /// <summary>内容区可用宽度（内容宽度 = 面板宽 − 垂直滚动条 − 左右内边距）。</summary>
        private int FieldWidth => Math.Max(400, _stack.Width - SystemInformation.VerticalScrollBarWidth - _stack.Padding.Horizontal);

        /// <summary>把单列的输入框/区域/下拉按钮安排到面板当前宽度（省市区在 FieldWidth 上三等分），窗口大小变化时随之重排。</summary>
        private void StretchFields()
        {
            // Before BuildForm has run, no fields exist yet, so resizes during loading do nothing.
            if (_title == null || _stack == null) return;
            int w = FieldWidth;
            if (_title != null) _title.Width = w;
            if (_description != null) _description.Width = w;
            if (_address != null) _address.Width = w;
            if (_layout != null) _layout.Width = Math.Min(w, 260);
            // The three region boxes share the width minus their two 10px left margins. For
            // example, w = 640 gives (640 − 20) / 3 = 206 each, with a floor of 120.
            int small = Math.Max(120, (w - 20) / 3);
            if (_province != null) _province.Width = small;
            if (_city != null) _city.Width = small;
            if (_district != null) _district.Width = small;
            // Price rows, the add-room button and room cards sit inside priceBox, whose 12px
            // padding on each side takes 24px. For example, w = 640 gives 616, with a floor of
            // 240.
            int pw = Math.Max(240, w - 24);
            foreach (var row in _priceRows) row.Width = pw;
            if (_addRoomBtn != null) _addRoomBtn.Width = pw;
            if (_facPanel != null) _facPanel.SetWidth(w);
            if (_svcPanel != null) _svcPanel.SetWidth(w);
            if (_houseImages != null) _houseImages.SetWidth(w);
            foreach (var room in _rooms) room.SetWidth(pw);   // 每个房间卡片也跟随窗口宽自适应
        }

        private async Task LoadAsync()
        {
            _stack.Controls.Clear();
            // Placeholder shown while the info request is pending; it is cleared again before
            // BuildForm.
            _stack.Controls.Add(Ui.Text("加载中…", Theme.FBody, Theme.SubText));
            if (_isEdit)
            {
                var resp = await ApiClient.PostAsync("/villa/house/info", new Dictionary<string, object> { { "id", _id } });
                // A non-zero code or a missing data node leaves _existing null.
                if (Jx.Int(resp, "code", 0) == 0 && Jx.Get(resp, "data") != null)
                {
                    var data = Jx.Get(resp, "data");
                    // The record may arrive wrapped under "house" or as the data object itself;
                    // both shapes are accepted.
                    _existing = Jx.Get(data, "house") != null
                        ? Jx.Map(Jx.Get(data, "house"))
                        : Jx.Map(data);
                }
            }
            _stack.Controls.Clear();
            BuildForm();
        }

        private void BuildForm()
        {
            // e is null in create mode, so each field below falls back to an empty string or a
            // default.
            var e = _existing;
            _stack.Controls.Add(new Label { Text = _isEdit ? "编辑民宿" : "发布民宿", Font = Theme.FTitle, ForeColor = Theme.Text, AutoSize = true, Margin = new Padding(0, 0, 0, 14) });

            // ── 基本信息 ──
            _stack.Controls.Add(SectionTitle("基本信息"));
            _stack.Controls.Add(Field("标题 *"));
            _title = Ui.Input("", false, 520);
            _title.Text = e != null ? Jx.Str(e, "title") : "";
            _stack.Controls.Add(_title);

            _stack.Controls.Add(Field("描述"));
            _description = new TextBox { Font = Theme.FBody, Width = 520, Height = 66, Multiline = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.FixedSingle };
            _description.Text = e != null ? Jx.Str(e, "description") : "";
            _stack.Controls.Add(_description);

            // ── 位置信息 ──
            // 省 / 市 / 区由「地图选点」自动填入，直接显示该地区，不可手动修改（详细地址仍可补充）
            _stack.Controls.Add(SectionTitle("位置信息"));
            _stack.Controls.Add(Field("省 / 市 / 区（地图选点后自动获取，不可修改）"));
            var regionRow = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, BackColor = Theme.Bg, Margin = new Padding(0, 0, 0, 4) };
            // These three boxes are read-only and only PickLocation writes new values into them.
            _province = ReadOnlyInput(150);
            _province.Text = e != null ? Jx.Str(e, "province") : "";
            _city = ReadOnlyInput(150);
            _city.Text = e != null ? Jx.Str(e, "city") : "";
            _city.Margin = new Padding(10, 0, 0, 0);
            _district = ReadOnlyInput(150);
            _district.Text = e != null ? Jx.Str(e, "district") : "";
            _district.Margin = new Padding(10, 0, 0, 0);
            regionRow.Controls.Add(_province); regionRow.Controls.Add(_city); regionRow.Controls.Add(_district);
            _stack.Controls.Add(regionRow);
            _stack.Controls.Add(Field("详细地址 *"));
            _address = Ui.Input("", false, 520);
            _address.Text = e != null ? Jx.Str(e, "address") : "";
            _stack.Controls.Add(_address);
            // Coordinates are read as strings and parsed; text that does not parse becomes 0,
            // which Submit treats as "no location".
            _lng = e != null ? ParseDbl(Jx.Str(e, "lng")) : 0;
            _lat = e != null ? ParseDbl(Jx.Str(e, "lat")) : 0;
            var mapBtn = Ui.GhostButton("🗺 地图选点", (s, ev) => PickLocation(), 110);
            mapBtn.Margin = new Padding(0, 6, 0, 0);
            _stack.Controls.Add(mapBtn);

            // ── 房屋属性 ──
            _stack.Controls.Add(SectionTitle("房屋属性"));
            _stack.Controls.Add(Field("面积（㎡）"));
            _area = Ui.Input("", false, 160);
            // ExistingArea turns a stored area of zero or one that does not parse into an empty
            // box.
            _area.Text = ExistingArea(e);
            _stack.Controls.Add(_area);
            _stack.Controls.Add(Field("户型"));
            _layout = Ui.Input("如 3室2厅", false, 260);
            _layout.Text = e != null ? Jx.Str(e, "layout") : "";
            _stack.Controls.Add(_layout);
            _stack.Controls.Add(Field("房屋类型"));
            // Stored values that are not in the option list fall back to the first option (see
            // Combo).
            _houseType = Combo(RemoteConfig.HouseTypes, e != null ? Jx.Str(e, "house_type") : "");
            _stack.Controls.Add(_houseType);
            _stack.Controls.Add(Field("出租方式 *"));
            _rentWay = Combo(RemoteConfig.RentWays, e != null ? Jx.Str(e, "rent_way") : "");
            _stack.Controls.Add(_rentWay);
            _stack.Controls.Add(Field("运营类型"));
            _ownerType = Combo(RemoteConfig.OwnerTypes, e != null ? Jx.Str(e, "owner_type") : "");
            _stack.Controls.Add(_ownerType);

            // ── 价格设置 ──
            _stack.Controls.Add(SectionTitle("价格设置"));
            var priceBox = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Theme.PrimaryLight, Padding = new Padding(12), Margin = new Padding(0, 2, 0, 8) };
            priceBox.Controls.Add(new Label { Text = "整租价格", Font = Theme.FSmallBold, ForeColor = Theme.SubText, AutoSize = true, Margin = new Padding(0, 0, 0, 8) });
            // Reset so that the price lists hold only the rows and boxes created by this build.
            _priceRows.Clear();
            _priceCtrls.Clear();
            // Price may be stored as a JSON string or as an object; MaybeMap accepts both.
            var priceMap = MaybeMap(e != null ? Jx.Get(e, "price") : null);
            foreach (var key in RemoteConfig.RentTypeOrder)
            {
                string label;
                // When there is no label, or an empty one, the raw key is shown instead.
                if (!RemoteConfig.RentTypeLabels.TryGetValue(key, out label) || string.IsNullOrEmpty(label)) label = key;
                var row = MakePriceRow(label + "价（元）", out TextBox box);
                if (priceMap != null && priceMap.ContainsKey(key))
                {
                    var pv = priceMap[key];
                    string ps = Convert.ToString(pv);
                    // Stored prices of "0" or "0.0" are treated as unset and leave the box empty.
                    if (pv != null && ps != "0" && ps != "0.0") box.Text = ps;
                }
                _priceCtrls[key] = box;
                priceBox.Controls.Add(row);
            }

            // ── 房间（与价格同一卡片内；图片挂在房间下）──
            _roomsHost = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Color.Transparent, Margin = new Padding(0, 6, 0, 0) };
            // Rooms live in the same card as the prices, so they use the same inner width (pw) in
            // StretchFields.
            priceBox.Controls.Add(_roomsHost);
            // A null room creates a blank editor; the editor's image adds are wired in AddRoom.
            _addRoomBtn = Ui.GhostButton("+ 添加房间", (s, ev) => AddRoom(null, null), 140);
            _addRoomBtn.Margin = new Padding(0, 6, 0, 0);
            priceBox.Controls.Add(_addRoomBtn);
            _stack.Controls.Add(priceBox);

            // ── 配套设施 ──
            _stack.Controls.Add(SectionTitle("配套设施"));
            _facPanel = new WrapPanel { BackColor = Theme.Bg, Margin = new Padding(0, 0, 0, 4) };
            _facilityCbs.Clear();
            // A checkbox starts checked when its option text exactly matches a name in the stored
            // list.
            var facSet = SelectedSet(e, "facilities");
            foreach (string fac in RemoteConfig.FacilityOptions)
            {
                var cb = new CheckBox { Text = fac, Font = Theme.FSmall, AutoSize = true, Checked = facSet.Contains(fac), Margin = new Padding(0) };
                _facilityCbs.Add(cb);
                _facPanel.Controls.Add(cb);
            }
            _stack.Controls.Add(_facPanel);

            // ── 额外服务（同配套设施复选）──
            _stack.Controls.Add(SectionTitle("额外服务"));
            _svcPanel = new WrapPanel { BackColor = Theme.Bg, Margin = new Padding(0, 0, 0, 4) };
            _serviceCbs.Clear();
            var svcSet = SelectedSet(e, "services");
            foreach (string svc in RemoteConfig.ServiceOptions)
            {
                var cb = new CheckBox { Text = svc, Font = Theme.FSmall, AutoSize = true, Checked = svcSet.Contains(svc), Margin = new Padding(0) };
                _serviceCbs.Add(cb);
                _svcPanel.Controls.Add(cb);
            }
            _stack.Controls.Add(_svcPanel);

            // ── 房源图片（房屋主媒体，roomIndex=-1 表示属于房屋本体）──
            _stack.Controls.Add(SectionTitle("房源图片 / 视频（房屋主媒体，不属于任何房间）"));
            // Max 9 covers images and the video together; UploadInto and UploadVideoInto both stop
            // at Max.
            _houseImages = new HouseImagePicker { Max = 9, AllowVideo = true, BackColor = Theme.Bg };
            _houseImages.AddRequested += async (s, ev) => await UploadInto(_houseImages);
            _houseImages.AddVideoRequested += async (s, ev) => await UploadVideoInto(_houseImages);
            _stack.Controls.Add(_houseImages);
            _stack.Controls.Add(Hint("图片与视频合计最多 9 个，视频限 1 个 MP4；图片至少 1 张"));

            // ── 编辑模式：先恢复各房间，再把混合 images 按 roomIndex 分发（-1 → 房源图片 / 视频；≥0 → 对应房间）──
            if (e != null)
            {
                // Rooms must be restored before images, because DistributeExistingImages looks
                // rooms up by index in _rooms; in the reverse order every room image would be
                // dropped.
                foreach (var rm in ListMappers.ParseList(Jx.Get(e, "rooms_arr")))
                    AddRoom(Jx.Map(rm), null);
                DistributeExistingImages(ListMappers.ParseList(Jx.Get(e, "images")));
            }

            _msg = new Label { Text = "", Font = Theme.FSmall, ForeColor = Theme.Danger, AutoSize = true, Margin = new Padding(0, 8, 0, 0) };
            _stack.Controls.Add(_msg);
            _submitBtn = Ui.PrimaryButton(_isEdit ? "确认编辑" : "确认发布", async (s, ev) => await Submit(), 150);
            _submitBtn.Margin = new Padding(0, 14, 0, 0);
            _stack.Controls.Add(_submitBtn);
            // Empty spacer whose bottom margin keeps the submit button off the panel's bottom edge
            // when scrolled down.
            _stack.Controls.Add(new Panel { Width = 1, Height = 1, Margin = new Padding(0, 0, 0, 20), BackColor = Color.Transparent });

            // Runs once here because the Resize events that fired earlier returned while _title
            // was still null.
            StretchFields();   // 首屏按当前窗口宽铺满
        }

        private static Label SectionTitle(string text)
        {
            return new Label { Text = text, Font = Theme.FSubTitle, ForeColor = Theme.Text, AutoSize = true, Margin = new Padding(0, 14, 0, 6) };
        }

        private static Label Field(string text)
        {
            return new Label { Text = text, Font = Theme.FBody, ForeColor = Theme.Text, AutoSize = true, Margin = new Padding(0, 8, 0, 4) };
        }

        private static Label Hint(string text)
        {
            return new Label { Text = text, Font = Theme.FSmall, ForeColor = Theme.SubText, AutoSize = true, Margin = new Padding(0, 2, 0, 4) };
        }

        /// <summary>只读输入框（仅用于回显「省 / 市 / 区」这类由地图选点回填、本页不允许直接改的字段）。</summary>
        private static TextBox ReadOnlyInput(int width)
        {
            return new TextBox
            {
                Font = Theme.FBody,
                Width = width,
                BorderStyle = BorderStyle.FixedSingle,
                ReadOnly = true,
                BackColor = Color.FromArgb(240, 241, 243),
                ForeColor = Theme.SubText,
                TabStop = false,
            };
        }

        private static ComboBox Combo(List<string> options, string current)
        {
            // DropDownList allows only listed values, so Submit always reads one of the options or
            // null.
            var cb = new ComboBox { Font = Theme.FBody, Width = 240, DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (var o in options) cb.Items.Add(o);
            int i = options.IndexOf(current);
            // The stored value's index is selected when found; otherwise the first option, or -1
            // for an empty list. For example, options [A, B] with current "C" selects A.
            cb.SelectedIndex = i >= 0 ? i : (cb.Items.Count > 0 ? 0 : -1);
            return cb;
        }

        /// <summary>生成一行价格输入（标签 + 输入框）。挂进 _priceRows 便于窗口变宽时也变宽。</summary>
        private Panel MakePriceRow(string label, out TextBox box)
        {
            // Fixed layout: a 90px label at x = 0 and the box at x = 94.
            var row = new Panel { Height = 30, Margin = new Padding(0, 0, 0, 6), BackColor = Color.Transparent };
            row.Controls.Add(new Label { Text = label, Font = Theme.FSmall, ForeColor = Theme.SubText, AutoSize = false, Width = 90, Height = 24, TextAlign = ContentAlignment.MiddleLeft, Location = new Point(0, 3), BackColor = Color.Transparent });
            var tb = Ui.Input("", false, 140);
            tb.Location = new Point(94, 1);
            tb.Width = 140;
            row.Controls.Add(tb);
            // 98 is the box's x offset of 94 plus a 4px right gap. For example, a 616px row gives
            // a 518px box, never below 80.
            row.Resize += (s, ev) => tb.Width = Math.Max(80, row.Width - 98);   // 随窗口宽加宽
            _priceRows.Add(row);
            box = tb;
            return row;
        }

        /// <summary>添加一个房间编辑器；imageUrls（编辑回填的既有图）按顺序挂到该房间的图片组里。</summary>
        private void AddRoom(Dictionary<string, object> room, List<string> imageUrls)
        {
            // The editor receives the index it will occupy once it is appended below.
            var editor = new HouseRoomEditor(_rooms.Count, room);
            editor.RemoveRequested += (s, ev) => RemoveRoom(editor);
            // Room pickers only wire image uploads; video upload is wired only for the house
            // picker.
            editor.Images.AddRequested += async (s, ev) => await UploadInto(editor.Images);
            // Same width formula as pw in StretchFields, so a room added later matches the
            // existing rows.
            editor.SetWidth(Math.Max(240, FieldWidth - 24));   // 随窗口宽自适应（铺满可变宽度面板）
            _rooms.Add(editor);
            _roomsHost.Controls.Add(editor);
            // Both calls in this form pass null here; stored room images reach the editors through
            // DistributeExistingImages instead.
            if (imageUrls != null) foreach (var u in imageUrls) editor.Images.AddExisting(u);
        }

        /// <summary>移除房间：该房间的图片记入 _extraDelimg，随保存一起删除。</summary>
        private void RemoveRoom(HouseRoomEditor room)
        {
            // Images of a removed room will not appear in the submitted images list, so both its
            // current and already-deleted URLs are queued for deletion.
            foreach (var u in room.Images.Urls) _extraDelimg.Add(u);
            foreach (var u in room.Images.DeletedUrls) _extraDelimg.Add(u);
            _rooms.Remove(room);
            _roomsHost.Controls.Remove(room);
            room.Dispose();
            // Closes the gap in numbering: removing room 1 of three turns the old room 2 into room
            // 1. Submit uses the list position as roomIndex.
            for (int i = 0; i < _rooms.Count; i++) _rooms[i].Sort = i;   // 重排序号
        }

        /// <summary>编辑时：把混合 images 按 roomIndex 分发（-1→房源图片；≥0→对应房间）。</summary>
        private void DistributeExistingImages(List<object> images)
        {
            foreach (var it in images)
            {
                // An entry may be a bare URL string, which counts as house media (ri stays -1), or
                // an object with url and index fields.
                string u = it as string;
                int ri = -1;
                if (u == null)
                {
                    u = Jx.Str(it, "url");
                    // Either roomIndex or room_index is accepted, falling back to -1.
                    ri = Jx.Int(it, "roomIndex", Jx.Int(it, "room_index", -1));
                }
                if (string.IsNullOrEmpty(u)) continue;
                // Videos always go to the house picker whatever their index. Entries whose index
                // is at or beyond the room count are not added anywhere.
                if (ListMappers.IsVideo(it)) _houseImages.AddExisting(u, true);
                else if (ri < 0) _houseImages.AddExisting(u);
                else if (ri < _rooms.Count) _rooms[ri].Images.AddExisting(u);
            }
        }

        /// <summary>打开地图选点窗体；选定地点后回填 省 / 市 / 区、详细地址与坐标。</summary>
        private void PickLocation()
        {
            using (var dlg = new LocationPickerForm(_lat, _lng))
            {
                // Cancelling leaves every field and coordinate unchanged.
                if (dlg.ShowDialog() != DialogResult.OK) return;
                // Only non-empty results overwrite, so a partial result keeps the earlier
                // province, city or district.
                if (!string.IsNullOrEmpty(dlg.Province)) _province.Text = dlg.Province;
                if (!string.IsNullOrEmpty(dlg.City)) _city.Text = dlg.City;
                if (!string.IsNullOrEmpty(dlg.District)) _district.Text = dlg.District;
                // Address falls back from Address to MergerName to ShortName; when all three are
                // empty the typed address stays.
                string addr = !string.IsNullOrEmpty(dlg.Address) ? dlg.Address
                            : (!string.IsNullOrEmpty(dlg.MergerName) ? dlg.MergerName : dlg.ShortName);
                if (!string.IsNullOrEmpty(addr)) _address.Text = addr;
                // A zero coordinate from the picker is treated as "none" and keeps the previous
                // value.
                if (dlg.Lng != 0) _lng = dlg.Lng;
                if (dlg.Lat != 0) _lat = dlg.Lat;
            }
        }

        /// <summary>通用选图上传：把返回的图片 URL 加到指定预览区（房源图片 / 各房间图片共用）。</summary>
        private async Task UploadInto(HouseImagePicker picker)
        {
            // Checked before the file dialog opens, so no second upload can start during a running
            // upload or submit.
            if (_busy) return;
            using (var dlg = new OpenFileDialog { Multiselect = true, Filter = "图片|*.jpg;*.jpeg;*.png;*.gif;*.webp" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Set only after a file is chosen, so cancelling the dialog never leaves the form
                // busy.
                _busy = true;
                _msg.ForeColor = Theme.SubText;
                _msg.Text = "上传中…";
                try
                {
                    foreach (string filePath in dlg.FileNames)
                    {
                        // Checked before each file; once the picker is full, the remaining
                        // selected files are not uploaded.
                        if (picker.Count >= picker.Max) break;
                        var up = await ApiClient.UploadAsync("/upload/upload", filePath, "file",
                            new Dictionary<string, object> { { "service", "villa" }, { "module", "house" } });
                        // A failed file shows the server message and the loop moves on to the next
                        // file.
                        if (Jx.Int(up, "code", 0) != 0)
                        {
                            _msg.ForeColor = Theme.Danger;
                            _msg.Text = Jx.Str(up, "msg", "图片上传失败");
                            continue;
                        }
                        var data = Jx.Get(up, "data");
                        // The URL falls back to the "path" field when "url" is absent.
                        string url = data != null ? Jx.Str(data, "url", Jx.Str(data, "path")) : "";
                        if (string.IsNullOrEmpty(url)) { _msg.ForeColor = Theme.Danger; _msg.Text = "图片上传失败"; continue; }
                        picker.Add(url);
                    }
                    // The colour was reset to SubText at the start, so Danger here means some file
                    // in this batch failed and its message is kept.
                    if (_msg.ForeColor != Theme.Danger) { _msg.ForeColor = Theme.SubText; _msg.Text = ""; }   // 有失败项时留着提示
                }
                catch (Exception ex) { _msg.ForeColor = Theme.Danger; _msg.Text = "图片上传失败：" + ex.Message; }
                finally { _busy = false; }
            }
        }

        /// <summary>上传视频（.mp4）到「房源图片」：同样走 /upload/upload。</summary>
        private async Task UploadVideoInto(HouseImagePicker picker)
        {
            // Allows at most one video, and only while the shared image/video count is under Max.
            if (_busy || picker.Count >= picker.Max || picker.VideoCount >= 1) return;
            using (var dlg = new OpenFileDialog { Multiselect = false, Filter = "MP4 视频|*.mp4" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                _busy = true;
                _msg.ForeColor = Theme.SubText;
                _msg.Text = "上传中…";
                try
                {
                    var up = await ApiClient.UploadAsync("/upload/upload", dlg.FileName, "file",
                        new Dictionary<string, object> { { "service", "villa" }, { "module", "house" } });
                    // The return runs inside try, so finally still clears _busy.
                    if (Jx.Int(up, "code", 0) != 0) { _msg.ForeColor = Theme.Danger; _msg.Text = Jx.Str(up, "msg", "视频上传失败"); return; }
                    var data = Jx.Get(up, "data");
                    string url = data != null ? Jx.Str(data, "url", Jx.Str(data, "path")) : "";
                    if (string.IsNullOrEmpty(url)) { _msg.ForeColor = Theme.Danger; _msg.Text = "视频上传失败"; return; }
                    picker.AddVideo(url);
                    _msg.ForeColor = Theme.SubText;
                    _msg.Text = "";
                }
                catch (Exception ex) { _msg.ForeColor = Theme.Danger; _msg.Text = "视频上传失败：" + ex.Message; }
                finally { _busy = false; }
            }
        }

        private async Task Submit()
        {
            if (_busy) return;
            // Checks run in order, and only the first failure is shown.
            if (string.IsNullOrWhiteSpace(_title.Text)) { Fail("请填写标题"); return; }
            // A location counts as chosen only with a province, a city and non-zero coordinates,
            // all set by PickLocation; district is not required.
            if (string.IsNullOrWhiteSpace(_province.Text) || string.IsNullOrWhiteSpace(_city.Text) || _lat == 0 || _lng == 0) { Fail("请先点击「地图选点」选择房屋位置"); return; }
            if (string.IsNullOrWhiteSpace(_address.Text)) { Fail("请填写详细地址"); return; }
            if (_houseImages.ImageCount == 0) { Fail("请至少上传 1 张房源图片"); return; }
            // Every remaining room needs a name before anything is sent.
            foreach (var rm in _rooms) if (string.IsNullOrEmpty(rm.RoomName)) { Fail("请填写房间名称"); return; }

            var price = new Dictionary<string, object>();
            foreach (var key in RemoteConfig.RentTypeOrder)
            {
                string pv = _priceCtrls.ContainsKey(key) ? _priceCtrls[key].Text.Trim() : "";
                double amt;
                // Empty or non-numeric prices are left out of the map entirely rather than sent as
                // 0; parsing follows the current culture.
                if (pv.Length > 0 && Double.TryParse(pv, out amt)) price[key] = amt;
            }
            var facs = _facilityCbs.Where(c => c.Checked).Select(c => (object)c.Text).ToList();
            var svcs = _serviceCbs.Where(c => c.Checked).Select(c => (object)c.Text).ToList();

            // images 为 [{url, sort, type?, roomIndex}]：视频项加 type:"video"，
            // roomIndex=-1 表示房屋主媒体（不属于任何房间），否则为该房间的序号。
            var images = new List<object>();
            // sort is the running length of images, so it is global: two house items and then one
            // room-0 image get sorts 0, 1 and 2, with roomIndex -1, -1 and 0.
            for (int i = 0; i < _houseImages.Count; i++)   // 房源图片 / 视频 → roomIndex=-1
            {
                var item = new Dictionary<string, object> { { "url", _houseImages.Urls[i] }, { "sort", images.Count }, { "roomIndex", -1 } };
                if (_houseImages.IsVideo(i)) item["type"] = "video";
                images.Add(item);
            }
            // ri is the list position, which matches each editor's renumbered Sort.
            for (int ri = 0; ri < _rooms.Count; ri++)      // 各房间图片 → 对应房间
                foreach (string u in _rooms[ri].Images.Urls)
                    images.Add(new Dictionary<string, object> { { "url", u }, { "sort", images.Count }, { "roomIndex", ri } });
            // Each editor builds its own room payload, in list order.
            var roomsArr = _rooms.Select(r => r.Collect()).ToList();

            double area;   // 编辑时面积按小数回显（"0.##"），按小数取回
            // An area that does not parse is sent as 0.
            if (!double.TryParse(_area.Text.Trim(), out area)) area = 0;
            var data = new Dictionary<string, object>
            {
                { "title", _title.Text.Trim() },
                { "description", _description.Text.Trim() },
                { "province", _province.Text.Trim() },
                { "city", _city.Text.Trim() },
                { "district", _district.Text.Trim() },
                { "address", _address.Text.Trim() },
                { "lat", _lat },
                { "lng", _lng },
                { "area", area },
                { "layout", _layout.Text.Trim() },
                { "house_type", _houseType.SelectedItem != null ? _houseType.SelectedItem.ToString() : "" },
                { "rent_way", _rentWay.SelectedItem != null ? _rentWay.SelectedItem.ToString() : "" },
                { "owner_type", _ownerType.SelectedItem != null ? _ownerType.SelectedItem.ToString() : "" },
                { "price", Json.Stringify(price) },
                { "facilities", Json.Stringify(facs) },
                { "services", Json.Stringify(svcs) },
                { "images", Json.Stringify(images) },
            };
            // price, facilities, services and images are sent as JSON strings, while rooms_arr is
            // sent as a list and only when rooms exist.
            if (roomsArr.Count > 0) data["rooms_arr"] = roomsArr;
            if (_isEdit) data["id"] = _id;
            // 待删图片（delimg）：房源图片 + 已移除房间 + 各房间被删除的既有图 URL 去重合并
            var delimg = _houseImages.DeletedUrls.Concat(_extraDelimg)
                .Where(u => !string.IsNullOrEmpty(u)).Distinct().ToList();
            // Room-level deletions are appended after the first Distinct, which is why the list is
            // deduplicated again below.
            foreach (var rm in _rooms) delimg.AddRange(rm.Images.DeletedUrls.Where(u => !string.IsNullOrEmpty(u)));
            delimg = delimg.Distinct().ToList();
            // delimg is attached only when editing; in create mode removed uploads are not
            // reported.
            if (_isEdit && delimg.Count > 0) data["delimg"] = delimg;

            _busy = true;
            // The button is disabled together with _busy so a second click cannot post twice.
            _submitBtn.Enabled = false;
            try
            {
                object resp = _isEdit
                    ? await ApiClient.PostAsync("/villa/house/update", data)
                    : await ApiClient.PostAsync("/villa/house/create", data);
                // Code 0 means success; any other code shows the server's msg, or a default
                // message.
                if (Jx.Int(resp, "code", 0) == 0)
                {
                    Ui.Toast(_isEdit ? "编辑成功" : "发布成功");
                    // After Close the form may be disposed, which is why finally checks IsDisposed
                    // before re-enabling the button.
                    Close();
                }
                else Fail(Jx.Str(resp, "msg", "操作失败"));
            }
            catch (Exception ex) { Fail("操作失败：" + ex.Message); }
            finally
            {
                _busy = false;
                if (!IsDisposed) _submitBtn.Enabled = true;
            }
        }

        private void Fail(string msg)
        {
            _msg.ForeColor = Theme.Danger;
            _msg.Text = msg;
        }

        /// <summary>
        /// Text that does not parse leaves v at 0, which callers treat as "missing".
        /// </summary>
        private static double ParseDbl(string s) { double v; Double.TryParse(s, out v); return v; }

        /// <summary>编辑模式下已有的「面积」：回显成文本；没有则留白。</summary>
        private static string ExistingArea(Dictionary<string, object> e)
        {
            if (e == null) return "";
            object val = Jx.Get(e, "area");
            if (val == null) return "";
            string s = Convert.ToString(val);
            double n;
            // "0.##" keeps at most two decimals: 85.5 becomes "85.5", 120 stays "120", 85.456
            // becomes "85.46". Zero, negative or non-numeric values give an empty string.
            if (Double.TryParse(s, out n) && n > 0) return n.ToString("0.##");
            return "";
        }

        private static Dictionary<string, object> MaybeMap(object raw)
        {
            if (raw == null) return null;
            string s = raw as string;
            // A string is first parsed as JSON and then mapped; any other value is mapped
            // directly.
            if (s != null) return Jx.Map(Json.Parse(s));
            return Jx.Map(raw);
        }

        /// <summary>把列表（字符串数组或对象数组）归一成名称集合（设施 / 服务）。</summary>
        private static HashSet<string> SelectedSet(Dictionary<string, object> e, string key)
        {
            var set = new HashSet<string>();
            if (e == null) return set;
            foreach (var it in ListMappers.ParseList(Jx.Get(e, key)))
            {
                string s = it as string;
                // String entries are added as they are, skipping empty ones; object entries use
                // "name", falling back to "title".
                if (s != null) { if (s.Length > 0) set.Add(s); continue; }
                var m = Jx.Map(it);
                if (m != null)
                {
                    string nm = Jx.Str(m, "name", Jx.Str(m, "title"));
                    if (nm.Length > 0) set.Add(nm);
                }
            }
            return set;
        }
    }
}
