/*
 * Maps .NET exceptions and TerminalStatuses values to a numeric error code with a localized
 * message and description, and wraps the result in ServiceCommandsExceptions. GetExceptionStatus
 * picks a status from the exception type. AdditionalData turns a status or an exception into
 * ExceptionAdditionalData using the shared language setting. GetServiceCommandException passes
 * that data to the exception constructor. Each ServiceCommandsExceptions constructor writes the
 * error to the log at Fatal level.
 */
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses;
using System;
using System.Net.Sockets;
using CommonClasses.ClassesExtension;
using CommonClasses.Localization;
using Serilog;
using Newtonsoft.Json;

namespace CommonClasses
{
    internal static class ExceptionExtension
    {
        /// <summary>
        /// One process-wide language for every description produced here. Changing LanguageCode
        /// affects all later calls on every thread.
        /// </summary>
        private static Language langCode = Language.Uk;
        public static Language LanguageCode { get => langCode; set => langCode = value; }

        /// <summary>
        /// The first matching case wins, so order matters. ArgumentNullException and
        /// ArgumentOutOfRangeException come before their base ArgumentException,
        /// JsonReaderException comes before JsonException, and ObjectDisposedException comes before
        /// its base InvalidOperationException.
        /// </summary>
        public static TerminalStatuses GetExceptionStatus(this Exception ex)
        {
            TerminalStatuses status = TerminalStatuses.Exception;
            switch (ex)
            {
                case ArgumentNullException _:
                    status = TerminalStatuses.Exception;
                    break;

                case ArgumentOutOfRangeException _:
                    status = TerminalStatuses.Exception;
                    break;

                case ArgumentException _:
                    status = TerminalStatuses.ArgumentError;
                    break;

                case System.IO.IOException _:
                    // An IOException that wraps a SocketException is resolved by recursing on the
                    // inner exception. A refused connection under a stream read therefore still
                    // reports ConnectionRefused.
                    status = ex.InnerException is SocketException ? GetExceptionStatus(ex.InnerException) : TerminalStatuses.ErrorWrittingToLogFile;
                    break;

                case JsonReaderException _:
                    status = TerminalStatuses.JsonFormatError;
                    break;

                case JsonException _:
                    status = TerminalStatuses.JsonFormatError;
                    break;

                case NotSupportedException _:
                    status = TerminalStatuses.Exception;
                    break;

                case ObjectDisposedException _:
                    status = TerminalStatuses.Exception;
                    break;

                case InvalidOperationException _:
                    status = TerminalStatuses.CommandExecutionError;
                    break;

                case SocketException sock:
                    // Only five socket error codes have their own status. Any other code, for
                    // example ConnectionReset, becomes Exception.
                    switch(sock.SocketErrorCode)
                    {
                        case SocketError.ConnectionRefused: status = TerminalStatuses.ConnectionRefused;break;
                        case SocketError.HostNotFound: status = TerminalStatuses.HostNotFound; break;
                        case SocketError.HostUnreachable: status = TerminalStatuses.HostUnreachable; break;
                        case SocketError.NetworkUnreachable: status = TerminalStatuses.NetworkUnreachable; break;
                        case SocketError.TimedOut: status = TerminalStatuses.TimedOut; break;
                        default: status = TerminalStatuses.Exception; break;
                    }
                    break;

                case TimeoutException _:
                    status = TerminalStatuses.TimedOut;
                    break;

                case UnauthorizedAccessException _:
                    status = TerminalStatuses.UnauthorizedAccess;
                    break;

                case System.Runtime.InteropServices.COMException comEx:
                    status = TerminalStatuses.Exception;
                    Log.Fatal($"Stack trace : Error code {comEx.ErrorCode} > {ex.StackTrace}");
                    break;

                case OperationCanceledException _:
                    status = TerminalStatuses.CanceledSearchTerminal;
                    break;

                // Unlisted exception types keep the initial Exception status and are logged with
                // their type and stack trace.
                default:
                    Log.Fatal($"Unsupport exception status for type: '{ex.GetType()}'");
                    Log.Fatal($"Stack trace : " + ex.StackTrace);
                    break;
            }

            return status;
        }

