/*
 * Query fills this through a join on the user's PasswordPolicyID, so each column name must match a
 * property name exactly for its value to be set.
 */
namespace SelfServiceModel
{
    /// <summary>
    /// A row of PR_PasswordPolicies.
    /// </summary>
    public class PasswordPolicyModel
    {
        public int MinimumLowerCaseCharacters { get; set; }
        public int MinimumUpperCaseCharacters { get; set; }
        public int MinimumNumericCharacters { get; set; }
        public int MinimumSymbolCharacters { get; set; }
        public int PreferredPasswordLength { get; set; }
        public bool RequiresUpperAndLowerCase { get; set; }
        public string FailedResetMessage { get; set; }
    }
}
