/*
 * Checks a JSON version manifest, downloads a newer installer, and runs it silently when the app
 * exits. CheckAsync compares the manifest version with CurrentVersion. When asked to download, it
 * saves the installer to the temp folder through DownloadAsync and records the path and version in
 * LocalStore. HasPending and InstallPendingOnExit read that stored path later, so the download and
 * the install can happen in different runs of the app. The keys are removed only after the
 * installer process has started.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Brimetra.Core
{
    /// <summary>更新服务：检查-下载-退出时静默安装，覆盖安装即保留账号配置。</summary>
    public static class Updater
    {
        /// <summary>
        /// Path under Env.ImgBase; relative installer URLs in the manifest resolve against the full
        /// manifest URL.
        /// </summary>
        private const string ManifestPath = "/workbench/win/latest.json";
        private const string PendingVersionKey = "update.version";
        private const string PendingPathKey = "update.installer";

        /// <summary>完整清单地址：Env.ImgBase + /workbench/win/latest.json。</summary>
        public static string ManifestUrl { get { return Env.ImgBase + ManifestPath; } }

        public static Version CurrentVersion
        {
            get
            {
                try
                {
                    Assembly asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                    if (asm != null)
                    {
                        string path = asm.Location;
                        if (!string.IsNullOrEmpty(path) && File.Exists(path))
                        {
                            string fv = System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileVersion;
                            if (!string.IsNullOrEmpty(fv))
                            {
                                Version nv = Norm(fv);
                                if (nv.Major != 0 || nv.Minor != 0) return nv;
                            }
                        }
                        Version v = asm.GetName().Version;
                        if (v != null) return Norm(v.ToString());
                    }
                }
                catch { }
                return new Version(1, 0, 4, 0);
            }
        }

        public static string CurrentVersionText { get { return VerText(CurrentVersion); } }

        /// <summary>检查新版本；download=true 且有更新时下载安装包 → 退出时安装（覆盖安装保留账号配置）。</summary>
        public static async Task<UpdateResult> CheckAsync(bool download)
        {
            var r = new UpdateResult();
            try
            {
                // The timestamp makes each request URL different, so a cached manifest from an
                // earlier URL is not reused.
                string url = ManifestUrl + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                string text = await Http.Api.GetStringAsync(url).ConfigureAwait(false);
                // A leading byte-order mark and surrounding whitespace are removed before parsing.
                object obj = Json.Parse((text ?? "").TrimStart('\uFEFF').Trim());
                if (obj == null) { r.Error = "版本清单解析失败"; return r; }

                Version newVer = Norm(Jx.Str(obj, "version", ""));
                r.Checked = true;
                r.Version = VerText(newVer);
                r.Notes = Jx.Str(obj, "notes", "");
                r.Force = Jx.Bool(obj, "forceUpdate", false);
                r.HasUpdate = newVer > CurrentVersion;
                Log.Info("检查更新：当前 " + CurrentVersionText + "，最新 " + r.Version + (r.HasUpdate ? "（有新版本）" : "（已是最新）"));
                // Stops after the check when there is no update or download is false; Checked is
                // already true at this point.
                if (!r.HasUpdate || !download) return r;

                object setup = Jx.Get(obj, "setup");
                string setupUrl = ResolveUrl(Jx.Str(setup, "url", ""));
                if (string.IsNullOrEmpty(setupUrl)) { r.Error = "清单缺少下载地址"; return r; }
                // An empty sha256 skips the hash check in DownloadAsync.
                string sha = (Jx.Str(setup, "sha256", "") ?? "").Trim().ToLowerInvariant();

                string local = await DownloadAsync(setupUrl, sha, r.Version).ConfigureAwait(false);
                // Stored only after a successful download. Any exception above sets Error and
                // leaves earlier pending keys unchanged.
                LocalStore.Set(PendingVersionKey, r.Version);
                LocalStore.Set(PendingPathKey, local);
                r.Downloaded = true;
                Log.Info("已下载新版本 " + r.Version + " -> " + local);
            }
            catch (Exception ex) { r.Error = ex.Message; Log.Warn("检查更新失败: " + ex.Message); }
            return r;
        }

        /// <summary>是否有已下载、待安装的安装包。</summary>
        public static bool HasPending
        {
            // True only when a stored path exists and that file is still on disk.
            get { string p = LocalStore.GetStr(PendingPathKey, ""); return !string.IsNullOrEmpty(p) && File.Exists(p); }
        }

        /// <summary>退出应用前调用：有已下载更新则静默启动安装（覆盖安装）。</summary>
        public static void InstallPendingOnExit()
        {
            string p = LocalStore.GetStr(PendingPathKey, "");
            if (string.IsNullOrEmpty(p) || !File.Exists(p)) return;
            try
            {
                Log.Info("退出：启动更新安装 " + p);
                var psi = new System.Diagnostics.ProcessStartInfo(p, "/VERYSILENT /NORESTART /CLOSEAPPLICATIONS /SUPPRESSMSGBOXES /AUTOUPDATE=1")
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(p) ?? Path.GetTempPath()
                };
                System.Diagnostics.Process.Start(psi);
                // Keys are cleared only after Process.Start returns; if it throws they remain, so
                // the next exit tries again.
                LocalStore.Remove(PendingPathKey);
                LocalStore.Remove(PendingVersionKey);
            }
            catch (Exception ex) { Log.Warn("启动更新安装失败: " + ex.Message); }
        }

        /// <summary>
        /// Streams the body through a CryptoStream, so SHA-256 is computed while the .part file is
        /// written. The final name is used only after the hash matches; a mismatch throws and
        /// leaves the .part file. An existing file for the same version is replaced.
        /// </summary>
        private static async Task<string> DownloadAsync(string url, string sha, string ver)
        {
            string tmp = Path.Combine(Path.GetTempPath(), "SylaviaUpdate");
            Directory.CreateDirectory(tmp);
            string file = Path.Combine(tmp, AppConst.AppName + "-v" + ver + "-setup.exe");
            string part = file + ".part";
            using (HttpResponseMessage resp = await Http.Api.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                resp.EnsureSuccessStatusCode();
                using (FileStream fs = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
                using (SHA256 hash = SHA256.Create())
                using (CryptoStream cs = new CryptoStream(fs, hash, CryptoStreamMode.Write))
                {
                    await resp.Content.CopyToAsync(cs).ConfigureAwait(false);
                    // FlushFinalBlock completes the hash, so hash.Hash can be read before the
                    // streams are disposed.
                    cs.FlushFinalBlock();
                    // Bytes 0xAB and 0x01 give "AB-01", which becomes "ab01" for the comparison.
                    string got = BitConverter.ToString(hash.Hash).Replace("-", "").ToLowerInvariant();
                    if (!string.IsNullOrEmpty(sha) && !string.Equals(got, sha, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("安装包校验失败（sha256 不符）");
                }
            }
            if (File.Exists(file)) File.Delete(file);
            File.Move(part, file);
            return file;
        }

        private static string ResolveUrl(string rel)
        {
            // An empty value returns null, which CheckAsync reports as a missing download URL.
            if (string.IsNullOrEmpty(rel)) return null;
            rel = rel.Trim();
            if (rel.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || rel.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return rel;
            // "setup.exe" resolves to the manifest's folder, ending in "/workbench/win/setup.exe";
            // if no Uri can be built, the trimmed text is returned as is.
            try { return new Uri(new Uri(ManifestUrl), rel).ToString(); }
            catch { return rel; }
        }

        private static Version Norm(string s)
        {
            Version v;
            if (!Version.TryParse((s ?? "").Trim(), out v)) return new Version(0, 0, 0, 0);
            return new Version(v.Major, v.Minor, v.Build > 0 ? v.Build : 0, v.Revision > 0 ? v.Revision : 0);
        }

        private static string VerText(Version v)
        {
            return v.Major + "." + v.Minor + "." + (v.Build > 0 ? v.Build : 0);
        }

        public sealed class UpdateResult
        {
            /// <summary>
            /// Checked becomes true once the manifest is parsed. Error holds the message of any
            /// failure and stays empty on success.
            /// </summary>
            public bool Checked;
            public bool HasUpdate;
            public bool Downloaded;
            public bool Force;
            public string Version = "";
            public string Notes = "";
            public string Error = "";
        }
    }
}