        /// <summary>
        /// A ServiceCommandsExceptions passes its own code and texts through unchanged. Any other
        /// exception is classified and its message is appended to the status description:
        /// description "Timeout" with message "no reply" gives "Timeout : no reply", or just "no
        /// reply" when the status has no description.
        /// </summary>
        public static ExceptionAdditionalData AdditionalData(this Exception ex)
        {
            if (ex == null) throw new ArgumentNullException(nameof(ex));

            if (ex is ServiceCommandsExceptions svcEx)
            {
                return new ExceptionAdditionalData { ErrorCode = svcEx.ErrorCode, ErrorMessage = svcEx.ErrorMessage, ErrorDescription = svcEx.ErrorDescription };
            }

            TerminalStatuses terminalStatus = ex.GetExceptionStatus();
            string statusDescription = terminalStatus.Description(langCode);

            return new ExceptionAdditionalData
                   {
                       ErrorCode = (int)terminalStatus.Code(),
                       ErrorMessage = (string.IsNullOrWhiteSpace(statusDescription) ? ex.Message ?? "" : $"{statusDescription} : {ex.Message}"),
                       ErrorDescription = terminalStatus.DescriptionAdditional(langCode)
                   };
        }

        /// <summary>
        /// The optional error text is appended after " : " only when it is non-blank. When the
        /// status has no description, the message is the error text alone, or an empty string.
        /// </summary>
        public static ExceptionAdditionalData AdditionalData(this TerminalStatuses status, string error = null)
        {
            string statusDescription = status.Description(langCode);

            return new ExceptionAdditionalData
            {
                ErrorCode = (int)status.Code(),
                ErrorMessage = (string.IsNullOrWhiteSpace(statusDescription) ? error ?? string.Empty : $"{statusDescription}{(string.IsNullOrWhiteSpace(error) ? "" : " : " + error)}"),
                ErrorDescription = status.DescriptionAdditional(langCode)
            };
        }

        /// <summary>
        /// Builds the exception without throwing it; the caller throws the returned value.
        /// </summary>
        public static ServiceCommandsExceptions GetServiceCommandException(this TerminalStatuses status, string error = null)
        {
            var ad = status.AdditionalData(error);
            return new ServiceCommandsExceptions(ad.ErrorCode, ad.ErrorMessage, ad.ErrorDescription);
        }

        /// <summary>
        /// The same for a scale status, with its code and texts (the scale drivers).
        /// </summary>
        public static ServiceCommandsExceptions GetServiceCommandException(POSServer.ScalesServer.ScaleStatuses status, string error = null)
        {
            var se = POSServer.ScalesServer.Exceptions.ExceptionExtensions.ToScaleException(status, error);
            return new ServiceCommandsExceptions(se.ErrorCode, se.ErrorMessage, se.ErrorDescription);
        }
    }

    /// <summary>
    /// The code stays 9999 unless a status or an exception sets it.
    /// </summary>
    internal class ExceptionAdditionalData
    {
        public int ErrorCode { get; set; } = 9999;
        public string ErrorMessage { get; set; } = string.Empty;
        public string ErrorDescription { get; set; } = string.Empty;
    }

    internal class ServiceCommandsExceptions : Exception
    {
        public int ErrorCode { get; private set; } = 9999;
        public string ErrorMessage { get; private set; } = string.Empty;
        public string ErrorDescription { get; private set; } = string.Empty;

        public ServiceCommandsExceptions(int errorCode, string message) : base(message)
        {
            Log.Fatal($"({errorCode}) {message}");

            ErrorCode = errorCode;
            ErrorMessage = message;
        }

        public ServiceCommandsExceptions(int errorCode, string message, string description) : this(errorCode, message)
        {
            Log.Fatal("Error description > " + description);
            ErrorDescription = description;
        }

        /// <summary>
        /// Calls the parameterless base constructor, so the base Exception message is not taken
        /// from ex. The code and texts come from AdditionalData instead.
        /// </summary>
        public ServiceCommandsExceptions(Exception ex, TerminalStatuses? status = null)
        {
            var add = ex.AdditionalData();

            ErrorCode = add.ErrorCode;
            ErrorDescription = add.ErrorDescription;
            ErrorMessage = add.ErrorMessage;

            Log.Fatal($"Exception > ({ErrorCode}) {ErrorMessage}");
        }

        /// <summary>
        /// Hides the base Message with new, so only code that sees the value as
        /// ServiceCommandsExceptions gets this form. Code 12 with "Timeout" gives "(12) Timeout";
        /// code 0 gives an empty string.
        /// </summary>
        public new string Message => ErrorCode != 0 ? $"({ErrorCode}) {ErrorMessage}" : string.Empty;
    }
}
