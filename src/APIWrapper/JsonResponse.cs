namespace APIWrapper
{
    /// <summary>
    /// The reply of the back-end API, and of the portal's JSON actions.
    /// ReturnFlag "F" marks a failure to reach the API or an error on the way.
    /// </summary>
    public class JsonResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string ReturnFlag { get; set; }
    }
}
