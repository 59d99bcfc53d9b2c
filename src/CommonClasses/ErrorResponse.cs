namespace CommonClasses
{
    /// <summary>
    /// Error answer: code, texts and, where there is one, the partial result.
    /// </summary>
    public class ErrorResponse
    {
        public bool success { get; set; }
        public int code { get; set; }
        public string error { get; set; }
        public string description { get; set; }
        public object result { get; set; }
    }

    /// <summary>
    /// Outcome of a request check; result holds the parsed value.
    /// </summary>
    public class ValidationRequestData : ErrorResponse
    {
    }
}
