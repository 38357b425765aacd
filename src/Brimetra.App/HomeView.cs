/*
 * Builds the home page: LoadAsync asks the base class for a scrollable body with no header, fills
 * a top banner with a randomly picked title, then adds a vertical card column and fills it through
 * BuildMenuCards. BuildMenuCards reads two navigation sections from RemoteConfig, moves the
 * "customerservice" entry out of the seller section into a group of its own, and hands each list
 * to BuildGroup. BuildGroup turns every entry into a clickable card, and a click anywhere on the
 * card navigates by the entry's key through AppShell.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Brimetra.Core;

namespace Brimetra.App;

/// <summary>首页:顶部随机标题 + 功能卡片宫格(按后台导航的分组和顺序)。</summary>
public class HomeView : ViewBase
{
    // 卡片图标共用一个字体（Label 不释放自己的 Font）
    private static readonly Font IconFont = new Font("Segoe UI Emoji", 22f);
    private Panel _hero;
    private FlowLayoutPanel _menuCards;

    public override async Task LoadAsync()
    {
        // Empty title and description make InitPage return Body at once, so no header strip is
        // added above the banner.
        var body = InitPage("", "");

        _hero = new Panel { Dock = DockStyle.Top, Height = 116, BackColor = Theme.PrimaryLight, Padding = new Padding(20) };
        var titles = RemoteConfig.Titles;
        // With no remote titles a fixed fallback is shown; otherwise a new pick is made on every
        // load, e.g. three titles give Next(3), which selects index 0, 1 or 2.
        var pick = titles.Count > 0 ? titles[new Random().Next(titles.Count)] : "诗酒田园 · 换城避暑";
        _hero.Controls.Add(new Label { Text = pick, Font = Theme.FTitle, ForeColor = Theme.PrimaryDark, AutoSize = true, Location = new Point(20, 16), BackColor = Color.Transparent });
        _hero.Controls.Add(new Label { Text = "欢迎使用七家坡工作台", Font = Theme.FSubTitle, ForeColor = Theme.Text, AutoSize = true, Location = new Point(22, 56), BackColor = Color.Transparent });

        _menuCards = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoSize = true, BackColor = Theme.Bg, Padding = new Padding(0, 12, 0, 0)
        };

        // Both panels dock to the top, and WinForms docks the control added last first, so adding
        // _hero after _menuCards places the banner above the cards.
        body.Controls.Add(_menuCards);
        body.Controls.Add(_hero);
        BuildMenuCards();
    }

    private void BuildMenuCards()
    {
        var individualItems = RemoteConfig.NavSection("individual");
        var sellerAll = RemoteConfig.NavSection("seller");
        var sellerItems = new List<object>();
        var customerItems = new List<object>();
        // Only the entry keyed "customerservice" is split off; the other seller entries keep their
        // configured order.
        foreach (var it in sellerAll)
        {
            if (Jx.Str(it, "key", "") == "customerservice") customerItems.Add(it);
            else sellerItems.Add(it);
        }

        // Each BuildGroup call appends to the top-down _menuCards, so groups appear in call order
        // and an empty one is skipped.
        BuildGroup(RemoteConfig.NavGroupTitle("individual"), individualItems);
        BuildGroup(RemoteConfig.NavGroupTitle("seller"), sellerItems);
        BuildGroup("客服", customerItems);
    }

    private void BuildGroup(string title, List<object> items)
    {
        // A null or empty list returns before anything is created, so no orphan heading or gap is
        // left behind.
        if (items == null || items.Count == 0) return;
        var group = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, AutoSize = true, BackColor = Theme.Bg,
            Margin = new Padding(0, 0, 0, 18)
        };
        group.Controls.Add(new Label
        {
            Text = title, Font = Theme.FSubTitle, ForeColor = Theme.Text, AutoSize = true,
            Margin = new Padding(0, 4, 0, 6)
        });
        // Cards wrap left to right; each takes 250 px plus a 14 px right margin, so a row fits as
        // many 264 px slots as the width allows.
        var grid = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoSize = true, BackColor = Theme.Bg
        };
        foreach (var it in items)
        {
            var key = Jx.Str(it, "key", "");
            var info = RemoteConfig.MenuItem(key);
            var icon = Jx.Str(it, "icon", "•");
            var name = Jx.Str(it, "name", "");
            // The description comes from the menu item config; only when that item is missing does
            // customer service get a fixed text, and any other key gets an empty line.
            var desc = info != null ? Jx.Str(info, "desc", "") : (key == "customerservice" ? "咨询与售后支持" : "");

            var card = new CardPanel { Size = new Size(250, 92), Margin = new Padding(0, 0, 14, 14), Cursor = Cursors.Hand };
            var iconLbl = new Label { Text = icon, Font = IconFont, AutoSize = false, Width = 60, Height = 60, Location = new Point(16, 16), TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Transparent };
            var nameLbl = new Label { Text = name, Font = Theme.FSubTitle, ForeColor = Theme.Text, AutoSize = true, Location = new Point(82, 20), BackColor = Color.Transparent };
            var descLbl = new Label { Text = desc, Font = Theme.FSmall, ForeColor = Theme.SubText, AutoSize = true, Location = new Point(84, 48), BackColor = Color.Transparent };
            card.Controls.Add(iconLbl);
            card.Controls.Add(nameLbl);
            card.Controls.Add(descLbl);
            // One handler is attached to the card and all three labels because a click on a child
            // label is not raised on the card panel.
            EventHandler open = (_, _) => AppShell.Navigate(key);
            card.Click += open;
            iconLbl.Click += open;
            nameLbl.Click += open;
            descLbl.Click += open;
            grid.Controls.Add(card);
        }
        group.Controls.Add(grid);
        _menuCards.Controls.Add(group);
    }
}
