/*
 * Query fills this by column name; a column the SQL leaves out or returns as NULL keeps the
 * property's default.
 */
namespace SelfServiceModel
{
    /// <summary>
    /// A row of PR_SystemSettings.
    /// </summary>
    public class SystemSettingsModel
    {
        public int BruteForceAttempts { get; set; }
        public int BuildNo { get; set; }
        public string BackgroundImage { get; set; }
        public string CSSFile { get; set; }
        public string EnrollmentError { get; set; }
        public string SubscriptionError { get; set; }
        public string VerificationPolicyError { get; set; }
        public string LogoFileName { get; set; }
        /// <summary>
        /// Nullable so that a NULL column stays null; Query converts to the underlying bool.
        /// </summary>
        public bool? UseRegExMatchingBadPasswords { get; set; }
        public bool? PwnedCheck { get; set; }
        public bool ShowDomainList { get; set; }
        public string ExitReturnURL { get; set; }
    }
}
