using System;
using System.IO;

namespace Brimetra.Core
{
    /// <summary>日志：写到数据目录下的 app.log。数据目录默认在用户 AppData，BRIMETRA_DATA_DIR 可另指。</summary>
    public static class Log
    {
        private static readonly object Gate = new object();

        /// <summary>
        /// The directory is resolved on every call. The directory itself is created by the writers,
        /// not here.
        /// </summary>
        public static string Dir
        {
            get
            {
                var v = Environment.GetEnvironmentVariable("BRIMETRA_DATA_DIR");
                return string.IsNullOrEmpty(v)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Brimetra")
                    : v;
            }
        }

        public static void Info(string msg) => Write("INFO", msg);
        public static void Warn(string msg) => Write("WARN", msg);
        /// <summary>
        /// The exception is appended in full through its ToString, including the stack trace.
        /// </summary>
        public static void Error(string msg, Exception e = null) => Write("ERROR", e == null ? msg : msg + "：" + e);

        private static void Write(string level, string msg)
        {
            // Every failure, including I/O and directory creation, is swallowed, so logging never
            // throws into callers.
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(Dir);
                    File.AppendAllText(Path.Combine(Dir, "app.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level + "] " + msg + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
