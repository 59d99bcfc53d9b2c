/*
 * These declarations let managed code drive a COM payment-terminal component, the ECR98 object,
 * from its type library. It has two event delegates, the IAxECRClass98 interface with one DispId
 * per member, and AxECRClass98, which reuses that interface's GUID and adds nothing. An extension
 * class forwards one property read. The connection setters and operations return codes, and result
 * details come from read-only properties. For a ComImport interface the language default is dual,
 * so the order of members must match the native interface as well as their DispIds.
 */
using System;
using System.Runtime.InteropServices;
////////////////////////////////////////////////////////////////////////// AxECR98Lib Start
namespace AXECR98Lib
{
    ///////////////////////////////////////////////////////////////////////
    //
    // Events Handling
    //
    [TypeIdentifier("efa160a0-6ebb-11d8-8ed8-b87a66fc103a", "AXECR98Lib._IAxECRClass98Events_OnMsgReceivedEventHandler")]
    public delegate void _IAxECRClass98Events_OnMsgReceivedEventHandler([MarshalAs(UnmanagedType.LPStr)] string status_message);
    /// <summary>
    /// The status delegate above marshals its text as an ANSI, null-terminated LPStr. This handler
    /// gets only an unsigned 32-bit code, so no string conversion happens when it fires.
    /// </summary>
    [TypeIdentifier("efa160a0-6ebb-11d8-8ed8-b87a66fc103a", "AXECR98Lib._IAxECRClass98Events_OnTrxCompleteEventHandler")]
    public delegate void _IAxECRClass98Events_OnTrxCompleteEventHandler(uint auth_code);
    /////////////////////////////////////////////////////////////////////
    //
    // COM Interface
    //
    [ComImport]
    [Guid("EFA160AC-6EBB-11D8-8ED8-B87A66FC103A")]
    [TypeIdentifier]
    public interface IAxECRClass98
    {
        /// <summary>
        /// The DispIds have gaps, for example 2, 4, 6 and then 0x0a. Each value is the member's
        /// fixed identifier in the type library, so none may be renumbered.
        /// </summary>
        [DispId(0x00000002)]
        void PosClose();
        /// <summary>
        /// nComPort is a serial port number. CommOpenTCP further down is the network way to
        /// connect.
        /// </summary>
        [DispId(0x00000004)]
        void PosOpen([In] int nComPort);
        /// <summary>
        /// wSeconds is an unsigned 16-bit value, so timeouts are limited to 0 to 65535 seconds.
        /// </summary>
        [DispId(0x00000006)]
        void SetPurchTimeout([In] ushort wSeconds);
        [DispId(0x0000000a)]
        double LastTrxAmount { [DispId(0x0000000a)]  get; }
        [DispId(0x0000000b)]
        double LastTrxAddAmount { [DispId(0x0000000b)]  get; }
        [DispId(0x0000000d)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string TrxRRN();
        /// <summary>
        /// MerId is a byte, so merchant indexes range from 0 to 255. The amounts cross as doubles,
        /// and the result is an unsigned 32-bit code.
        /// </summary>
        [DispId(0x0000000e)]
        uint PosPurchaseMer([In] double tot_amt, [In] double add_amt, [In] byte MerId);
        [DispId(0x0000000f)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string TrxPAN();
        /// <summary>
        /// This takes the same byte merchant index as PosPurchaseMer and PosGetLastReceiptNum.
        /// </summary>
        [DispId(0x00000010)]
        uint PosSettleMer([In] byte MerId);
        [DispId(0x00000011)]
        int CardExpireYear { [DispId(0x00000011)]  get; }
        [DispId(0x00000012)]
        int CardExpireMonth { [DispId(0x00000012)]  get; }
        [DispId(0x00000013)]
        int EcrNum { [DispId(0x00000013)]  get; }
        [DispId(0x00000014)]
        int EcrReceiptNum { [DispId(0x00000014)]  get; }
        [DispId(0x00000015)]
        int InvoceNumber { [DispId(0x00000015)]  get; }
        /// <summary>
        /// String properties give their getter return a BStr marshaling attribute. The runtime
        /// turns the COM string into a managed string and frees the native copy.
        /// </summary>
        [DispId(0x00000016)]
        string ApprovalCode { [DispId(0x00000016)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        [DispId(0x00000017)]
        int TransactionDateDay { [DispId(0x00000017)]  get; }
        [DispId(0x00000018)]
        int TransactionDateMonth { [DispId(0x00000018)]  get; }
        [DispId(0x00000019)]
        int TransactionTimeHours { [DispId(0x00000019)]  get; }
        [DispId(0x0000001a)]
        int TransactionTimeMinutes { [DispId(0x0000001a)]  get; }
        [DispId(0x0000001b)]
        string IssuerName { [DispId(0x0000001b)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        [DispId(0x0000001c)]
        string MerchantId { [DispId(0x0000001c)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        [DispId(0x0000001d)]
        int ProcessingCode { [DispId(0x0000001d)]  get; }
        [DispId(0x0000001e)]
        int PosEntryMode { [DispId(0x0000001e)]  get; }
        [DispId(0x0000001f)]
        int PosConditionCode { [DispId(0x0000001f)]  get; }
        [DispId(0x00000020)]
        int CaptureReference { [DispId(0x00000020)]  get; }
        [DispId(0x00000021)]
        string CardName { [DispId(0x00000021)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        [DispId(0x00000022)]
        string TerminalID { [DispId(0x00000022)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        [DispId(0x00000031)]
        double LastTrxTotalAmount { [DispId(0x00000031)]  get; }
        [DispId(0x00000032)]
        ushort SalesCount { [DispId(0x00000032)]  get; }
        [DispId(0x00000033)]
        ushort RefundsCount { [DispId(0x00000033)]  get; }
        [DispId(0x00000034)]
        ushort TotalTrxCount { [DispId(0x00000034)]  get; }
        /// <summary>
        /// This returns a signed int, while the purchase, settle and refund calls return uint. Code
        /// that compares results must not mix the two types.
        /// </summary>
        [DispId(0x00000037)]
        int PosVoidBlocking([In] int InvoiceNum);
        [DispId(0x00000049)]
        int BatchId { [DispId(0x00000049)]  get; }
        [DispId(0x0000005b)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string PosGetInfo();
        [DispId(0x00000065)]
        string Receipt { [DispId(0x00000065)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        /// <summary>
        /// Here the merchant index is an int, not the byte used by PosPurchaseMer and PosSettleMer.
        /// Values above 255 type-check here but cannot be passed to those calls.
        /// </summary>
        [DispId(0x00000066)]
        uint PosXReceiptPRN([In] int MerId);
        /// <summary>
        /// The property itself has no DispId attribute; only its getter carries 0x6c.
        /// </summary>
        string NameBank { [DispId(0x0000006c)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        [DispId(0x00000071)]
        void PosGetMultiCurrencyReportByIndex([In] byte reportId);
        [DispId(0x00000076)]
        ushort CurrencyCode { [DispId(0x00000076)]  get; }
        [DispId(0x00000077)]
        void PosConfirm();
        [DispId(0x0000007a)]
        string RNK { [DispId(0x0000007a)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        [DispId(0x0000007b)]
        string ProductCode { [DispId(0x0000007b)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        [DispId(0x0000007c)]
        short TransactionDateYear { [DispId(0x0000007c)]  get; }
        [DispId(0x0000007d)]
        short TransactionTimeSeconds { [DispId(0x0000007d)]  get; }
        [DispId(0x0000007e)]
        string TransactionDateTime { [DispId(0x0000007e)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        [DispId(0x00000081)]
        void LoggingON();
        /// <summary>
        /// This is read and written as a BStr. Together with PosPort and TransportType, it is one
        /// of the only settable properties here.
        /// </summary>
        [DispId(0x00000085)]
        string PosIP { [DispId(0x00000085)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0x00000085)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(0x00000086)]
        ushort PosPort { [DispId(0x00000086)]  get; [DispId(0x00000086)] [param: In] set; }
        [DispId(0x00000087)]
        short TransportType { [DispId(0x00000087)]  get; [DispId(0x00000087)] [param: In] set; }
        /// <summary>
        /// sPort is a signed short, while PosPort is a ushort. A port such as 50000 does not fit,
        /// and an unchecked cast turns it into -15536.
        /// </summary>
        [DispId(0x0000008b)]
        void CommOpenTCP([In] [MarshalAs(UnmanagedType.BStr)] string bsIP, short sPort);
        [DispId(0x0000008d)]
        int LineSignature { [DispId(0x0000008d)]  get; }
        /// <summary>
        /// The path is passed by reference as a BStr, so the native side can replace the string the
        /// caller holds.
        /// </summary>
        [DispId(0x0000008e)]
        void PathToLogging([In] [MarshalAs(UnmanagedType.BStr)] ref string path);
        [DispId(0x0000008f)]
        string DLLVersion { [DispId(0x0000008f)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        [DispId(0x00000090)]
        void PosPing();
        /// <summary>
        /// rRRN is passed by reference as a BStr, like the logging path. The merchant index is a
        /// byte, as in the purchase call.
        /// </summary>
        [DispId(0x0000009b)]
        uint PosRefundRRNMer([In] [MarshalAs(UnmanagedType.BStr)] ref string rRRN, [In] double tot_amt, [In] byte MrId);
        [DispId(0x000000b5)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string Get_MsgCode();
        [DispId(0x000000bb)]
        uint PosGetLastReceiptNum([In] byte MerId);
    }
    /// <summary>
    /// The object of ProgID AxECR98.AxECRClass98 seen through its default interface. Its events
    /// (OnTrxComplete, OnMsgReceived) are hooked by name on the object itself, see
    /// SSI.ECR.CommandBlock.
    /// </summary>
    [ComImport]
    [Guid("EFA160AC-6EBB-11D8-8ED8-B87A66FC103A")]
    public interface AxECRClass98 : IAxECRClass98
    {
    }
    /// <summary>
    /// get_NameBank only reads the NameBank property, so the call goes through that getter's DispId
    /// 0x6c.
    /// </summary>
    public static class AxECRClass98Extensions
    {
        /// <summary>
        /// Reads NameBank, whose DispId sits on the accessor only.
        /// </summary>
        public static string get_NameBank(this AxECRClass98 ecr) => ecr.NameBank;
    }
}
////////////////////////////////////////////////////////////////////////// AxECR98Lib End
