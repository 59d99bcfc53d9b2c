/*
 * Turns the terminal's last error, response and status-message codes into one TerminalStatuses
 * value, in three tiers. getStatusCode looks at the last error code first and, when it is 0 or 4,
 * passes to getStatusCodeByResponseCode. That method passes to getStatusCodeByLastStatMsgCode when
 * the response code is 0. Each tier starts from None, and an unmatched value writes a fatal log
 * entry and returns None.
 */
namespace POSServer.POSTerminals {
	using CommonClasses.Devices.POSTerminal.Statuses;
	using System;

	partial class IngenicoBPOS : POSInterfaceBase
	{
		private TerminalStatuses getStatusCode()
		{
			TerminalStatuses code = TerminalStatuses.None;

			// Codes 0 and 4 both go on to the response code. Codes 1 and 2 give
			// ConnectionInProgress while the Ethernet link is up, and otherwise a different
			// not-connected status.
			switch ((int)POSTerminal.LastErrorCode)
			{
				case 0:
					code = getStatusCodeByResponseCode();
					break;

				case 1:
					code = isEthConnected ? TerminalStatuses.ConnectionInProgress : TerminalStatuses.ConnectionNotEstablishedYet;
					break;

				case 2:
					code = isEthConnected ? TerminalStatuses.ConnectionInProgress : TerminalStatuses.NoConnectionWithPOSTerminal;
					break;

				case 3:
					code = TerminalStatuses.ConnectionRefused;
					break;

				case 4:
					code = getStatusCodeByResponseCode();
					break;

				default:
					// Any other code returns None after a fatal log entry. If building the message
					// throws, for example while reading the description, the catch logs that
					// exception's message instead.
					try
					{
						Serilog.Log.Fatal($"Unsupport last error code \"({POSTerminal.LastErrorCode}) {(!String.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription)? POSTerminal.LastErrorDescription: "")}\"");
					}
					catch (Exception ex)
					{
						Serilog.Log.Fatal(ex.Message);
					}
					break;
			}

			return code;
		}

		private TerminalStatuses getStatusCodeByResponseCode()
		{
			TerminalStatuses code = TerminalStatuses.None;
			// The code reads the value once into a local. A value that is not an int, such as null
			// or a boxed long, matches no branch and returns None after logging.
			object responseCode = POSTerminal.ResponseCode;
			// A zero code goes on to the status-message tier. Each failure status accepts a
			// negative code and its 1000-offset form, so -5 and 1005 both give NoPaperInPrinter. A
			// plain 8 also gives TransactionIsAlreadyComplete, and 1000 alone gives Exception.
			if (responseCode is int && (int)responseCode == 0)
				code = getStatusCodeByLastStatMsgCode();
			else if (responseCode is int && ((int)responseCode == -1 || (int)responseCode == 1001)) 
				code = TerminalStatuses.TransactionCanceledByUser;
			else if (responseCode is int && ((int)responseCode == -2 || (int)responseCode == 1002))
				code = TerminalStatuses.EMVDecline;
			else if (responseCode is int && ((int)responseCode == -3 || (int)responseCode == 1003))
				code = TerminalStatuses.TransactionLogIsFull;
			else if (responseCode is int && ((int)responseCode == -4 || (int)responseCode == 1004))
				code = TerminalStatuses.NoConnectionWithHost;
			else if (responseCode is int && ((int)responseCode == -5 || (int)responseCode == 1005))
				code = TerminalStatuses.NoPaperInPrinter;
			else if (responseCode is int && ((int)responseCode == -6 || (int)responseCode == 1006))
				code = TerminalStatuses.ErrorCryptoKeys;
			else if (responseCode is int && ((int)responseCode == -7 || (int)responseCode == 1007))
				code = TerminalStatuses.CardReaderIsNotConnected;
			else if (responseCode is int && ((int)responseCode == 8 || (int)responseCode == -8 || (int)responseCode == 1008))
				code = TerminalStatuses.TransactionIsAlreadyComplete;
			else if (responseCode is int && (int)responseCode == 1000)
				code = TerminalStatuses.Exception;
			else
			{
				// Any other value, for example 1009 or -9, returns None after the same guarded
				// fatal logging.
				try
				{
					Serilog.Log.Fatal($"Unsupport response code \"({POSTerminal.ResponseCode}) {(!String.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) ? POSTerminal.LastErrorDescription : "")}\"");
				}
				catch (Exception ex)
				{
					Serilog.Log.Fatal(ex.Message);
				}
			}
			return code;
		}

		private TerminalStatuses getStatusCodeByLastStatMsgCode() {
			TerminalStatuses code = TerminalStatuses.None;
			// Codes 0 through 14 each map to one progress status, for example 9 gives
			// WaitingForCard. Code 0 gives StatusCodeIsNotAvailable rather than None.
			switch ((ulong)POSTerminal.LastStatMsgCode)
			{
				case 0:
					code = TerminalStatuses.StatusCodeIsNotAvailable;
					break;

				case 1:
					code = TerminalStatuses.CardWasRead;
					break;

				case 2:
					code = TerminalStatuses.UsedChipCard;
					break;

				case 3:
					code = TerminalStatuses.AuthorizationInProgress;
					break;

				case 4:
					code = TerminalStatuses.WaitingForCashierAction;
					break;

				case 5:
					code = TerminalStatuses.PrintingReceipt;
					break;

				case 6:
					code = TerminalStatuses.PinEntryIsNeeded;
					break;

				case 7:
					code = TerminalStatuses.CardWasRemoved;
					break;

				case 8:
					code = TerminalStatuses.EMVMultiAids;
					break;

				case 9:
					code = TerminalStatuses.WaitingForCard;
					break;

				case 10:
					code = TerminalStatuses.InProgress;
					break;

				case 11:
					code = TerminalStatuses.CorrectTransaction;
					break;

				case 12:
					code = TerminalStatuses.PinInputWaitKey;
					break;

				case 13:
					code = TerminalStatuses.PinInputBackspacePressed;
					break;

				case 14:
					code = TerminalStatuses.PinInputKeyPressed;
					break;

				default:
					// A code above 14 returns None after logging it together with the
					// status-message description, if that description is not blank.
					try
					{
						Serilog.Log.Fatal($"Unsupport last state message code \"({POSTerminal.LastStatMsgCode}) {(!String.IsNullOrWhiteSpace(POSTerminal.LastStatMsgDescription) ? POSTerminal.LastStatMsgDescription : "")}\"");
					}
					catch (Exception ex)
					{
						Serilog.Log.Fatal(ex.Message);
					}
					break;
			}
			return code;
		}
	}
}
