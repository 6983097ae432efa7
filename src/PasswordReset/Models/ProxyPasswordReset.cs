/*
 * Serves as the portal's single data layer: SQL runs through Open, Command and then Query or
 * Execute, each call opening and disposing its own connection and binding values as positional
 * parameters @p0, @p1 and so on. Secrets are stored as AES ciphertext of "SID¿value" under a key
 * hashed from SecretEncryptionKey, and the local Login methods decrypt the user's row and compare.
 * Directory and provider work goes to the APIClient as form posts; Ask turns a ReturnFlag of "F"
 * into an exception, while the JsonResponse methods hand failures back as replies. The e-mailed
 * PIN needs InitiateEmailPinCode, then LoginTempPincode in the same session.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;
using System.Linq;
using System.Net.Configuration;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using APIWrapper;
using OtpNet;
using SelfServiceModel;

namespace PasswordReset.Models
{
    /// <summary>
    /// The portal's data access: its database (connection string "PasswordReset", provider by its providerName),
    /// the secrets it keeps encrypted in the users' rows, and the back-end API that holds the directory and the
    /// MFA providers.
    /// </summary>
    public class ProxyPasswordReset
    {
        /// <summary>
        /// Built once per instance from APIBaseURL and APIKey; every back-end call of that instance
        /// goes through it.
        /// </summary>
        private readonly APIClient api = new APIClient(ConfigurationManager.AppSettings["APIBaseURL"], ConfigurationManager.AppSettings["APIKey"]);

        #region Database
        /// <summary>
        /// The providerName of the "PasswordReset" connection string must name a registered
        /// DbProviderFactory; a missing entry throws a NullReferenceException.
        /// </summary>
        private static DbConnection Open()
        {
            var setting = ConfigurationManager.ConnectionStrings["PasswordReset"];
            var connection = DbProviderFactories.GetFactory(setting.ProviderName).CreateConnection();
            connection.ConnectionString = setting.ConnectionString;
            connection.Open();
            return connection;
        }

        private static DbCommand Command(DbConnection connection, string sql, object[] values)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            for (var i = 0; i < values.Length; i++)
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = "@p" + i;
                parameter.Value = values[i] ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
            return command;
        }

        /// <summary>Runs a query and maps each row's columns onto the properties of the same name.</summary>
        private static List<T> Query<T>(string sql, params object[] values) where T : new()
        {
            var rows = new List<T>();
            using (var connection = Open())
            using (var reader = Command(connection, sql, values).ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = new T();
                    for (var c = 0; c < reader.FieldCount; c++)
                    {
                        // Columns are matched to properties by exact, case-sensitive name, and a
                        // column with no such property, such as an extra column from SELECT *, is
                        // skipped.
                        var property = typeof(T).GetProperty(reader.GetName(c));
                        // A NULL column leaves the property at its default, e.g. 0 for an unset
                        // Question1ID.
                        if (property == null || reader.IsDBNull(c)) continue;
                        // Convert.ChangeType cannot target Nullable<T>, so a bool? property is
                        // converted to bool. A value it cannot convert throws and ends the whole
                        // query.
                        var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                        property.SetValue(row, Convert.ChangeType(reader.GetValue(c), type));
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }

        /// <summary>
        /// Returns the affected row count; the update methods read 0 as "no row with that UserID".
        /// </summary>
        private static int Execute(string sql, params object[] values)
        {
            using (var connection = Open())
            {
                return Command(connection, sql, values).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// This method and the next four run the caller's SQL text as given, with no parameters.
        /// </summary>
        public List<SystemSettingsModel> GetAllSystemSettings(string sql) { return Query<SystemSettingsModel>(sql); }

        public List<ADDomainModel> GetADDomains(string sql) { return Query<ADDomainModel>(sql); }

        public List<BadPasswordModel> GetBadPasswords(string sql) { return Query<BadPasswordModel>(sql); }

        public List<QuestionModel> GetAllQuestions(string sql) { return Query<QuestionModel>(sql); }

        public void InsertRecordInDB(string sql) { Execute(sql); }

        public void InsertAuditRecord(string text, string activity, string userId)
        {
            InsertAuditRecordWithFirstAndSurname(text, activity, userId, "", "");
        }

        /// <summary>
        /// Stamps the row with the server's local time (DateTime.Now), not UTC; InsertAuditRecord
        /// passes empty names.
        /// </summary>
        public void InsertAuditRecordWithFirstAndSurname(string text, string activity, string userId, string firstName, string surname)
        {
            Execute("INSERT INTO PR_Auditing(AuditDateTime,UserID,FirstName,Surname,Activity,Description) VALUES(@p0,@p1,@p2,@p3,@p4,@p5)",
                DateTime.Now, userId, firstName, surname, activity, text);
        }

        public List<EnrollmentModel> CheckEnrollmentByUserID(string userId)
        {
            return Query<EnrollmentModel>("SELECT * FROM PR_Users WHERE UserID = @p0", userId);
        }

        public List<EnrollmentModel> CheckEnrollmentByUserPrincipalName(string name)
        {
            // Matches either the exact UPN or a UPN that begins with name plus "@". For "alice",
            // LENGTH gives 5 + 1 = 6 and LEFT takes six characters, so "alice@…" matches and
            // "alicex@…" does not. LEFT, LENGTH and CONCAT must exist in the provider's SQL
            // dialect.
            return Query<EnrollmentModel>("SELECT * FROM PR_Users WHERE UserPrincipalName = @p0 OR LEFT(UserPrincipalName, LENGTH(@p0) + 1) = CONCAT(@p0, '@')", name);
        }

        public List<EnrollmentModel> CheckEnrollmentByUserIDAndUserPrincipalName(string domainPrefix, string name)
        {
            // Values are passed as (name, domainPrefix), so @p0 is the UPN and @p1 the UserID
            // prefix; for example, prefix "CORP" keeps only UserIDs whose first four characters
            // are "CORP".
            return Query<EnrollmentModel>("SELECT * FROM PR_Users WHERE LEFT(UserID, LENGTH(@p1)) = @p1 AND (UserPrincipalName = @p0 OR LEFT(UserPrincipalName, LENGTH(@p0) + 1) = CONCAT(@p0, '@'))", name, domainPrefix);
        }

        public List<ADDomainModel> GetADDomainsByUserID(string netBIOS)
        {
            return Query<ADDomainModel>("SELECT * FROM PR_ADDomains WHERE ADDomainNetBIOS = @p0", netBIOS);
        }

        public List<EnrollmentModel> GetUserAccountInfo(string userId) { return CheckEnrollmentByUserID(userId); }

        /// <summary>The verification method of the user's verification policy, 0 when none. The name may come URL-encoded.</summary>
        public int QueryVerificationPolicyForUser(string userId)
        {
            // UrlDecode turns "+" into a space and %XX escapes into characters, so "a%5Cb" matches
            // UserID "a\b"; when several rows come back, only the first counts.
            var policies = Query<VerificationPolicy>("SELECT v.* FROM PR_VerificationPolicies v JOIN PR_Users u ON u.VerificationPolicyID = v.PolicyID WHERE u.UserID = @p0", HttpUtility.UrlDecode(userId));
            return policies.Count > 0 ? policies[0].VerificationMethod : 0;
        }

        private static VerificationPolicy PolicyForMethod(int method)
        {
            // Takes the first policy with that method, or null when there is none; policies that
            // share a method are not told apart.
            return Query<VerificationPolicy>("SELECT * FROM PR_VerificationPolicies WHERE VerificationMethod = @p0", method).FirstOrDefault();
        }

        public int QueryVerificationPolicyForTempPinLength(int method)
        {
            var policy = PolicyForMethod(method);
            return policy == null ? 0 : policy.PinCodeLength;
        }

        /// <summary>"length|minutes" of the temporary PIN of the policy with that method, "" when none.</summary>
        public string GetTempPinCodeExpiryandLength(int method)
        {
            var policy = PolicyForMethod(method);
            // For a policy with length 6 and expiry 10 this gives "6|10".
            return policy == null ? "" : policy.PinCodeLength + "|" + policy.PinCodeExpiryMinutes;
        }

        public List<PasswordPolicyModel> GetPasswordPolicyByUserID(string userId)
        {
            // Joins through the user's PasswordPolicyID; an empty list means the user or the
            // policy is missing.
            return Query<PasswordPolicyModel>("SELECT p.* FROM PR_PasswordPolicies p JOIN PR_Users u ON u.PasswordPolicyID = p.PolicyID WHERE u.UserID = @p0", userId);
        }

        /// <summary>
        /// From SELECT * Query fills only these three columns and skips the rest.
        /// </summary>
        private class VerificationPolicy
        {
            public int VerificationMethod { get; set; }
            public int PinCodeLength { get; set; }
            public int PinCodeExpiryMinutes { get; set; }
        }
        #endregion

        #region Enrollment
        /// <summary>Stores a provider user name in one of the columns RADIUSUserName, SecurIDUserID, AuthAnvilUsername, DuoUserName, SafeNetUserName.</summary>
        public bool UpdateEnrollmentStatus(string userId, string value, string column)
        {
            // A null value is stored as an empty string, not as NULL.
            return Enroll(userId, column, value ?? "");
        }

        /// <summary>Stores a value in one column of the user's row and marks the user enrolled.</summary>
        private static bool Enroll(string userId, string column, object value)
        {
            // The column name goes into the SQL text because a parameter can carry only a value.
            // Every call also sets Enrolled = 1, and the result is false when no row has that
            // UserID.
            return Execute("UPDATE PR_Users SET " + column + " = @p0, Enrolled = 1 WHERE UserID = @p1", value, userId) > 0;
        }

        public bool UpdateEnrollmentStatusOTP(ResetModel model)
        {
            // model.Username serves as the UserID and model.Password carries the OTP secret,
            // encrypted as "SID¿secret"; the step, drift, counter and digit settings are stored in
            // clear.
            return Execute("UPDATE PR_Users SET OTPSecretKey = @p0, OTPType = @p1, TOTPTimeStep = @p2, TOTPClockDrift = @p3, HOTPUserCounter = @p4, HOTPOTPDigits = @p5, Enrolled = 1 WHERE UserID = @p6",
                Encrypt(model.SID + "¿" + model.Password), model.OTPType, model.TOTPTimeStep, model.TOTPClockDrift, model.HOTPUserCounter, model.HOTPOTPDigits, model.Username) > 0;
        }

        public bool UpdateEnrollmentGoogle(string userId, string secret, string sid) { return UpdateSecret(userId, "GoogleTFSecretKey", sid, secret); }

        public bool UpdateEnrollmentStandardPIN(string userId, string pin, string sid) { return UpdateSecret(userId, "PINNumber", sid, pin); }

        /// <summary>
        /// SetUsername carries the e-mail address that InitiateEmailPinCode later sends the PIN to.
        /// </summary>
        public bool UpdateEnrollmentTempPinCode(ResetModel model) { return UpdateSecret(model.Username, "TempPinCodeEmailAddress", model.SID, model.SetUsername); }

        private bool UpdateSecret(string userId, string column, string sid, string value)
        {
            // Encrypt uses a fresh IV each time, so storing the same value twice gives different
            // bytes.
            return Enroll(userId, column, Encrypt(sid + "¿" + value));
        }

        /// <summary>Stores the three questions and their answers (URL-encoded, encrypted).</summary>
        public bool UpdateQuestionAnswers(string userId, string sid, int question1, int question2, int question3, string answer1, string answer2, string answer3)
        {
            // Each answer is encrypted on its own with the SID prefix, while the question IDs stay
            // plain so LoginQuestionAnswers can compare them directly.
            return Execute("UPDATE PR_Users SET Question1ID = @p0, Question2ID = @p1, Question3ID = @p2, Answer1 = @p3, Answer2 = @p4, Answer3 = @p5, Enrolled = 1 WHERE UserID = @p6",
                question1, question2, question3, Encrypt(sid + "¿" + answer1), Encrypt(sid + "¿" + answer2), Encrypt(sid + "¿" + answer3), userId) > 0;
        }
        #endregion

        #region Secrets held by the portal
        /// <summary>
        /// Hashing gives 32 bytes from any text, which makes an AES-256 key. Changing
        /// SecretEncryptionKey leaves every stored secret and any PIN token already issued
        /// unreadable, and a missing setting throws.
        /// </summary>
        private static byte[] Key()
        {
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(ConfigurationManager.AppSettings["SecretEncryptionKey"]));
            }
        }

        /// <summary>AES with the key from Web.config; the random IV leads the result.</summary>
        private static byte[] Encrypt(string value)
        {
            // Aes.Create defaults to CBC mode with PKCS7 padding and a random 16-byte IV.
            using (var aes = Aes.Create())
            {
                aes.Key = Key();
                var plain = Encoding.UTF8.GetBytes(value);
                using (var encryptor = aes.CreateEncryptor())
                {
                    // The IV comes first, then the ciphertext: a 20-byte plaintext pads to 32
                    // bytes, giving 48 bytes in all, the layout Decrypt expects.
                    return aes.IV.Concat(encryptor.TransformFinalBlock(plain, 0, plain.Length)).ToArray();
                }
            }
        }

        private static string Decrypt(byte[] data)
        {
            // Null or empty data gives "", so an unset column reads as an empty secret.
            if (data == null || data.Length == 0) return "";
            using (var aes = Aes.Create())
            {
                aes.Key = Key();
                // The first 16 bytes are the IV that Encrypt put there; decryption runs over the
                // rest.
                aes.IV = data.Take(16).ToArray();
                using (var decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 16, data.Length - 16));
                }
            }
        }

        private static string Decrypt(string hex)
        {
            if (string.IsNullOrEmpty(hex)) return "";
            // Reads two hex digits per byte, e.g. "0aff" gives {0x0A, 0xFF}; a trailing odd digit
            // is dropped and a non-hex pair throws FormatException.
            return Decrypt(Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray());
        }

        private static string ToHex(byte[] data)
        {
            // Writes two lower-case digits per byte, the form Decrypt(string) reads back.
            return string.Concat(data.Select(b => b.ToString("x2")));
        }

        /// <summary>The value after "SID¿" of a decrypted column.</summary>
        private static string ValueAfterSID(string decrypted)
        {
            // Keeps the piece after the first ¿: "SID¿1234" gives "1234", text without ¿ gives "",
            // and a value that itself contains ¿ is cut short at it.
            var parts = decrypted.Split('¿');
            return parts.Length > 1 ? parts[1] : "";
        }

        private static string SecretOf(byte[] column) { return ValueAfterSID(Decrypt(column)); }

        /// <summary>
        /// This one and the next two return the decrypted text whole, with the SID part included;
        /// GetGoogleSecretKeyDecrypted strips it.
        /// </summary>
        public string GetOTPSecretKeyDecrypted(string hex) { return Decrypt(hex); }

        public string GetPINNumberDecrypted(string hex) { return Decrypt(hex); }

        public string GetTempEmailAddressDecrypted(string hex) { return Decrypt(hex); }

        public string GetGoogleSecretKeyDecrypted(string hex) { return ValueAfterSID(Decrypt(hex)); }

        /// <summary>
        /// 20 random bytes in Base32, at 5 bits per character, make a 32-character key.
        /// </summary>
        public string GetSecretKey(string userId) { return Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20)); }

        public string GenerateRandomForOTP(ResetModel model) { return GetSecretKey(model.Username); }

        private static JsonResponse Result(bool success, string failure)
        {
            // ReturnFlag stays null, so a plain refusal is never taken for an API failure.
            return new JsonResponse { Success = success, Message = success ? "" : failure };
        }

        private static JsonResponse Failure(Exception ex)
        {
            // Marks the failure with "F" as APIClient does, so local errors and API errors look
            // alike to callers.
            return new JsonResponse { Success = false, ReturnFlag = "F", Message = ex.Message };
        }

        private EnrollmentModel User(string userId)
        {
            var users = CheckEnrollmentByUserID(userId);
            // Throws so that each caller's catch turns an unknown user into a Failure reply.
            if (users.Count == 0) throw new InvalidOperationException("User " + userId + " not found");
            return users[0];
        }

        public JsonResponse LoginGoogle(string userId, string code)
        {
            try
            {
                // Uses the Totp defaults of 30-second steps and 6 digits; the RFC window also
                // accepts the step before and the step after.
                var totp = new Totp(Base32Encoding.ToBytes(SecretOf(User(userId).GoogleTFSecretKey)));
                long step;
                return Result(totp.VerifyTotp(code ?? "", out step, VerificationWindow.RfcSpecifiedNetworkDelay), "Incorrect Google Authenticator code");
            }
            catch (Exception ex) { return Failure(ex); }
        }

        /// <summary>TOTP or HOTP by the user's OTP settings; a HOTP success moves the user's counter on.</summary>
        public JsonResponse LoginOtp(string userId, string code, int method)
        {
            try
            {
                var user = User(userId);
                var key = Base32Encoding.ToBytes(SecretOf(user.OTPSecretKey));
                // A stored digit count of 0 or less falls back to 6.
                var digits = user.HOTPOTPDigits > 0 ? user.HOTPOTPDigits : 6;
                if (string.Equals(user.OTPType, "HOTP", StringComparison.OrdinalIgnoreCase))
                {
                    // Checks the stored counter value alone, with no look-ahead, so a code
                    // generated ahead of that counter fails.
                    var success = new Hotp(key, hotpSize: digits).VerifyHotp(code ?? "", user.HOTPUserCounter);
                    // Moving the counter on after a success stops the same code from passing a
                    // second time.
                    if (success) Execute("UPDATE PR_Users SET HOTPUserCounter = @p0 WHERE UserID = @p1", user.HOTPUserCounter + 1, userId);
                    return Result(success, "Incorrect One-Time Password");
                }
                // A TOTPTimeStep of 0 or less falls back to 30 seconds.
                var totp = new Totp(key, step: user.TOTPTimeStep > 0 ? user.TOTPTimeStep : 30, totpSize: digits);
                long step;
                // TOTPClockDrift steps are allowed on each side: drift 1 with 30-second steps
                // accepts the previous, current and next code.
                return Result(totp.VerifyTotp(code ?? "", out step, new VerificationWindow(user.TOTPClockDrift, user.TOTPClockDrift)), "Incorrect One-Time Password");
            }
            catch (Exception ex) { return Failure(ex); }
        }

        public JsonResponse LoginPINNumber(string userId, string pin, int method)
        {
            try
            {
                // Compares the decrypted PIN with the posted one, ordinal and case-sensitive.
                return Result(SecretOf(User(userId).PINNumber) == pin, "Incorrect PIN Number");
            }
            catch (Exception ex) { return Failure(ex); }
        }

        /// <summary>The user's three questions must be the ones asked, and the answers (URL-encoded) the stored ones.</summary>
        public JsonResponse LoginQuestionAnswers(string userId, int question1, string answer1, int question2, string answer2, int question3, string answer3)
        {
            try
            {
                var user = User(userId);
                // The stored question IDs must match the ones asked, in order. Answers compare
                // case-insensitively, so a stored "Paris" accepts "paris", but their URL-encoded
                // forms must agree, and "+" and "%20" differ.
                var success = user.Question1ID == question1 && user.Question2ID == question2 && user.Question3ID == question3
                    && string.Equals(SecretOf(user.Answer1), answer1, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(SecretOf(user.Answer2), answer2, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(SecretOf(user.Answer3), answer3, StringComparison.OrdinalIgnoreCase);
                return Result(success, "One or more answers are incorrect");
            }
            catch (Exception ex) { return Failure(ex); }
        }

        /// <summary>
        /// Mails a random PIN of the policy's length to the user's address. The reply's Message is a token holding the
        /// PIN, its expiry and the user, encrypted; it is kept in Session["TemporaryPinCode"] too.
        /// </summary>
        public JsonResponse InitiateEmailPinCode(string userId, int method)
        {
            try
            {
                // An unknown method gives a null policy, and the NullReferenceException that
                // follows comes back as a Failure.
                var policy = PolicyForMethod(method);
                var address = SecretOf(User(userId).TempPinCodeEmailAddress);
                var pin = "";
                using (var random = RandomNumberGenerator.Create())
                {
                    var bytes = new byte[policy.PinCodeLength];
                    random.GetBytes(bytes);
                    // Each random byte becomes one digit, its value mod 10: byte 0x2F (47) gives
                    // "7". PinCodeLength bytes give that many digits.
                    pin = string.Concat(bytes.Select(b => (b % 10).ToString()));
                }
                // The token joins PIN, UTC expiry in ticks and user with ¿, then encrypts and
                // hex-encodes them; a 10-minute expiry adds 6,000,000,000 ticks.
                var token = ToHex(Encrypt(pin + "¿" + DateTime.UtcNow.AddMinutes(policy.PinCodeExpiryMinutes).Ticks + "¿" + userId));
                // Mono's SmtpClient takes only the host from <mailSettings>, so the delivery settings are handed on here.
                var mail = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");
                // The mail is sent before the session is written, so a failed send leaves any
                // earlier token in place.
                using (var message = new MailMessage(mail.From, address))
                using (var smtp = new SmtpClient { DeliveryMethod = mail.DeliveryMethod, PickupDirectoryLocation = mail.SpecifiedPickupDirectory.PickupDirectoryLocation })
                {
                    message.Subject = "Password Reset Portal - Temporary PIN Code";
                    message.Body = "Your temporary PIN Code is " + pin + ". It expires in " + policy.PinCodeExpiryMinutes + " minutes.";
                    smtp.Send(message);
                }
                // Needs an HTTP request with session state; LoginTempPincode reads this value
                // back.
                HttpContext.Current.Session["TemporaryPinCode"] = token;
                return new JsonResponse { Success = true, Message = token };
            }
            catch (Exception ex) { return Failure(ex); }
        }

        public JsonResponse LoginTempPincode(string userId, string pin, string setPin)
        {
            try
            {
                var token = HttpContext.Current.Session["TemporaryPinCode"] as string;
                // The posted copy must equal the session's token, which turns away a token from
                // another session or an older send; a missing token reads as expired.
                if (string.IsNullOrEmpty(token) || token != setPin) return Result(false, "The PIN Code has expired, please send a new one");
                var parts = Decrypt(token).Split('¿');
                // Expiry is compared in UTC ticks, the same clock InitiateEmailPinCode used.
                if (DateTime.UtcNow.Ticks > Convert.ToInt64(parts[1])) return Result(false, "The PIN Code has expired, please send a new one");
                // Both the PIN and the user must match what the token holds.
                return Result(parts[0] == pin && parts[2] == userId, "Incorrect PIN Code");
            }
            catch (Exception ex) { return Failure(ex); }
        }
        #endregion

        #region Back-end API
        /// <summary>
        /// Null becomes "" and a space becomes "+" in the form body.
        /// </summary>
        private static string Encode(object value) { return HttpUtility.UrlEncode(Convert.ToString(value)); }

        /// <summary>A yes-or-no question to the API; a failure to reach it is thrown.</summary>
        private bool Ask(string action, string form)
        {
            // A ReturnFlag of "F" means the API could not be reached or failed; throwing keeps
            // that apart from a plain "no".
            var reply = api.Post(action, form);
            if (reply.ReturnFlag == "F") throw new InvalidOperationException(reply.Message);
            return reply.Success;
        }

        public bool CheckLicense(int licenses) { return Ask("CheckLicense", "Licenses=" + licenses); }

        public bool RegistrationKeyNoLicenses(int licenses) { return Ask("RegistrationKeyNoLicenses", "Licenses=" + licenses); }

        /// <summary>The user name and password arrive URL-encoded.</summary>
        public bool IsAuthenticated(string userName, string password, string domainController)
        {
            // UserName and Password go into the form as received, already encoded; only the domain
            // controller is encoded here.
            return Ask("IsAuthenticated", "UserName=" + userName + "&Password=" + password + "&DomainController=" + Encode(domainController));
        }

        public bool IsAccountLocked(string userName) { return Ask("IsAccountLocked", "UserName=" + Encode(userName)); }

        public bool UnlockUserAccount(string userName) { return Ask("UnlockUserAccount", "UserName=" + Encode(userName)); }

        /// <summary>Sets the user's new password; both arrive URL-encoded. Message says why when refused.</summary>
        public JsonResponse CheckPassword(string password, string userName)
        {
            // The values are sent as given, and the whole reply comes back, "F" failures included,
            // so the caller can show Message.
            return api.Post("ResetPassword", "UserName=" + userName + "&Password=" + password);
        }

        private JsonResponse VerifyCode(string provider, string providerUserName, string code, int method)
        {
            // Provider and method go in unencoded, since they are a fixed name and an integer; the
            // user name and the code are encoded.
            return api.Post("Verify", "Provider=" + provider + "&UserName=" + Encode(providerUserName) + "&Code=" + Encode(code) + "&VerificationMethod=" + method);
        }

        public JsonResponse LoginRadius(string userName, string code, int method) { return VerifyCode("RADIUS", userName, code, method); }

        public JsonResponse LoginSecurID(string userName, string code, int method) { return VerifyCode("SecurID", userName, code, method); }

        public JsonResponse LoginSafeNet(string userName, string code, int method) { return VerifyCode("SafeNet", userName, code, method); }

        public JsonResponse AuthAnvil(string userName, string code, int method) { return VerifyCode("AuthAnvil", userName, code, method); }

        /// <summary>Calls a Duo action for the user's enrolled Duo user name.</summary>
        private JsonResponse Duo(string action, string userId, string name, string value)
        {
            try
            {
                // An unknown user throws inside User and comes back as a Failure reply, just like
                // an API failure.
                return api.Post(action, "UserName=" + Encode(User(userId).DuoUserName) + "&" + name + "=" + Encode(value));
            }
            catch (Exception ex) { return Failure(ex); }
        }

        /// <summary>The names of the user's Duo devices; a failure is thrown.</summary>
        public List<string> GetDuoPushDevices(string userId)
        {
            // Sends an empty Device value. The reply's Message holds the names joined by '|':
            // "phone1|tablet" gives two entries, and an empty Message gives none.
            var reply = Duo("DuoDevices", userId, "Device", "");
            if (reply.ReturnFlag == "F") throw new InvalidOperationException(reply.Message);
            return (reply.Message ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        public JsonResponse SendDuoPush(string userId, string device) { return Duo("DuoPush", userId, "Device", device); }

        public JsonResponse SendDuoCall(string userId, string device) { return Duo("DuoCall", userId, "Device", device); }

        public JsonResponse SendDuoSMS(string userId, string device) { return Duo("DuoSMS", userId, "Device", device); }

        /// <summary>
        /// Both ask DuoStatus about the transaction ID returned by the earlier push or call.
        /// </summary>
        public JsonResponse LoginDuoPush(int factor, string transactionId, string userId) { return Duo("DuoStatus", userId, "TransactionID", transactionId); }

        public JsonResponse LoginDuoCall(int factor, string transactionId, string userId) { return Duo("DuoStatus", userId, "TransactionID", transactionId); }

        /// <summary>
        /// The SMS passcode and a device passcode go to different API actions.
        /// </summary>
        public JsonResponse LoginDuoSMS(string userId, string passcode) { return Duo("DuoSMSPasscode", userId, "Passcode", passcode); }

        public JsonResponse DuoSendPasscode(string userId, string passcode) { return Duo("DuoPasscode", userId, "Passcode", passcode); }
        #endregion
    }
}
