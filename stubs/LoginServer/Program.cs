// Stand-in for the account and licence server that NwcBatch signs in against (GET /api/MyFolder).
// A sign-in service is not rebuilt: this plain replacement answers in the form NorberioAccount parses.
// Accounts come from accounts.txt beside it, one a line: login name,password,user id,display name,WeChat openId.
// The licence check always refuses.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace LoginServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5000;
            Start(port);
            Console.WriteLine("Account server stand-in on http://127.0.0.1:" + port + "/api/MyFolder");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Listens on 127.0.0.1:port and answers on a background thread until the listener is closed.</summary>
        public static HttpListener Start(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() => Serve(listener)) { IsBackground = true }.Start();
            return listener;
        }

        private static void Serve(HttpListener listener)
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }   // closed
                using (HttpListenerResponse response = context.Response)
                {
                    response.KeepAlive = false;   // a reused connection here can end before its answer
                    string body = context.Request.Url.AbsolutePath == "/api/MyFolder"
                        ? Answer(HttpUtility.ParseQueryString(context.Request.Url.Query)) : null;
                    if (body == null) { response.StatusCode = 404; continue; }
                    byte[] bytes = Encoding.UTF8.GetBytes("\"" + body + "\"");
                    response.ContentType = "application/json; charset=utf-8";
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
            }
        }

        /// <summary>"display name◇user id" for a known account; the licence status followed by ◇.</summary>
        private static string Answer(NameValueCollection query)
        {
            if (query["id"] != null && query["type"] != null) return "3◇";   // not 0, 1 or 2: no licence
            string[] account = null;
            if (!string.IsNullOrEmpty(query["wxid"])) account = Find(4, query["wxid"], null);
            else if (query["user"] != null && query["passwd"] != null) account = Find(0, query["user"], query["passwd"]);
            return account == null ? "0" : account[3] + "◇" + account[2];
        }

        private static string[] Find(int field, string value, string password)
        {
            foreach (string line in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "accounts.txt")))
            {
                string[] account = line.Split(',');
                if (account.Length == 5 && account[field] == value && (password == null || account[1] == password))
                    return account;
            }
            return null;
        }
    }
}
