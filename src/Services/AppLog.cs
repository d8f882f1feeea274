/*
 * Appends timestamped one-line messages to a log file under the user's roaming application data
 * folder, and turns exception chains into single-line text for those messages. The path is worked
 * out lazily on first use, which also creates the folder. Every write is serialized on one lock
 * and swallows its own failures, so logging never throws into callers.
 */
using System;
using System.IO;
using System.Text;

namespace NORDEREN.NwcBatch.Services
{
    /// <summary>把关键操作写到一个日志文件里，客户报错时让他把这个文件发过来就知道他点了什么、看到了什么。</summary>
    internal static class AppLog
    {
        private static readonly object Sync = new object();
        private static string _path;

        public static string FilePath
        {
            get
            {
                // The path is computed once and then cached. CreateDirectory does nothing if the
                // folder already exists.
                if (_path == null)
                {
                    string dir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "NORBERIOBox", "NwcBatch");
                    Directory.CreateDirectory(dir);
                    _path = Path.Combine(dir, "DalriRia.log");
                }
                return _path;
            }
        }

        public static void Write(string message)
        {
            try
            {
                lock (Sync)
                {
                    // Each entry is local time as "yyyy-MM-dd HH:mm:ss", two spaces, the message
                    // and a newline. UTF8Encoding(false) writes no byte order mark when the file
                    // is created.
                    File.AppendAllText(FilePath,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message +
                        Environment.NewLine, new UTF8Encoding(false));
                }
            }
            catch { /* 写日志失败不能影响主流程 */ }
        }

        /// <summary>把异常的内层都拼起来，方便看到底哪儿出的问题。</summary>
        public static string Flatten(Exception ex)
        {
            var sb = new StringBuilder();
            var cur = ex;
            // Walks at most five levels of InnerException, outermost first, for example
            // "IOException: a <- UnauthorizedAccessException: b". Any deeper causes are dropped.
            for (int depth = 0; cur != null && depth < 5; cur = cur.InnerException, depth++)
            {
                if (sb.Length > 0) sb.Append(" <- ");
                sb.Append(cur.GetType().Name).Append(": ").Append(cur.Message);
            }
            // Line breaks inside messages become spaces so the result stays on one log line.
            return sb.ToString().Replace("\r\n", " ").Replace("\n", " ").Trim();
        }
    }
}
