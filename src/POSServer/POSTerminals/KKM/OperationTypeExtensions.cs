/*
 * Maps OperationType values to the single-character command symbols and to per-operation protocol
 * flags. GetSymbol covers a fixed set of operations and throws for any other, including ExecuteApp
 * and CloseApp, which the other methods treat specially. The remaining methods decide whether a
 * second reply packet is expected, whether forced cancellation applies, and which frame type byte
 * to use.
 */
using System;

namespace POSServer.POSTerminals.KKM
{
	internal static class OperationTypeExtensions
	{
		/// <summary>
		/// Letter case matters: for example Payment is 'S' while SetPin is 's', and DayCancel is
		/// 'C' while PostDayCancel is 'c'.
		/// </summary>
		public static char GetSymbol(this OperationType operationType)
		{
			switch (operationType)
			{
				case OperationType.Info:
					return '?';
				case OperationType.CashWithdrawal:
					return 'H';
				case OperationType.Balance:
					return 'B';
				case OperationType.CardCheck:
					return 'V';
				case OperationType.Ping:
					return 'v';
				case OperationType.AccountReplenish:
					return 'D';
				case OperationType.ChangePin:
					return 'p';
				case OperationType.SetPin:
					return 's';
				case OperationType.Payment:
					return 'S';
				case OperationType.DayCancel:
					return 'C';
				case OperationType.PostDayCancel:
					return 'c';
				case OperationType.Refund:
					return 'R';
				case OperationType.DayCorrection:
					return 'A';
				case OperationType.PreAuthorization:
					return 'P';
				case OperationType.PreAuthCompleteDay:
					return 'F';
				case OperationType.PreAuthCompletePostDay:
					return 'f';
				case OperationType.DayClose:
					return 'L';
				case OperationType.ReceiptCopy:
					return 'Q';
				case OperationType.ReportCopy:
					return 'q';
				case OperationType.LoadKeys:
					return 'K';
				case OperationType.LoadParams:
					return 'N';
				case OperationType.ServiceOperation:
					return 'E';
				case OperationType.ShortReport:
					return 'X';
				case OperationType.LastOperationCancel:
					return 'r';
				case OperationType.GetTerminalID:
					return 'T';
				case OperationType.LogIn:
					return 'I';
				case OperationType.LogOut:
					return 'O';
				case OperationType.ClientIdentify:
					return 'i';
				case OperationType.IDCardRead:
					return 'U';
				case OperationType.TransferToEcomCard:
					return 'G';
				case OperationType.NonBankCardPinCheck:
					return 'g';
				case OperationType.PrintData:
					return 'J';
				  default:
				    // Any operation not listed, e.g. ExecuteApp or CloseApp, ends up here instead
				    // of getting a symbol.
				    throw new ArgumentOutOfRangeException(nameof(operationType), operationType, null);
			}
		}

		/// <summary>
		/// True for every operation except ExecuteApp and LogOut, so e.g. Payment and GetTerminalID
		/// wait for a second packet.
		/// </summary>
		public static bool IsWaitSecondPacket(this OperationType operationType)
		{
			return operationType != OperationType.ExecuteApp && operationType != OperationType.LogOut;
		}

		/// <summary>
		/// True only for the ten listed operations. All others, e.g. ShortReport or DayClose,
		/// return false.
		/// </summary>
		public static bool IsPossibleForcedCancellation(this OperationType operationType)
		{
			switch (operationType)
			{
				case OperationType.CashWithdrawal:
				case OperationType.AccountReplenish:
				case OperationType.Payment:
				case OperationType.Refund:
				case OperationType.PreAuthorization:
				case OperationType.DayCancel:
				case OperationType.PostDayCancel:
				case OperationType.PreAuthCompleteDay:
				case OperationType.PreAuthCompletePostDay:
				case OperationType.DayCorrection:
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// DC4 unless the operation is ExecuteApp (SYN) or CloseApp (CAN).
		/// </summary>
		public static TypeData GetTypeData(this OperationType operationType)
		{
			TypeData typeData = TypeData.DC4;
			switch (operationType)
			{
				case OperationType.ExecuteApp:
					typeData = TypeData.SYN;
					break;

				case OperationType.CloseApp:
					typeData = TypeData.CAN;
					break;
			}

			return typeData;
		}
	}
}
