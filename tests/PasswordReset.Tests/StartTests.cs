/*
 * These tests drive the password-reset portal through the Portal helper, which sends GET or POST
 * requests and returns the final path, status code and body. Several tests first seed data with
 * Portal.NewUser, Portal.Domain or Portal.Execute, then check the database and the audit entries
 * through Portal.Scalar and Portal.Audit. Usernames take a GUID-derived suffix, so audit and
 * attempt counts start from a user no earlier run has touched.
 */
using System.Net;
using Xunit;

namespace PasswordReset.Tests;

/// <summary>Opening the portal, identifying, enrolment sign-in, the error pages and the global filters.</summary>
public class StartTests
{
    [Fact]
    public async Task OpeningThePortalEndsOnServiceUnavailableSinceTheLicenceIsRefused()
    {
        // The request is for /Account/Index but the final path is the error page, so the request
        // is passed on there instead of being answered in place.
        var page = await new Portal().Get("/Account/Index");
        Assert.Equal("/Error/ServiceUnavailable", page.Path);
        Assert.Contains("Service Unavailable", page.Body);
    }

    [Fact]
    public async Task EachErrorPageOpens()
    {
        var portal = new Portal();
        // The loop covers eight error pages, and every one must answer 200 with a heading.
        foreach (var name in new[] { "ServiceUnavailable", "LicensingNotification", "BuildMismatch", "SessionLockedOut", "EnrollmentError", "VerificationPolicyError", "GenericError", "GenericResetError" })
        {
            var page = await portal.Get("/Error/" + name);
            Assert.Equal(HttpStatusCode.OK, page.Status);
            Assert.Contains("<h2>", page.Body);
        }
    }

    [Fact]
    public async Task AnEmptyUsernameIsAskedFor()
    {
        var page = await (await Portal.Open()).Post("/Account/Index", ("Username", ""));
        Assert.Contains("Please enter Username", page.Body);
    }

    [Fact]
    public async Task AnUnknownUserIsAuditedAndTheSessionLocksOutPastBruteForceAttempts()
    {
        var portal = await Portal.Open();
        // The "N" format gives 32 hex digits with no hyphens, and [..8] keeps the first eight, for
        // example CORP\nobody3f9a1c0d.
        var user = "CORP\\nobody" + Guid.NewGuid().ToString("N")[..8];
        var page = await portal.Post("/Account/Index", ("Username", user));
        Assert.Contains("Username not found", page.Body);
        // The audit holds exactly one entry because this user is new.
        Assert.Equal(["Identification Failed"], Portal.Audit(user));
        // Attempts 2 to 5 add four more failures, five in all, and each still reports "Username
        // not found".
        for (var attempt = 2; attempt <= 5; attempt++)
        {
            await portal.Get("/Account/Index");
            await portal.Get("/Enroll/Index");
            Assert.Contains("Username not found", (await portal.Post("/Account/Index", ("Username", user))).Body);
        }
        // The sixth post for the same session goes to the lockout page instead of another lookup.
        Assert.Equal("/Error/SessionLockedOut", (await portal.Post("/Account/Index", ("Username", user))).Path);
    }

    [Fact]
    public async Task AUserWhoIsNotEnrolledEndsOnEnrollmentError()
    {
        var user = Portal.NewUser(2, enrolled: false);
        var page = await (await Portal.Open()).Post("/Account/Index", ("Username", user));
        Assert.Equal("/Error/EnrollmentError", page.Path);
        Assert.Contains("Enrollment Error", Portal.Audit(user));
    }

    [Fact]
    public async Task AUserWithoutAVerificationPolicyEndsOnVerificationPolicyError()
    {
        var user = Portal.NewUser(0);
        var page = await (await Portal.Open()).Post("/Account/Index", ("Username", user));
        Assert.Equal("/Error/VerificationPolicyError", page.Path);
    }

    [Fact]
    public async Task ABareNameEnrolledInTwoDomainsIsADuplicate()
    {
        var name = "dup" + Guid.NewGuid().ToString("N")[..8];
        Portal.NewUser(2, domain: "CORP", name: name);
        Portal.NewUser(2, domain: "LAB", name: name);
        // The bare name has no domain prefix, so it matches both the CORP and the LAB account.
        var page = await (await Portal.Open()).Post("/Account/Index", ("Username", name));
        Assert.Contains("Duplicate user", page.Body);
    }

    [Fact]
    public async Task EnrollmentSignInShowsTheDomainsAndIsRefusedWithoutLicence()
    {
        Portal.Domain("CORP");
        var portal = new Portal();
        var page = await portal.Get("/Enroll/Index");
        Assert.Contains("<option value=\"CORP\"", page.Body);
        // Even with a listed domain and credentials, the post is refused.
        page = await portal.Post("/Enroll/Index", ("Username", "someone"), ("Password", "secret"), ("DomainName", "CORP"));
        Assert.Contains("Enrollment is not available", page.Body);
    }

    [Fact]
    public async Task EnrolmentScreensAndSavesWithoutTheDirectorySignInAreRefused()
    {
        var user = Portal.NewUser(9, enrolled: false);
        var portal = new Portal();
        // The PIN is stored encrypted, and the screen is then checked to make sure it does not
        // show 8642 in clear.
        Portal.Execute("UPDATE PR_Users SET PINNumber = @p0 WHERE UserID = @p1", Portal.Encrypted("8642"), user);
        var screen = await portal.Get("/Enroll/RedirectByVerificationMethod?verificationMethod=9&Username=" + Uri.EscapeDataString(user));
        Assert.Equal("/Enroll", screen.Path);
        Assert.DoesNotContain("8642", screen.Body);
        // All ten save endpoints get the same field set, and each must answer with r equal to
        // "Err".
        foreach (var save in new[] { "RadiusPost", "SecurIDPost", "AuthAnvilPost", "DuoPost", "SafeNetPost", "StandardPost", "GooglePost", "OtpPost", "TempPinCodePost", "QuestionAnswersPost" })
        {
            var reply = await portal.PostJson("/Enroll/" + save, ("Username", user), ("SID", "S-1-5-21-1"), ("SetUsername", "someone"), ("Password", "1234"),
                ("Question1ID", 1), ("Question2ID", 2), ("Question3ID", 3), ("Answer1", "a"), ("Answer2", "b"), ("Answer3", "c"));
            Assert.Equal("Err", reply.GetProperty("r").GetString());
        }
        // The refusals leave no trace: Enrolled stays 0 and the user has no audit entries.
        Assert.Equal(0, Convert.ToInt32(Portal.Scalar("SELECT Enrolled FROM PR_Users WHERE UserID = @p0", user)));
        Assert.Empty(Portal.Audit(user));
    }

    [Fact]
    public async Task PostedMarkupIsTakenAsItIs()
    {
        // The username with markup is looked up like any other and gets the usual not-found
        // answer, with no error status.
        var page = await (await Portal.Open()).Post("/Account/Index", ("Username", "CORP\\<b>nobody</b>"));
        Assert.Equal(HttpStatusCode.OK, page.Status);
        Assert.Contains("Username not found", page.Body);
    }

    [Fact]
    public async Task AnActionThatThrowsRendersTheSharedErrorView()
    {
        var page = await (await Portal.Open()).Post("/Account/LoginRadius");
        // The path stays on the action, so the shared error view is rendered in place, not reached
        // by a redirect.
        Assert.Equal("/Account/LoginRadius", page.Path);
        Assert.Contains("Sorry, an unexpected error occurred", page.Body);
    }
}
