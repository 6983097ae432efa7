/*
 * Tests the Reset screen and its two actions, unlocking and setting a new password. DirectoryUser
 * writes an enrolled RADIUS user whose directory entry has the password Old-Pass1 and a lock flag.
 * Verified identifies and passes the RADIUS code in one session, and the reset or unlock posts
 * then run in that session. Results are read back from the directory JSON's Password and Locked
 * values and from the audit rows. OpenWith switches a PR_SystemSettings column on only while a
 * session opens, so just that session sees it.
 */
using Xunit;

namespace PasswordReset.Tests;

/// <summary>The Reset screen: unlocking the account and resetting its password in the directory.</summary>
public class ResetTests
{
    /// <summary>A user enrolled with RADIUS (the user's own name, code 246810), in the directory with that password.</summary>
    static string DirectoryUser(bool locked = false, int passwordPolicy = 1)
    {
        // NewUser always writes policy 1, so the next statement replaces it with the requested
        // policy.
        var user = Portal.NewUser(2);
        Portal.Execute("UPDATE PR_Users SET PasswordPolicyID = @p0 WHERE UserID = @p1", passwordPolicy, user);
        // The RADIUS name is the user id itself, matching the provider account in the directory
        // entry below.
        Portal.Enrolled(user, ("RADIUSUserName", user));
        // Providers is an anonymous object here; it serializes to the same JSON shape as a
        // dictionary keyed by RADIUS.
        Portal.DirectoryUser(user, new { Password = "Old-Pass1", Locked = locked, Providers = new { RADIUS = new { UserName = user, Code = "246810" } } });
        return user;
    }

    /// <summary>The session, opened if none is given, once the user has identified and verified with the RADIUS code.</summary>
    static async Task<Portal> Verified(string user, Portal portal = null)
    {
        // Passing a portal lets a caller open the session with a setting on first, as OpenWith
        // does.
        portal ??= await Portal.Open();
        var screen = await portal.Post("/Account/Index", ("Username", user));
        // Asserting the Reset path here makes a failed verification fail the calling test at once.
        Assert.Equal("/Account/Reset", (await portal.Post("/Account/LoginRadius", Portal.Fields(screen, ("PIN", "246810")))).Path);
        return portal;
    }

    /// <summary>
    /// Posts the reset fields directly, without reading a screen, so only the session decides
    /// whether the reset is allowed.
    /// </summary>
    static async Task<Portal.Page> ResetPassword(Portal portal, string user, string password) =>
        await portal.Post("/Account/ResetPassword", ("Username", user), ("FirstName", "Test"), ("Surname", "User"), ("Password", password));

    [Fact]
    public async Task TheResetPageShowsThePasswordPolicyAndTheLock()
    {
        var user = DirectoryUser(locked: true);
        // A new Portal that was never opened or verified can still view the page through the query
        // string; policy 1's rule text and the lock notice both show.
        var page = await new Portal().Get("/Account/Reset?Username=" + Uri.EscapeDataString(user));
        Assert.Contains("At least 8 characters", page.Body);
        Assert.Contains("Your account is locked", page.Body);
    }

    [Fact]
    public async Task ResetAccountUnlocksTheAccount()
    {
        var user = DirectoryUser(locked: true);
        // The unlock reply is JSON, and the directory's Locked flag and an audit row both confirm
        // the unlock.
        var reply = await (await Verified(user)).PostJson("/Account/ResetAccount", ("Username", user), ("FirstName", "Test"), ("Surname", "User"));
        Assert.True(reply.GetProperty("Success").GetBoolean());
        Assert.False(Portal.DirectoryEntry(user)["Locked"].GetValue<bool>());
        Assert.Contains("Account Unlocked - Password Reset Portal", Portal.Audit(user));
    }

    [Fact]
    public async Task ResetPasswordChangesThePasswordAndUnlocks()
    {
        var user = DirectoryUser(locked: true);
        // The '<' checks that the password reaches the directory exactly as posted.
        var page = await ResetPassword(await Verified(user), user, "New<Pass1");
        Assert.Contains("\"Success\":true", page.Body);
        Assert.Equal("New<Pass1", Portal.DirectoryEntry(user)["Password"].GetValue<string>());
        Assert.False(Portal.DirectoryEntry(user)["Locked"].GetValue<bool>());
        // Resetting a locked account writes two audit rows, the unlock first and then the reset.
        Assert.Equal(["Account Unlocked - Password Reset Portal", "Password Reset Successful - Password Reset Portal"], Portal.Audit(user).TakeLast(2));
    }

