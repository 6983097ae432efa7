/*
 * Tests the verification methods whose secret the portal stores encrypted. A secret is taken from
 * an enrolment endpoint or fixed by the test. It is written into the user's columns with
 * Portal.Encrypted, and then Identify opens a session and posts the user name. Verify and the JSON
 * posts send a code along with the screen's hidden fields. Codes are computed from the same secret
 * with OtpNet, read from mail dropped in the pickup folder, or taken from the stored values.
 */
using System.Text.RegularExpressions;
using OtpNet;
using Xunit;

namespace PasswordReset.Tests;

/// <summary>The verification methods whose secret the portal keeps, encrypted: enrolment, then verification.</summary>
public class SecretTests
{
    /// <summary>
    /// Any new session can ask for a secret; the reply's r property holds it in the Base32 form
    /// that the Totp and Hotp calls decode.
    /// </summary>
    static async Task<string> NewSecret(string action) =>
        (await new Portal().PostJson("/Enroll/" + action, ("username", "x"))).GetProperty("r").GetString();

    static async Task<(Portal Portal, Portal.Page Screen)> Identify(string user)
    {
        var portal = await Portal.Open();
        return (portal, await portal.Post("/Account/Index", ("Username", user)));
    }

    static async Task<Portal.Page> Verify(Portal portal, Portal.Page screen, string action, string code) =>
        await portal.Post("/Account/" + action, Portal.Fields(screen, ("PIN", code)));

    [Fact]
    public async Task GoogleAuthenticatorEnrolThenVerify()
    {
        var user = Portal.NewUser(8, enrolled: false);
        var secret = await NewSecret("GenerateRandom");
        Portal.Enrolled(user, ("GoogleTFSecretKey", Portal.Encrypted(secret)));

        var (portal, screen) = await Identify(user);
        var code = new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp();
        // Adding 500000 modulo 1000000 always gives a different six-digit code; 123456 becomes
        // 623456, and 654321 becomes 154321.
        var page = await Verify(portal, screen, "LoginGoogle", ((int.Parse(code) + 500000) % 1000000).ToString("D6"));
        Assert.Contains("Incorrect Google Authenticator code", page.Body);
        Assert.Equal("Verification Failed", Portal.Audit(user).Last());
        // The same session then verifies with the correct code, so one refused code does not end
        // it.
        Assert.Equal("/Account/Reset", (await Verify(portal, screen, "LoginGoogle", code)).Path);
    }

    /// <summary>
    /// Every OTP row gets a 30-second step and a drift of 1; the counter and digit count vary, and
    /// the TOTP test writes 0 and 6.
    /// </summary>
    static (string, object)[] OtpSettings(string secret, string type, int counter, int digits) =>
        [("OTPSecretKey", Portal.Encrypted(secret)), ("OTPType", type), ("TOTPTimeStep", 30), ("TOTPClockDrift", 1), ("HOTPUserCounter", counter), ("HOTPOTPDigits", digits)];

    [Fact]
    public async Task TotpEnrolThenVerify()
    {
        var user = Portal.NewUser(1, enrolled: false);
        var secret = await NewSecret("GenerateRandomForOTP");
        Portal.Enrolled(user, OtpSettings(secret, "TOTP", 0, 6));
        var (portal, screen) = await Identify(user);
        Assert.Equal("/Account/Reset", (await Verify(portal, screen, "LoginOtp", new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp())).Path);
    }

    [Fact]
    public async Task HotpCodeForTheCounterPassesOnceAndTheCounterMovesOn()
    {
        var user = Portal.NewUser(1, enrolled: false);
        var secret = await NewSecret("GenerateRandomForOTP");
        Portal.Enrolled(user, OtpSettings(secret, "HOTP", 5, 8));
        // The code for counter 5 with 8 digits, matching the row written above.
        var code = new Hotp(Base32Encoding.ToBytes(secret), hotpSize: 8).ComputeHOTP(5);
        var (portal, screen) = await Identify(user);
        Assert.Equal("/Account/Reset", (await Verify(portal, screen, "LoginOtp", code)).Path);
        // The same code is refused the second time because the stored counter moved from 5 to 6
        // after the first success.
        Assert.Contains("Incorrect One-Time Password", (await Verify(portal, screen, "LoginOtp", code)).Body);
        Assert.Equal(6L, Convert.ToInt64(Portal.Scalar("SELECT HOTPUserCounter FROM PR_Users WHERE UserID = @p0", user)));
    }

    [Fact]
    public async Task PinNumberEnrolThenVerify()
    {
        var user = Portal.NewUser(9, enrolled: false);
        // The PIN is stored encrypted like the other secrets; 1234 is refused and 4321 then
        // verifies in the same session.
        Portal.Enrolled(user, ("PINNumber", Portal.Encrypted("4321")));
        var (portal, screen) = await Identify(user);
        Assert.Contains("Incorrect PIN Number", (await Verify(portal, screen, "LoginPINNumberPost", "1234")).Body);
        Assert.Equal("/Account/Reset", (await Verify(portal, screen, "LoginPINNumberPost", "4321")).Path);
    }

    static async Task<(Portal Portal, Portal.Page Screen)> QuestionsUser()
    {
        var user = Portal.NewUser(10, enrolled: false);
        // Question ids 2, 3 and 1 set the display order checked below. Answer1 is stored
        // URL-encoded, while the posts send it plain as 'Paris & Co'.
        Portal.Enrolled(user, ("Question1ID", 2), ("Question2ID", 3), ("Question3ID", 1),
            ("Answer1", Portal.Encrypted(System.Net.WebUtility.UrlEncode("Paris & Co"))), ("Answer2", Portal.Encrypted("Volvo")), ("Answer3", Portal.Encrypted("Rex")));
        return await Identify(user);
    }

