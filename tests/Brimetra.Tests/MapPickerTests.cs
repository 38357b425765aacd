/*
 * GUI test for LocationPickerForm: a text search, choosing a result, reverse geocoding of the new
 * map center, dragging the map and confirming. Mouse raises the protected Control mouse handlers
 * through reflection with a left-button event at the given x and y 100, so a drag can be simulated
 * without real input. The list box result is chosen the same way, by invoking its protected
 * OnClick after setting SelectedIndex.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using Brimetra.App;
using Xunit;

namespace Brimetra.Tests
{
    [Collection("stub")]
    public class MapPickerTests
    {
        public MapPickerTests(StubFixture stub) { }

        private static void Mouse(Control c, string name, int x) =>
            typeof(Control).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, 100, 0) });

        [Fact]
        public void SearchPickAndConfirmReturnsRegionAndCoords() => Gui.Run(() =>
        {
            using (var f = new LocationPickerForm(32.30, 105.70))
            {
                f.Show();
                // AppendText adds to whatever text the box already holds, as typing would.
                Gui.Field<TextBox>(f, "_search").AppendText("古城");   // 像用户那样在框里接着输入
                Gui.Button(f, "搜索").PerformClick();
                var results = Gui.Field<ListBox>(f, "_results");
                Gui.Pump(() => results.Items.Count == 1);
                results.SelectedIndex = 0;
                // Setting SelectedIndex alone is not treated as a pick; the click handler has to
                // run to move the map.
                typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(results, new object[] { EventArgs.Empty });
                Gui.Pump(() => f.Address.Contains("太守街"));   // 地图移到所选地点后反查
                Assert.Equal("昭化区", f.District);

                // 慢慢拖：每步 1px，松开后坐标跟到新中心
                var map = Gui.Field<TileMapPanel>(f, "_map");
                double lng = f.Lng;
                Mouse(map, "OnMouseDown", 100);
                // The ten 1-pixel moves from x 100 to 110 check that even small steps add up to a
                // change in the center longitude.
                for (int x = 101; x <= 110; x++) Mouse(map, "OnMouseMove", x);
                Mouse(map, "OnMouseUp", 110);
                Assert.NotEqual(lng, f.Lng);

                // 选了别处马上确认：地址跟着新中心
                Gui.Field<TextBox>(f, "_search").Text = "剑门";
                Gui.Button(f, "搜索").PerformClick();
                // Waiting for the first result's text to change makes sure the previous search's
                // list is not the one being picked from.
                Gui.Pump(() => results.Items.Count == 1 && results.Items[0].ToString().StartsWith("剑门"));
                results.SelectedIndex = 0;
                typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(results, new object[] { EventArgs.Empty });
                Gui.Button(f, "确认位置").PerformClick();
                Gui.Pump(() => f.DialogResult == DialogResult.OK);
                Assert.Equal(("四川省", "广元市", "剑阁县"), (f.Province, f.City, f.District));
                Assert.Contains("剑门关路", f.Address);
                // The latitude is compared to three decimal places.
                Assert.Equal(32.2125, f.Lat, 3);
            }
        });
    }
}
