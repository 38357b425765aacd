/*
 * Shared xUnit collection fixture that runs the stub backend in-process on a free loopback port.
 * Before any test in the "stub" collection runs, it points the app's API base, image base and data
 * directory at the stub through environment variables. Login and Read give tests a session and
 * access to the stub's data under its lock.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Brimetra.Core;
using Brimetra.Stub;
using Xunit;

namespace Brimetra.Tests
{
    /// <summary>进程内启动替身后端（空闲端口），Env 指向它，数据目录放到临时目录。</summary>
    public class StubFixture : IDisposable
    {
        public readonly StubServer Server;

        public StubFixture()
        {
            // Binding port 0 lets the OS pick a free port. The listener is stopped so the stub can
            // bind that port, which assumes nothing else takes it in between.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Server = new StubServer(port);
            Server.Start();
            Environment.SetEnvironmentVariable("BRIMETRA_API_BASE", Server.BaseUrl);
            Environment.SetEnvironmentVariable("BRIMETRA_IMG_BASE", Server.BaseUrl);
            // A fresh GUID for each run keeps this run's local data apart from earlier runs.
            Environment.SetEnvironmentVariable("BRIMETRA_DATA_DIR", Path.Combine(Path.GetTempPath(), "brimetra-tests-" + Guid.NewGuid().ToString("N")));
        }

        /// <summary>以种子用户登录，业务 token 交给 ApiClient。</summary>
        public void Login(string account)
        {
            // Blocks on .Result and uses a fixed password with the given seed account.
            var r = ApiClient.PostAsync("/user/login/system", new System.Collections.Generic.Dictionary<string, object> { { "account", account }, { "password", "123456" } }).Result;
            ApiClient.SetBizToken(Jx.Str(Jx.Get(r, "data"), "token"));
        }

        /// <summary>在替身后端自己的锁下读它的数据（监听线程可能正在改）。</summary>
        public T Read<T>(Func<Store, T> read) { lock (Server.Store.Gate) return read(Server.Store); }

        public void Dispose() => Server.Stop();
    }

    [CollectionDefinition("stub")]
    public class StubCollection : ICollectionFixture<StubFixture> { }
}