    /// <summary>
    /// Answers one and two are always correct, so the third alone decides the outcome.
    /// </summary>
    static async Task<System.Text.Json.JsonElement> Answer(Portal portal, Portal.Page screen, string third) =>
        await portal.PostJson("/Account/LoginQuestionAnswers", Portal.Fields(screen, ("Answer1", "Paris & Co"), ("Answer2", "Volvo"), ("Answer3", third)));

    [Fact]
    public async Task SecurityQuestionsEnrolThenVerify()
    {
        var (portal, screen) = await QuestionsUser();
        // (.|\n)* lets the match span lines while still requiring the three questions in the
        // stored order.
        Assert.Matches("In which city were you born\\?(.|\\n)*make of your first car\\?(.|\\n)*name of your first pet\\?", screen.Body);
        var reply = await Answer(portal, screen, "Felix");
        Assert.False(reply.GetProperty("Success").GetBoolean());
        Assert.Contains("incorrect", reply.GetProperty("Message").GetString());
        Assert.True((await Answer(portal, screen, "Rex")).GetProperty("Success").GetBoolean());
        // The Reset page's heading after the correct answers shows that the session is verified.
        Assert.Equal("Reset your password", Regex.Match((await portal.Get("/Account/Reset")).Body, "<h2>(.*)</h2>").Groups[1].Value);
    }

    [Fact]
    public async Task WrongAnswersPastBruteForceAttemptsLockTheSession()
    {
        var (portal, screen) = await QuestionsUser();
        // Five wrong submissions each get the plain refusal, and the sixth gets Lock.
        for (var attempt = 1; attempt <= 5; attempt++)
            Assert.Equal("One or more answers are incorrect", (await Answer(portal, screen, "Felix")).GetProperty("Message").GetString());
        Assert.Equal("Lock", (await Answer(portal, screen, "Felix")).GetProperty("Message").GetString());
    }

    /// <summary>Sends a temporary PIN from the verification screen and reads it from the mail to the enrolled address.</summary>
    static async Task<(string Token, string Pin)> SendPin(Portal portal, Portal.Page screen, string address)
    {
        // The reply's Message is the token that LoginTempPincode expects as setPin.
        var sent = await portal.PostJson("/Account/InitiateEmailPinCode", Portal.Fields(screen));
        Assert.True(sent.GetProperty("Success").GetBoolean());
        // The mails are sorted by write time and the last one naming this address is taken, so
        // mail from other users is skipped.
        var mail = new DirectoryInfo(Portal.MailFolder).GetFiles("*.eml").OrderBy(f => f.LastWriteTimeUtc)
            .Select(f => File.ReadAllText(f.FullName)).Last(text => text.Contains(address));
        return (sent.GetProperty("Message").GetString(), Regex.Match(mail, "PIN Code is (\\d+)").Groups[1].Value);
    }

    static async Task<bool> LoginPin(Portal portal, Portal.Page screen, string token, string pin) =>
        (await portal.PostJson("/Account/LoginTempPincode", Portal.Fields(screen, ("setPin", token), ("PinNumber", pin)))).GetProperty("Success").GetBoolean();

    static async Task<(Portal Portal, Portal.Page Screen, string Address)> TempPinUser()
    {
        var user = Portal.NewUser(7, enrolled: false);
        // A distinct address per user lets SendPin find this user's mail.
        var address = user.Split('\\')[1] + "@mail.example";
        Portal.Enrolled(user, ("TempPinCodeEmailAddress", Portal.Encrypted(address)));
        var (portal, screen) = await Identify(user);
        // The verification screen shows the enrolled address once it has been decrypted.
        Assert.Contains(address, screen.Body);
        return (portal, screen, address);
    }

    [Fact]
    public async Task EmailedTemporaryPinEnrolThenVerify()
    {
        var (portal, screen, address) = await TempPinUser();
        var (token, pin) = await SendPin(portal, screen, address);
        Assert.Equal(6, pin.Length);
        // The wrong PIN is 000000 unless that is the real PIN, in which case it is 111111, so it
        // always differs.
        Assert.False(await LoginPin(portal, screen, token, pin == "000000" ? "111111" : "000000"));
        Assert.True(await LoginPin(portal, screen, token, pin));
    }

    [Fact]
    public async Task AClearedTemporaryPinNoLongerVerifies()
    {
        var (portal, screen, address) = await TempPinUser();
        var (token, pin) = await SendPin(portal, screen, address);
        // After clearing, even the token and PIN just sent are refused.
        await portal.Post("/Account/ClearTempPinCode");
        Assert.False(await LoginPin(portal, screen, token, pin));
    }

    [Fact]
    public async Task APinSentToOneUserDoesNotVerifyAnother()
    {
        var (portal, screen, address) = await TempPinUser();
        var other = Portal.NewUser(7);
        var (token, pin) = await SendPin(portal, screen, address);
        // The first user's token and PIN are posted with Username swapped to another temp-PIN
        // user, and the refusal shows the PIN verifies only the user it was sent to.
        var reply = await portal.PostJson("/Account/LoginTempPincode", [.. Portal.Fields(screen).Where(f => f.Item1 != "Username"), ("Username", other), ("setPin", token), ("PinNumber", pin)]);
        Assert.False(reply.GetProperty("Success").GetBoolean());
    }
}
