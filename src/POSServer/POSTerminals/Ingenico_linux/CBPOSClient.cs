using System;
using System.Text;

namespace POSServer.POSTerminals.Ingenico_linux {
    /// <summary>
    /// The Linux driver object behind IngenicoBPOS.POSTerminal. It offers, under the same names as
    /// the Windows COM object, the members the driver calls through dynamic, and runs each one on
    /// the library export bound in CBPOSLib_Delegate. Values come back in the types the driver
    /// assigns them to: whole numbers as uint, TxnType as byte, EntryMode as ushort, ResponseCode as
    /// int. A library that cannot be loaded makes the constructor throw.
    /// </summary>
    internal class CBPOSClient {

        /// <summary>
        /// Capacity of the buffer the library writes a text value into, terminating NUL excluded.
        /// </summary>
        private const int TextBufferSize = 8192;

        private readonly CBPOSLib_Delegate bpos;

        public CBPOSClient(string libraryName) {
            bpos = new CBPOSLib_Delegate(libraryName);
        }

        /// <summary>
        /// 0 when the library is loaded and initialised.
        /// </summary>
        public int initializeStatus => bpos.initializeStatus;

        public int SetErrorLang(byte bErrorLanguage) => bpos.SetErrorLang(bErrorLanguage);

        public int useLogging(byte bLoggingLevel, string bsFilePath) => bpos.useLogging(bLoggingLevel, bsFilePath);

        public int CommOpen(string sPort, uint nBaudRate) => bpos.CommOpen(sPort, nBaudRate);

        public int CommOpenAuto(uint nBaudRate) => bpos.CommOpenAuto(nBaudRate);

        public int CommOpenTCP(string sIP, string sPort) => bpos.CommOpenTCP(sIP, sPort);

        public int CommClose() => bpos.CommClose();

        public int Ping() => bpos.Ping();

        public int POSGetInfo() => bpos.POSGetInfo();

        public int Purchase(ulong ulAmount, ulong ulAddAmount, byte bMerchIdx) => bpos.Purchase(ulAmount, ulAddAmount, bMerchIdx);

        /// <summary>
        /// Takes the amounts as the driver passes them (ulong); the export takes uint.
        /// </summary>
        public int CorrectTransaction(ulong ulAmount, ulong ulAddAmount) => bpos.CorrectTransaction((uint)ulAmount, (uint)ulAddAmount);

        public int Refund(ulong ulAmount, ulong ulAddAmount, byte bMerchIdx, string bsRRN) => bpos.Refund(ulAmount, ulAddAmount, bMerchIdx, bsRRN);

        /// <summary>
        /// The driver passes the invoice number as text; the export takes it as a number, so text
        /// that is not a number throws here.
        /// </summary>
        public int Void(string invoiceNum, byte bMerchIdx) => bpos.Void(uint.Parse(invoiceNum), bMerchIdx);

        public int Confirm() => bpos.Confirm();

        public int Cancel() => bpos.Cancel();

        public int CheckConnection(byte bMerchIdx) => bpos.CheckConnection(bMerchIdx);

        public int GetBatchTotals(byte bMerchIdx) => bpos.GetBatchTotals(bMerchIdx);

        public int PrintBatchTotals(byte bMerchIdx) => bpos.PrintBatchTotals(bMerchIdx);

        public int PrintBatchJournal(byte bMerchIdx) => bpos.PrintBatchJournal(bMerchIdx);

        public int Settlement(byte bMerchIdx) => bpos.Settlement(bMerchIdx);

        public int PrintLastSettleCopy(byte bMerchIdx) => bpos.PrintLastSettleCopy(bMerchIdx);

        public int ReqCurrReceipt() => bpos.ReqCurrReceipt();

        /// <summary>
        /// 0 done, 1 error, 2 still running.
        /// </summary>
        public byte LastResult => bpos.LastResult();

        public byte LastErrorCode => bpos.LastErrorCode();

        public string LastErrorDescription => Text(bpos.LastErrorDescription.Invoke);

        public int LastStatMsgCode => bpos.LastStatMsgCode();

        public string LastStatMsgDescription => Text(bpos.LastStatMsgDescription.Invoke);

        public int ResponseCode => bpos.ResponseCode();

        public string TerminalID => Text(bpos.TerminalID.Invoke);

        public string MerchantID => Text(bpos.MerchantID.Invoke);

        public string PAN => Text(bpos.PAN.Invoke);

        public string RRN => Text(bpos.RRN.Invoke);

        public string Currency => Text(bpos.Currency.Invoke);

        public string CurrencyCode => Text(bpos.CurrencyCode.Invoke);

        public string AuthCode => Text(bpos.AuthCode.Invoke);

        public string DateTime => Text(bpos.DateTime.Invoke);

        public string ExpDate => Text(bpos.ExpDate.Invoke);

        public string CardHolder => Text(bpos.CardHolder.Invoke);

        /// <summary>
        /// The library exports this value as IssueName.
        /// </summary>
        public string IssuerName => Text(bpos.IssueName.Invoke);

        public string emvAID => Text(bpos.emvAID.Invoke);

        public string ScenarioData => Text(bpos.ScenarioData.Invoke);

        public string TerminalInfo => Text(bpos.TerminalInfo.Invoke);

        public string Receipt => Text(bpos.Receipt.Invoke);

        public string LibraryVersion => Text(bpos.LibraryVersion.Invoke);

        public uint InvoiceNum => (uint)bpos.InvoiceNum();

        public uint TotalsDebitNum => (uint)bpos.TotalsDebitNum();

        public uint TotalsDebitAmt => (uint)bpos.TotalsDebitAmt();

        public uint TotalsCreditNum => (uint)bpos.TotalsCreditNum();

        public uint TotalsCreditAmt => (uint)bpos.TotalsCreditAmt();

        public uint TotalsCancelledNum => (uint)bpos.TotalsCancelledNum();

        public uint TotalsCancelledAmt => (uint)bpos.TotalsCancelledAmt();

        public uint TxnNum => (uint)bpos.TxnNum();

        public uint Amount => (uint)bpos.Amount();

        public uint AddAmount => (uint)bpos.AddAmount();

        public byte TxnType => bpos.TxnType();

        public ushort EntryMode => (ushort)bpos.EntryMode();

        public byte SignVerif => bpos.SignVerif();

        /// <summary>
        /// Has the export write a value into a fresh buffer and returns the text.
        /// </summary>
        private static string Text(Func<StringBuilder, int> export) {
            StringBuilder sVal = new StringBuilder(TextBufferSize);
            export(sVal);
            return sVal.ToString();
        }
    }
}
