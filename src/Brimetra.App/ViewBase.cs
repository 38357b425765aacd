/*
 * Base page control: it fills its parent, sets padding and background, and provides InitPage,
 * which creates a scrollable Body with an optional title header. Each resize of Body goes through
 * QueueRelayout, which merges bursts of resizes into one posted call to the virtual
 * OnViewportResized. ClearBody and ShowMessage let subclasses replace the content.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Brimetra.App;

/// <summary>页面基类(对应 Flutter 的页面)。页面内容区可滚动。</summary>
public class ViewBase : UserControl
{
    protected Panel Body;
    private bool _relayoutQueued;

    public ViewBase()
    {
        Dock = DockStyle.Fill;
        BackColor = Theme.Bg;
        Padding = new Padding(24, 20, 24, 20);
    }

    public virtual Task LoadAsync() => Task.CompletedTask;

    /// <summary>
    /// 内容区尺寸变化时请求重排(可被子类覆盖)。调用统一排队改成异步执行,布局稳定后再发生。
    /// </summary>
    protected virtual void OnViewportResized() { }

    private void QueueRelayout()
    {
        // BeginInvoke needs a window handle, and the flag lets only one callback be pending
        // however many resizes arrive.
        if (_relayoutQueued || !IsHandleCreated) return;
        _relayoutQueued = true;
        try
        {
            BeginInvoke((Action)(() =>
            {
                // The flag is cleared before the callback so a resize caused during it can queue a
                // new one.
                _relayoutQueued = false;
                if (!IsDisposed) OnViewportResized();
            }));
        }
        catch { _relayoutQueued = false; }
    }

    /// <summary>初始化一个带标题的页面;返回可滚动的内容区。</summary>
    protected Panel InitPage(string title, string desc = "")
    {
        // Body is added before the header; WinForms docks the later-added header first, so it
        // takes the top and Body fills the rest.
        Body = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, AutoScroll = true };
        Body.Resize += (_, _) => QueueRelayout();
        Controls.Add(Body);
        if (string.IsNullOrEmpty(title) && string.IsNullOrEmpty(desc)) return Body;

        // A title alone gets 46 px; a description adds a second line at y 34, so the header grows
        // to 64.
        var header = new Panel { Dock = DockStyle.Top, Height = string.IsNullOrEmpty(desc) ? 46 : 64, BackColor = Theme.Bg };
        var t = new Label { Text = title, Font = Theme.FTitle, ForeColor = Theme.Text, AutoSize = true, Location = new Point(0, 0), BackColor = Color.Transparent };
        header.Controls.Add(t);
        if (!string.IsNullOrEmpty(desc))
        {
            var d = new Label { Text = desc, Font = Theme.FSmall, ForeColor = Theme.SubText, AutoSize = true, Location = new Point(2, 34), BackColor = Color.Transparent };
            header.Controls.Add(d);
        }
        Controls.Add(header);
        return Body;
    }

    /// <summary>清空内容区。</summary>
    protected void ClearBody()
    {
        if (Body == null) return;
        // Walking backwards keeps the remaining indices stable while removing, and each removed
        // child is disposed.
        for (var i = Body.Controls.Count - 1; i >= 0; i--)
        {
            var c = Body.Controls[i];
            Body.Controls.RemoveAt(i);
            c.Dispose();
        }
    }

    protected static void ShowMessage(Panel host, string text)
    {
        // The host is emptied first so the message replaces whatever was shown.
        Ui.Clear(host);
        var lbl = new Label
        {
            Text = text, Font = Theme.FBody, ForeColor = Theme.SubText, AutoSize = false, Dock = DockStyle.Top,
            Height = 60, TextAlign = ContentAlignment.MiddleCenter
        };
        host.Controls.Add(lbl);
    }
}
