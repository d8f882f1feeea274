/*
 * Checks sign-in against the account server on LoginPort: password and WeChat logins reach it over
 * HTTP, the licence query is always answered with status 3, and a closed server gives a connection
 * failure. The last test needs no server and writes, then reads back, the remembered account file.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using NORDEREN.NwcBatch.Services;
using Xunit;

namespace NORDEREN.NwcBatch.Tests
{
    /// <summary>The login jobs, through NorberioAccount as WinUserLogin calls it.</summary>
    public class NorberioAccountTests
    {
        [Fact]
        public void AccountLoginPassesTheServerButNotTheLicence()
        {
            using (TestEnvironment.StartLoginServer())
            {
                // The server finds demo by login name and password in accounts.txt and answers
                // "display name◇user id", so UserName and UserId come from the account's fourth
                // and third fields.
                LoginResult login = NorberioAccount.Login("demo", "demo123");
                Assert.True(login.Success);
                Assert.Equal("演示用户", login.UserName);
                Assert.Equal("10001", login.UserId);

                // This query carries both id and type, which the server always answers with "3◇";
                // 3 is none of 0, 1 or 2, so Allowed is false.
                AuthResult auth = NorberioAccount.CheckAuth(login.UserId, IniConfig.SoftType);
                Assert.False(auth.Allowed);
                Assert.Equal(3, auth.Status);
                Assert.Equal("该账号没有「格式转换」的授权，请联系客服开通。", auth.Message);

                Assert.Equal("登录失败：账号或密码不正确。", NorberioAccount.Login("demo", "wrong").Message);
            }
            // Disposing the listener closes it and ends its serving thread, so the same login now
            // cannot connect.
            LoginResult offline = NorberioAccount.Login("demo", "demo123");
            Assert.False(offline.Success);
            Assert.StartsWith("登录失败：连不上账号服务器（", offline.Message);
        }

        [Fact]
        public void WeChatLoginFindsTheAccountByItsOpenId()
        {
            using (TestEnvironment.StartLoginServer())
            {
                // With wxid set, the server matches the account's fifth field only and checks no
                // password.
                LoginResult login = NorberioAccount.LoginByWx("wx-demo-openid");
                Assert.True(login.Success);
                Assert.Equal("10001", login.UserId);
                Assert.False(NorberioAccount.LoginByWx("wx-someone-else").Success);
            }
        }

        [Fact]
        public void RemembersTheAccountInTheUserConfigElement()
        {
            if (File.Exists(NorberioAccount.UserCachePath)) File.Delete(NorberioAccount.UserCachePath);
            Assert.Null(NorberioAccount.LoadUser());

            NorberioAccount.SaveUser("张三", "secret");

            Assert.Equal(new[] { "张三", "secret" }, NorberioAccount.LoadUser());
            var doc = new XmlDocument();
            doc.Load(NorberioAccount.UserCachePath);
            var node = (XmlElement)doc.DocumentElement["UserConfig"];
            // Each attribute holds the Encoding.Default bytes of the text in Base64, not the text
            // itself.
            Assert.Equal(Convert.ToBase64String(Encoding.Default.GetBytes("张三")), node.GetAttribute("Name"));
            Assert.Equal(Convert.ToBase64String(Encoding.Default.GetBytes("secret")), node.GetAttribute("Pwd"));
        }
    }
}
