/*
 * Maps the action code the processing host returns in tag 06 to a TerminalStatuses value. One
 * switch does the whole job. Several codes can share a status, and codes that are not listed all
 * land on a single unknown status. The method keeps no state, so it can be called from anywhere.
 */
using CommonClasses.Devices.POSTerminal.Statuses;

namespace POSServer.POSTerminals.KKM
{
    /// <summary>
    /// Коди відповіді процесингу (тег 06) у статуси терміналу.
    /// </summary>
    internal static class ErrorCode_FenviZa
    {
        /// <summary>
        /// The host answers with a three-digit action code ("000" is approved, 1xx declined, 2xx
        /// declined with card pick-up, 9xx system errors) or, for a decision the card took offline,
        /// with the EMV codes Y1-Y3 (approved) and Z1-Z3 (declined). Trailing spaces are ignored. Any
        /// other code, an empty one included, gives ResultCodeIsUnknown.
        /// </summary>
        public static TerminalStatuses GetTerminalStatus(string rcode)
        {
            // Trim also removes leading spaces, and ToUpperInvariant lets "y1" match Y1. A null
            // code skips both steps and falls to default.
            switch (rcode?.Trim().ToUpperInvariant())
            {
                // Codes match only as whole strings, so "0" or "00" is not "000" and gives
                // ResultCodeIsUnknown.
                case "000": return TerminalStatuses.Success;
                case "001": return TerminalStatuses.HonourWithIdentification;
                case "002": return TerminalStatuses.ApprovedPartialAmount;
                case "003": return TerminalStatuses.ApprovedVIP;
                case "004": return TerminalStatuses.ApprovedUpdateTrack3;

                // Offline card decisions are letter codes, so they cannot collide with the numeric
                // host codes.
                case "Y1": return TerminalStatuses.ApprovedOfflineByCard;
                case "Y2": return TerminalStatuses.ApprovedOfflineByCardVoiceReferral;
                case "Y3": return TerminalStatuses.ApprovedOfflineNoConnection;
                // Z2 is a decline during a voice referral, while Y2 is an approval after one; only
                // the letter tells them apart.
                case "Z1": return TerminalStatuses.DeclinedOfflineFirstCryptogram;
                case "Z2": return TerminalStatuses.DeclinedDuringVoiceReferral;
                case "Z3": return TerminalStatuses.DeclinedOfflineSecondCryptogram;

                // The 1xx range has gaps: 102, 105, 108 and others are not listed and fall to
                // default.
                case "100": return TerminalStatuses.DoNotHonour;
                case "101": return TerminalStatuses.CardExpired;
                case "103": return TerminalStatuses.ContactAcquiringBank;
                case "104": return TerminalStatuses.ProhibitedMeansOfPayment;
                case "106": return TerminalStatuses.NoMoreAttemptsEnterPINCode;
                case "107": return TerminalStatuses.ContactIssuingBank;
                case "109": return TerminalStatuses.InvalidMerchant;
                case "110": return TerminalStatuses.EnteredIncorrectlyAmount;
                case "111": return TerminalStatuses.InvalidCardNumber;
                case "112": return TerminalStatuses.PinRequired;
                case "114": return TerminalStatuses.IneligibleTransactionAccount;
                case "115": return TerminalStatuses.TransactionNotSupported;
                case "116": return TerminalStatuses.InsufficientFundsOnAccount;
                case "117": return TerminalStatuses.IncorrectPINCode;
                case "118": return TerminalStatuses.InvalidCard;
                case "119": return TerminalStatuses.TransactionMeansOfPaymentIsNotAllowed;
                case "121": return TerminalStatuses.WithdrawalLimitHasBeenExceeded;
                case "123": return TerminalStatuses.UsesLimitExceeded;
                case "126": return TerminalStatuses.ErrorInPINCodeCipher;

                // Only these three codes of the 2xx range are recognised; any other 2xx code is
                // unknown.
                case "200": return TerminalStatuses.RetainCard;
                case "208": return TerminalStatuses.LostCard;
                case "209": return TerminalStatuses.StolenCard;

                case "902": return TerminalStatuses.InvalidTransaction;
                case "904": return TerminalStatuses.FormatError;
                case "907": return TerminalStatuses.NoConnectionWithIssuingBank;
                case "908": return TerminalStatuses.DestinationNotAvailable;
                case "909": return TerminalStatuses.SystemError;
                // 907 and 912 both give NoConnectionWithIssuingBank, so a caller cannot tell them
                // apart from the status alone.
                case "911": return TerminalStatuses.AnswerReceivedTooLate;
                case "912": return TerminalStatuses.NoConnectionWithIssuingBank;
                case "913": return TerminalStatuses.TransmissionDuplication;
                case "914": return TerminalStatuses.OriginalRequestNotFound;
                case "915": return TerminalStatuses.ReconcileError;
                case "916": return TerminalStatuses.WrongMAC;

                // An unlisted code ends here, and so does a null or empty code.
                default: return TerminalStatuses.ResultCodeIsUnknown;
            }
        }
    }
}
