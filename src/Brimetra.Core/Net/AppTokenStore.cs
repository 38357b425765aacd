/*
 * Supplies the app token, caching the whole data object from /app/token in LocalStore. A cache
 * check, then a one-slot semaphore, then a second check means concurrent callers on an empty cache
 * make only one request. A token counts as valid only while its expiry lies more than 60 seconds
 * ahead.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Brimetra.Core
{
    /// <summary>应用身份 token：POST /app/token 换取，连同过期时间（epoch 秒）缓存在本地 "appToken"。</summary>
    public static class AppTokenStore
    {
        private const string Key = "appToken";
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);

        public static async Task<string> EnsureAsync()
        {
            var token = Cached();
            if (token != null) return token;
            await Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                token = Cached();
                if (token != null) return token;
                var r = await ApiClient.PostAsync("/app/token", new Dictionary<string, object> { { "app_id", AppConst.AppId } }, false).ConfigureAwait(false);
                var data = Jx.GetMap(r, "data");
                // A failure returns "" and caches nothing, so the next call tries again.
                if (Jx.Int(r, "code", -1) != 0 || data == null) return "";
                LocalStore.Set(Key, data);
                return Jx.Str(data, "token", "");
            }
            finally { Gate.Release(); }
        }

        private static string Cached()
        {
            var m = LocalStore.GetMap(Key);
            var token = Jx.Str(m, "token", "");
            // With expire = now + 50 the token is treated as stale and fetched anew.
            return token.Length > 0 && Jx.Long(m, "expire", 0) > DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60 ? token : null;
        }
    }
}
