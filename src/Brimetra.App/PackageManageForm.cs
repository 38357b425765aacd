/*
 * Lists the packages of one house and lets the user add, edit, list or delist, and delete them.
 * LoadList fetches up to 100 packages from the first page into _rows and sets an optional
 * _message, then calls Render. Render rebuilds a toolbar, one fixed-height card per package and
 * the message at the current width. Each successful change, whether from the editor dialog or from
 * a row button, goes back through LoadList, so the list is fetched again from the server. Resizes
 * re-render through QueueRender, which is skipped while a load or a render is running.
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
    /// 套餐管理：新增 / 编辑 / 上下架 / 删除。
    /// </summary>
    public class PackageManageForm : Form
    {
        /// <summary>
        /// House whose packages are listed; it is sent with the list request and passed to the
        /// editor.
        /// </summary>
        private readonly int _houseId;
        private readonly FlowLayoutPanel _stack;
        /// <summary>
        /// Status or error text shown below the cards; it is null when at least one package loaded.
        /// </summary>
        private string _message;
        /// <summary>
        /// Blocks overlapping loads, for example a second change finishing before the first list
        /// response arrives.
        /// </summary>
        private bool _loading;
        private bool _rendering;
        /// <summary>
        /// Packages from the last load, each as a flat map; emptied at each load and on error.
        /// </summary>
        private readonly List<Dictionary<string, object>> _rows = new List<Dictionary<string, object>>();
        private int _lastW = -1;

        public PackageManageForm(int houseId)
        {
            _houseId = houseId;
            Text = "套餐管理";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(760, 680);
            MinimumSize = new Size(560, 480);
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
            // Cards take the current width, so a resize queues a rebuild.
            _stack.Resize += delegate { QueueRender(); };
            Load += async delegate { await LoadList(); };
        }

        private int ContentWidth { get { return Math.Max(480, _stack.Width - SystemInformation.VerticalScrollBarWidth - _stack.Padding.Horizontal); } }

        private async Task LoadList()
        {
            // A call made while a load is running returns at once without fetching.
            if (_loading) return;
            _loading = true;
            Ui.Clear(_stack);
            _stack.Controls.Add(Ui.Text("加载中…", Theme.FBody, Theme.SubText));
            try
            {
                var resp = await ApiClient.PostAsync("/villa/package/myList", new Dictionary<string, object>
                {
                    { "house_id", _houseId }, { "page", 1 }, { "perPage", 100 }
                });
                _rows.Clear();
                // A non-zero code leaves _rows empty and shows the server message.
                if (Jx.Int(resp, "code", 0) != 0)
                    _message = "加载失败：" + Jx.Str(resp, "msg");
                else
                {
                    foreach (var x in Jx.GetList(Jx.Get(resp, "data"), "list"))
                    {
                        var dict = Jx.Map(x);
                        // Entries that map to null are skipped.
                        if (dict != null) _rows.Add(dict);
                    }
                    _message = _rows.Count == 0 ? "暂无套餐，点击上方「新增套餐」创建" : null;
                }
            }
            catch (Exception ex) { _rows.Clear(); _message = "加载失败：" + ex.Message; }
            finally { _loading = false; }
            // Render runs after _loading is cleared and outside the try, so it draws the result or
            // the error in every case.
            Render();
        }

        private void QueueRender()
        {
            // Unlike Rerender in the order form, the render runs at once, inside the Resize
            // handler.
            if (_loading || _rendering || _stack == null || _stack.IsDisposed) return;
            // Width changes under 8 pixels do not rebuild; for example, 600 to 605 is kept as it
            // is.
            if (Math.Abs(ContentWidth - _lastW) < 8) return;
            Render();
        }

        private void Render()
        {
            _rendering = true;
            try
            {
                var w = ContentWidth;
                _stack.SuspendLayout();
                Ui.Clear(_stack);

                // 顶部操作条：标题 + 新增按钮
                var toolbar = new FlowLayoutPanel
                {
                    FlowDirection = FlowDirection.LeftToRight,
                    WrapContents = false, Width = w, Height = 44,
                    BackColor = Theme.Bg, Margin = new Padding(0, 0, 0, 10)
                };
                var titleLabel = Ui.Text("🎁 套餐管理（房屋 #" + _houseId + "）", Theme.FSubTitle, Theme.Text);
                titleLabel.Margin = new Padding(0, 7, 20, 0);
                toolbar.Controls.Add(titleLabel);
                toolbar.Controls.Add(Ui.PrimaryButton("+ 新增套餐", async delegate { await OpenEditor(null); }, 120));
                _stack.Controls.Add(toolbar);

                foreach (var p in _rows)
                    _stack.Controls.Add(BuildRow(p, w));

                if (!string.IsNullOrEmpty(_message))
                    _stack.Controls.Add(Ui.Text(_message, Theme.FBody, Theme.SubText));
                _stack.Controls.Add(new Panel { Width = 1, Height = 1, Margin = new Padding(0, 0, 0, 20), BackColor = Color.Transparent });
                // _lastW takes the width captured at the start of this pass.
                _lastW = w;
            }
            finally
            {
                _stack.ResumeLayout();
                _rendering = false;
            }
        }

        /// <summary>
        /// Each card has a fixed height of 142 pixels, so long titles are cut off with an ellipsis
        /// rather than wrapped.
        /// </summary>
        private Control BuildRow(Dictionary<string, object> pkg, int width)
        {
            var id = Jx.Int(pkg, "id", 0);
            var status = Jx.Int(pkg, "status", 0);
            var card = Ui.Card();
            card.Size = new Size(width, 142);
            card.Margin = new Padding(0, 0, 0, 10);

            // 标题 + 上下架标记
            card.Controls.Add(new Label
            {
                Text = Jx.Str(pkg, "title", "未命名套餐"), Font = Theme.FBold, ForeColor = Theme.Text,
                AutoSize = false, AutoEllipsis = true, Width = Math.Max(180, width - 150), Height = 24,
                Location = new Point(16, 12), BackColor = Color.Transparent
            });
            // Status 1 shows as listed; any other value shows as delisted.
            card.Controls.Add(new Label
            {
                Text = status == 1 ? "上架中" : "已下架", Font = Theme.FSmallBold,
                ForeColor = status == 1 ? Theme.Primary : Theme.SubText,
                AutoSize = true, Location = new Point(width - 86, 15), BackColor = Color.Transparent
            });
            // Prefers the snake_case key here, with a default of 1 (per person).
            var priceUnit = Jx.Int(pkg, "price_unit", Jx.Int(pkg, "priceUnit", 1));
            card.Controls.Add(new Label
            {
                Text = "¥" + Jx.ToStr(Jx.Get(pkg, "price"), "0") + "/" + (priceUnit == 1 ? "人" : "套"),
                Font = Theme.FSubTitle, ForeColor = Theme.Warn,
                AutoSize = true, Location = new Point(16, 40), BackColor = Color.Transparent
            });
            card.Controls.Add(new Label
            {
                Text = Jx.Int(pkg, "people", 0) + "人 · " + Jx.Int(pkg, "days", 0) + "天", Font = Theme.FBody, ForeColor = Theme.Text,
                AutoSize = true, Location = new Point(180, 46), BackColor = Color.Transparent
            });
            var start = Jx.Str(pkg, "start_date", Jx.Str(pkg, "startDate", ""));
            var end = Jx.Str(pkg, "end_date", Jx.Str(pkg, "endDate", ""));
            card.Controls.Add(new Label
            {
                Text = "有效期：" + start + " 至 " + end, Font = Theme.FSmall, ForeColor = Theme.SubText,
                AutoSize = true, Location = new Point(16, 72), BackColor = Color.Transparent
            });

            // 操作行：编辑 / 上下架 / 删除
            var row = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight, AutoSize = true,
                BackColor = Color.Transparent, Location = new Point(12, 96)
            };
            row.Controls.Add(Ui.GhostButton("编辑", async delegate { await OpenEditor(pkg); }, 70));
            var toggleText = status == 1 ? "下架" : "上架";
            row.Controls.Add(Ui.GhostButton(toggleText, async delegate
            {
                // Toggles between 1 (listed) and 2 (delisted); a status of 0, or any other value
                // that is not 1, is sent as 1.
                var next = status == 1 ? 2 : 1;
                var r = await ApiClient.PostAsync("/villa/package/status", new Dictionary<string, object> { { "id", id }, { "status", next } });
                Ui.Toast(Jx.Int(r, "code", 0) == 0 ? "已" + toggleText : toggleText + "失败：" + Jx.Str(r, "msg"));
                // The list is reloaded only on success, so a failed toggle keeps the current
                // cards.
                if (Jx.Int(r, "code", 0) == 0) await LoadList();
            }, 70));
            row.Controls.Add(Ui.GhostButton("删除", async delegate
            {
                // Deletion needs a confirmation that names the package title.
                if (!Ui.Confirm("确定删除套餐「" + Jx.Str(pkg, "title") + "」？", "删除套餐")) return;
                var r = await ApiClient.PostAsync("/villa/package/delete", new Dictionary<string, object> { { "id", id } });
                Ui.Toast(Jx.Int(r, "code", 0) == 0 ? "删除成功" : "删除失败：" + Jx.Str(r, "msg"));
                if (Jx.Int(r, "code", 0) == 0) await LoadList();
            }, 70));
            // Button margins are set after all buttons are added, so the three buttons are spaced
            // evenly.
            foreach (Control c in row.Controls) c.Margin = new Padding(4, 2, 0, 2);
            card.Controls.Add(row);
            return card;
        }

        /// <summary>
        /// A null pkg opens the editor for a new package. The list reloads only when the dialog
        /// returns OK.
        /// </summary>
        private async Task OpenEditor(Dictionary<string, object> pkg)
        {
            // The dialog is disposed when the block ends, because ShowDialog does not dispose it.
            using (var form = new PackageEditForm(_houseId, pkg))
            {
                if (form.ShowDialog(this) == DialogResult.OK) await LoadList();
            }
        }
    }
}
