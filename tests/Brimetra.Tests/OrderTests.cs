/*
 * GUI tests for the order list and order detail screens, using orders created by Book for the demo
 * user on house 1. The list test switches status filters while requests are pending, cancels an
 * order and pages through all orders, checking at each step the rows held in the view's private
 * _rows list against the stub's orders. The detail test cancels through the form and expects the
 * change callback to fire.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Brimetra.App;
using Brimetra.Core;
using Xunit;

namespace Brimetra.Tests
{
    [Collection("stub")]
    public class OrderTests
    {
        private readonly StubFixture _stub;
        public OrderTests(StubFixture stub) { _stub = stub; }

        /// <summary>以 demo 预订种子房屋，返回订单 id。</summary>
        private int Book()
        {
            _stub.Login("demo");
            var r = ApiClient.PostAsync("/villa/order/create", new Dictionary<string, object>
            {
                { "biz_type", "Villa" }, { "house_id", 1 }, { "in_date", "2027-01-02" }, { "out_date", "2027-01-04" },
                { "people_count", 2 }, { "rent_type", "day" }, { "total_price", "796" }, { "guest_name", "演示用户" }, { "guest_phone", "13800000001" }
            }).Result;
            // The new order's id comes from the "data" object of the response.
            return Jx.Int(Jx.Get(r, "data"), "id");
        }

        private Dictionary<string, object> Order(int id) => _stub.Read(st => st.Orders.First(o => Jx.Int(o, "id") == id));

        [Fact]
        public void StatusTabsFilterAndCancelMovesToCancelled() => Gui.Run(() =>
        {
            // Together with the booking below, this makes 22 orders from this test alone, so the
            // full list spans three pages of 10.
            for (int i = 0; i < 21; i++) Book();   // 三页以上
            int id = Book();
            using (var host = new Form { Size = new Size(1000, 700) })
            {
                var view = new OrdersView();
                host.Controls.Add(view);
                host.Show();
                view.LoadAsync();
                var rows = Gui.Field<List<Dictionary<string, object>>>(view, "_rows");
                Gui.Pump(() => rows.Any(o => Jx.Int(o, "id") == id));
                var price = Gui.All(host).OfType<Label>().First(l => l.Text.StartsWith("¥"));
                // Every other label in the price label's container must not overlap its bounds, so
                // a long title cannot cover the price.
                Assert.DoesNotContain(price.Parent.Controls.OfType<Label>(), l => l != price && l.Bounds.IntersectsWith(price.Bounds));   // 标题不盖住价格

                Gui.Button(host, "待支付").PerformClick();
                Gui.Button(host, "已取消").PerformClick();   // 待支付的列表还在路上就切走
                Gui.Pump(() => !rows.Any(o => Jx.Int(o, "id") == id) && price.IsDisposed);
                // Status 2 is cancelled; every row must have it, so none from the abandoned to-pay
                // request slipped in.
                Assert.All(rows, o => Assert.Equal(2, Jx.Int(o, "status")));

                Gui.Button(host, "待支付").PerformClick();
                Gui.Pump(() => rows.Any(o => Jx.Int(o, "id") == id));
                Assert.All(rows, o => Assert.Equal(0, Jx.Int(o, "status")));
                // The first cancel button belongs to the newest order, which is the one booked
                // last with this id.
                Gui.Button(host, "取消").PerformClick();   // 最新的订单在最前
                Gui.Pump(() => Jx.Int(Order(id), "status") == 2);
                Gui.Pump(() => !rows.Any(o => Jx.Int(o, "id") == id));

                Gui.Button(host, "全部").PerformClick();
                // Waiting until loading has finished makes sure the load-more clicks below start
                // from a settled first page.
                Gui.Pump(() => rows.Count == 10 && !Gui.Field<bool>(view, "_loading"));
                var more = Gui.Button(host, "加载更多");
                // The double click must load only one more page, which the check for exactly 20
                // rows confirms.
                more.PerformClick(); more.PerformClick();   // 连点两下
                Gui.Pump(() => rows.Count == 20);
                Gui.Pump(() => Gui.Button(host, "加载更多") != null);
                Gui.Button(host, "加载更多").PerformClick();
                // The expected list is the user's newest 30 order ids in descending order, or
                // fewer if the user has fewer orders.
                var all = _stub.Read(st => st.Orders.Where(o => Jx.Int(o, "userId") == 1001).Select(o => Jx.Int(o, "id")).OrderByDescending(x => x).Take(30).ToList());
                Gui.Pump(() => rows.Count == all.Count);
                Assert.Equal(all, rows.Select(o => Jx.Int(o, "id")));   // 没有跳过的页
            }
        });

        [Fact]
        public void DetailShowsBookingAndCancelsOnlyWhileToPay() => Gui.Run(() =>
        {
            int id = Book();
            bool changed = false;
            using (var f = new OrderDetailForm(id, () => changed = true))
            {
                f.Show();
                Gui.Pump(() => Gui.Button(f, "取消订单") != null);
                var texts = Gui.Texts(f).ToList();
                Assert.Contains("2027-01-02", string.Join("|", texts));
                Assert.Contains("七家坡村道1号", texts);
                // Gui.ConfirmNext is set up just before the cancel click, which asks for
                // confirmation.
                Gui.ConfirmNext();
                Gui.Button(f, "取消订单").PerformClick();
                Gui.Pump(() => changed);
                Assert.Equal(2, Jx.Int(Order(id), "status"));
                // After the cancel the order is no longer awaiting payment, so the cancel button
                // must be gone.
                Assert.Null(Gui.Button(f, "取消订单"));
            }
        });
    }
}
