/*
 * Holds up to Max media entries as two parallel lists, _urls and _videos, where the same index
 * describes the same entry, plus a record of removed URLs. Every change calls Rebuild, which drops
 * all tiles and recreates them: one thumbnail or video placeholder with a delete button per entry,
 * then add tiles while there is room. The control does no file picking itself; its add tiles only
 * raise AddRequested or AddVideoRequested, and entries come in through Add, AddVideo or
 * AddExisting. RecomputeHeight sizes the panel from its width so every tile is visible without
 * scrolling.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Brimetra.Core;

namespace Brimetra.App;

/// <summary>图片列表(对应 Flutter HouseImagePicker):最多9张 + "添加"占位。</summary>
internal class HouseImagePicker : FlowLayoutPanel
{
    /// <summary>
    /// Read by AddExisting and Rebuild, so it must be set before video entries are added; a value
    /// set after construction is picked up by the rebuild in OnHandleCreated.
    /// </summary>
    public bool AllowVideo;

    /// <summary>
    /// Max limits Add and AddVideo and hides the add tiles, but AddExisting does not check it, so
    /// preloaded entries can exceed it.
    /// </summary>
    public int Max = 9;
    /// <summary>
    /// Side of a tile in pixels; with its 8 px right and bottom margin each tile occupies Cell + 8
    /// in both directions.
    /// </summary>
    private const int Cell = 88;
    private readonly List<string> _urls = new();
    private readonly List<bool> _videos = new();
    /// <summary>
    /// Every removed URL is recorded here, including ones added during this session.
    /// </summary>
    private readonly List<string> _deleted = new();
    public event EventHandler AddRequested;
    public event EventHandler AddVideoRequested;

    public HouseImagePicker()
    {
        FlowDirection = FlowDirection.LeftToRight;
        WrapContents = true;
        AutoScroll = false;
        Padding = new Padding(0);
        Rebuild();
    }

    // 句柄创建时（属性与事件都已设好）再建一次，添加块才带上 AllowVideo 与已订阅的事件
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Rebuild(); }

    public int Count => _urls.Count;
    public int ImageCount => _videos.Count(v => !v);
    public int VideoCount => _videos.Count(v => v);
    /// <summary>
    /// Both properties return copies, so callers cannot change the internal lists through them.
    /// </summary>
    public List<string> Urls => new(_urls);
    public List<string> DeletedUrls => new(_deleted);
    /// <summary>
    /// An out-of-range index yields false instead of throwing.
    /// </summary>
    public bool IsVideo(int index) => index >= 0 && index < _videos.Count && _videos[index];

    public void SetWidth(int width)
    {
        // Never narrower than one cell, which keeps the column count in RecomputeHeight at least
        // 1.
        Width = Math.Max(Cell, width);
        RecomputeHeight();
    }

    public void Add(string url)
    {
        if (string.IsNullOrEmpty(url) || _urls.Count >= Max) return;
        AddExisting(url);
    }

    public void AddVideo(string url)
    {
        // At most one video is accepted; whether videos are allowed at all is checked in
        // AddExisting.
        if (string.IsNullOrEmpty(url) || _urls.Count >= Max || VideoCount >= 1) return;
        AddExisting(url, true);
    }

    public void AddExisting(string url) => AddExisting(url, false);

    public void AddExisting(string url, bool isVideo)
    {
        if (string.IsNullOrEmpty(url)) return;
        // A video is dropped silently when videos are not allowed or one already exists.
        if (isVideo && (!AllowVideo || VideoCount >= 1)) return;
        _urls.Add(url); _videos.Add(isVideo); Rebuild();
    }

    private void RemoveAt(int index)
    {
        if (index < 0 || index >= _urls.Count) return;
        // The URL is recorded before removal, and both lists lose the same index to stay aligned.
        _deleted.Add(_urls[index]);
        _urls.RemoveAt(index);
        _videos.RemoveAt(index);
        Rebuild();
    }

    private void Rebuild()
    {
        SuspendLayout();
        Ui.Clear(this);
        for (var i = 0; i < _urls.Count; i++)
        {
            // Copying the loop index gives each delete button its own position; because Rebuild
            // renumbers after every removal, the captured index always matches the current list.
            var idx = i;
            var item = new Panel { Width = Cell, Height = Cell, Margin = new Padding(0, 0, 8, 8) };
            var url = _urls[i];
            if (_videos[i])
            {
                item.Controls.Add(new Label
                {
                    Text = "▶\r\n视频", Font = Theme.FBold, ForeColor = Theme.Primary,
                    AutoSize = false, Width = 82, Height = 82, TextAlign = ContentAlignment.MiddleCenter,
                    BackColor = Color.FromArgb(238, 239, 241)
                });
            }
            else
            {
                var pb = new PictureBox
                {
                    Width = 82, Height = 82, Location = new Point(0, 0), SizeMode = PictureBoxSizeMode.Zoom,
                    BackColor = Color.FromArgb(238, 239, 241)
                };
                Ui.LoadImage(pb, ImageUtil.BuildImageUrl(url));
                item.Controls.Add(pb);
            }
            var del = new Button
            {
                Text = "×", Font = Theme.FSmallBold, ForeColor = Color.White, BackColor = Color.FromArgb(255, 77, 79),
                FlatStyle = FlatStyle.Flat, Size = new Size(20, 20), Location = new Point(62, 0), Cursor = Cursors.Hand, TabStop = false
            };
            del.FlatAppearance.BorderSize = 0;
            del.Click += (_, _) => RemoveAt(idx);
            item.Controls.Add(del);
            // The 20 px button sits at x 62 over the 82 px preview's top-right corner and is
            // brought to the front so the thumbnail does not cover it.
            del.BringToFront();
            Controls.Add(item);
        }
        // Add tiles appear only below Max, and the video tile only when videos are allowed and
        // none is present, mirroring the count in RecomputeHeight.
        if (_urls.Count < Max)
        {
            Controls.Add(AddTile("+", "添加", AddRequested));
            if (AllowVideo && VideoCount < 1)
                Controls.Add(AddTile("▶", "视频", AddVideoRequested));
        }
        ResumeLayout(true);
        RecomputeHeight();
        // The height may have changed, so the parent is laid out again to move the controls below.
        Parent?.PerformLayout();
    }

    private Control AddTile(string icon, string text, EventHandler requested)
    {
        var add = new Panel
        {
            Width = Cell, Height = Cell, Margin = new Padding(0, 0, 8, 8), Cursor = Cursors.Hand,
            BackColor = Color.FromArgb(245, 246, 248)
        };
        var plus = new Label
        {
            Text = icon, Font = Theme.FIcon, ForeColor = Theme.SubText,
            AutoSize = false, Width = Cell, Height = Cell, TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.Transparent
        };
        var lbl = new Label
        {
            Text = text, Font = Theme.FSmall, ForeColor = Theme.SubText, AutoSize = false, Width = Cell, Height = 18,
            TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Transparent, Top = 62
        };
        add.Controls.Add(plus);
        add.Controls.Add(lbl);
        // The event delegate is read when Rebuild runs, so handlers subscribed later are not seen
        // until the next rebuild, which is why OnHandleCreated rebuilds.
        EventHandler pressAdd = (_, _) => requested?.Invoke(this, EventArgs.Empty);
        add.Click += pressAdd;
        plus.Click += pressAdd;
        lbl.Click += pressAdd;
        return add;
    }

    private void RecomputeHeight()
    {
        // Example: width 480 gives 480 / 96 = 5 columns; 6 entries plus 1 add tile make 7 tiles,
        // (7 + 5 - 1) / 5 = 2 rows, so Height becomes 192.
        var cols = Math.Max(1, Width / (Cell + 8));
        var addTiles = _urls.Count >= Max ? 0 : (1 + (AllowVideo && VideoCount < 1 ? 1 : 0));
        var n = _urls.Count + addTiles;
        var rows = n <= 0 ? 1 : (n + cols - 1) / cols;
        Height = rows * (Cell + 8);
    }
}
