/*
 * Maps any exception onto a ScaleStatuses value and packages it as a ScaleException that carries
 * the status code and localized text. GetScaleStatus chooses the status by exception type, and it
 * follows an IOException into its inner SocketException. ToScaleException(Exception) returns an
 * existing ScaleException as it is; otherwise it calls GetScaleStatus and then the status
 * overload, which fills in the code, the message and the additional description. The localized
 * text comes from the static LanguageCode, which every caller shares and which is read when the
 * exception is built.
 */
namespace POSServer.ScalesServer.Exceptions
{
    using CommonClasses.ClassesExtension;
    using System;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;
    using Newtonsoft.Json;

    internal static class ExceptionExtensions
    {
        /// <summary>
        /// Process-wide setting read by the status overload of ToScaleException; a change affects
        /// later conversions only, not ScaleExceptions already built.
        /// </summary>
        public static string LanguageCode { get => langCode; set => langCode = value; }
        private static string langCode = "ua";


        public static ScaleStatuses GetScaleStatus(this Exception ex)
        {
            ScaleStatuses status = ScaleStatuses.Exception;

            // Type patterns are tried from top to bottom and the first match wins, so derived
            // types must stay above their bases: ArgumentNullException and
            // ArgumentOutOfRangeException above ArgumentException, JsonReaderException above
            // JsonException, and ObjectDisposedException above InvalidOperationException. Moving a
            // base case higher would silently change the status of its subclasses.
            switch (ex)
            {
                case ArgumentNullException _:
                    status = ScaleStatuses.Exception;
                    break;

                case ArgumentOutOfRangeException _:
                    status = ScaleStatuses.Exception;
                    break;
                    
                case ArgumentException _:
                    status = ScaleStatuses.ArgumentError;
                    break;

                case System.IO.IOException _:
                    // A socket failure on a stream can arrive wrapped in an IOException. When the
                    // inner exception is a SocketException, the method recurses so that the socket
                    // error code decides the status; otherwise the generic Error status is used.
                    var subEx = ex.InnerException;
                    status = (subEx is SocketException) ? subEx.GetScaleStatus() : ScaleStatuses.Error;
                    break;

                case JsonReaderException _:
                    status = ScaleStatuses.JsonFormatError;
                    break;                

                case JsonException _:
                    status = ScaleStatuses.JsonFormatError;
                    break;

                case NotSupportedException _:
                    status = ScaleStatuses.Exception;
                    break;

                case ObjectDisposedException _:
                    status = ScaleStatuses.Exception;
                    break;

                case InvalidOperationException _:
                    status = ScaleStatuses.CommandExecutionError;
                    break;

                // Only these five socket error codes have a dedicated status; every other code
                // falls back to Exception.
                case SocketException socketException:
                    switch (socketException.SocketErrorCode)
                    {
                        case SocketError.ConnectionRefused:
                            status = ScaleStatuses.ConnectionRefused;
                            break;
                        case SocketError.HostNotFound:
                            status = ScaleStatuses.HostNotFound;
                            break;
                        case SocketError.HostUnreachable:
                            status = ScaleStatuses.HostUnreachable;
                            break;
                        case SocketError.NetworkUnreachable:
                            status = ScaleStatuses.NetworkUnreachable;
                            break;
                        case SocketError.TimedOut:
                            status = ScaleStatuses.TimedOut;
                            break;

                        default:
                            status = ScaleStatuses.Exception;
                            break;
                    }
                    break;

                case TimeoutException _:
                    status = ScaleStatuses.TimedOut;
                    break;

                case UnauthorizedAccessException _:
                    status = ScaleStatuses.UnauthorizedAccess;
                    break;

                case COMException comException:
                    status = ScaleStatuses.Exception;
                    Serilog.Log.Fatal($"Stack trace : Error code {comException.ErrorCode} > {ex.StackTrace}");
                    break;

                // Unlisted types keep the initial Exception status but are logged as fatal
                // together with their type and stack trace.
                default:
                    Serilog.Log.Fatal($"Unsupport exception status for type: '{ex.GetType()}'");
                    Serilog.Log.Fatal($"Stack trace : {ex.StackTrace}");
                    break;
            }

            return status;
        }

        public static ScaleException ToScaleException(this Exception ex, string description = null!)
        {
            if (ex == null)
            {
                throw new ArgumentNullException(nameof(ex));
            }

            // An existing ScaleException is returned unchanged, so description is ignored and its
            // code and messages are not rebuilt.
            if (ex is ScaleException)
            {
                return ex as ScaleException;
            }
            else
            {
                var status = GetScaleStatus(ex);
                // Example: message "Port busy" with description "COM3" gives "Port busy => COM3";
                // a blank description leaves the message unchanged.
                var detailMessage = ex.Message + (string.IsNullOrWhiteSpace(description) ? "" : $" => {description}" ?? "");

                return ToScaleException(status, detailMessage);
            }
        }

        public static ScaleException ToScaleException(this ScaleStatuses status, string error = null!)
        {
            // Example for the message rule below: status text "Timeout" with error "Port busy =>
            // COM3" gives "Timeout : Port busy => COM3". If the status has no text, the error
            // alone, or an empty string, becomes ErrorMessage. The parameterless constructor is
            // used, so nothing is logged and the base Exception.Message does not receive this
            // text.
            string message = status.Description(langCode);

            var se = new ScaleException()
            {
                ErrorCode = status.Code(),
                ErrorMessage = (string.IsNullOrWhiteSpace(message) ? (error ?? string.Empty) : $"{message}" + (string.IsNullOrWhiteSpace(error) ? "" : " : " + error)),
                ErrorDescription = status.DescriptionAdditional(langCode)
            };

            return se;
        }
    }
}
