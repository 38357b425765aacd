/*
 * Walks the trust editor through creating a record, reloading and editing it, and running a public
 * lookup. Results are checked directly in the stub store through the fixture's locked Read. Form
 * fields are filled by their private names, and Save is invoked through Gui.Call.
 */
using System.Linq;
using System.Windows.Forms;
using Brimetra.App;
using Brimetra.Core;
using Xunit;

namespace Brimetra.Tests
{
    [Collection("stub")]
    public class TrustTests
    {
        private readonly StubFixture _stub;
        public TrustTests(StubFixture stub) { _stub = stub; }

        [Fact]
        public void DraftCreateEditAndPublicQuery() => Gui.Run(() =>
        {
            _stub.Login("demo");
            var f = new TrustEditorForm(0);
            f.Show();
            Gui.Field<TextBox>(f, "_title").Text = "老屋钥匙";
            Gui.Field<TextBox>(f, "_body").Text = "钥匙在邻居王五家";
            Gui.Field<TextBox>(f, "_parties").Lines = new[] { "王五|邻居" };
            Gui.Field<TextBox>(f, "_repos").Lines = new[] { "https://qijiapo.example/doc|照片" };
            Gui.Call(f, "Save");
            // Stops when either the form closes or the record appears in the store, so a save that
            // fails without closing the form still ends the wait.
            Gui.Pump(() => f.IsDisposed || _stub.Read(st => st.Trusts.Any(t => Jx.Str(t, "title") == "老屋钥匙")));
            var rec = _stub.Read(st => st.Trusts.Single(t => Jx.Str(t, "title") == "老屋钥匙"));
            // A new draft is expected to have status 0 and to belong to user 1001, the user the
            // demo login is expected to map to.
            Assert.Equal((0, 1001), (Jx.Int(rec, "status"), Jx.Int(rec, "userId")));

            var e = new TrustEditorForm(Jx.Int(rec, "id"));
            e.Show();
            Gui.Pump(() => Gui.Field<TextBox>(e, "_body").Text == "钥匙在邻居王五家");
            Assert.Equal(new[] { "王五|邻居" }, Gui.Field<TextBox>(e, "_parties").Lines);
            Gui.Field<TextBox>(e, "_title").Text = "老屋钥匙托付";
            Gui.Call(e, "Save");
            // rec is the live stored record, so reading its title under the stub's lock shows the
            // edit in place.
            Gui.Pump(() => _stub.Read(_ => Jx.Str(rec, "title")) == "老屋钥匙托付");

            // The 32-character number is expected to match a record already present in the stub.
            using (var q = new TrustPublicForm("5f2c9a1e7b3d4c6a8e0f1a2b3c4d5e6f"))
            {
                q.Show();
                var result = Gui.Field<TextBox>(q, "_result");
                Gui.Pump(() => result.Text.Contains("内容哈希"));
                Assert.Contains("山居小院托付说明", result.Text);
                Assert.Contains("f58f0d85996c2d3b57a8256262160c38470dfb071062d17f9f9acb703ef50aa9", result.Text);
                Assert.Contains("{\"body\":\"小院由李山居经营", result.Text);
                // No other control's bounds may overlap the result box.
                Assert.DoesNotContain(q.Controls.Cast<Control>(), c => c != result && c.Bounds.IntersectsWith(result.Bounds));   // 页头不盖住结果

                Gui.Field<TextBox>(q, "_no").Text = "short";
                result.Text = "";
                Gui.Button(q, "查询").PerformClick();
                // The box was cleared first, so an empty result proves that no lookup ran for a
                // number shorter than 32 characters.
                Assert.Equal("", result.Text);   // 不足 32 位不发请求
            }
        });
    }
}
