/*
 * Checks TdtService against the stub: one place search hit, reverse geocoding into region and
 * address parts, including a municipality with an empty city, and IP-based location. Coordinates
 * are compared to four decimal places.
 */
using System.Threading.Tasks;
using Brimetra.Core;
using Xunit;

namespace Brimetra.Tests
{
    [Collection("stub")]
    public class MapServiceTests
    {
        public MapServiceTests(StubFixture stub) { }

        [Fact]
        public async Task SearchReverseAndIpLocate()
        {
            var hits = await TdtService.SearchAsync("古城");
            var poi = Assert.Single(hits);
            Assert.Equal("昭化古城", poi.Name);
            Assert.Equal(105.9612, poi.Lng, 4);

            var r = await TdtService.ReverseAsync(105.70, 32.30);
            Assert.Equal(("四川省", "广元市", "昭化区"), (r.Province, r.City, r.District));
            Assert.Equal("七家坡村道", r.Street);
            Assert.Equal("七家坡村道1号七家坡", r.DetailAddress);

            // 直辖市：city 为空时用省名补「市」
            r = await TdtService.ReverseAsync(116.40, 39.92);
            Assert.Equal("北京市", r.City);
            Assert.Equal("景山前街4号故宫博物院", r.DetailAddress);

            var ip = await TdtService.IpLocateAsync();
            Assert.Equal("广元市", ip.City);
            Assert.Equal(32.3021, ip.Lat, 4);
        }
    }
}
