using Xunit;

namespace PasswordReset.Tests;

/// <summary>The verification methods held by the providers behind the back-end API: enrolment, then verification.</summary>
public class ProviderTests
{
    static string Escape(string user) => Uri.EscapeDataString(user);

    /// <summary>Enrols a provider user name through the method's enrolment screen.</summary>
    static async Task Enroll(string user, int method, string screen, string column, string providerName)
    {
        var portal = new Portal();
        Portal.Execute("UPDATE PR_Users SET " + column + " = 'previous-name' WHERE UserID = @p0", user);
        var page = await portal.Get($"/Enroll/RedirectByVerificationMethod?verificationMethod={method}&Username={Escape(user)}");
        Assert.Contains("value=\"previous-name\"", page.Body);
        var reply = await portal.PostJson($"/Enroll/{screen}Post", ("Username", user), ("FirstName", "Test"), ("Surname", "User"), ("SetUsername", providerName));
        Assert.Equal("Ok", reply.GetProperty("r").GetString());
        Assert.Equal(providerName, Portal.Scalar("SELECT " + column + " FROM PR_Users WHERE UserID = @p0 AND Enrolled = 1", user));
        Assert.Contains("Enrollment Successful", Portal.Audit(user));
    }

    /// <summary>A user enrolled with that method, whose provider account (name and code 246810) is in the directory, at the verification screen.</summary>
    static async Task<(string User, Portal Portal, Portal.Page Screen)> Verifying(int method, string screen, string column, string provider)
    {
        var user = Portal.NewUser(method, enrolled: false);
        var name = "p" + Guid.NewGuid().ToString("N")[..8];
        Portal.DirectoryUser(user, new { Password = "Pass-1", Providers = new Dictionary<string, object> { [provider] = new { UserName = name, Code = "246810" } } });
        await Enroll(user, method, screen, column, name);
        var portal = await Portal.Open();
        return (user, portal, await portal.Post("/Account/Index", ("Username", user)));
    }

    [Theory]
    [InlineData(2, "Radius", "RADIUSUserName", "RADIUS", "LoginRadius")]
    [InlineData(3, "SecurID", "SecurIDUserID", "SecurID", "LoginSecurID")]
    [InlineData(4, "AuthAnvil", "AuthAnvilUsername", "AuthAnvil", "LoginAuthAnvil")]
    [InlineData(6, "SafeNet", "SafeNetUserName", "SafeNet", "LoginSafeNet")]
    public async Task EnrolThenVerifyWithTheProvidersCode(int method, string screen, string column, string provider, string login)
    {
        var (user, portal, page) = await Verifying(method, screen, column, provider);
        Assert.Contains($"action=\"/Account/{login}\"", page.Body);
        page = await portal.Post("/Account/" + login, Portal.Fields(page, ("PIN", "246810")));
        Assert.Equal("/Account/Reset", page.Path);
        Assert.Contains(System.Net.WebUtility.HtmlEncode(user), page.Body);
    }

    [Fact]
    public async Task AWrongCodeIsRefusedWithTheReason()
    {
        var (user, portal, page) = await Verifying(2, "Radius", "RADIUSUserName", "RADIUS");
        page = await portal.Post("/Account/LoginRadius", Portal.Fields(page, ("PIN", "000000")));
        Assert.Equal("/Account/LoginRadius", page.Path);
        Assert.Contains("Incorrect passcode", page.Body);
        Assert.Equal("Verification Failed", Portal.Audit(user).Last());
    }

    [Fact]
    public async Task ABackEndThatFailsEndsOnGenericErrorWithADebugRow()
    {
        var (user, portal, page) = await Verifying(2, "Radius", "RADIUSUserName", "RADIUS");
        var directory = Path.Combine(Portal.Root, ".run", "directory.json");
        var saved = File.ReadAllText(directory);
        var debugRows = Convert.ToInt64(Portal.Scalar("SELECT COUNT(*) FROM DebugInfo"));
        File.WriteAllText(directory, "not a directory");
        try { page = await portal.Post("/Account/LoginRadius", Portal.Fields(page, ("PIN", "246810"))); }
        finally { File.WriteAllText(directory, saved); }
        Assert.Equal("/Error/GenericError", page.Path);
        Assert.Equal(debugRows + 1, Convert.ToInt64(Portal.Scalar("SELECT COUNT(*) FROM DebugInfo")));
    }

    [Fact]
    public async Task DuoPushCallSmsAndPasscode()
    {
        var user = Portal.NewUser(5, enrolled: false);
        var duoName = "d" + Guid.NewGuid().ToString("N")[..8];
        Portal.DirectoryUser(user, new
        {
            Password = "Pass-1",
            Providers = new Dictionary<string, object> { ["Duo"] = new { UserName = duoName } },
            DuoDevices = new[] { new { Name = "approving-phone", Approves = true }, new { Name = "denying-phone", Approves = false } },
            DuoPasscodes = new[] { "135790" },
        });
        await Enroll(user, 5, "Duo", "DuoUserName", duoName);
        var portal = await Portal.Open();
        var page = await portal.Post("/Account/Index", ("Username", user));
        Assert.Contains("<option>approving-phone</option>", page.Body);
        Assert.Contains("<option>denying-phone</option>", page.Body);

        async Task<bool> Answer(string send, string field, string login, string device)
        {
            var sent = await portal.PostJson("/Account/" + send, Portal.Fields(page, ("DeviceName", device)));
            var reply = await portal.PostJson("/Account/" + login, Portal.Fields(page, (field, sent.GetProperty("Message").GetString())));
            return reply.GetProperty("Success").GetBoolean();
        }
        Assert.True(await Answer("SendDuoPush", "pushtxnid", "LoginDuoPush", "approving-phone"));
        Assert.False(await Answer("SendDuoPush", "pushtxnid", "LoginDuoPush", "denying-phone"));
        Assert.True(await Answer("SendDuoCall", "txnid", "LoginDuoCall", "approving-phone"));
        Assert.False(await Answer("SendDuoCall", "txnid", "LoginDuoCall", "denying-phone"));

        Assert.True((await portal.PostJson("/Account/SendDuoSMS", Portal.Fields(page, ("DeviceName", "approving-phone")))).GetProperty("Success").GetBoolean());
        var sms = File.ReadAllLines(Path.Combine(Portal.Root, ".run", "outbox.txt")).Last(l => l.Contains(duoName)).Split('\t')[3];
        Assert.False((await portal.PostJson("/Account/LoginDuoSMS", Portal.Fields(page, ("Passcode", "999999")))).GetProperty("Success").GetBoolean());
        Assert.True((await portal.PostJson("/Account/LoginDuoSMS", Portal.Fields(page, ("Passcode", sms)))).GetProperty("Success").GetBoolean());

        Assert.False((await portal.PostJson("/Account/SendPasscode", Portal.Fields(page, ("Passcode", "000000")))).GetProperty("Success").GetBoolean());
        Assert.True((await portal.PostJson("/Account/SendPasscode", Portal.Fields(page, ("Passcode", "135790")))).GetProperty("Success").GetBoolean());
        page = await portal.Get("/Account/Reset");
        Assert.Contains(System.Net.WebUtility.HtmlEncode(user), page.Body);
    }
}
