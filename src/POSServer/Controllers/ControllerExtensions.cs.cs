/*
 * Writes a Result to the HTTP response as UTF-8 JSON, picking the status code from the Result's
 * generic type unless the caller passes statusCode. The type checks run in order and the first
 * match wins. Content that serializes to nothing or to "null" is replaced by a 503 ErrorResponse
 * built from the terminal Error status, and an exception while building gives a 503 ErrorResponse
 * from the Exception status. The body is written and logged in every case, and the return value
 * only says whether building finished without an exception.
 */
using CommonClasses;
using CommonClasses.ClassesExtension;
using CommonClasses.Devices;
using CommonClasses.Localization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Text;

namespace POSServer.Controllers
{
    /// <summary>
    /// Controller extensions
    /// </summary>
    static class ControllerExtensions
    {
        /// <summary>
        /// Set response
        /// </summary>
        public static bool SetResponse(this ControllerContext controller, Result res, int? statusCode = null)
        {
            // Both arguments are required, and either being null throws before anything is written
            // to the response.
            if (controller == null || res == null)
                throw new ArgumentNullException(nameof(controller));
            var httpContext = controller.HttpContext;
            // The content type is set before any body bytes are written, since headers cannot
            // change once the response has started.
            httpContext.Response.ContentType = "application/json"; //! ATTENTION
            string content;
            // This stays false only when the catch block runs.
            var isInitialized = false;

            try
            {
                // In each branch the passed statusCode wins and otherwise a default for that
                // result kind applies; for example, a Result<ValidationError> with no statusCode
                // gives 422, and with statusCode 409 it gives 409.
                if (res is Result<BaseResponseDTO> responseComplete)
                {
                    httpContext.Response.StatusCode = statusCode ?? 200;
                    content = JsonConvert.SerializeObject(responseComplete.GetData());
                }
                else if (res is Result<ResponseDTO> responseDTOComplete)
                {
                    httpContext.Response.StatusCode = statusCode ?? 200;
                    content = JsonConvert.SerializeObject(responseDTOComplete.GetData());
                }
                else if (res is Result<Merchants> merchantComplete)
                {
                    httpContext.Response.StatusCode = statusCode ?? 200;
                    // Only the merchants member is serialized, not the whole Merchants object.
                    content = JsonConvert.SerializeObject(merchantComplete.GetData().merchants);
                }
                else if (res is Result<POSDeviceDTO> deviceComplete)
                {
                    httpContext.Response.StatusCode = statusCode ?? 200;
                    content = JsonConvert.SerializeObject(deviceComplete.GetData());
                }
                else if (res is Result<CommonClasses.Response.HTTPValidationError> validate)
                {
                    httpContext.Response.StatusCode = statusCode ?? 400; //! Bad Request
                    content = JsonConvert.SerializeObject(validate.GetData());
                }
                else if (res is Result<CommonClasses.Response.ValidationError> valError)
                {
                    httpContext.Response.StatusCode = statusCode ?? 422; //! Unprocessable Content - Unprocessable Entity
                    content = JsonConvert.SerializeObject(valError.GetData());
                }
                else if (res is Result<ErrorResponse> errorComplete)
                {
                    httpContext.Response.StatusCode = statusCode ?? 503; //! Service Unavailable
                    content = JsonConvert.SerializeObject(errorComplete.GetData());
                }
                else
                {
                    // Any Result not matched above is serialized whole, and its status is 500
                    // unless statusCode is given.
                    if (res == null)
                        httpContext.Response.StatusCode = statusCode ?? 400; //! Bad Request 
                    else
                        httpContext.Response.StatusCode = statusCode ?? 500; //! Internal Server Error                    
                    content = JsonConvert.SerializeObject(res);
                }

                // Serializing a null payload produces the text "null", which is caught here along
                // with empty content.
                if (string.IsNullOrWhiteSpace(content) || content == "null")
                {
                    // This overrides any caller-supplied statusCode.
                    httpContext.Response.StatusCode = 503; //! Service Unavailable                    
                    content = JsonConvert.SerializeObject(new ErrorResponse
                    {
                        success = false,
                        code = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.Error.Code(),
                        description = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.Error.Description(Language.Uk) + " => Result is null",
                        error = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.Error.DescriptionAdditional(Language.Uk)
                    });                                        
                }
                // This is still reached after the null fallback above, so a replaced empty result
                // still returns true.
                isInitialized = true;
            }
            catch (Exception exc)
            {
                // The exception message is appended to the description so that the client sees it,
                // and the status is forced to 503 whatever statusCode was passed.
                Log.Fatal(exc, "Error while building response");

                httpContext.Response.StatusCode = 503; //! Service Unavailable
                content = JsonConvert.SerializeObject(new ErrorResponse
                {
                    success = false,
                    code = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.Exception.Code(),
                    description = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.Exception.Description(Language.Uk) + " => " + exc.Message,
                    error = CommonClasses.Devices.POSTerminal.Statuses.TerminalStatuses.Exception.DescriptionAdditional(Language.Uk)
                });
            }
            // Content is always assigned by this point, either by a branch, by the fallback or by
            // the catch.
            if (!string.IsNullOrEmpty(content))
            {
                var bytes = Encoding.UTF8.GetBytes(content);
                httpContext.Response.Body.Write(bytes, 0, bytes.Length);
            }
            string msg = $"Return: StatusCode {httpContext.Response.StatusCode}; Content > {content}";
            // Only exactly 200 is logged as information, so a 201 passed in statusCode is logged
            // as an error.
            if (httpContext.Response.StatusCode == 200)
                Log.Information(msg);
            else
                Log.Error(msg);
            return isInitialized;
        }
    }
}
