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

        [Fact]
        public void SearchPickAndConfirmReturnsRegionAndCoords() => Gui.Run(() =>
        {
            using (var f = new LocationPickerForm(32.30, 105.70))
            {
                f.Show();
                Gui.Field<TextBox>(f, "_search").AppendText("古城");   // 像用户那样在框里接着输入
                Gui.Button(f, "搜索").PerformClick();
                var results = Gui.Field<ListBox>(f, "_results");
                Gui.Pump(() => results.Items.Count == 1);
                results.SelectedIndex = 0;
                typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(results, new object[] { EventArgs.Empty });
                Gui.Pump(() => f.Address.Contains("太守街"));   // 地图移到所选地点后反查
                Assert.Equal("昭化区", f.District);

                Gui.Button(f, "确认位置").PerformClick();
                Gui.Pump(() => f.DialogResult == DialogResult.OK);
                Assert.Equal(("四川省", "广元市"), (f.Province, f.City));
                Assert.Equal(32.3228, f.Lat, 3);
            }
        });
    }
}
