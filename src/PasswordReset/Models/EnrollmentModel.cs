/*
 * Query fills this by matching column names to property names, so a NULL column keeps the
 * property's default (null, 0 or false) for a method the user never enrolled in.
 */
namespace PasswordReset.Models
{
    /// <summary>
    /// A user of the portal: a row of PR_Users. The secret columns hold "SID¿value", encrypted.
    /// </summary>
    public class EnrollmentModel
    {
        public string UserID { get; set; }
        public string UserPrincipalName { get; set; }
        public string FirstName { get; set; }
        public string Surname { get; set; }
        public bool Enrolled { get; set; }
        public string SID { get; set; }
        public string RADIUSUserName { get; set; }
        public string SecurIDUserID { get; set; }
        public string AuthAnvilUsername { get; set; }
        public string DuoUserName { get; set; }
        public string SafeNetUserName { get; set; }
        /// <summary>
        /// This and the other byte[] secret columns hold a 16-byte IV followed by AES ciphertext;
        /// SecretOf decrypts them.
        /// </summary>
        public byte[] OTPSecretKey { get; set; }
        public string OTPType { get; set; }
        public int TOTPTimeStep { get; set; }
        public int TOTPClockDrift { get; set; }
        /// <summary>
        /// Raised by one after each accepted HOTP code, so it holds the next counter value to
        /// check.
        /// </summary>
        public long HOTPUserCounter { get; set; }
        /// <summary>
        /// Used as the code length for both TOTP and HOTP; 0 or less means 6.
        /// </summary>
        public int HOTPOTPDigits { get; set; }
        public byte[] GoogleTFSecretKey { get; set; }
        public byte[] PINNumber { get; set; }
        public byte[] TempPinCodeEmailAddress { get; set; }
        public int Question1ID { get; set; }
        public int Question2ID { get; set; }
        public int Question3ID { get; set; }
        public byte[] Answer1 { get; set; }
        public byte[] Answer2 { get; set; }
        public byte[] Answer3 { get; set; }
    }
}