    [Fact]
    public async Task UnlockAndResetTakeTheUsersOwnVerificationInTheSession()
    {
        var user = DirectoryUser(locked: true);
        var other = DirectoryUser();
        var portal = await Verified(other);
        // Reset and unlock on the locked user are refused both from a session that never verified
        // and from one verified as another user.
        Assert.Contains("Access Denied", (await ResetPassword(new Portal(), user, "New-Pass1")).Body);
        Assert.Contains("Access Denied", (await ResetPassword(portal, user, "New-Pass1")).Body);
        Assert.Contains("Access Denied", (await portal.Post("/Account/ResetAccount", ("Username", user), ("FirstName", "Test"), ("Surname", "User"))).Body);
        // The directory entry stays as DirectoryUser wrote it after all three refusals.
        Assert.Equal("Old-Pass1", Portal.DirectoryEntry(user)["Password"].GetValue<string>());
        Assert.True(Portal.DirectoryEntry(user)["Locked"].GetValue<bool>());
    }

    [Fact]
    public async Task ABadPasswordIsRefusedWhateverItsCase()
    {
        var user = DirectoryUser();
        var bad = "Bad" + Guid.NewGuid().ToString("N")[..8];
        // The bad word is stored as generated; posting it upper-cased shows the list is compared
        // without regard to case.
        Portal.Execute("INSERT INTO PR_BadPasswords (BadPassword) VALUES (@p0)", bad);
        var page = await ResetPassword(await Verified(user), user, bad.ToUpper());
        Assert.Contains("Bad Password detected", page.Body);
        Assert.Equal("Old-Pass1", Portal.DirectoryEntry(user)["Password"].GetValue<string>());
    }

    /// <summary>Opens a session while a setting is on; the session keeps it.</summary>
    static async Task<Portal> OpenWith(string setting)
    {
        // The setting name is concatenated into the SQL, so callers pass a column name. It is on
        // only while Open runs and reset to 0 in finally, so later sessions and tests see it off.
        Portal.Execute("UPDATE PR_SystemSettings SET " + setting + " = 1");
        try { return await Portal.Open(); }
        finally { Portal.Execute("UPDATE PR_SystemSettings SET " + setting + " = 0"); }
    }

    [Fact]
    public async Task WithRegExMatchingAPasswordContainingABadWordIsRefused()
    {
        var user = DirectoryUser();
        var bad = "word" + Guid.NewGuid().ToString("N")[..8];
        Portal.Execute("INSERT INTO PR_BadPasswords (BadPassword) VALUES (@p0)", bad);
        // Without the setting, a password that only contains the bad word is accepted; with it,
        // one is refused. The prefixes differ so that the second password is not the current
        // password set by the first reset.
        Assert.Contains("\"Success\":true", (await ResetPassword(await Verified(user), user, "X1" + bad + "!")).Body);
        Assert.Contains("Bad Password detected", (await ResetPassword(await Verified(user, await OpenWith("UseRegExMatchingBadPasswords")), user, "Y2" + bad + "!")).Body);
    }

    [Fact]
    public async Task WithPwnedCheckTheBadPasswordListIsNotConsulted()
    {
        var user = DirectoryUser();
        var bad = "Bad" + Guid.NewGuid().ToString("N")[..8];
        Portal.Execute("INSERT INTO PR_BadPasswords (BadPassword) VALUES (@p0)", bad);
        // With PwnedCheck on, even the exact listed bad word is accepted as a password.
        Assert.Contains("\"Success\":true", (await ResetPassword(await Verified(user, await OpenWith("PwnedCheck")), user, bad)).Body);
    }

    [Fact]
    public async Task ARefusedResetShowsThePolicyMessageOrElseTheDirectoryReason()
    {
        var user = DirectoryUser();
        // Reusing Old-Pass1 is refused, and under policy 1 the page shows the directory's reason.
        Assert.Contains("must differ from the current password", (await ResetPassword(await Verified(user), user, "Old-Pass1")).Body);
        // INSERT IGNORE keeps a policy 2 row that is already there; a user under policy 2 gets its
        // FailedResetMessage instead of the directory's reason.
        Portal.Execute("INSERT IGNORE INTO PR_PasswordPolicies (PolicyID, FailedResetMessage) VALUES (2, 'Your new password does not meet the policy')");
        user = DirectoryUser(passwordPolicy: 2);
        Assert.Contains("Your new password does not meet the policy", (await ResetPassword(await Verified(user), user, "Old-Pass1")).Body);
    }

    [Fact]
    public async Task VerifyPostIsAuditedAndShowsTheResetPage()
    {
        var user = DirectoryUser();
        // A new session that has not verified posts VerifyPost, and gets the reset page and a
        // Verification Successful audit row.
        var page = await new Portal().Post("/Account/VerifyPost", ("Username", user), ("FirstName", "Test"), ("Surname", "User"));
        Assert.Contains("Reset your password", page.Body);
        Assert.Contains("Verification Successful", Portal.Audit(user));
    }
}
