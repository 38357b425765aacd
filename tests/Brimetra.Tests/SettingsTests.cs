/*
 * Drives the settings, profile and mobile pages inside a real WinForms host against the shared
 * stub backend, and checks that UI actions change the process-wide stores and clients. Each view
 * is placed in a sized form by Host, which pumps messages until the view's LoadAsync task
 * completes, so assertions run against loaded state. LocalStore, login and SseClient state are
 * shared with the other classes in the "stub" collection, so the first test turns SSE back on
 * before it ends.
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
    public class SettingsTests
    {
        private readonly StubFixture _stub;
        public SettingsTests(StubFixture stub) { _stub = stub; }

        /// <summary>
        /// Returns the form rather than the view so the caller's using block disposes the whole
        /// window. Pumping messages instead of blocking lets the UI thread run the load's
        /// continuations.
        /// </summary>
        private static Form Host(ViewBase view)
        {
            var host = new Form { Size = new Size(1100, 760) };
            host.Controls.Add(view);
            host.Show();
            var load = view.LoadAsync();
            Gui.Pump(() => load.IsCompleted);
            return host;
        }

        [Fact]
        public void ClearCacheDropsRemoteConfigCopyAndRealtimeToggleStopsSse() => Gui.Run(() =>
        {
            _stub.Login("demo");
            Gui.Await(AppTokenStore.EnsureAsync());
            var first = RemoteConfigTests.Fetch();
            Gui.Pump(() => first.IsCompleted);
            // A first fetch must leave a stored signature; otherwise the empty check after the
            // click would pass without the button doing anything.
            Assert.NotEqual("", LocalStore.GetStr("remoteConfig.sig", ""));
            Gui.StartSse();

            using (var host = Host(new SettingsView()))
            {
                Gui.Button(host, "清理配置缓存").PerformClick();
                // One click is expected to clear the config signature, the last-modified value and
                // the cached app token together.
                Assert.Equal(("", "", null), (LocalStore.GetStr("remoteConfig.sig", ""), LocalStore.GetStr("remoteConfig.lm", ""), LocalStore.GetMap("appToken")));
                var fetch = RemoteConfigTests.Fetch();
                Gui.Pump(() => fetch.IsCompleted);
                Assert.NotEqual("", LocalStore.GetStr("remoteConfig.sig", ""));   // 下一次拉取重新写入

                var realtime = Gui.All(host).OfType<CheckBox>().First(c => c.Text.Contains("SSE"));
                realtime.Checked = false;
                Assert.Equal((SseStatus.Idle, false), (SseClient.Status, SseClient.Enabled));
                // Any check box other than the SSE one is taken as the voice toggle. It is flipped
                // twice so Notifier ends in the state it started in.
                var voice = Gui.All(host).OfType<CheckBox>().First(c => c != realtime);
                bool before = Notifier.Enabled;
                voice.Checked = !voice.Checked;
                Assert.Equal(!before, Notifier.Enabled);
                voice.Checked = !voice.Checked;
            }
            // Re-enables SSE so later tests in the shared collection do not start with the client
            // switched off.
            SseClient.SetEnabled(true, false);
        });

        [Fact]
        public void ProfileRefreshesRealNameFromServer() => Gui.Run(() =>
        {
            AuthStore.Clear();
            _stub.Login("seller");
            using (var host = Host(new ProfileView()))
            {
                var label = Gui.All(host).OfType<Label>().First(l => l.Text.StartsWith("实名认证"));
                // The profile refresh is asynchronous, so this pumps until the label shows the
                // server's value.
                Gui.Pump(() => label.Text == "实名认证：已实名");
                Assert.Equal("李山居", Jx.Str(AuthStore.User, "realName"));
            }
        });

        [Fact]
        public void MobilePageBuildsThreeCardsThatStayBlankOffline() => Gui.Run(() =>
        {
            using (var host = Host(new MobileView()))
            {
                // Offline, there is no image source, so all three cards keep empty pictures.
                Assert.Equal(3, Gui.All(host).OfType<CardPanel>().Count());
                Assert.All(Gui.All(host).OfType<PictureBox>(), p => Assert.Null(p.Image));
            }
        });
    }
}
