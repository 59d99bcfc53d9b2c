/*
 * Maps the host's response code to a terminal status. The text is trimmed and parsed as an
 * unsigned number before the switch, so leading zeros do not matter: "00" and "0" both give
 * Success, and "05" and "5" both give AuthorisationDeclined.
 */
using CommonClasses.Devices.POSTerminal.Statuses;

namespace POSServer.POSTerminals.AsaPECr
{
    /// <summary>
    /// Maps the ProcessingCode of a reply, the host's response code ("00" approved), to a terminal
    /// status. Text that is not a number gives None; a number not listed gives Error.
    /// </summary>
    internal static class ProcessingCodes
    {
        public static TerminalStatuses GetTerminalStatuses(string code)
        {
            // Null, empty or non-numeric text, and negative numbers such as "-1", fail this parse
            // and give None. None marks a reply without a usable code, unlike a decline. " 51 "
            // trims to 51 and gives InsufficientFundsOnAccount.
            if (!uint.TryParse(code?.Trim(), out uint value))
            {
                return TerminalStatuses.None;
            }
            switch (value)
            {
                case 0: return TerminalStatuses.Success;
                case 1: return TerminalStatuses.ContactIssuingBank;
                case 2: return TerminalStatuses.NeedsTelephoneAuthorisation;
                case 3: return TerminalStatuses.FormatError;
                case 4: return TerminalStatuses.RetainCard;
                case 5: return TerminalStatuses.AuthorisationDeclined;
                case 8: return TerminalStatuses.ServiceWithIdentification;
                case 12: return TerminalStatuses.InvalidTransaction;
                case 13: return TerminalStatuses.EnteredIncorrectlyAmount;
                case 14: return TerminalStatuses.InvalidCard;
                // Some codes share one status, as here, where 15 and 31 both give NoSuchIssuer;
                // the same holds for 33/54, 38/75 and 57/58.
                case 15: case 31: return TerminalStatuses.NoSuchIssuer;
                case 17: return TerminalStatuses.RefusalOfClient;
                case 20: return TerminalStatuses.VerificationFault;
                case 21: return TerminalStatuses.NoAction;
                case 30: return TerminalStatuses.IncorrectFormat;
                case 32: return TerminalStatuses.PartiallyCompleted;
                case 33: case 54: return TerminalStatuses.CardExpired;
                case 37: return TerminalStatuses.CallIssuingBank;
                case 38: case 75: return TerminalStatuses.NoMoreAttemptsEnterPINCode;
                case 41: return TerminalStatuses.LostCard;
                case 43: return TerminalStatuses.StolenCard;
                case 51: return TerminalStatuses.InsufficientFundsOnAccount;
                case 52: return TerminalStatuses.NonVerifyingAccount;
                case 55: return TerminalStatuses.IncorrectPINCode;
                case 57: case 58: return TerminalStatuses.TransactionMeansOfPaymentIsNotAllowed;
                case 61: return TerminalStatuses.WithdrawalLimitHasBeenExceeded;
                case 62: return TerminalStatuses.ProhibitedMeansOfPayment;
                case 65: return TerminalStatuses.AccountTransactionLimitHasBeenExceeded;
                case 66: return TerminalStatuses.ContactAcquiringBank;
                case 67: return TerminalStatuses.MeansOfPaymentWasWithdrawnFromATM;
                case 68: return TerminalStatuses.AnswerReceivedTooLate;
                case 76: return TerminalStatuses.PreviousMessageNotFound;
                case 77: return TerminalStatuses.DataDoesNotMatchOriginal;
                case 81: return TerminalStatuses.ErrorInPINCodeCipher;
                case 82: return TerminalStatuses.InvalidCVV;
                case 85: return TerminalStatuses.NoReasonToRefuse;
                case 91: return TerminalStatuses.NoConnectionWithIssuingBank;
                case 92: return TerminalStatuses.RequestFailed;
                case 94: return TerminalStatuses.TransmissionDuplication;
                case 96: return TerminalStatuses.SystemError;
                // A number that parses but is not listed, such as 6 or 99, becomes the generic
                // Error rather than None.
                default: return TerminalStatuses.Error;
            }
        }
    }
}
