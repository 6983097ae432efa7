namespace SelfServiceModel
{
    /// <summary>
    /// A row of PR_Questions.
    /// </summary>
    public class QuestionModel
    {
        public int QuestionID { get; set; }
        public string Question { get; set; }
    }
}
