/*
 * Edits one room: the constructor reads sort, id, name, per-rent-type prices, facilities and
 * services from an optional room map and lays out inputs in order, namely a header with a remove
 * button, the name, one price row per type in RemoteConfig.RentTypeOrder, facility and service
 * checkbox wraps, and an image picker. Collect turns the inputs back into a map with the same
 * keys. SetWidth pushes one content width down to the price rows, name box, wraps and picker.
 * WrapPanel, declared alongside, places its children row by row and sets its own height to fit
 * them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Brimetra.Core;

namespace Brimetra.App;

/// <summary>房间编辑块(新建/编辑房源 的房间项,对应 Flutter RoomEntry)。租金用 Dictionary&lt;string, object&gt; 保存。</summary>
internal class HouseRoomEditor : FlowLayoutPanel
{
    /// <summary>
    /// Set only when the source map has an id above 0; Collect then writes it back as "id", while
    /// new rooms leave the key out.
    /// </summary>
    public int? RoomId;
    /// <summary>
    /// Taken from the map's "sort" with the block index passed as the fallback, or the index itself
    /// when no map is given.
    /// </summary>
    public int Sort;
    public HouseImagePicker Images;
    /// <summary>
    /// One text box per rent type, keyed by the type string, read back by Collect.
    /// </summary>
    private readonly Dictionary<string, TextBox> _prices = new();
    private readonly List<CheckBox> _fac = new();
    private readonly List<CheckBox> _svc = new();
    /// <summary>
    /// Kept so SetWidth can resize every price row.
    /// </summary>
    private readonly List<Panel> _priceRows = new();
    private readonly TextBox _name;
    private WrapPanel _facWrap, _svcWrap;
    public event EventHandler RemoveRequested;

    public HouseRoomEditor(int index, Dictionary<string, object> room)
    {
        FlowDirection = FlowDirection.TopDown;
        WrapContents = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        BackColor = Color.FromArgb(255, 248, 240);
        Padding = new Padding(12);
        Margin = new Padding(0, 0, 0, 10);
        Width = 520;
        Sort = room != null ? Jx.Int(room, "sort", index) : index;
        if (room != null) { var id = Jx.Int(room, "id", 0); if (id > 0) RoomId = id; }

        var head = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, BackColor = Color.Transparent, Margin = new Padding(0, 0, 0, 6) };
        head.Controls.Add(new Label { Text = "房间 " + (index + 1), Font = Theme.FBold, ForeColor = Theme.Text, AutoSize = true, Margin = new Padding(0, 4, 12, 0) });
        // The button only raises RemoveRequested; taking the block off the form is left to the
        // subscriber.
        var remove = Ui.GhostButton("删除房间", (_, _) => RemoveRequested?.Invoke(this, EventArgs.Empty), 90);
        head.Controls.Add(remove);
        Controls.Add(head);

        Controls.Add(Lbl("名称 *"));
        _name = Ui.Input("", false, 240); _name.Text = room != null ? Jx.Str(room, "name", "") : "";
        Controls.Add(_name);

        Controls.Add(Lbl("各租期价格（元）"));
        // The stored price may be a map or a JSON string; MaybeMap turns either into a dictionary
        // or null.
        var priceMap = MaybeMap(room != null ? Jx.Get(room, "price") : null);
        foreach (var type in RemoteConfig.RentTypeOrder)
        {
            // A type with no label, or an empty one, is shown under its raw key.
            if (!RemoteConfig.RentTypeLabels.TryGetValue(type, out var label) || string.IsNullOrEmpty(label)) label = type;
            var row = MakeRow(label + "价（元）", out var tb);
            if (priceMap != null && priceMap.ContainsKey(type))
            {
                var v = priceMap[type];
                var s = Convert.ToString(v);
                // Stored zeros are left blank: a value whose string form is "0" or "0.0" leaves
                // the box empty, while 120 shows as "120".
                if (v != null && s != "0" && s != "0.0") tb.Text = s;
            }
            _prices[type] = tb;
            Controls.Add(row);
        }

        var existingFac = new HashSet<string>();
        // Entries may be plain strings or maps; for maps "name" is preferred over "title", and
        // empty names are ignored.
        foreach (var e in ListMappers.ParseList(room != null ? Jx.Get(room, "facilities") : null))
        {
            if (e is string s) { if (s.Length > 0) existingFac.Add(s); }
            else { var m = Jx.Map(e); if (m != null) { var n = Jx.Str(m, "name", Jx.Str(m, "title", "")); if (n.Length > 0) existingFac.Add(n); } }
        }
        Controls.Add(Lbl("配套设施"));
        _facWrap = new WrapPanel { BackColor = Color.Transparent, Margin = new Padding(0, 0, 0, 4) };
        foreach (var opt in RemoteConfig.FacilityOptions)
        {
            // Checkboxes exist only for RemoteConfig.FacilityOptions, so a stored facility outside
            // that list is not shown and is absent from Collect's result.
            var cb = new CheckBox { Text = opt, Font = Theme.FSmall, AutoSize = true, Checked = existingFac.Contains(opt), Margin = new Padding(0) };
            _fac.Add(cb);
            _facWrap.Controls.Add(cb);
        }
        Controls.Add(_facWrap);

        var existingSvc = new HashSet<string>();
        // Services are parsed the same way as facilities: strings or maps with "name" or "title".
        foreach (var e in ListMappers.ParseList(room != null ? Jx.Get(room, "services") : null))
        {
            if (e is string s) { if (s.Length > 0) existingSvc.Add(s); }
            else { var m = Jx.Map(e); if (m != null) { var n = Jx.Str(m, "name", Jx.Str(m, "title", "")); if (n.Length > 0) existingSvc.Add(n); } }
        }
        Controls.Add(Lbl("额外服务"));
        _svcWrap = new WrapPanel { BackColor = Color.Transparent, Margin = new Padding(0, 0, 0, 4) };
        foreach (var opt in RemoteConfig.ServiceOptions)
        {
            var cb = new CheckBox { Text = opt, Font = Theme.FSmall, AutoSize = true, Checked = existingSvc.Contains(opt), Margin = new Padding(0) };
            _svc.Add(cb);
            _svcWrap.Controls.Add(cb);
        }
        Controls.Add(_svcWrap);

        Controls.Add(Lbl("房间图片"));
        // AllowVideo is left at its default here, so the room picker offers images only, up to
        // nine.
        Images = new HouseImagePicker { Max = 9, BackColor = Color.Transparent };
        Images.SetWidth(480);
        Controls.Add(Images);
    }

    private Panel MakeRow(string label, out TextBox box)
    {
        var row = new Panel { Height = 30, Margin = new Padding(0, 0, 0, 6), BackColor = Color.Transparent };
        row.Controls.Add(new Label { Text = label, Font = Theme.FSmall, ForeColor = Theme.SubText, AutoSize = false, Width = 90, Height = 24, TextAlign = ContentAlignment.MiddleLeft, Location = new Point(0, 3), BackColor = Color.Transparent });
        var tb = Ui.Input("", false, 140);
        tb.Location = new Point(94, 1);
        tb.Width = 140;
        row.Controls.Add(tb);
        // Keeps the input 98 px narrower than its row with a minimum of 80, e.g. a 496 px row
        // gives a 398 px box.
        row.Resize += (_, _) => tb.Width = Math.Max(80, row.Width - 98);
        _priceRows.Add(row);
        box = tb;
        return row;
    }

    public string RoomName => _name.Text.Trim();

    public void SetWidth(int available)
    {
        // Example: available 520 with 12 px padding each side gives 496, the name box is capped at
        // 260, and anything below 224 still yields 200.
        var contentW = Math.Max(200, available - Padding.Horizontal);
        foreach (var row in _priceRows) row.Width = contentW;
        if (_name != null) _name.Width = Math.Min(260, contentW);
        if (_facWrap != null) _facWrap.SetWidth(contentW);
        if (_svcWrap != null) _svcWrap.SetWidth(contentW);
        if (Images != null) Images.SetWidth(contentW);
        PerformLayout();
    }

    public Dictionary<string, object> Collect()
    {
        var price = new Dictionary<string, object>();
        foreach (var type in RemoteConfig.RentTypeOrder)
        {
            // A rent type with no box counts as empty instead of throwing.
            var t = _prices.ContainsKey(type) ? _prices[type].Text.Trim() : "";
            // Empty or unparseable text (parsed with the current culture) leaves that type out, so
            // e.g. "120.5" becomes 120.5 while "abc" is dropped.
            if (t.Length > 0 && double.TryParse(t, out var d)) price[type] = d;
        }
        // Facility and service lists follow option order, not the order in the source map.
        var map = new Dictionary<string, object>
        {
            { "name", _name.Text.Trim() },
            { "price", price },
            { "facilities", _fac.Where(c => c.Checked).Select(c => (object)c.Text).ToList() },
            { "services", _svc.Where(c => c.Checked).Select(c => (object)c.Text).ToList() },
            { "sort", Sort }
        };
        if (RoomId.HasValue) map["id"] = RoomId.Value;
        return map;
    }

    private static Label Lbl(string text) => new() { Text = text, Font = Theme.FBody, ForeColor = Theme.Text, AutoSize = true, Margin = new Padding(0, 6, 0, 4) };

    /// <summary>
    /// Null stays null, a string is parsed as JSON first, and the result goes through Jx.Map.
    /// </summary>
    private static Dictionary<string, object> MaybeMap(object raw)
    {
        if (raw == null) return null;
        if (raw is string s) raw = Json.Parse(s);
        return Jx.Map(raw);
    }
}

/// <summary>自动换行的流式容器(对应 Flutter Wrap)。</summary>
internal class WrapPanel : Panel
{
    /// <summary>
    /// Horizontal and vertical spacing between children, in pixels.
    /// </summary>
    public int HGap = 10, VGap = 6;
    /// <summary>
    /// Setting Height inside DoLayout raises Resize and so another layout; this flag makes the
    /// nested call return at once.
    /// </summary>
    private bool _laying;
    public WrapPanel() { DoubleBuffered = true; }

    public void SetWidth(int width)
    {
        Width = Math.Max(120, width);
        PerformLayout();
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        DoLayout();
    }

    /// <summary>
    /// Adding, removing or resizing triggers a new layout so positions and height stay current.
    /// </summary>
    protected override void OnControlAdded(ControlEventArgs e) { base.OnControlAdded(e); PerformLayout(); }
    protected override void OnControlRemoved(ControlEventArgs e) { base.OnControlRemoved(e); PerformLayout(); }
    protected override void OnResize(EventArgs eventargs) { base.OnResize(eventargs); PerformLayout(); }

    private void DoLayout()
    {
        if (_laying) return;
        _laying = true;
        try
        {
            // Clamped to 1 so a zero-width panel still places children, one per row.
            var available = ClientSize.Width - Padding.Horizontal;
            if (available < 1) available = 1;
            var x = Padding.Left;
            var y = Padding.Top;
            var rowHeight = 0;
            var anyVisible = false;
            var firstOnRow = true;
            foreach (Control child in Controls)
            {
                if (!child.Visible) continue;
                anyVisible = true;
                var sz = child.Size;
                // A child is wrapped only if it is not first on its row, so one wider than the row
                // is still placed instead of wrapping forever. Example: 300 px available, no
                // padding, 100 px children: x = 0, then 110, then 220 + 100 = 320 > 300 wraps,
                // giving two per row.
                if (!firstOnRow && x + sz.Width > Padding.Left + available)
                {
                    x = Padding.Left;
                    y += rowHeight + VGap;
                    rowHeight = 0;
                    firstOnRow = true;
                }
                child.Location = new Point(x, y);
                x += sz.Width + HGap;
                if (sz.Height > rowHeight) rowHeight = sz.Height;
                firstOnRow = false;
            }
            // Height is the last row's bottom plus bottom padding, or 0 when no child is visible.
            var needed = anyVisible ? y + rowHeight + Padding.Bottom : 0;
            if (Height != needed) Height = needed;
        }
        finally { _laying = false; }
    }
}
