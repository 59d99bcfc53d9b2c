/*
 * Turns the request data of an API call into a typed bodyData, logs it, and records in
 * isDataReading whether a non-null value was obtained. One constructor takes an already-parsed
 * object from the HttpContext items, while the other checks a raw JSON string with
 * VerificationJSONData and fills errorResponse when the check fails. Exceptions are logged as
 * fatal and not rethrown, so callers inspect isDataReading and errorResponse after construction.
 * Dispose does nothing.
 */
using CommonClasses;
using CommonClasses.ClassesExtension;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Serilog;
using System;

namespace POSServer.Controllers
{
    /// <summary>
    /// API funcion execution
    /// </summary>
    class ControllerExecution<T> : IDisposable
    {
        /// <summary>
        /// <see langword="true"/> if data is read correctly
        /// </summary>
        public bool isDataReading = false;
        /// <summary>
        /// Read data object
        /// </summary>
        public T bodyData { get; set; }
        /// <summary>
        /// Error response
        /// </summary>
        public ErrorResponse errorResponse { get; set; }

        /// <summary>
        /// Initialize a new instance of ControllerExecution
        /// </summary>
        public ControllerExecution(HttpContext httpContext)
        {
            Log.Information($"{httpContext.Request.Method} {httpContext.Request.Scheme}://{httpContext.Request.Host}{httpContext.Request.Path}");
            try
            {
                // The body is read from the request's "jsonData" item, so this constructor relies
                // on that item having been stored before the controller runs.
                var request = httpContext.Items["jsonData"];
                // ChangeType returns the value unchanged when it is already a T, and throws
                // otherwise unless it can convert it; a throw lands in the catch and leaves
                // isDataReading false.
                this.bodyData = (T)Convert.ChangeType(request, typeof(T));
                this.isDataReading = this.bodyData != null;
                if (this.isDataReading == true)
                {
                    // The object is serialized again only to log it.
                    string body = JsonConvert.SerializeObject(request);
                    Log.Information("Body > " + body);
                }
            }
            catch (Exception exc)
            {
                Log.Fatal("Exception > " + exc.Message);
            }
        }        
        /// <summary>
        /// Initialize a new instance of ControllerExecution
        /// </summary>
        public ControllerExecution(string jsonData)
        {
            Log.Information("Body > " + jsonData);
            try
            {
                // Validation messages are requested in English.
                var rslt = jsonData.VerificationJSONData<T>(Language.En);
                if (rslt != null && rslt.success == true)
                {
                    // On success the validated result becomes bodyData; on failure bodyData stays
                    // default and the code and error from the check are copied into errorResponse.
                    this.bodyData = (T)Convert.ChangeType(rslt.result, typeof(T));
                }
                else
                {
                    this.errorResponse = new ErrorResponse
                    {
                        success = false,
                        code = rslt.code,
                        description = rslt.error
                    };                                 
                }

                // This is set after both branches, so a failed check leaves isDataReading false.
                this.isDataReading = this.bodyData != null;
            }
            catch (Exception exc)
            {
                Log.Fatal("Exception > " + exc.Message);
            }
        }

        /// <summary>
        /// <see cref="IDisposable.Dispose"/>
        /// </summary>
        public void Dispose()
        {
        }
    }
}
