using System;

namespace Brimetra.Core
{
    /// <summary>运行环境：接口与图片服务地址。默认指向线上；环境变量 BRIMETRA_API_BASE / BRIMETRA_IMG_BASE 可改指本机（如替身后端）。</summary>
    public static class Env
    {
        /// <summary>
        /// The environment variable is read on every access, so there is no caching.
        /// </summary>
        public static string ApiBase => Var("BRIMETRA_API_BASE", "https://api.qijiapo.example");
        public static string ImgBase => Var("BRIMETRA_IMG_BASE", "https://img.qijiapo.example");

        /// <summary>开发环境（BRIMETRA_DEV=1）：用户中心等外链走 dev 域名。</summary>
        public static bool Dev => Environment.GetEnvironmentVariable("BRIMETRA_DEV") == "1";

        private static string Var(string name, string def)
        {
            var v = Environment.GetEnvironmentVariable(name);
            // An empty variable counts as unset. A trailing '/' is trimmed so paths starting with
            // "/" can be appended directly.
            return string.IsNullOrEmpty(v) ? def : v.TrimEnd('/');
        }
    }
}
