/*
 * Modal login dialog offering password login and WeChat QR login. Both paths run the login request
 * and then the authorization check on a background task. They then either show the failure in the
 * status line or call Finish, which records the user and sets DialogResult to true. The WeChat tab
 * loads the QR page in an embedded browser only on its first selection; it collects every
 * navigation address and starts login once one carries an openId value. Password login pre-fills
 * from, and writes back to, the cached account, and _busy blocks a second login while one is
 * running.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using NORDEREN.NwcBatch.Services;

namespace NORDEREN.NwcBatch.Views
{
    /// <summary>
    /// 对齐按键精灵的登录窗 WinUserLogin：社区账号密码登录 + 微信扫码登录，登录成功返回 true。
    /// 拿到用户 id 后还要校验按键精灵的授权（MyFolder?id&amp;type），没授权就不让用。
    /// </summary>
    public partial class WinUserLogin : Window
    {
        private const string WxAppId = "YOUR_WECHAT_APP_ID";   // 微信开放平台 appid
        private const string WxRedirect = "http://www.login-portal.example/wxcallback.aspx";

        /// <summary>
        /// True while a login task runs. BtnLogin_Click and wxBrowse_Navigated both check it to
        /// keep logins from overlapping.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Makes sure the QR page is loaded only on the first visit to the WeChat tab.
        /// </summary>
        private bool _wxInitialized;

        /// <summary>
        /// Set only by Finish. Callers read these after ShowDialog returns true.
        /// </summary>
        public string LoggedInUser { get; private set; }
        public string LoggedInUserId { get; private set; }

        /// <summary>试用提示。空则不显示。</summary>
        public string TrialNotice { get; private set; }

        public WinUserLogin()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var cached = NorberioAccount.LoadUser();   // 预填上次的账号
                // The length check accepts only the two-element array that LoadUser returns.
                if (cached != null && cached.Length == 2)
                {
                    tbUser.Text = cached[0];
                    tbPasswd.Password = cached[1];
                }
            }
            catch (Exception ex) { AppLog.Write("预填缓存账号失败：" + AppLog.Flatten(ex)); }
        }

        // ===================== 账号密码登录 =====================

        private async void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            // Only the user name is trimmed; the password is sent exactly as typed.
            string user = (tbUser.Text ?? "").Trim();
            string pwd = tbPasswd.Password ?? "";
            if (user.Length == 0 || pwd.Length == 0)
            {
                SetStatus("请输入账号和密码。", true);
                return;
            }
            if (user.ToLowerInvariant().Contains("delete") || user.ToLowerInvariant().Contains("drop") ||
                pwd.ToLowerInvariant().Contains("delete") || pwd.ToLowerInvariant().Contains("drop"))
            {
                SetStatus("账号或密码含有不能使用的字符。", true);
                return;
            }

            SetBusy(true);
            SetStatus("正在登录并校验授权…", false);
            LoginResult login = null;
            AuthResult auth = null;
            try
            {
                // Network calls run off the UI thread. The closure fills login and auth, which are
                // read after the await back on the UI thread. Auth is requested only when login
                // succeeded.
                await Task.Run(() =>
                {
                    login = NorberioAccount.Login(user, pwd);
                    if (login.Success) auth = NorberioAccount.CheckAuth(login.UserId, IniConfig.SoftType);
                });
            }
            catch (Exception ex)
            {
                AppLog.Write("登录过程异常：" + AppLog.Flatten(ex));
                SetBusy(false);
                SetStatus("登录过程出错：" + AppLog.Flatten(ex), true);
                return;
            }
            // Busy state is cleared before reporting, so the user can retry after a failure.
            SetBusy(false);

            if (login == null || !login.Success)
            {
                SetStatus(login == null ? "登录失败。" : login.Message, true);
                return;
            }
            if (auth == null || !auth.Allowed)
            {
                SetStatus(auth == null ? "授权校验失败。" : auth.Message, true);
                AppLog.Write("授权未通过：" + (auth == null ? "(无返回)" : auth.Raw));
                return;
            }
            // Finish sets DialogResult, which closes a window shown with ShowDialog. The handler
            // still runs on and caches the account, and only when both login and authorization
            // passed.
            Finish(login, auth);
            NorberioAccount.SaveUser(user, pwd);
        }

        /// <summary>登录 + 授权都过了：记下用户、写登录日志、关窗返回 true。</summary>
        private void Finish(LoginResult login, AuthResult auth)
        {
            LoggedInUser = login.UserName;
            LoggedInUserId = login.UserId;
            // TrialNotice stays null unless the status is 1, so callers can skip showing it.
            if (auth.Status == 1) TrialNotice = auth.Message;   // 只有在试用才弹提示
            AppLog.Write("登录成功：" + login.UserName + " id=" + login.UserId +
                         " type=" + IniConfig.SoftType + " status=" + auth.Status);
            DialogResult = true;
        }

        // ===================== 微信扫码登录 =====================

        private void TabControl_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Only selecting the tab at index 1 loads the page. The null check covers the event
            // firing before the tabControl field is assigned.
            if (tabControl == null || tabControl.SelectedIndex != 1 || _wxInitialized) return;
            // The flag is set before InitWeChat, so a failed load is not retried on later visits
            // to the tab.
            _wxInitialized = true;
            InitWeChat();
        }

        private void InitWeChat()
        {
            try
            {
                wxHint.Visibility = Visibility.Visible;
                // redirect_uri is escaped because it is a query value. After a scan, the page
                // navigates on toward that redirect address.
                string url = "https://open.weixin.qq.com/connect/qrconnect?appid=" + WxAppId +
                             "&redirect_uri=" + Uri.EscapeDataString(WxRedirect) +
                             "&response_type=code&scope=snsapi_login&state=dalriria#wechat_redirect";
                wxBrowse.Navigate(url, "_self", null, "Content-Type: application/x-www-form-urlencoded");
            }
            catch (Exception ex)
            {
                AppLog.Write("加载微信登录页失败：" + AppLog.Flatten(ex));
                // On failure the hint stays visible, because Navigated, which hides it, will not
                // fire.
                wxHint.Visibility = Visibility.Visible;
            }
        }

        private void wxBrowse_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            // Re-applied on every navigation. SetBrowserSilent does nothing until the browser's
            // ActiveX object exists.
            SetBrowserSilent(sender as System.Windows.Controls.WebBrowser, true);
            try
            {
                // Every requested address is kept, so Navigated can search earlier hops as well as
                // the page that finished loading.
                if (e.Uri != null) _navUrls.Add(e.Uri.ToString());
            }
            catch (Exception ex) { AppLog.Write("记录微信跳转地址失败：" + AppLog.Flatten(ex)); }
        }

        /// <summary>
        /// Filled by wxBrowse_Navigating and cleared only when a WeChat login starts, so addresses
        /// pile up across pages until an openId is found.
        /// </summary>
        private readonly List<string> _navUrls = new List<string>();

        private void wxBrowse_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            SetBrowserSilent(sender as System.Windows.Controls.WebBrowser, true);
            if (wxHint != null) wxHint.Visibility = Visibility.Collapsed;
            // 回跳地址带 openId=xxx，这个值就当 wxid 用
            string code = null;
            foreach (string u in _navUrls)
            {
                // The search ignores case, and the first matching address wins. For example
                // "...?openId=abc&x=1" gives code "abc". The value is used as-is, without
                // URL-decoding.
                int i = u.IndexOf("openId=", StringComparison.OrdinalIgnoreCase);
                if (i < 0) continue;
                code = u.Substring(i + "openId=".Length);
                int amp = code.IndexOf('&');
                if (amp >= 0) code = code.Substring(0, amp);
                break;
            }
            // While busy, the list is kept, so a later navigation can try again with the same
            // addresses.
            if (string.IsNullOrEmpty(code) || _busy) return;
            // Cleared before login so the next Navigated event does not reuse the same openId.
            _navUrls.Clear();
            LoginByWeChat(code);
        }

        private async void LoginByWeChat(string code)
        {
            SetBusy(true);
            SetStatus("微信已授权，正在校验…", false);
            LoginResult login = null;
            AuthResult auth = null;
            try
            {
                await Task.Run(() =>
                {
                    login = NorberioAccount.LoginByWx(code);
                    if (login.Success) auth = NorberioAccount.CheckAuth(login.UserId, IniConfig.SoftType);
                });
            }
            catch (Exception ex)
            {
                AppLog.Write("微信登录异常：" + AppLog.Flatten(ex));
                SetBusy(false);
                SetStatus("微信登录出错：" + AppLog.Flatten(ex), true);
                return;
            }
            SetBusy(false);

            if (login == null || !login.Success)
            {
                SetStatus(login == null ? "微信登录失败。" : login.Message, true);
                return;
            }
            if (auth == null || !auth.Allowed)
            {
                SetStatus(auth == null ? "授权校验失败。" : auth.Message, true);
                return;
            }
            // Nothing is written to the account cache on this path.
            Finish(login, auth);
        }

        // ===================== UI 交互 =====================

        private void SetBusy(bool busy)
        {
            _busy = busy;
            btnLogin.IsEnabled = !busy;
            tbUser.IsEnabled = !busy;
            tbPasswd.IsEnabled = !busy;
            // OverrideCursor is application-wide, so the wait cursor shows over every window until
            // it is reset to null. The WeChat browser itself is not disabled.
            Mouse.OverrideCursor = busy ? Cursors.Wait : null;
        }

        private void SetStatus(string message, bool isError)
        {
            tbStatus.Text = message;
            // Error messages and progress messages get different fixed colours.
            tbStatus.Foreground = new SolidColorBrush(isError
                ? Color.FromRgb(0xC0, 0x39, 0x2B) : Color.FromRgb(0x2F, 0x7D, 0x6E));
        }

        // WebBrowser.Silent 是内部属性，关掉脚本错误弹窗
        private static void SetBrowserSilent(System.Windows.Controls.WebBrowser browser, bool silent)
        {
            if (browser == null) return;
            try
            {
                // Reads WPF's non-public field holding the hosted browser ActiveX object and sets
                // its Silent property through a late-bound call. If the field or the object is
                // missing, it returns quietly.
                var fi = typeof(System.Windows.Controls.WebBrowser).GetField(
                    "_axIWebBrowser2", System.Reflection.BindingFlags.NonPublic |
                                        System.Reflection.BindingFlags.Instance);
                if (fi == null) return;
                object axObj = fi.GetValue(browser);
                if (axObj == null) return;
                axObj.GetType().InvokeMember("Silent", System.Reflection.BindingFlags.SetProperty,
                    null, axObj, new object[] { silent });
            }
            catch (Exception ex) { AppLog.Write("设置浏览器静默失败：" + AppLog.Flatten(ex)); }
        }

        private void tbPasswd_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Calls the click handler directly with null sender and args, which it never reads.
            // The _busy check there still blocks repeated Enter presses.
            if (e.Key == System.Windows.Input.Key.Enter) BtnLogin_Click(null, null);
        }

        private void NewUser_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // UseShellExecute opens the address in the default browser.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "http://www.login-portal.example",
                    UseShellExecute = true
                });
            }
            catch (Exception ex) { AppLog.Write("打开注册页失败：" + AppLog.Flatten(ex)); }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) { Close(); }
        private void BtnClose_Click(object sender, RoutedEventArgs e) { Close(); }
        private void Window_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Escape closes without setting DialogResult, so ShowDialog returns false, the same as
            // Cancel.
            if (e.Key == System.Windows.Input.Key.Escape) Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;
            // DragMove throws unless the left button is down, so it is guarded by the check above
            // and by the catch.
            try { DragMove(); } catch (Exception ex) { AppLog.Write("拖动窗口失败：" + AppLog.Flatten(ex)); }
        }
    }
}
