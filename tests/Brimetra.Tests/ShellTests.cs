/*
 * Boots AppShell after a demo login and checks three things: its navigation buttons cover every
 * item in the remote config's three nav sections, Navigate swaps the view shown in the private
 * _content panel, and Logout clears the token and the user. Private fields are read by name
 * through Gui.Field.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Brimetra.App;
using Brimetra.Core;
using Xunit;

namespace Brimetra.Tests
{
    [Collection("stub")]
    public class ShellTests
    {
        private readonly StubFixture _stub;
        public ShellTests(StubFixture stub) { _stub = stub; }

        [Fact]
        public void NavFromConfigNavigateAndLogout() => Gui.Run(() =>
        {
            _stub.Login("demo");
            var shell = new AppShell();
            shell.Show();
            var content = Gui.Field<Panel>(shell, "_content");
            // The shell fills its content asynchronously after Show, so this waits for the home
            // view before checking the nav buttons.
            Gui.Pump(() => content.Controls.OfType<HomeView>().Any());

            var nav = Gui.Field<Dictionary<string, Button>>(shell, "_navButtons");
            foreach (var section in new[] { "individual", "seller", "account" })
                foreach (var it in RemoteConfig.NavSection(section))
                    Assert.Contains(Jx.Str(it, "key"), nav.Keys);

            AppShell.Navigate("settings");
            Gui.Pump(() => content.Controls.OfType<SettingsView>().Any());
            AppShell.Navigate("seller_villa");
            Gui.Pump(() => content.Controls.OfType<SellerCenterView>().Any());

            AppShell.Logout();
            Assert.True(shell.LoggedOut);
            // Logout is expected to reset the biz token to an empty string, not to null.
            Assert.Equal("", ApiClient.BizToken);
            Assert.Null(AuthStore.User);
        });
    }
}
