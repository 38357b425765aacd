/*
 * Tests RemoteConfig loading: overlaying allowed keys from a published JSON file, skipping a
 * not-modified response and skipping an unchanged body. Fetch mimics a fresh start by clearing the
 * private static _loading field, calling Init and returning the task that Init then stores in that
 * field, so the test can await one complete fetch. Publish writes the config JSON into the stub
 * store, and LocalStore keys "remoteConfig.lm" and "remoteConfig.sig" are set or removed to steer
 * each case.
 */
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Brimetra.Core;
using Xunit;

namespace Brimetra.Tests
{
    [Collection("stub")]
    public class RemoteConfigTests
    {
        private readonly StubFixture _stub;
        public RemoteConfigTests(StubFixture stub) { _stub = stub; }

        // 模拟再次启动：清掉「已在加载」标记后走 Init，并等这次拉取结束
        internal static Task Fetch()
        {
            var f = typeof(RemoteConfig).GetField("_loading", BindingFlags.NonPublic | BindingFlags.Static);
            f.SetValue(null, null);
            RemoteConfig.Init();
            return (Task)f.GetValue(null);
        }

        private void Publish(string json) =>
            _stub.Server.Store.PutFile("/villa/app-config.json", Encoding.UTF8.GetBytes(json), "application/json");

        [Fact]
        public async Task FetchOverlaysAllowedKeysAndSkipsNotModifiedOrUnchanged()
        {
            // Besides the allowed keys, the JSON carries a menu and a "secret" entry under the
            // Villa config, both of which must not be applied.
            Publish("{\"appTitles\":[\"远程标题\"],\"menu\":[],\"pagination\":{\"perPage\":7},\"bizTypes\":{\"config\":{\"Villa\":{\"individualAllowed\":false,\"secret\":1}}}}");
            await Fetch();
            Assert.Equal("远程标题", RemoteConfig.AppTitle);
            Assert.Equal(7, RemoteConfig.PerPage);
            Assert.False(RemoteConfig.IndividualAllowed("Villa"));
            Assert.False(RemoteConfig.BizTypeConfig("Villa").ContainsKey("secret"));
            Assert.NotNull(RemoteConfig.MenuItem("house"));   // menu 不在可覆盖之列，沿用内置
            Assert.NotEqual("", LocalStore.GetStr("remoteConfig.lm", ""));

            // 未修改：带 If-Modified-Since 得 304，本地一字不动
            var sig = LocalStore.GetStr("remoteConfig.sig", "");
            // A stale signature would be replaced by any write, so finding it unchanged shows the
            // fetch wrote nothing.
            LocalStore.Set("remoteConfig.sig", "stale");
            await Fetch();
            Assert.Equal("stale", LocalStore.GetStr("remoteConfig.sig", ""));

            // 指纹不变：不带 If-Modified-Since 拿到同一内容，也不写盘
            LocalStore.Set("remoteConfig.sig", sig);
            // Without the stored last-modified value the server returns the full body; the
            // last-modified key staying empty shows nothing was written.
            LocalStore.Remove("remoteConfig.lm");
            await Fetch();
            Assert.Equal("", LocalStore.GetStr("remoteConfig.lm", ""));

            Publish("{\"appTitles\":[\"第二版\"]}");
            await Fetch();
            Assert.Equal("第二版", RemoteConfig.AppTitle);
        }
    }
}
