/*
 * Reads settings from the first INI file found in a fixed list of locations into a
 * case-insensitive section and key table. The table is loaded lazily on the first call to Get or
 * LoadedFrom. Get falls back to the caller's default whenever the section, the key or a non-empty
 * value is missing, and BaseUrl and SoftType build on Get with their own defaults. Loading happens
 * only once per process, so later edits to the file are not picked up.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace NORDEREN.NwcBatch.Services
{
    /// <summary>
    /// 读 MyProduct.ini。这里只认得自己需要的几个键，
    /// 文件缺了就用默认值，绝不因为配置问题整个工具起不来。
    /// </summary>
    internal static class IniConfig
    {
        /// <summary>
        /// Maps section name to a key/value map, both case-insensitive. Null means the table has
        /// not been loaded yet.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> _data;
        private static string _loadedFrom;

        public static string LoadedFrom
        {
            get
            {
                EnsureLoaded();
                return _loadedFrom;
            }
        }

        /// <summary>依次找：程序目录、工具箱总目录（C:\LGG工具箱For Revit\）、用户目录、公共目录。</summary>
        private static IEnumerable<string> CandidatePaths()
        {
            // If the assembly location yields no directory, the program-directory candidate is
            // skipped.
            string asmDir = Path.GetDirectoryName(typeof(IniConfig).Assembly.Location);
            if (!string.IsNullOrEmpty(asmDir)) yield return Path.Combine(asmDir, "MyProduct.ini");
            yield return @"C:\LGG工具箱For Revit\MyProduct.ini";
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NORBERIOBox", "MyProduct.ini");
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NORBERIOBox", "MyProduct.ini");
        }

        private static void EnsureLoaded()
        {
            // The table is set before scanning, so a failed or empty load still counts as loaded
            // and is never retried. If no file is found, the table stays empty and every Get
            // returns its default.
            if (_data != null) return;
            _data = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            // The first existing file that parses wins. A file that throws is logged and the next
            // candidate is tried, but any keys it parsed before failing stay in the table.
            foreach (var path in CandidatePaths())
            {
                try
                {
                    if (!File.Exists(path)) continue;
                    Parse(path);
                    _loadedFrom = path;
                    return;
                }
                catch (Exception ex) { AppLog.Write("读配置失败 " + path + "：" + AppLog.Flatten(ex)); }
            }
            _loadedFrom = "(未找到 MyProduct.ini，使用默认值)";
        }

        private static void Parse(string path)
        {
            // Keys that appear before any [section] header go into the "" section.
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                // Only whole lines starting with ; or # are comments. Text after a value on the
                // same line stays part of the value.
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    // A repeated section header merges into the existing section instead of
                    // replacing it.
                    if (!_data.ContainsKey(section)) _data[section] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    continue;
                }
                int eq = line.IndexOf('=');
                // An eq of 0 or less skips lines with no '=' or with an empty key such as "=x". A
                // later duplicate key overwrites the earlier value.
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim();
                // Only the first '=' splits the line, so "a=b=c" gives key "a" and value "b=c".
                string val = line.Substring(eq + 1).Trim();
                if (!_data.ContainsKey(section)) _data[section] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                _data[section][key] = val;
            }
        }

        public static string Get(string section, string key, string defaultValue)
        {
            EnsureLoaded();
            Dictionary<string, string> sec;
            string val;
            if (_data.TryGetValue(section, out sec) && sec.TryGetValue(key, out val) && !string.IsNullOrEmpty(val))
                return val;
            return defaultValue;
        }

        /// <summary>接口域名，改配置里这个键就能切换服务器。</summary>
        public static string BaseUrl
        {
            get
            {
                string v = Get("IpAddress", "BaseURL", "");
                if (string.IsNullOrEmpty(v)) return "www.login-portal.example:5000";
                v = v.Trim();
                // A value without a colon gets port 5000 appended: "host" becomes "host:5000",
                // while "host:8080" is kept as is.
                return v.Contains(":") ? v : v + ":5000";
            }
        }

        /// <summary>软件序号 = 授权接口的 type 参数，默认 7。</summary>
        public static int SoftType
        {
            get
            {
                int n;
                // A non-numeric value such as "x" falls back to 7, the same as a missing key.
                return int.TryParse(Get("Auth", "NwcBatchSoftType", "7"), out n) ? n : 7;
            }
        }
    }
}
