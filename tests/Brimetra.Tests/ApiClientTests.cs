/*
 * Checks that the API client turns both a rejected login and an unreachable server into an
 * envelope with a nonzero code and a message instead of throwing, using the shared stub server
 * fixture.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brimetra.Core;
using Xunit;

namespace Brimetra.Tests
{
    [Collection("stub")]
    public class ApiClientTests
    {
        private readonly StubFixture _stub;
        public ApiClientTests(StubFixture stub) { _stub = stub; }

        [Fact]
        public async Task FailuresComeBackAsEnvelopesNotExceptions()
        {
            var r = await ApiClient.PostAsync("/user/login/system", new Dictionary<string, object> { { "account", "demo" }, { "password", "bad" } });
            Assert.Equal("账号或密码错误", Jx.Str(r, "msg"));
            Assert.NotEqual(0, Jx.Int(r, "code"));

            // The environment variable is process-wide, so the finally block puts the stub
            // server's address back even if an assertion fails, keeping later tests in the
            // collection working.
            Environment.SetEnvironmentVariable("BRIMETRA_API_BASE", "http://127.0.0.1:9");
            try
            {
                r = await ApiClient.GetAsync("/user/my/info", null);
                Assert.NotEqual(0, Jx.Int(r, "code"));
                Assert.StartsWith("网络错误", Jx.Str(r, "msg"));
            }
            finally { Environment.SetEnvironmentVariable("BRIMETRA_API_BASE", _stub.Server.BaseUrl); }
        }
    }
}
