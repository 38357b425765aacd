/*
 * GUI tests for the listing, detail and publish/edit screens, each run inside Gui.Run against the
 * shared stub server. Every test logs in through the fixture, drives real WinForms controls by
 * clicking buttons found by their text and by reading private fields through Gui.Field, then
 * checks the stub's stored rows through _stub.Read. Publish and Edit wrap the show, fill, confirm
 * and wait-for-close sequence, so each publish form type reuses the same steps. Several assertions
 * read a row dictionary fetched before an edit and expect to see the new value, so they rely on
 * the stub updating that same dictionary instance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Brimetra.App;
using Brimetra.Core;
using Xunit;

namespace Brimetra.Tests
{
    /// <summary>
    /// Membership in the xUnit "stub" collection gives this class the shared StubFixture and keeps
    /// it from running in parallel with the other classes in that collection.
    /// </summary>
    [Collection("stub")]
    public class ListingTests
    {
        private readonly StubFixture _stub;
        public ListingTests(StubFixture stub) { _stub = stub; }

        /// <summary>
        /// ToList copies only the list inside the read; the dictionaries in it are the stub's own
        /// objects, so later changes to them stay visible through the returned rows.
        /// </summary>
        private List<Dictionary<string, object>> Rows(string kind) => _stub.Read(st => st.Listings[kind].ToList());

        /// <summary>
        /// Forms build some buttons only after an async load finishes, so the click waits until a
        /// button with that text exists.
        /// </summary>
        private static void Click(Form f, string text)
        {
            Gui.Pump(() => Gui.Button(f, text) != null);
            Gui.Button(f, text).PerformClick();
        }

        [Fact]
        public void ListLoadsFirstPageAndLoadMoreAppends() => Gui.Run(() =>
        {
            // Eleven new operation rows guarantee more rows than the first page holds, which is 10
            // in the assertion below, so load-more has something to append.
            _stub.Login("demo");
            for (int i = 0; i < 11; i++)
                ApiClient.PostAsync("/operation/create", new Dictionary<string, object> { { "topic", "线路" + i }, { "departure", "甲" }, { "arrive", "乙" } }).Wait();
            // The total includes any seeded rows, so the expected count after one load-more is
            // capped by it below.
            int total = Rows("operation").Count;
            using (var host = new Form { Size = new Size(900, 700) })
            {
                // Two tabs are needed so the test can switch away while the first tab's request is
                // still pending; if the stale carpool result landed afterwards, the checks below
                // on operation topics would fail.
                var menus = new[] { RemoteConfig.MenuItem("carpool"), RemoteConfig.MenuItem("operation") };
                var view = new MenuListView(menus);
                host.Controls.Add(view);
                host.Show();
                view.LoadAsync();
                // The reference to the private list is taken once; the later checks expect the
                // view to keep filling this same list instance rather than replacing it.
                var items = Gui.Field<List<Dictionary<string, object>>>(view, "_items");
                var tabs = Gui.All(host).OfType<Button>().Where(b => menus.Any(m => b.Text.EndsWith(Jx.Str(m, "name")))).ToList();
                Assert.Equal(Theme.Primary, tabs[0].BackColor);   // 首个标签高亮
                tabs[1].PerformClick();   // 首个标签的列表还在路上就切换
                Gui.Pump(() => items.Count == 10);
                Assert.Equal("线路10", items[0]["topic"]);   // 最新的在前
                var card = Gui.All(host).OfType<CardPanel>().First();
                Click(host, "加载更多");
                // The second page adds up to 10 more rows, so with 15 rows in total the expected
                // count is 15, and with 30 it is 20.
                Gui.Pump(() => items.Count == Math.Min(20, total));
                Assert.True(card.IsDisposed);   // 重渲染释放旧卡片
                // Equal counts of rows and distinct ids mean load-more appended no row twice.
                Assert.Equal(items.Count, items.Select(x => x["id"]).Distinct().Count());
            }
        });

        [Fact]
        public void CarpoolDetailJoinsAndQuits() => Gui.Run(() =>
        {
            _stub.Login("demo");
            // The row is the stub's live dictionary, so its "exist" counter can be re-read after
            // each click without fetching again.
            var row = Rows("carpooling").First(x => Jx.Int(x, "id") == 1);
            int before = Jx.Int(row, "exist");
            using (var f = new DetailForm("carpool", 1))
            {
                f.Show();
                Click(f, "加入拼车");
                // Reading inside _stub.Read keeps the check in step with the stub's own updates to
                // the row.
                Gui.Pump(() => _stub.Read(_ => Jx.Int(row, "exist")) == before + 1);
                Click(f, "退出拼车");
                Gui.Pump(() => _stub.Read(_ => Jx.Int(row, "exist")) == before);
            }
        });

        [Fact]
        public void HouseDetailListsPackagesAndBooks() => Gui.Run(() =>
        {
            _stub.Login("demo");
            using (var f = new DetailForm("house", 1))
            {
                f.Show();
                Gui.Pump(() => Gui.Button(f, "提交预订") != null);
                // The wait on the booking button above makes sure the package list has been loaded
                // before it is read.
                var packages = Gui.Field<List<Dictionary<string, object>>>(f, "_packages");
                Assert.Equal(new[] { "山居两日套餐" }, packages.Select(p => Jx.Str(p, "title")));
                Assert.Contains("距离：未知", Gui.Texts(f));
                var title = Gui.All(f).OfType<Label>().First();
                f.Width += 120;   // 改宽重排，旧控件释放
                Gui.Pump(() => title.IsDisposed && Gui.Button(f, "提交预订") != null);
                // The text boxes inside up-down controls are skipped, so the remaining boxes come
                // out in the order the layout lists them.
                var inputs = Gui.All(f).OfType<TextBox>().Where(t => !(t.Parent is UpDownBase)).ToList();   // 联系人、电话、总价、备注
                inputs[0].Text = "演示用户"; inputs[1].Text = "13800000001"; inputs[2].Text = "796";
                int count = _stub.Read(st => st.Orders.Count);
                Gui.Button(f, "提交预订").PerformClick();
                Gui.Pump(() => _stub.Read(st => st.Orders.Count) == count + 1);
                var order = _stub.Read(st => st.Orders.Last());
                // User 1001 is the demo login; the order is expected to start at status 0 with the
                // typed total parsed as a number.
                Assert.Equal((1001, 1, 0, 796.0), (Jx.Int(order, "userId"), Jx.Int(order, "houseId"), Jx.Int(order, "status"), Jx.Dbl(order, "totalPrice")));
            }
        });

        /// <summary>填好表单点发布，等表单关闭；返回新建的行。</summary>
        private Dictionary<string, object> Publish(Form f, string kind, Action fill)
        {
            // Taking the count before the form is shown lets the assertion prove the confirm click
            // added exactly one row, and the returned row is the last one, which assumes the stub
            // appends new rows at the end.
            int count = Rows(kind).Count;
            f.Show();
            Gui.Pump(() => Gui.Button(f, "确认发布") != null);
            fill();
            Gui.Button(f, "确认发布").PerformClick();
            // The form closing itself marks a successful publish; on a validation error it stays
            // open and this wait does not finish.
            Gui.Pump(() => f.IsDisposed);
            Assert.Equal(count + 1, Rows(kind).Count);
            return Rows(kind).Last();
        }

        private static void Edit(Form f, string field, string text)
        {
            f.Show();
            // Waiting for the field to be non-empty ensures the existing record has been loaded
            // into the form, otherwise a late load could overwrite the text typed next.
            Gui.Pump(() => Gui.Button(f, "确认编辑") != null && Gui.Field<TextBox>(f, field).Text != "");
            Gui.Field<TextBox>(f, field).Text = text;
            Gui.Button(f, "确认编辑").PerformClick();
            Gui.Pump(() => f.IsDisposed);
        }

        [Fact]
        public void PublishAndEditCarpoolOperationCabin() => Gui.Run(() =>
        {
            _stub.Login("demo");
            // An id of 0 with false opens the form for a new row; this first instance is submitted
            // empty to check that validation blocks it without adding a row.
            var empty = new CarpoolPublishForm(0, false);
            int count = Rows("carpooling").Count;
            empty.Show();
            Click(empty, "确认发布");
            Assert.Equal("标题不能为空", Gui.Field<Label>(empty, "_msg").Text);
            Assert.Equal(count, Rows("carpooling").Count);
            empty.Close();

            var f = new CarpoolPublishForm(0, false);
            var car = Publish(f, "carpooling", () =>
            {
                Gui.Field<TextBox>(f, "_topic").Text = "周日回成都";
                Gui.Field<TextBox>(f, "_departure").Text = "七家坡";
                Gui.Field<TextBox>(f, "_arrive").Text = "成都东站";
                Gui.Field<TextBox>(f, "_outlay").Text = "80";
                Gui.Field<TextBox>(f, "_detail").Text = "下午两点出发";
            });
            // An outlay of 80 maps to a per-person price text, checked straight through the
            // carpool field mapper.
            Assert.Equal("¥80/人", ListMappers.FieldMapper("carpool")(car)["priceText"]);
            Edit(new CarpoolPublishForm(Jx.Int(car, "id"), true), "_topic", "周日下午回成都");
            Assert.Equal("周日下午回成都", Jx.Str(car, "topic"));
            Edit(new PublishForm("carpool", Jx.Int(car, "id"), true), "_topic", "周日傍晚回成都");   // 通用表单编辑带上 id
            Assert.Equal("周日傍晚回成都", Jx.Str(car, "topic"));

            var o = new OperationPublishForm(0, false);
            var line = Publish(o, "operation", () =>
            {
                Gui.Field<TextBox>(o, "_topic").Text = "剑门关一日";
                Gui.Field<TextBox>(o, "_departure").Text = "广元站";
                Gui.Field<TextBox>(o, "_arrive").Text = "剑门关景区";
                Gui.Field<TextBox>(o, "_description").Text = "雄关";
                Gui.Field<TextBox>(o, "_detail").Text = "早出晚归";
            });
            Edit(new OperationPublishForm(Jx.Int(line, "id"), true), "_description", "蜀道雄关");
            Assert.Equal("蜀道雄关", Jx.Str(line, "description"));

            var c = new CabinPublishForm(0, false);
            var cabin = Publish(c, "cabin", () =>
            {
                Gui.Field<TextBox>(c, "_topic").Text = "溪边小屋";
                Gui.Field<TextBox>(c, "_departure").Text = "罐儿铺";
                Gui.Field<TextBox>(c, "_description").Text = "临溪";
                Gui.Field<TextBox>(c, "_detail").Text = "两张床";
                Gui.Field<TextBox>(c, "_name").Text = "王五";
            });
            Edit(new CabinPublishForm(Jx.Int(cabin, "id"), true), "_topic", "溪边木屋");
            // Checking the untouched name alongside the new topic shows that editing one field
            // keeps the others.
            Assert.Equal(("溪边木屋", "王五"), (Jx.Str(cabin, "topic"), Jx.Str(cabin, "name")));
        });

        [Fact]
        public void PublishHouseWithRoomPricesAndImageThenEdit() => Gui.Run(() =>
        {
            _stub.Login("seller");
            // A unique file name keeps parallel or repeated runs from sharing the same temporary
            // image.
            var png = Path.Combine(Path.GetTempPath(), "house-" + Guid.NewGuid().ToString("N") + ".png");
            using (var bmp = new Bitmap(40, 30)) bmp.Save(png);
            var up = ApiClient.UploadAsync("/upload/upload", png, "file", new Dictionary<string, object> { { "service", "villa" }, { "module", "house" } }).Result;
            var url = Jx.Str(Jx.Get(up, "data"), "url");
            // The bytes stored by the stub under the returned url must match the file on disk
            // exactly.
            Assert.Equal(File.ReadAllBytes(png), _stub.Server.Store.GetFile(url).Bytes);

            var f = new HousePublishForm(0);
            var house = Publish(f, "house", () =>
            {
                Gui.Field<TextBox>(f, "_title").Text = "溪畔小院";
                Gui.Field<TextBox>(f, "_province").Text = "四川省";
                Gui.Field<TextBox>(f, "_city").Text = "广元市";
                Gui.Field<TextBox>(f, "_address").Text = "四川省广元市罐儿铺 3 号";   // 地图选点给的是完整地址
                Gui.Field<TextBox>(f, "_area").Text = "120.5";
                // Latitude and longitude are private fields set directly, standing in for a pick
                // on the map.
                typeof(HousePublishForm).GetField("_lat", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(f, 32.2);
                typeof(HousePublishForm).GetField("_lng", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(f, 105.8);
                Gui.Field<Dictionary<string, TextBox>>(f, "_priceCtrls")["week"].Text = "1500";
                Gui.Field<Dictionary<string, TextBox>>(f, "_priceCtrls")["day"].Text = "260";
                Gui.Field<HouseImagePicker>(f, "_houseImages").Add(url);
                Click(f, "+ 添加房间");
                Gui.Field<TextBox>(Gui.Field<List<HouseRoomEditor>>(f, "_rooms")[0], "_name").Text = "西厢房";
            });
            Assert.Equal(0, Jx.Int(house, "status"));   // 待审核
            var mapped = ListMappers.MapHouse(house);
            // Both week and day prices are set, and the mapper is expected to show the day price;
            // the cover is the relative upload url prefixed with the server base url, and the
            // location text is the full address as typed.
            Assert.Equal(("¥260 / 日租", _stub.Server.BaseUrl + url, "四川省广元市罐儿铺 3 号"), (mapped["priceText"], mapped["cover"], mapped["locText"]));
            var room = Jx.Map(ListMappers.ParseList(house["rooms_arr"]).Single());
            Assert.Equal("西厢房", Jx.Str(room, "name"));

            Edit(new HousePublishForm(Jx.Int(house, "id")), "_title", "溪畔山居");
            Assert.Equal("溪畔山居", Jx.Str(house, "title"));
            Assert.Equal(120.5, Jx.Dbl(house, "area"));   // 带小数的面积编辑后不丢
            Assert.Equal(Jx.Int(room, "id"), Jx.Int(ListMappers.ParseList(house["rooms_arr"]).Single(), "id"));   // 房间保持原 id
            // The only image was added at house level, not to a room, so its room index is -1.
            Assert.Equal(-1, Jx.Int(ListMappers.ParseList(house["images"]).Single(), "roomIndex"));
        });
    }
}
