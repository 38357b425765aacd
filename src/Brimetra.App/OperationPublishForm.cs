/*
 * Builds a scrolling form that publishes a new operation route, or edits the route with the given
 * id, and posts it to the operation API. LoadAsync fetches the stored record when editing, and
 * BuildForm creates the inputs and fills them from it. The start and end points are chosen
 * separately through the map picker, and each has its own coordinate pair. Only the start point
 * sets the region and merged-name fields. Submit checks the required fields, sends the chosen
 * type's index along with all location fields, and closes on code 0.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Brimetra.Core;

namespace Brimetra.App;

public class OperationPublishForm : Form
{
    /// <summary>
    /// Re-read on every access: the "api" string of the "operation" menu item if it is present and
    /// non-empty, otherwise "/operation".
    /// </summary>
    static string Prefix => RemoteConfig.MenuItem("operation")?.Str("api") is string s && s != "" ? s : "/operation";

    readonly int _id;
    readonly bool _isEdit;
    readonly FlowLayoutPanel _stack;
    TextBox _topic = null!;
    ComboBox _style = null!;
    TextBox _departure = null!;
    TextBox _arrive = null!;
    TextBox _description = null!;
    TextBox _detail = null!;
    Label _msg = null!;
    /// <summary>
    /// Set only from the stored merger_name or from a start-point pick. No control shows it.
    /// </summary>
    string _mergerName = "";
    string _province = "";
    string _city = "";
    string _district = "";
    double _lng;
    double _lat;
    /// <summary>
    /// Coordinates of the end point, kept apart from _lng/_lat, which belong to the start point.
    /// </summary>
    double _arriveLng;
    double _arriveLat;

    public OperationPublishForm(int id, bool isEdit)
    {
        _id = id;
        _isEdit = isEdit;
        Text = isEdit ? "编辑运营线路" : "发布运营线路";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(560, 720);
        MinimumSize = new Size(480, 620);
        BackColor = Theme.Bg;
        Font = Theme.FBody;
        _stack = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, AutoScroll = true,
            Padding = new Padding(24, 20, 24, 20), BackColor = Theme.Bg
        };
        Controls.Add(_stack);
        _stack.Resize += (_, _) => StretchInputs();
        Load += async (_, _) => await LoadAsync();
    }

    void StretchInputs()
    {
        // Resize can fire before BuildForm has created the inputs. Exiting here avoids touching
        // null fields.
        if (_topic == null) return;
        int w = Math.Max(360, _stack.Width - SystemInformation.VerticalScrollBarWidth - _stack.Padding.Horizontal);
        _topic.Width = w;
        _description.Width = w;
        _detail.Width = w;
        // Both picker text boxes are 100 narrower than the full width, with a floor of 280. For
        // example, w = 435 gives 335, and w = 360 gives 280.
        int pickerW = Math.Max(280, w - 100);
        _departure.Width = pickerW;
        _arrive.Width = pickerW;
    }

    async System.Threading.Tasks.Task LoadAsync()
    {
        _stack.Controls.Clear();
        _stack.Controls.Add(new Label { Text = "加载中…", Font = Theme.FBody, ForeColor = Theme.SubText, AutoSize = true });
        Dictionary<string, object?>? existing = null;
        if (_isEdit)
        {
            var data = await ApiClient.PostAsync(Prefix + "/info", new Dictionary<string, object?> { ["id"] = _id });
            // If the fetch fails or returns a non-zero code, existing stays null, and the edit
            // form opens empty but still targets /update.
            if (data.Int("code") == 0 && data.Get("data") != null)
                existing = data.Get("data").Get("operation").Map() ?? data.Get("data").Map();
        }
        _stack.Controls.Clear();
        BuildForm(existing);
    }

    void BuildForm(Dictionary<string, object?>? existing)
    {
        _stack.Controls.Add(new Label { Text = _isEdit ? "编辑运营线路" : "发布运营线路", Font = Theme.FTitle, ForeColor = Theme.Text, AutoSize = true, Margin = new Padding(0, 0, 0, 16) });
        _stack.Controls.Add(FieldLabel("* 标题", 0, 4));
        _topic = Ui.Input("", width: 460);
        if (existing != null) _topic.Text = existing.Str("topic");
        _stack.Controls.Add(_topic);
        _stack.Controls.Add(FieldLabel("* 运营类型", 12, 4));
        _style = new ComboBox { Font = Theme.FBody, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
        _style.Items.AddRange(new object[] { "单次", "循环" });
        // The index doubles as the style code: a stored 1 selects "循环", and any other value, or a
        // new route, selects index 0.
        _style.SelectedIndex = existing != null && existing.Int("style") == 1 ? 1 : 0;
        _stack.Controls.Add(_style);
        _stack.Controls.Add(FieldLabel("* 起点", 12, 4));
        _departure = Ui.Input("", width: 360);
        // The start and end boxes are read-only, so their text changes only together with their
        // coordinates in PickLocation.
        _departure.ReadOnly = true;
        if (existing != null) _departure.Text = existing.Str("departure");
        _stack.Controls.Add(_departure);
        var depBtn = Ui.GhostButton("地图选点", (_, _) => PickLocation(true), 90);
        depBtn.Margin = new Padding(0, 4, 0, 0);
        _stack.Controls.Add(depBtn);
        _stack.Controls.Add(FieldLabel("* 终点", 12, 4));
        _arrive = Ui.Input("", width: 360);
        _arrive.ReadOnly = true;
        if (existing != null) _arrive.Text = existing.Str("arrive");
        _stack.Controls.Add(_arrive);
        var arriveBtn = Ui.GhostButton("地图选点", (_, _) => PickLocation(false), 90);
        arriveBtn.Margin = new Padding(0, 4, 0, 0);
        _stack.Controls.Add(arriveBtn);
        _stack.Controls.Add(FieldLabel("* 简介", 12, 4));
        _description = new TextBox { Font = Theme.FBody, Width = 460, Height = 80, Multiline = true, ScrollBars = ScrollBars.Vertical };
        if (existing != null) _description.Text = existing.Str("description");
        _stack.Controls.Add(_description);
        _stack.Controls.Add(FieldLabel("* 行程描述", 12, 4));
        _detail = new TextBox { Font = Theme.FBody, Width = 460, Height = 100, Multiline = true, ScrollBars = ScrollBars.Vertical };
        if (existing != null) _detail.Text = existing.Str("detail");
        _stack.Controls.Add(_detail);

        if (existing != null)
        {
            _lng = existing.Dbl("lng");
            _lat = existing.Dbl("lat");
            // The end coordinates try arrive_lng/arrive_lat first, with the camelCase reading
            // passed as Dbl's second argument.
            _arriveLng = existing.Dbl("arrive_lng", existing.Dbl("arriveLng"));
            _arriveLat = existing.Dbl("arrive_lat", existing.Dbl("arriveLat"));
            _mergerName = existing.Str("merger_name");
            _province = existing.Str("province");
            _city = existing.Str("city");
            _district = existing.Str("district");
            // Only the start point gets the fixed fallback when both values are zero. End
            // coordinates left at zero open the picker at 0,0.
            if (_lng == 0 && _lat == 0) { _lng = 120.990915; _lat = 30.860464; }
        }

        _msg = new Label { Text = "", Font = Theme.FSmall, ForeColor = Theme.Danger, AutoSize = true, Margin = new Padding(0, 8, 0, 0) };
        _stack.Controls.Add(_msg);
        var btn = Ui.PrimaryButton(_isEdit ? "确认编辑" : "确认发布", async (s, _) => { var b = (Control)s; b.Enabled = false; await Submit(); b.Enabled = true; }, 140);   // 提交中不再受理点击
        btn.Margin = new Padding(0, 16, 0, 0);
        _stack.Controls.Add(btn);
        // Invisible spacer that gives the scrolled content a 20-pixel margin under the button.
        _stack.Controls.Add(new Panel { Width = 1, Height = 1, Margin = new Padding(0, 0, 0, 20), BackColor = Color.Transparent });
        // Applies the current width now, since earlier Resize events returned early.
        StretchInputs();
    }

    static Label FieldLabel(string text, int top, int bottom)
        => new() { Text = text, Font = Theme.FBody, ForeColor = Theme.Text, AutoSize = true, Margin = new Padding(0, top, 0, bottom) };

    void PickLocation(bool departure)
    {
        // The picker opens at the coordinates of whichever end is being chosen.
        double initLat = departure ? _lat : _arriveLat;
        double initLng = departure ? _lng : _arriveLng;
        using var dlg = new LocationPickerForm(initLat, initLng);
        if (dlg.ShowDialog() != DialogResult.OK) return;
        if (departure)
        {
            _departure.Text = string.IsNullOrEmpty(dlg.ShortName) ? dlg.MergerName : dlg.ShortName;
            _lng = dlg.Lng; _lat = dlg.Lat;
            // Region and merged name follow the start point only. Choosing the end point never
            // changes them.
            _mergerName = dlg.MergerName; _province = dlg.Province; _city = dlg.City; _district = dlg.District;
        }
        else
        {
            // The end point stores only its label and coordinates.
            _arrive.Text = string.IsNullOrEmpty(dlg.ShortName) ? dlg.MergerName : dlg.ShortName;
            _arriveLng = dlg.Lng; _arriveLat = dlg.Lat;
        }
    }

    async System.Threading.Tasks.Task Submit()
    {
        // Only the first failing required field is reported, in the order the fields appear on the
        // form.
        if (string.IsNullOrWhiteSpace(_topic.Text)) { _msg.Text = "标题不能为空"; return; }
        if (string.IsNullOrWhiteSpace(_departure.Text)) { _msg.Text = "起点不能为空"; return; }
        if (string.IsNullOrWhiteSpace(_arrive.Text)) { _msg.Text = "终点不能为空"; return; }
        if (string.IsNullOrWhiteSpace(_description.Text)) { _msg.Text = "简介不能为空"; return; }
        if (string.IsNullOrWhiteSpace(_detail.Text)) { _msg.Text = "行程描述不能为空"; return; }

        var body = new Dictionary<string, object?>
        {
            ["topic"] = _topic.Text.Trim(),
            ["style"] = _style.SelectedIndex,
            ["departure"] = _departure.Text.Trim(),
            ["arrive"] = _arrive.Text.Trim(),
            ["description"] = _description.Text.Trim(),
            ["detail"] = _detail.Text.Trim(),
            ["lng"] = _lng,
            ["lat"] = _lat,
            ["arrive_lng"] = _arriveLng,
            ["arrive_lat"] = _arriveLat,
            ["merger_name"] = _mergerName,
            ["province"] = _province,
            ["city"] = _city,
            ["district"] = _district,
        };
        if (_isEdit) body["id"] = _id;
        var data = await ApiClient.PostAsync(Prefix + (_isEdit ? "/update" : "/create"), body);
        // Closes only on code 0. Otherwise the form stays open and shows the server's msg or the
        // fallback text.
        if (data.Int("code") == 0) { Ui.Toast(_isEdit ? "编辑成功" : "发布成功"); Close(); }
        else _msg.Text = data.Str("msg", "操作失败");
    }
}
