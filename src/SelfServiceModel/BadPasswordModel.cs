namespace SelfServiceModel
{
    /// <summary>
    /// A row of PR_BadPasswords.
    /// </summary>
    public class BadPasswordModel
    {
        public string BadPassword { get; set; }
    }
}
