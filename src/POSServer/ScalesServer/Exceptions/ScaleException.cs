/*
 * Exception that carries a numeric scale error code, a message and an additional description in
 * its own properties. The constructors that take a code write these values to the Serilog fatal
 * log as soon as the object is built; the parameterless one logs nothing and leaves ErrorCode at
 * 9999 and both texts empty.
 */
namespace POSServer.ScalesServer.Exceptions
{
    using System;

    internal class ScaleException : Exception
    {
        public int ErrorCode { get; set; } = 9999;
        public string ErrorMessage { get; set; } = string.Empty;

        public string ErrorDescription { get; set; } = string.Empty;

        public ScaleException() : base() { }

        public ScaleException(int errorCode, string message) : base(message) 
        {            
            Serilog.Log.Fatal($"({errorCode}) {message}");
            this.ErrorCode = errorCode;   
            this.ErrorMessage = message;            
        }

        public ScaleException(int errorCode, string message, string description) : this(errorCode, message)
        {            
            Serilog.Log.Fatal($"Error description > {description}");
            this.ErrorDescription = description;
        }
    }

   
}
