/*
 * Drives the login page end to end over HTTP and checks its XML reply: success and refusal codes,
 * fields that come back TDES-encrypted under WAVE_API_KEY, and the side records the login leaves
 * in logs. Each call goes through Call, which sends a GET, or a POST when form values are given,
 * and parses the body as XML. Settings and keys are read from src/Web.config, which is found by
 * walking up from the test binaries to the folder holding start.sh. One test rewrites that file to
 * turn the password check off and always restores it, then waits until the application answers
 * with the check on again.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using FT.GenericBL;
using Xunit;

// Calls the page as a front end does, through nginx, fastcgi-mono-server4 and the stand-ins that ./start.sh test runs.
public class AuthenticateDietTests
{
    const string Url = "http://127.0.0.1:8080/authenticatediet.aspx";
    const string Manager = "&ManagerId=odin-manager";
    static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
    static readonly string WebConfig = Path.Combine(Root, "src", "Web.config");

    static string FindRoot(string folder)
    {
        // BaseDirectory ends in a slash, and GetDirectoryName of "/a/b/" returns "/a/b", so the
        // slash is trimmed first to make each step actually go up one folder.
        return File.Exists(Path.Combine(folder, "start.sh")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/')));
    }

    static string AppSetting(string key)
    {
        // The file is loaded on every lookup, so values follow any rewrite of Web.config; First
        // throws if the key is missing.
        return XDocument.Load(WebConfig).Descendants("add").First(a => (string)a.Attribute("key") == key).Attribute("value").Value;
    }

    static XElement Call(string query, NameValueCollection form = null)
    {
        using (WebClient web = new WebClient())
        {
            // A body that is not XML, such as the empty reply during an application restart,
            // throws XmlException here, which CallUntil relies on.
            return XElement.Parse(form == null ? web.DownloadString(Url + "?" + query) : Encoding.UTF8.GetString(web.UploadValues(Url + "?" + query, form)));
        }
    }

    static string Open(XElement response, string name)
    {
        // Reply elements like EnUserId carry TDES-encrypted text under WAVE_API_KEY; decrypting
        // them proves the page used that key.
        return GenericMethods.DecryptTDES((string)response.Element(name), AppSetting("WAVE_API_KEY"));
    }

    static void AssertLogon(XElement response, string userId)
    {
        Assert.Equal("10000", (string)response.Element("Code"));
        Assert.Equal("Logon success", (string)response.Element("Message"));
        Assert.Equal("101", (string)response.Element("GroupId"));
        Assert.Equal(userId, Open(response, "EnUserId"));
        Assert.NotEmpty((string)response.Element("SessionId"));
        // EnSessionId must decrypt to exactly the plain SessionId sent alongside it.
        Assert.Equal((string)response.Element("SessionId"), Open(response, "EnSessionId"));
    }

    [Fact]
    public void EmptyIdOrPasswordIsRefused()
    {
        // GroupID=R%26D arrives as "R&D" and is echoed back unchanged even though the login is
        // refused for lacking a password.
        XElement response = Call("UserId=C1001&GroupID=R%26D" + Manager);
        Assert.Equal("10001", (string)response.Element("Code"));
        Assert.Equal("R&D", (string)response.Element("GroupId"));
        Assert.Equal(" Empty Client ID or Password", (string)response.Element("Message"));
    }

    [Fact]
    public void PasswordLoginOpensSessionsInWebAdminAndOCProfile()
    {
        string logs = Path.Combine(Root, "src", "App_Data", "logs");
        var logLengths = Directory.GetFiles(logs).ToDictionary(f => f, f => new FileInfo(f).Length);
        XElement response = Call("UserId=C1001&Password=UGFzc0AxMjM%3D&GroupID=101&Product=DIET" + Manager);
        AssertLogon(response, "C1001");
        string logged = string.Concat(Directory.GetFiles(logs).Select(f =>
        {
            byte[] bytes = File.ReadAllBytes(f);
            // Only bytes written after the snapshot taken before the call are checked; a file
            // created by this call has no recorded length and is read from offset 0.
            int start = logLengths.TryGetValue(f, out long n) ? (int)n : 0;
            return Encoding.UTF8.GetString(bytes, start, bytes.Length - start);
        }));
        // The encoded password and the two account passwords must not appear anywhere in the log
        // text written during this login.
        foreach (string secret in new[] { "UGFzc0AxMjM", "WebAdmin#1", "OCProfile#1" })
            Assert.DoesNotContain(secret, logged);
        Assert.Equal("Y", Open(response, "ThreeInOneAccount"));
        Assert.Equal("Y", Open(response, "DPAutoHold"));
        Assert.Equal("c1001@example.com", Open(response, "Email"));
        Assert.Equal("ABCDE1234F", Open(response, "PAN"));
        string standIns = File.ReadAllText(Path.Combine(Root, "logs", "standins.log"));
        string session = (string)response.Element("SessionId");
        // The session record must carry the same session id as the reply and product id 23 for
        // Product=DIET.
        Assert.Contains("DietSessions: {\"sUserId\":\"C1001\",\"sSessionId\":\"" + session + "\",\"sGroupId\":\"101\",\"nProductId\":23}", standIns);
        Assert.Contains("XPlazaSessions: {\"sUserId\":\"C1001\",\"sSessionId\":\"" + session + "\"", standIns);
    }

    [Fact]
    public void EmptyGroupIdIsLookedUpFromTheGroupCode()
    {
        AssertLogon(Call("UserId=C1001&Password=UGFzc0AxMjM%3D&GroupID=&Product=CNT" + Manager), "C1001");
    }

    [Theory]
    [InlineData("1")]
    [InlineData("2")]
    [InlineData("form")]
    public void EncodedRequestLogsOnWithPlainPassword(string mode)
    {
        string fields = "UserId=C1001&Password=Pass@123&GroupID=101&Product=TWS" + Manager;
        if (mode == "form")
        {
            // In form mode only enct=form is in the query string; all login fields travel in the
            // POST body.
            AssertLogon(Call("enct=form", new NameValueCollection { { "UserId", "C1001" }, { "Password", "Pass@123" }, { "ManagerId", "odin-manager" }, { "GroupID", "101" } }), "C1001");
            return;
        }
        // Mode 1 sends the query as plain base64 of its ASCII bytes, mode 2 as TDES under
        // BELNOLIA_API_KEY; escaping keeps any "+", "/" or "=" intact in the URL.
        string enct = mode == "1" ? Convert.ToBase64String(Encoding.ASCII.GetBytes(fields)) : GenericMethods.EncryptTDES(fields, AppSetting("BELNOLIA_API_KEY"));
        AssertLogon(Call("Mode=" + mode + "&enct=" + Uri.EscapeDataString(enct)), "C1001");
    }

    [Fact]
    public void CompressedParamKeepsTheBase64Padding()
    {
        // zlib of "userid=C1001&password=UGFzc0AxMjM=&managerid=odin-manager&groupid=101", in base64
        AssertLogon(Call("param=" + Uri.EscapeDataString("eJwrLU4tykyxdTY0MDBUK0gsLi7PL0qxDXV3q0o2cKzwzfK1VctNzEtMB6vKT8nM04Vy1dKL8ksLgIKGBoYATQQYOg==")), "C1001");
    }

    [Theory]
    [InlineData("C1001", "V3JvbmcxMjM=")] // wrong password
    [InlineData("C1003", "SWRsZUAxMjM=")] // right password, client not active
    [InlineData("C9999", "UGFzc0AxMjM=")] // unknown client
    public void RefusedLoginMakesNoSession(string userId, string password)
    {
        XElement response = Call("UserId=" + userId + "&Password=" + Uri.EscapeDataString(password) + "&GroupID=101&Product=DIET" + Manager);
        Assert.Equal("10001", (string)response.Element("Code"));
        Assert.Equal("Incorrect Client ID or Password", (string)response.Element("Message"));
        Assert.Empty((string)response.Element("SessionId"));
    }

    [Fact]
    public void SSOClientGetsItsSSOTokenAsSession()
    {
        XElement sso = Call("UserId=C1002&Password=U3NvQDIwMjQ%3D&GroupID=101&Product=DIET" + Manager);
        AssertLogon(sso, "C1002");
        Assert.Equal("SSO-TOKEN-C1002", (string)sso.Element("SessionId"));
        // A second client logging on right after gets its own session, not the SSO token.
        Assert.NotEqual("SSO-TOKEN-C1002", (string)Call("UserId=C1001&Password=UGFzc0AxMjM%3D&GroupID=101&Product=DIET" + Manager).Element("SessionId"));
    }

    [Fact]
    public void TokenLoginNeedsATokenThatTPSSOVerifies()
    {
        AssertLogon(Call("UserId=C1001&Token=TPSSO-C1001-23&GroupID=101&Product=DIET" + Manager), "C1001");
        XElement refused = Call("UserId=C1001&Token=UNKNOWN-TOKEN&GroupID=101&Product=DIET" + Manager);
        // A rejected token yields code -1, unlike the 10001 used for a rejected password.
        Assert.Equal("-1", (string)refused.Element("Code"));
        Assert.Empty((string)refused.Element("SessionId"));
    }

    [Fact]
    public void WithoutPasswordCheckTheSessionIsMadeAnyway()
    {
        string config = File.ReadAllText(WebConfig);
        string wrongPassword = "UserId=C1001&Password=V3JvbmcxMjM%3D&GroupID=101&Product=DIET" + Manager;
        try
        {
            // Only the exact attribute text with value "Y" is replaced; if the file spells it
            // differently the rewrite changes nothing.
            File.WriteAllText(WebConfig, config.Replace("\"CONST_DIET_USER_CHECKPASSWORD\" value=\"Y\"", "\"CONST_DIET_USER_CHECKPASSWORD\" value=\"N\""));
            Thread.Sleep(5000);
            XElement response = CallUntil(wrongPassword, r => (string)r.Element("SessionId") != "");
            // With the check off the code still reports the failure, yet a session id is issued.
            Assert.Equal("-1", (string)response.Element("Code"));
            Assert.NotEmpty((string)response.Element("SessionId"));
        }
        finally
        {
            // Restoring in finally keeps later tests running with the password check on, even when
            // an assertion above failed.
            File.WriteAllText(WebConfig, config);
            Thread.Sleep(5000);
            // Waits until a wrong password is refused again, proving the restored file is in
            // effect.
            CallUntil(wrongPassword, r => (string)r.Element("Code") == "10001");
        }
    }

    // The host restarts the application when Web.config changes (a request that comes while it unloads may go unanswered,
    // so callers first give it time), answering empty meanwhile; this waits up to 30 s for it.
    static XElement CallUntil(string query, Func<XElement, bool> done)
    {
        for (int i = 0; ; i++)
        {
            try
            {
                XElement response = Call(query);
                // After the 30th retry the last reply is returned even if done never held, so the
                // caller's asserts report it; at most 31 calls are made.
                if (done(response) || i == 30)
                    return response;
            }
            catch (System.Xml.XmlException) when (i < 30)
            {
            }
            // Both an unfinished reply and a parse failure wait one second before the next try.
            Thread.Sleep(1000);
        }
    }
}
