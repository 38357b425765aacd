/*
 * Publishes a fake installer in the stub. It then checks that Updater.CheckAsync downloads the
 * newer version, stores the installer path in LocalStore and marks the update pending. Finally it
 * checks that a manifest whose sha256 does not match the file is refused.
 */
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Brimetra.Core;
using Xunit;

namespace Brimetra.Tests
{
    [Collection("stub")]
    public class UpdaterTests
    {
        private readonly StubFixture _stub;
        public UpdaterTests(StubFixture stub) { _stub = stub; }

        [Fact]
        public async Task NewerVersionIsDownloadedAndCheckedAndWrongShaRefused()
        {
            // These bytes are compared byte for byte with the downloaded file below.
            var setup = Encoding.UTF8.GetBytes("installer-99");
            _stub.Server.Store.PublishRelease("99.0.0", "大版本", setup);
            var r = await Updater.CheckAsync(true);
            Assert.True(r.HasUpdate, r.Error);
            Assert.True(r.Downloaded, r.Error);
            Assert.Equal("99.0.0", r.Version);
            Assert.True(Updater.HasPending);
            Assert.Equal(setup, File.ReadAllBytes(LocalStore.GetStr("update.installer", "")));

            // Rewrites the manifest so it points at the same setup file but carries a digest that
            // cannot match, so the download must fail verification.
            _stub.Server.Store.PutFile("/workbench/win/latest.json", Encoding.UTF8.GetBytes(
                "{\"version\":\"99.0.1\",\"setup\":{\"url\":\"setup/qijiapo-99.0.0-setup.exe\",\"sha256\":\"00ff\"}}"), "application/json");
            r = await Updater.CheckAsync(true);
            Assert.False(r.Downloaded);
            Assert.Contains("sha256", r.Error);
        }
    }
}
