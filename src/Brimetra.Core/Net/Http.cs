/*
 * Process-wide HttpClient instances with separate timeouts; the SSE client has none, because its
 * response stays open.
 */
using System;
using System.Net.Http;
using System.Threading;

namespace Brimetra.Core
{
    /// <summary>进程共用的 HttpClient：接口、SSE 长连接（不超时）、通用下载、图片/瓦片。</summary>
    public static class Http
    {
        public static readonly HttpClient Api = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        public static readonly HttpClient Sse = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        public static readonly HttpClient Shared = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        public static readonly HttpClient Media = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
    }
}
