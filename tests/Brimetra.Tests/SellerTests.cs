/*
 * GUI tests for the seller center, the package edit form and the package manage form, driven
 * through the stub with the guest, demo and seller logins. Open builds a Villa seller center in a
 * host form and starts loading it. Sub calls the private ShowSub with a title and an action that
 * runs a named private builder method, opening a sub-page without navigating to it. Input finds
 * the first editable text box in a control tree. The tests then fill forms, click by button text
 * and check the stub's sellers, orders, transactions, withdrawals, employees, listings and
 * packages.
 */
using System;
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
    public class SellerTests
    {
        private readonly StubFixture _stub;
        public SellerTests(StubFixture stub) { _stub = stub; }

        private static SellerCenterView Open(Form host)
        {
            var view = new SellerCenterView("Villa");
            host.Controls.Add(view);
            host.Show();
            view.LoadAsync();
            return view;
        }

        /// <summary>
        /// The builder is invoked by name through Gui.Call with the panel ShowSub passes in, so the
        /// name must match a private method of the view.
        /// </summary>
        private static void Sub(SellerCenterView view, string title, string build) =>
            Gui.Call(view, "ShowSub", title, (Action<FlowLayoutPanel>)(p => Gui.Call(view, build, p)));

        /// <summary>
        /// The search is depth-first in control order; an up-down control yields null, so its inner
        /// text box and children are skipped, and null is returned when no text box exists.
        /// </summary>
        private static TextBox Input(Control c) =>
            c.Controls.Cast<Control>().Select(x => x as TextBox ?? (x is UpDownBase ? null : Input(x))).FirstOrDefault(t => t != null);

        [Fact]
        public void JoinAsPersonShowsAccount() => Gui.Run(() =>
        {
            _stub.Login("guest");
            using (var host = new Form { Size = new Size(1000, 760) })
            {
                var view = Open(host);
                Gui.Pump(() => Gui.Button(host, "立即入驻") != null);
                Gui.Button(host, "立即入驻").PerformClick();
                Gui.Pump(() => Gui.Button(host, "提交入驻申请") != null);
                var form = Gui.Field<Dictionary<string, string>>(view, "_joinForm");
                // The join form's values are written straight into the view's private dictionary,
                // not into text boxes.
                form["companyName"] = "王小旅"; form["creditCode"] = "510802199001010011";
                form["bankName"] = "农商银行"; form["bankAccount"] = "6200001"; form["bankUser"] = "王小旅";
                Gui.Button(host, "提交入驻申请").PerformClick();
                Gui.Pump(() => Gui.Field<bool>(view, "_joined"));
                var seller = _stub.Read(st => st.Sellers.Single(s => Jx.Int(s, "userId") == 1003));
                // User 1003 is the guest login; the new seller is expected to be of type 1 with
                // status 1 and the typed company name.
                Assert.Equal((1, 1, "王小旅"), (Jx.Int(seller, "sellerType"), Jx.Int(seller, "status"), Jx.Str(seller, "companyName")));

                Sub(view, "编辑卖家信息", "BuildSellerInfoEdit");
                Gui.Pump(() => Gui.Button(host, "保存") != null);
                Input(host).Text = "王小旅民宿";
                Gui.Button(host, "保存").PerformClick();
                Gui.Pump(() => Gui.Button(host, "编辑信息") != null && Gui.Texts(host).Contains("王小旅民宿"));   // 信息页显示保存后的资料
            }
        });

        [Fact]
        public void WithdrawEmployeesAndHouseOnOff() => Gui.Run(() =>
        {
            _stub.Login("demo");   // 一张待支付的订单
            // The demo user creates one order awaiting payment on house 1 before switching to the
            // seller login.
            int orderId = Jx.Int(Jx.Get(ApiClient.PostAsync("/villa/order/create", new Dictionary<string, object> { { "biz_type", "Villa" }, { "house_id", 1 }, { "in_date", "2027-02-01" }, { "out_date", "2027-02-02" }, { "people_count", 2 }, { "total_price", "398" }, { "guest_name", "演示用户" }, { "guest_phone", "13800000001" } }).Result, "data"), "id");
            _stub.Login("seller");
            var seller = _stub.Read(st => st.Sellers.First(s => Jx.Int(s, "userId") == 1002));
            double before = Jx.Dbl(seller, "balance");
            using (var host = new Form { Size = new Size(1000, 760) })
            {
                var view = Open(host);
                Gui.Pump(() => Gui.Field<bool>(view, "_joined"));
                var rows = Gui.Field<List<Dictionary<string, object>>>(view, "_orderRows");
                Gui.Button(host, "已取消").PerformClick();
                Gui.Button(host, "待支付").PerformClick();   // 已取消的列表还在路上就换筛选
                // The wait also needs loading to have finished, so the status check covers the
                // final list and not one still being replaced.
                Gui.Pump(() => rows.Any(o => Jx.Int(o, "id") == orderId) && !Gui.Field<bool>(view, "_ordersLoading"));
                Assert.All(rows, o => Assert.Equal(0, Jx.Int(o, "status")));

                Gui.Call(view, "ShowWithdraw", Gui.Field<object>(view, "_sellerData"));
                Gui.Pump(() => Gui.Button(host, "提交提现申请") != null);
                // One more than the balance must be refused and leave the balance unchanged.
                Input(host).Text = (before + 1).ToString();
                Gui.Button(host, "提交提现申请").PerformClick();
                // The refusal is detected as an open form whose title is the error message.
                Gui.Pump(() => Application.OpenForms.Cast<Form>().Any(f => f.Text == "提现金额不能超过可用余额"));
                Input(host).Text = "100";
                Gui.Button(host, "提交提现申请").PerformClick();
                // A 100 withdrawal lowers the balance by exactly 100 and is recorded both as a
                // -100 transaction and as a withdrawal of 100.
                Gui.Pump(() => _stub.Read(_ => Jx.Dbl(seller, "balance")) == before - 100);
                Assert.True(_stub.Read(st => st.Transactions.Any(t => Jx.Dbl(t, "amount") == -100) && st.Withdrawals.Any(w => Jx.Dbl(w, "amount") == 100)));

                Gui.Pump(() => Gui.Button(host, "提交提现申请") == null && !Gui.Field<bool>(view, "_bizLoading"));   // 提现后回到主页
                Sub(view, "员工管理", "BuildEmployees");
                Gui.Pump(() => Gui.Button(host, "添加") != null);
                Input(host).Text = "1001";
                Gui.Button(host, "添加").PerformClick();
                // The check on the stub and the appearance of the delete button both matter: the
                // delete click below needs the refreshed list.
                Gui.Pump(() => _stub.Read(st => st.Employees.Any(e => Jx.Int(e, "userId") == 1001)) && Gui.Button(host, "删除") != null);
                Gui.Button(host, "删除").PerformClick();
                Gui.Pump(() => !_stub.Read(st => st.Employees.Any(e => Jx.Int(e, "userId") == 1001)));

                var house = _stub.Read(st => st.Listings["house"].First(h => Jx.Int(h, "id") == 1));
                Sub(view, "民宿管理", "BuildMyHouses");
                // The toggle button is matched by text and by its grandparent containing the house
                // title, so buttons of other houses are ignored.
                Button Toggle(string text) => Gui.All(host).OfType<Button>().FirstOrDefault(b => b.Text == text && Gui.Texts(b.Parent.Parent).Contains("七家坡山居小院"));
                Gui.Pump(() => Toggle("下架") != null);
                Toggle("下架").PerformClick();
                // Status 2 is off sale and 1 is on sale; the wait also needs the button to flip
                // before the next click.
                Gui.Pump(() => _stub.Read(_ => Jx.Int(house, "status")) == 2 && Toggle("上架") != null);
                Toggle("上架").PerformClick();
                Gui.Pump(() => _stub.Read(_ => Jx.Int(house, "status")) == 1);

                // 另入驻乡村旅行：该 Tab 的流水只有它自己的
                Gui.Await(ApiClient.PostAsync("/villa/seller/create", new Dictionary<string, object> { { "biz_type", "Trip" }, { "seller_type", 1 }, { "company_name", "李山居" }, { "credit_code", "5101" }, { "bank_name", "农商银行" }, { "bank_account", "6200002" }, { "bank_user", "李山居" } }));
                var back = Gui.Button(host, "← 返回");
                Gui.Button(host, "乡村旅行").PerformClick();
                Gui.Pump(() => Gui.Field<bool>(view, "_joined") && Gui.Field<string>(view, "_biz") == "Trip");
                // The back button taken from the Villa content must be disposed once the tab
                // switch rebuilds the view.
                Assert.True(back.IsDisposed);   // 切 Tab 释放旧内容
                Sub(view, "资金流水", "BuildTransaction");
                Gui.Pump(() => Gui.Texts(host).Contains("暂无流水记录"));
            }
        });

        [Fact]
        public void PackageCreateEditOffSaleDelete() => Gui.Run(() =>
        {
            _stub.Login("seller");
            var f = new PackageEditForm(1, null);
            f.Show();
            Gui.Pump(() => Gui.Button(f, "保存") != null);
            Gui.Field<TextBox>(f, "_title").Text = "冬日围炉";
            Gui.Field<TextBox>(f, "_price").Text = "299";
            // Both date pickers are checked so the package is saved with a start and an end date.
            Gui.Field<DateTimePicker>(f, "_startDate").Checked = true;
            Gui.Field<DateTimePicker>(f, "_endDate").Checked = true;
            Gui.Button(f, "保存").PerformClick();
            Gui.Pump(() => _stub.Read(st => st.Packages.Any(p => Jx.Str(p, "title") == "冬日围炉")));
            var pkg = _stub.Read(st => st.Packages.Single(p => Jx.Str(p, "title") == "冬日围炉"));

            // The edit form gets a copy of the stored package, so the title seen on the stub's own
            // dictionary can only change through the save request.
            var e = new PackageEditForm(1, new Dictionary<string, object>(pkg));
            e.Show();
            Gui.Pump(() => Gui.Button(e, "保存") != null);
            Gui.Field<TextBox>(e, "_title").Text = "冬日围炉夜话";
            Gui.Button(e, "保存").PerformClick();
            Gui.Pump(() => _stub.Read(_ => Jx.Str(pkg, "title")) == "冬日围炉夜话");

            using (var m = new PackageManageForm(1))
            {
                m.Show();
                Gui.Pump(() => Gui.Button(m, "下架") != null && Gui.Texts(m).Contains("冬日围炉夜话"));
                // The buttons are matched by their grandparent containing the package title,
                // because each package card holds its own button row.
                Button On(string text) => Gui.All(m).OfType<Button>().First(b => b.Text == text && Gui.Texts(b.Parent.Parent).Contains("冬日围炉夜话"));   // 按钮行在套餐卡片里
                On("下架").PerformClick();
                Gui.Pump(() => _stub.Read(_ => Jx.Int(pkg, "status")) == 2);
                using (var d = new DetailForm("house", 1))
                {
                    d.Show();
                    Gui.Pump(() => Gui.Button(d, "提交预订") != null);
                    // A package with status 2 must be left out of the packages shown on the house
                    // detail.
                    Assert.DoesNotContain(Gui.Field<List<Dictionary<string, object>>>(d, "_packages"), p => Jx.Str(p, "title") == "冬日围炉夜话");
                }
                // The off-sale package should now offer a put-on-sale button before the delete is
                // confirmed.
                Gui.Pump(() => Gui.All(m).OfType<Button>().Any(b => b.Text == "上架"));
                Gui.ConfirmNext();
                On("删除").PerformClick();
                // The stub's package list must no longer hold this exact dictionary.
                Gui.Pump(() => !_stub.Read(st => st.Packages.Contains(pkg)));
            }
        });
    }
}
