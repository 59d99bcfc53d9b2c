/*
 * Defines response shapes: a validation error with a message and a type, the HTTP validation error
 * that lists them, an error answer, and a base with a success flag.
 */
namespace CommonClasses.Response
{
    public class ValidationError
    {
        public string ErrorMessage { get; set; }
        public string ErrorType { get; set; }
    }

    public class HTTPValidationError
    {
        public ValidationError[] detail { get; set; }
    }

    public class Error
    {
        public bool success { get; set; }
        public int code { get; set; }
        public string error { get; set; }
        public string description { get; set; }
    }

    public class ResponseBase
    {
        public bool Success { get; set; }
    }
}
