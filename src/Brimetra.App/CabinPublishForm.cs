/*
 * Builds a scrolling form that publishes a new cabin, or edits the cabin with the given id, and
 * posts it to the cabin API. On Load, LoadAsync fetches the stored record when editing and passes
 * it to BuildForm, which creates every input and fills it from that record; StretchInputs then
 * resizes the inputs whenever the panel changes size. Coordinates and region names are kept in
 * fields, not controls, and only the map picker changes them. Style and arrive are carried over
 * unchanged from the loaded record. Submit checks the required text, builds the request body from
 * controls and fields, and closes the form when the reply code is 0.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Brimetra.Core;

namespace Brimetra.App;

public class CabinPublishForm : Form
{
    /// <summary>
    /// Re-read on every access: the "api" string of the "cabin" menu item if it is present and
    /// non-empty, otherwise "/cabin". A null result fails the `is string` pattern and falls back
    /// too.
    /// </summary>
    static string Prefix => RemoteConfig.MenuItem("cabin")?.Str("api") is string s && s != "" ? s : "/cabin";

    readonly int _id;
    readonly bool _isEdit;
    readonly FlowLayoutPanel _stack;
    TextBox _topic = null!;
    TextBox _departure = null!;
    TextBox _mergerName = null!;
    TextBox _name = null!;
    TextBox _phone = null!;
    TextBox _description = null!;
    TextBox _detail = null!;
    Label _msg = null!;
    /// <summary>
    /// Region names and coordinates set by LoadAsync or PickLocation and sent back as-is by Submit.
    /// </summary>
    string _province = "";
    string _city = "";
    string _district = "";
    double _lng;
    double _lat;
    /// <summary>
    /// No control edits these two, so a new cabin sends 0 and "" and an edited one returns its
    /// stored values.
    /// </summary>
    int _style;
    string _arrive = "";

    public CabinPublishForm(int id, bool isEdit)
    {
        _id = id;
        _isEdit = isEdit;
        Text = isEdit ? "编辑小屋" : "发布小屋";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(560, 740);
        MinimumSize = new Size(480, 640);
        BackColor = Theme.Bg;
        Font = Theme.FBody;
        _stack = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, AutoScroll = true,
            Padding = new Padding(24, 20, 24, 20), BackColor = Theme.Bg
        };
        Controls.Add(_stack);
        // The Resize handler is attached before any input exists, which is why StretchInputs
        // guards on _topic.
        _stack.Resize += (_, _) => StretchInputs();
        Load += async (_, _) => await LoadAsync();
    }

    void StretchInputs()
    {
        if (_topic == null) return;
        // Usable width, at least 360. For example, a 500-wide panel with a 17-pixel scroll bar
        // gives 500 - 17 - 48 = 435. Name and phone then get (435 - 12) / 2 = 211 each, and
        // departure gets 335.
        int w = Math.Max(360, _stack.Width - SystemInformation.VerticalScrollBarWidth - _stack.Padding.Horizontal);
        _topic.Width = w;
        _mergerName.Width = w;
        _description.Width = w;
        _detail.Width = w;
        int half = Math.Max(180, (w - 12) / 2);
        _name.Width = half;
        _phone.Width = half;
        // Departure is kept 100 narrower so the picker button below still reads as belonging to
        // it, but it never goes below 280.
        _departure.Width = Math.Max(280, w - 100);
    }

    async System.Threading.Tasks.Task LoadAsync()
    {
        _stack.Controls.Clear();
        // A placeholder is shown while the request runs, and it is cleared before the real form is
        // built.
        _stack.Controls.Add(new Label { Text = "加载中…", Font = Theme.FBody, ForeColor = Theme.SubText, AutoSize = true });
        Dictionary<string, object?>? existing = null;
        if (_isEdit)
        {
            var data = await ApiClient.PostAsync(Prefix + "/info", new Dictionary<string, object?> { ["id"] = _id });
            // If the request fails or returns a non-zero code, existing stays null, so even in
            // edit mode the form opens blank and still submits to /update with _id.
            if (data.Int("code") == 0 && data.Get("data") != null)
                existing = data.Get("data").Get("cabin").Map() ?? data.Get("data").Map();
        }
        _stack.Controls.Clear();
        BuildForm(existing);
    }

    void BuildForm(Dictionary<string, object?>? existing)
    {
        _stack.Controls.Add(new Label { Text = _isEdit ? "编辑小屋" : "发布小屋", Font = Theme.FTitle, ForeColor = Theme.Text, AutoSize = true, Margin = new Padding(0, 0, 0, 16) });
        _stack.Controls.Add(FieldLabel("* 标题", 0, 4));
        _topic = Ui.Input("", width: 460);
        if (existing != null) _topic.Text = existing.Str("topic");
        _stack.Controls.Add(_topic);
        _stack.Controls.Add(FieldLabel("* 位置", 12, 4));
        _departure = Ui.Input("", width: 360);
        // Read-only: the location text comes only from the map picker, so it always stays in step
        // with the coordinate fields.
        _departure.ReadOnly = true;
        if (existing != null) _departure.Text = existing.Str("departure");
        _stack.Controls.Add(_departure);
        var locBtn = Ui.GhostButton("地图选点", (_, _) => PickLocation(), 90);
        locBtn.Margin = new Padding(0, 4, 0, 0);
        _stack.Controls.Add(locBtn);
        _stack.Controls.Add(FieldLabel("地址", 12, 4));
        _mergerName = Ui.Input("", width: 460);
        // Both key spellings are read: mergerName first, with the merger_name reading passed as
        // Str's second argument.
        if (existing != null) _mergerName.Text = existing.Str("mergerName", existing.Str("merger_name"));
        _stack.Controls.Add(_mergerName);
        _stack.Controls.Add(FieldLabel("联系人", 12, 4));
        _name = Ui.Input("", width: 220);
        if (existing != null) _name.Text = existing.Str("name");
        _stack.Controls.Add(_name);
        _stack.Controls.Add(FieldLabel("电话", 12, 4));
        _phone = Ui.Input("", width: 220);
        if (existing != null) _phone.Text = existing.Str("phone");
        _stack.Controls.Add(_phone);
        _stack.Controls.Add(FieldLabel("* 简介", 12, 4));
        _description = new TextBox { Font = Theme.FBody, Width = 460, Height = 80, Multiline = true, ScrollBars = ScrollBars.Vertical };
        if (existing != null) _description.Text = existing.Str("description");
        _stack.Controls.Add(_description);
        _stack.Controls.Add(FieldLabel("* 小屋描述", 12, 4));
        _detail = new TextBox { Font = Theme.FBody, Width = 460, Height = 100, Multiline = true, ScrollBars = ScrollBars.Vertical };
        if (existing != null) _detail.Text = existing.Str("detail");
        _stack.Controls.Add(_detail);

        if (existing != null)
        {
            _lng = existing.Dbl("lng");
            _lat = existing.Dbl("lat");
            _province = existing.Str("province");
            _city = existing.Str("city");
            _district = existing.Str("district");
            _style = existing.Int("style");
            _arrive = existing.Str("arrive");
            // When both stored coordinates are zero, a fixed fallback point is used so the picker
            // does not open at 0,0. New cabins skip this block and keep 0,0.
            if (_lng == 0 && _lat == 0) { _lng = 120.990915; _lat = 30.860464; }
        }

        _msg = new Label { Text = "", Font = Theme.FSmall, ForeColor = Theme.Danger, AutoSize = true, Margin = new Padding(0, 8, 0, 0) };
        _stack.Controls.Add(_msg);
        var btn = Ui.PrimaryButton(_isEdit ? "确认编辑" : "确认发布", async (s, _) => { var b = (Control)s; b.Enabled = false; await Submit(); b.Enabled = true; }, 140);   // 提交中不再受理点击
        btn.Margin = new Padding(0, 16, 0, 0);
        _stack.Controls.Add(btn);
        // Invisible spacer whose bottom margin leaves 20 pixels of scroll room below the button.
        _stack.Controls.Add(new Panel { Width = 1, Height = 1, Margin = new Padding(0, 0, 0, 20), BackColor = Color.Transparent });
        // Called here because Resize events that fired before the inputs existed did nothing.
        StretchInputs();
    }

    static Label FieldLabel(string text, int top, int bottom)
        => new() { Text = text, Font = Theme.FBody, ForeColor = Theme.Text, AutoSize = true, Margin = new Padding(0, top, 0, bottom) };

    void PickLocation()
    {
        // The picker opens at the current coordinates, and nothing changes unless it returns OK.
        using var dlg = new LocationPickerForm(_lat, _lng);
        if (dlg.ShowDialog() != DialogResult.OK) return;
        // Shows the short name, or the merged name when there is no short name.
        _departure.Text = string.IsNullOrEmpty(dlg.ShortName) ? dlg.MergerName : dlg.ShortName;
        _lng = dlg.Lng;
        _lat = dlg.Lat;
        _province = dlg.Province;
        _city = dlg.City;
        _district = dlg.District;
        // The address box is overwritten only when the picker returns an address, so any text the
        // user typed survives an empty result.
        if (!string.IsNullOrEmpty(dlg.Address)) _mergerName.Text = dlg.Address;
    }

    async System.Threading.Tasks.Task Submit()
    {
        // Checks run in form order, and only the first failure is shown. An earlier message stays
        // until another check fails or a request fails.
        if (string.IsNullOrWhiteSpace(_topic.Text)) { _msg.Text = "标题不能为空"; return; }
        if (string.IsNullOrWhiteSpace(_departure.Text)) { _msg.Text = "位置不能为空"; return; }
        if (string.IsNullOrWhiteSpace(_description.Text)) { _msg.Text = "简介不能为空"; return; }
        if (string.IsNullOrWhiteSpace(_detail.Text)) { _msg.Text = "小屋描述不能为空"; return; }

        string mn = _mergerName.Text.Trim();
        var body = new Dictionary<string, object?>
        {
            ["topic"] = _topic.Text.Trim(),
            ["style"] = _style,
            ["departure"] = _departure.Text.Trim(),
            ["arrive"] = _arrive,
            ["description"] = _description.Text.Trim(),
            ["detail"] = _detail.Text.Trim(),
            ["lng"] = _lng,
            ["lat"] = _lat,
            ["merger_name"] = mn,
            ["mergerName"] = mn,
            ["name"] = _name.Text.Trim(),
            ["phone"] = _phone.Text.Trim(),
            ["province"] = _province,
            ["city"] = _city,
            ["district"] = _district,
            ["user"] = null,
        };
        if (_isEdit) body["id"] = _id;
        var data = await ApiClient.PostAsync(Prefix + (_isEdit ? "/update" : "/create"), body);
        // On failure, the server's msg is shown, or the fallback text given as Str's second
        // argument.
        if (data.Int("code") == 0) { Ui.Toast(_isEdit ? "编辑成功" : "发布成功"); Close(); }
        else _msg.Text = data.Str("msg", "操作失败");
    }
}
