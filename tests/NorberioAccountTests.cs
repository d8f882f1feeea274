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
        public void RemembersTheAccountInTheUserConfigElement()
        {
            if (File.Exists(NorberioAccount.UserCachePath)) File.Delete(NorberioAccount.UserCachePath);
            Assert.Null(NorberioAccount.LoadUser());

            NorberioAccount.SaveUser("张三", "secret");

            Assert.Equal(new[] { "张三", "secret" }, NorberioAccount.LoadUser());
            var doc = new XmlDocument();
            doc.Load(NorberioAccount.UserCachePath);
            var node = (XmlElement)doc.DocumentElement["UserConfig"];
            Assert.Equal(Convert.ToBase64String(Encoding.Default.GetBytes("张三")), node.GetAttribute("Name"));
            Assert.Equal(Convert.ToBase64String(Encoding.Default.GetBytes("secret")), node.GetAttribute("Pwd"));
        }
    }
}
