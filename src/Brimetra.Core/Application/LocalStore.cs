using System.Collections.Generic;
using System.IO;

namespace Brimetra.Core
{
    /// <summary>本地键值存储：数据目录下的 store.json，整份读写。</summary>
    public static class LocalStore
    {
        private static readonly object Gate = new object();
        private static Dictionary<string, object> _data;
        private static string FilePath => Path.Combine(Log.Dir, "store.json");

        private static Dictionary<string, object> Data()
        {
            // The file is loaded lazily, once. A missing file, or JSON that is not an object,
            // gives an empty map. Callers hold Gate.
            if (_data == null)
                _data = (File.Exists(FilePath) ? Json.Parse(File.ReadAllText(FilePath)) as Dictionary<string, object> : null) ?? new Dictionary<string, object>();
            return _data;
        }

        public static string GetStr(string key, string def = "")
        {
            lock (Gate) return Jx.Str(Data(), key, def);
        }

        public static bool GetBool(string key, bool def = false)
        {
            lock (Gate) return Jx.Bool(Data(), key, def);
        }

        public static Dictionary<string, object> GetMap(string key)
        {
            lock (Gate) return Jx.GetMap(Data(), key);
        }

        public static void Set(string key, object value)
        {
            lock (Gate)
            {
                // Every Set rewrites the whole file.
                Data()[key] = value;
                Save();
            }
        }

        public static void Remove(string key)
        {
            lock (Gate)
            {
                // The file is written only when the key actually existed.
                if (Data().Remove(key))
                    Save();
            }
        }

        /// <summary>
        /// Save is only called under Gate after Data(), so _data is never null here.
        /// </summary>
        private static void Save()
        {
            Directory.CreateDirectory(Log.Dir);
            File.WriteAllText(FilePath, Json.Stringify(_data));
        }
    }
}
