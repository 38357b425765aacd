using Brimetra.Core;

namespace Brimetra.App
{
    /// <summary>上传得到的相对路径 → 图片地址（Env.ImgBase）。</summary>
    public static class ImageUtil
    {
        public static string BuildImageUrl(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            if (path.StartsWith("http://") || path.StartsWith("https://")) return path;
            // Leading slashes are trimmed, so "a.png" and "/a.png" both become ImgBase + "/a.png".
            return Env.ImgBase + "/" + path.TrimStart('/');
        }

        public static string BuildAvatarUrl(string path) => BuildImageUrl(path);
    }
}
