/*
 * Talks to the account server over plain GET requests whose text replies are split on a diamond
 * separator. Login by password or by WeChat code yields a user name and id. A separate check with
 * that id and a software type then decides whether use is allowed. Every URL is built from
 * IniConfig.BaseUrl. HttpGet reports failure as an empty string plus LastError, and the parsers
 * read that to word their messages. The last login is also written to and read from an XML file
 * under application data, with its text Base64-encoded.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace NORDEREN.NwcBatch.Services
{
    /// <summary>登录、取缓存账号。接口行为对齐按键精灵：MyFolder 接口返回 中文用户名◇用户id 就是登录成功。</summary>
    internal static class NorberioAccount
    {
        /// <summary>按键精灵的接口分隔符，字面就是这个菱形。</summary>
        private const char Sep = '◇';

        /// <summary>
        /// This is static state shared by all callers and threads, set by the most recent HttpGet.
        /// ParseLogin and CheckAuth read it right after their own request.
        /// </summary>
        public static string LastError { get; private set; }

        /// <summary>发一次 GET 请求拿返回的文本；失败返回空串并记下 LastError。</summary>
        public static string HttpGet(string url)
        {
            // Cleared first so that a successful request leaves it null. ParseLogin uses this to
            // tell an empty reply apart from a network error.
            LastError = null;
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                req.ContentType = "application/json;charset=UTF-8";
                // Allows 15 seconds for the response and 15 seconds for each stream read.
                req.Timeout = 15000;
                req.ReadWriteTimeout = 15000;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var stream = resp.GetResponseStream())
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    // The body is read as UTF-8 whatever charset the response declares.
                    // Non-success HTTP statuses throw from GetResponse and end up in the catch.
                    return reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                LastError = AppLog.Flatten(ex);
                // Only the part before '?' is logged, so query values such as user and password
                // are not written to the log.
                int q = url == null ? -1 : url.IndexOf('?');
                AppLog.Write("请求失败 " + (q < 0 ? url : url.Substring(0, q)) + "：" + LastError);
                return "";
            }
        }

        /// <summary>账号密码登录。返回空串算网络失败。</summary>
        public static LoginResult Login(string user, string pwd)
        {
            // Both values are percent-escaped, and userid is sent empty.
            string url = "http://" + IniConfig.BaseUrl + "/api/MyFolder?user=" + Uri.EscapeDataString(user) +
                         "&passwd=" + Uri.EscapeDataString(pwd) + "&userid=";
            return ParseLogin(HttpGet(url));
        }

        /// <summary>微信扫码登录。</summary>
        public static LoginResult LoginByWx(string wxCode)
        {
            string url = "http://" + IniConfig.BaseUrl + "/api/MyFolder?wxid=" + Uri.EscapeDataString(wxCode) + "&userid=";
            return ParseLogin(HttpGet(url));
        }

        private static LoginResult ParseLogin(string raw)
        {
            var r = new LoginResult { Raw = raw };
            if (string.IsNullOrEmpty(raw))
            {
                // A null LastError means the request itself succeeded but returned empty text, so
                // the message points at the credentials rather than the network.
                r.Message = LastError == null ? "登录失败：服务端没有返回内容，请检查账号密码。"
                                              : "登录失败：连不上账号服务器（" + LastError + "）。";
                return r;
            }
            // A reply without the separator is treated as rejected credentials.
            if (raw.IndexOf(Sep) < 0)
            {
                r.Message = "登录失败：账号或密码不正确。";
                return r;
            }
            // Quotes are stripped first because the reply may arrive as a JSON string. For example
            // "\"Name◇123\"" gives the parts Name and 123; any further parts are ignored.
            string[] parts = raw.Replace("\"", "").Split(Sep);
            // The second part must be non-blank after trimming, because it becomes UserId.
            if (parts.Length < 2 || string.IsNullOrEmpty(parts[1].Trim()))
            {
                r.Message = "登录失败：服务端返回的数据不认识（" + raw + "）。";
                return r;
            }
            r.Success = true;
            r.UserName = parts[0].Trim();
            r.UserId = parts[1].Trim();
            return r;
        }

        /// <summary>
        /// 授权校验：status 0/1/2 可以使用（1=新用户免费试用 7 天），其他都不给用。
        /// </summary>
        public static AuthResult CheckAuth(string userId, int softType)
        {
            var r = new AuthResult();
            string url = "http://" + IniConfig.BaseUrl + "/api/MyFolder?id=" + Uri.EscapeDataString(userId) +
                         "&type=" + softType.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string raw = HttpGet(url);
            r.Raw = raw;
            if (string.IsNullOrEmpty(raw))
            {
                r.Message = "授权校验没有返回内容（type=" + softType + "）。" + (LastError == null ? "" : "网络：" + LastError);
                return r;
            }
            // The status is the text before the first separator, so "\"1◇x\"" trims to 1. Nothing
            // after the separator is examined.
            int cut = raw.IndexOf(Sep);
            if (cut < 0)
            {
                r.Message = "授权校验返回的数据不认识（" + raw + "）。";
                return r;
            }
            int code;
            if (!int.TryParse(raw.Substring(0, cut).Trim().Trim('"'), out code))
            {
                r.Message = "授权状态无法识别（" + raw + "）。";
                return r;
            }
            r.Status = code;
            // Only statuses 0, 1 and 2 allow use. Status 1 also sets the trial message that
            // WinUserLogin keeps as TrialNotice.
            if (code == 0 || code == 1 || code == 2)
            {
                r.Allowed = true;
                if (code == 1) r.Message = "新用户免费使用 7 天。";
                return r;
            }
            // Any other parsed number denies use, and Status still holds that number for logging.
            r.Message = "该账号没有「格式转换」的授权，请联系客服开通。";
            return r;
        }

        // ===================== 缓存账号（UserConfig.xml） =====================

        public static string UserCachePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "NORBERIOBox", "UserData", "UserConfig.xml");
            }
        }

        /// <summary>
        /// 存账号密码，格式与按键精灵的 UserConfig.xml 一致：
        /// &lt;UserConfig Name="Base64(用户名)" Pwd="Base64(密码)" Time="0" IsHis="0" Id="0" isadmin="0" Isdmin="0" /&gt;
        /// </summary>
        public static void SaveUser(string user, string pwd)
        {
            try
            {
                string path = UserCachePath;
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var doc = new XmlDocument();
                // An existing file is loaded, so its other elements and attributes are kept and
                // only Name and Pwd change.
                if (File.Exists(path))
                {
                    doc.Load(path);
                }
                else
                {
                    doc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<Config>\r\n" +
                                "  <UserConfig Name=\"\" Pwd=\"\" Time=\"0\" IsHis=\"0\" Id=\"0\" isadmin=\"0\" Isdmin=\"0\" />\r\n</Config>");
                }
                // Takes the first UserConfig child of whatever the root element is. If there is
                // none, nothing is saved.
                XmlElement node = doc.SelectSingleNode("/*/UserConfig") as XmlElement;
                if (node == null) return;
                // LoadUser must decode with the same Encoding.Default, or non-ASCII names come
                // back differently. Any failure, including a malformed existing file, is logged
                // and the save is skipped.
                node.SetAttribute("Name", Convert.ToBase64String(Encoding.Default.GetBytes(user)));
                node.SetAttribute("Pwd", Convert.ToBase64String(Encoding.Default.GetBytes(pwd)));
                doc.Save(path);
            }
            catch (Exception ex) { AppLog.Write("写缓存账号失败：" + AppLog.Flatten(ex)); }
        }

        /// <summary>返回 [用户名, 密码]，没有或读不出来返回 null。</summary>
        public static string[] LoadUser()
        {
            try
            {
                string path = UserCachePath;
                if (!File.Exists(path)) return null;
                var doc = new XmlDocument();
                doc.Load(path);
                XmlElement node = doc.SelectSingleNode("/*/UserConfig") as XmlElement;
                if (node == null) return null;
                string nb = node.GetAttribute("Name");
                string pb = node.GetAttribute("Pwd");
                // Empty attributes, as in the fresh template, count as no cached account.
                if (string.IsNullOrEmpty(nb) || string.IsNullOrEmpty(pb)) return null;
                // Invalid Base64 throws a FormatException, which the catch below turns into null.
                string user = Encoding.Default.GetString(Convert.FromBase64String(nb));
                string pwd = Encoding.Default.GetString(Convert.FromBase64String(pb));
                return new[] { user, pwd };
            }
            catch (Exception ex) { AppLog.Write("读缓存账号失败：" + AppLog.Flatten(ex)); return null; }
        }
    }

    // ===================== 数据模型 =====================

    internal sealed class LoginResult
    {
        /// <summary>
        /// Success is set only when both a name and a non-blank id were parsed. Message is filled
        /// only on failure, and Raw keeps the unmodified reply.
        /// </summary>
        public bool Success;
        public string UserName;
        public string UserId;
        public string Message;
        public string Raw;
    }

    internal sealed class AuthResult
    {
        public bool Allowed;
        public string Message;
        /// <summary>
        /// Starts at -1, so a result whose status was never parsed cannot be mistaken for status 0.
        /// </summary>
        public int Status = -1;
        public string Raw;
    }
}
