/*
 * Tests verification through back-end providers in a fixed order. Each test writes the user's row
 * unenrolled, adds the provider account to the directory JSON, then marks the row enrolled with
 * the provider column. It then opens a session through Portal.Open and posts the user name to get
 * the verification screen. Outcomes are judged by the path the response ended on, the page body,
 * the last audit activity, or the JSON Success flag the Duo endpoints return.
 */
using Xunit;

namespace PasswordReset.Tests;

/// <summary>The verification methods held by the providers behind the back-end API: enrolment, then verification.</summary>
public class ProviderTests
{
    /// <summary>A user enrolled with that method, whose provider account (name and code 246810) is in the directory, at the verification screen.</summary>
    static async Task<(string User, Portal Portal, Portal.Page Screen)> Verifying(int method, string column, string provider)
    {
        // The row starts unenrolled; Portal.Enrolled below sets Enrolled = 1 together with the
        // provider column in one update.
        var user = Portal.NewUser(method, enrolled: false);
        var name = "p" + Guid.NewGuid().ToString("N")[..8];
        // The directory keys the account by provider name; 246810 is the code the tests later post
        // as the PIN.
        Portal.DirectoryUser(user, new { Password = "Pass-1", Providers = new Dictionary<string, object> { [provider] = new { UserName = name, Code = "246810" } } });
        // The column holds the same random name as the directory account, which is what ties this
        // user to that account.
        Portal.Enrolled(user, (column, name));
        var portal = await Portal.Open();
        // Posting the user name is the identify step; its reply is the verification screen whose
        // hidden fields later posts send back.
        return (user, portal, await portal.Post("/Account/Index", ("Username", user)));
    }

    [Theory]
    [InlineData(2, "RADIUSUserName", "RADIUS", "LoginRadius")]
    [InlineData(3, "SecurIDUserID", "SecurID", "LoginSecurID")]
    [InlineData(4, "AuthAnvilUsername", "AuthAnvil", "LoginAuthAnvil")]
    [InlineData(6, "SafeNetUserName", "SafeNet", "LoginSafeNet")]
    public async Task TheCodeOfTheEnrolledProviderNameOpensReset(int method, string column, string provider, string login)
    {
        var (user, portal, page) = await Verifying(method, column, provider);
        // The screen's form action names the login endpoint of the method; for example, method 3
        // gives /Account/LoginSecurID.
        Assert.Contains($"action=\"/Account/{login}\"", page.Body);
        // Portal.Fields resends the screen's hidden fields as the screen holds them and adds the
        // PIN.
        page = await portal.Post("/Account/" + login, Portal.Fields(page, ("PIN", "246810")));
        // Page.Path is the URI of the final request after redirects, so ending on /Account/Reset
        // means the code verified.
        Assert.Equal("/Account/Reset", page.Path);
        Assert.Contains(System.Net.WebUtility.HtmlEncode(user), page.Body);
    }

    [Fact]
    public async Task AWrongCodeIsRefusedWithTheReason()
    {
        var (user, portal, page) = await Verifying(2, "RADIUSUserName", "RADIUS");
        // 000000 is not the directory's 246810, so the post stays on LoginRadius.
        page = await portal.Post("/Account/LoginRadius", Portal.Fields(page, ("PIN", "000000")));
        Assert.Equal("/Account/LoginRadius", page.Path);
        Assert.Contains("Incorrect passcode", page.Body);
        // Audit lists rows oldest first, so Last is the row this refused post wrote.
        Assert.Equal("Verification Failed", Portal.Audit(user).Last());
    }

    [Fact]
    public async Task AnotherProviderNameAndItsCodeDoNotVerifyTheUser()
    {
        var (user, portal, page) = await Verifying(2, "RADIUSUserName", "RADIUS");
        var other = "o" + Guid.NewGuid().ToString("N")[..8];
        // A second directory user with its own RADIUS name and code, used to check that a valid
        // pair for another account does not pass.
        Portal.DirectoryUser("CORP\\" + other, new { Password = "Pass-1", Providers = new Dictionary<string, object> { ["RADIUS"] = new { UserName = other, Code = "975310" } } });
        // The hidden RADIUSUserName is swapped for the other name while Username stays the first
        // user, so the refusal means the code is not checked against the posted name.
        page = await portal.Post("/Account/LoginRadius", [.. Portal.Fields(page).Where(f => f.Item1 != "RADIUSUserName"), ("RADIUSUserName", other), ("PIN", "975310")]);
        Assert.Equal("/Account/LoginRadius", page.Path);
        Assert.Equal("Verification Failed", Portal.Audit(user).Last());
    }

    [Fact]
    public async Task ABackEndThatFailsEndsOnGenericErrorWithADebugRow()
    {
        var (user, portal, page) = await Verifying(2, "RADIUSUserName", "RADIUS");
        // The file is saved, overwritten with text that is not JSON so the back-end call fails,
        // and restored in finally, because later tests read the same file.
        var directory = Path.Combine(Portal.Root, ".run", "directory.json");
        var saved = File.ReadAllText(directory);
        // Counting DebugInfo rows first lets the assertion require exactly one new row.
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
        // Each Duo device either approves or denies, and DuoPasscodes holds the passcode the back
        // end accepts.
        Portal.DirectoryUser(user, new
        {
            Password = "Pass-1",
            Providers = new Dictionary<string, object> { ["Duo"] = new { UserName = duoName } },
            DuoDevices = new[] { new { Name = "approving-phone", Approves = true }, new { Name = "denying-phone", Approves = false } },
            DuoPasscodes = new[] { "135790" },
        });
        Portal.Enrolled(user, ("DuoUserName", duoName));
        var portal = await Portal.Open();
        var page = await portal.Post("/Account/Index", ("Username", user));
        // Both directory devices are offered on the verification screen.
        Assert.Contains("<option>approving-phone</option>", page.Body);
        Assert.Contains("<option>denying-phone</option>", page.Body);

        // Sends a push or call to one device, then posts that reply's Message as the transaction
        // field of the matching login endpoint, returning the login reply's Success flag.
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
        // The SMS passcode is the fourth tab-separated field of the last outbox line naming this
        // Duo user.
        var sms = File.ReadAllLines(Path.Combine(Portal.Root, ".run", "outbox.txt")).Last(l => l.Contains(duoName)).Split('\t')[3];
        Assert.False((await portal.PostJson("/Account/LoginDuoSMS", Portal.Fields(page, ("Passcode", "999999")))).GetProperty("Success").GetBoolean());
        Assert.True((await portal.PostJson("/Account/LoginDuoSMS", Portal.Fields(page, ("Passcode", sms)))).GetProperty("Success").GetBoolean());

        // SendPasscode checks the posted passcode itself; 000000 fails, 135790 passes, and the
        // session then reaches the Reset page for this user.
        Assert.False((await portal.PostJson("/Account/SendPasscode", Portal.Fields(page, ("Passcode", "000000")))).GetProperty("Success").GetBoolean());
        Assert.True((await portal.PostJson("/Account/SendPasscode", Portal.Fields(page, ("Passcode", "135790")))).GetProperty("Success").GetBoolean());
        page = await portal.Get("/Account/Reset");
        Assert.Contains(System.Net.WebUtility.HtmlEncode(user), page.Body);
    }
}
