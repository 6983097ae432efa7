/*
 * Binds each screen's posted fields and carries values back to the views; ProxyPasswordReset reads
 * some of the fields under other meanings, noted on them.
 */
using System.Collections.Generic;
using SelfServiceModel;

namespace PasswordReset.Models
{
    /// <summary>
    /// What the identification, verification, enrollment and reset screens post and show.
    /// </summary>
    public class ResetModel
    {
        /// <summary>
        /// Used as the PR_Users UserID by UpdateEnrollmentStatusOTP and
        /// UpdateEnrollmentTempPinCode.
        /// </summary>
        public string Username { get; set; }
        public string DomainName { get; set; }
        /// <summary>
        /// UpdateEnrollmentStatusOTP stores this field as the OTP secret, not as a directory
        /// password.
        /// </summary>
        public string Password { get; set; }
        public string FirstName { get; set; }
        public string Surname { get; set; }
        /// <summary>
        /// Put in front of each stored secret as "SID¿value" before encryption.
        /// </summary>
        public string SID { get; set; }
        public int VerificationMethod { get; set; }
        public bool ShowDomainList { get; set; }
        public List<KeyValuePair<string, string>> DomainList { get; set; }

        // Verification and enrollment
        public string PIN { get; set; }
        /// <summary>
        /// UpdateEnrollmentTempPinCode stores this as the e-mail address that temporary PINs are
        /// sent to.
        /// </summary>
        public string SetUsername { get; set; }
        public string RADIUSUserName { get; set; }
        public string SecurIDUserID { get; set; }
        public string AuthAnvilUsername { get; set; }
        public string SafeNetUserName { get; set; }
        public List<string> PushDevicesList { get; set; }
        public string DeviceName { get; set; }
        public string Passcode { get; set; }
        public string OTPType { get; set; }
        public int TOTPTimeStep { get; set; }
        /// <summary>
        /// The number of time steps accepted on each side of the current one.
        /// </summary>
        public int TOTPClockDrift { get; set; }
        public long HOTPUserCounter { get; set; }
        public int HOTPOTPDigits { get; set; }
        public int PinCodeLength { get; set; }
        public int TempPinCodeExpires { get; set; }
        public string DecryptedEmailAddress { get; set; }
        public List<QuestionModel> QuestionsList { get; set; }
        public int Question1ID { get; set; }
        public int Question2ID { get; set; }
        public int Question3ID { get; set; }
        public string Question1 { get; set; }
        public string Question2 { get; set; }
        public string Question3 { get; set; }
        public string Answer1 { get; set; }
        public string Answer2 { get; set; }
        public string Answer3 { get; set; }

        // Reset
        public bool IsAccountLocked { get; set; }
        /// <summary>
        /// These share their names with the PasswordPolicyModel columns.
        /// </summary>
        public int MinimumLowerCaseCharacters { get; set; }
        public int MinimumUpperCaseCharacters { get; set; }
        public int MinimumNumericCharacters { get; set; }
        public int MinimumSymbolCharacters { get; set; }
        public int PreferredPasswordLength { get; set; }
        public bool RequiresUpperAndLowerCase { get; set; }
    }
}
