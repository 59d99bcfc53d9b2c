/*
 * Loads a native shared library through a Linux loader and binds each public delegate-typed field
 * of this class to the library export named "BPOSLib_" plus the field's name, using reflection and
 * Marshal.GetDelegateForFunctionPointer. The constructor works in a fixed order: load the library,
 * link the delegates, then call the bound InitializeBPOS and store its result in initializeStatus.
 * A field whose export is not found stays null, so callers must check a field before invoking it.
 * The finalizer calls UninitializeBPOS if it was bound and then clears the library handle, which
 * all instances share.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace POSServer.POSTerminals.Ingenico_linux {
    internal class CBPOSLib_Delegate {

        /// <summary>
        /// Static, so every instance uses this one loader, and it is always the Linux
        /// implementation.
        /// </summary>
        static DllLoadUtils.IDllLoadUtils dllLoadUtils = new DllLoadUtils.DllLoadUtilsLinux();
        /// <summary>
        /// Static and shared by every instance: each constructor overwrites it with its own load
        /// result, and each finalizer resets it to IntPtr.Zero.
        /// </summary>
        static IntPtr dllHandle = IntPtr.Zero;

        /// <summary>
        /// Holds -1 if the library failed to load or linking threw. Otherwise it holds whatever the
        /// native InitializeBPOS returned.
        /// </summary>
        public int initializeStatus;

        /// <summary>
        /// libraryName is passed unchanged to the loader. The constructor calls InitializeBPOS
        /// without a null check, so the library must export BPOSLib_InitializeBPOS once it has
        /// loaded.
        /// </summary>
        public CBPOSLib_Delegate(string libraryName) {
            dllHandle = dllLoadUtils.LoadLibrary(libraryName);
            // A zero handle means the load failed. Returning early skips linking, so every
            // delegate field stays null.
            if (dllHandle == IntPtr.Zero) {
                initializeStatus = -1;
                return;
            } else {
                Serilog.Log.Information("Library successfully loaded");
            }

            // Linking must run first because InitializeBPOS is itself one of the fields it fills.
            if (LinkDelegateWithNativeMethods()) {
                initializeStatus = InitializeBPOS();
            } else {
                // This branch runs only when reflection or marshalling threw. Missing exports do
                // not send linking down this path.
                initializeStatus = -1;
                CommonClasses.Logger.Console.Log("Exception load delegates", CommonClasses.Logger.LogType.Fatal);
            }
            Serilog.Log.Information("Initialize status = " + initializeStatus);
        }

        /// <summary>
        /// Runs on the finalizer thread at a time the garbage collector chooses. It does not unload
        /// the library; it only uninitializes and clears the shared handle.
        /// </summary>
        ~CBPOSLib_Delegate() {
            if (UninitializeBPOS != null) {
                UninitializeBPOS();
            }
            dllHandle = IntPtr.Zero;
        }

        /// <summary>
        /// Returns true once the scan completes, even if some exports were missing. Returns false
        /// only if an exception escaped the loop.
        /// </summary>
        private bool LinkDelegateWithNativeMethods() {
            bool result = false;
            try {
                // GetMembers with no binding flags returns public members only, so a non-public
                // delegate field would never be bound.
                System.Reflection.MemberInfo[] mis = typeof(CBPOSLib_Delegate).GetMembers();
                foreach (System.Reflection.MemberInfo mi in mis) {
                    if (mi.MemberType == System.Reflection.MemberTypes.Field) {
                        // A type declared with the delegate keyword has MulticastDelegate as its
                        // direct base type, so this test picks out the fields declared below and
                        // skips initializeStatus.
                        if (((System.Reflection.FieldInfo)mi).FieldType.BaseType == typeof(Delegate) || ((System.Reflection.FieldInfo)mi).FieldType.BaseType == typeof(MulticastDelegate)) {      // if delegate

                            // The field name is used exactly as declared and lookup is
                            // case-sensitive: for example, the field CommOpenTCP is looked up as
                            // "BPOSLib_CommOpenTCP".
                            string functionName = mi.Name;
                            Type delType = ((System.Reflection.FieldInfo)mi).FieldType;
                            IntPtr functAddr = dllLoadUtils.GetProcAddress(dllHandle, ("BPOSLib_" + functionName));
                            // An export that is not found is skipped silently and leaves its field
                            // null.
                            if (functAddr != IntPtr.Zero) {
                                // The delegate type supplies the native signature, so its
                                // parameter types and MarshalAs attributes must match the exported
                                // function.
                                Delegate deleg = Marshal.GetDelegateForFunctionPointer(functAddr, delType);

                                if (deleg != null) {
                                    ((System.Reflection.FieldInfo)mi).SetValue(this, deleg);
                                }
                            }
                        }
                    }
                }
                // Set only after every field has been visited without an exception.
                result = true;
            } catch (Exception e) {
                Serilog.Log.Fatal(e, "Create LinkDelegateWithNativeMethods");
            }
            return result;
        }

        /// <summary>
        /// Each delegate type is paired with a public field, and the field's name with the BPOSLib_
        /// prefix is the symbol it binds to. Renaming a field changes which export it binds to.
        /// </summary>
        public delegate int _InitializeBPOS();
        public _InitializeBPOS InitializeBPOS;

        public delegate int _UninitializeBPOS();
        public _UninitializeBPOS UninitializeBPOS;

        /// <summary>
        /// With LPStr, a managed string is passed as a null-terminated narrow character string for
        /// the duration of the call.
        /// </summary>
        public delegate int _CommOpen([MarshalAs(UnmanagedType.LPStr)] string sPort, uint nBaudRate);
        public _CommOpen CommOpen;

        public delegate int _CommOpenTCP([MarshalAs(UnmanagedType.LPStr)] string sIP, [MarshalAs(UnmanagedType.LPStr)] string sPort);
        public _CommOpenTCP CommOpenTCP;

        public delegate int _CommOpenAuto(uint nBaudRate);
        public _CommOpenAuto CommOpenAuto;

        public delegate int _CommClose();
        public _CommClose CommClose;

        public delegate int _UseMac(byte type, [MarshalAs(UnmanagedType.LPStr)] string sKey);
        public _UseMac UseMac;

        public delegate int _Confirm();
        public _Confirm Confirm;

        public delegate int _Cancel();
        public _Cancel Cancel;

        /// <summary>
        /// Purchase and Refund take 64-bit amounts, while Void, PurchaseService, Completion and
        /// others take 32-bit uint. Each width must match the native declaration, or the arguments
        /// are read incorrectly.
        /// </summary>
        public delegate int _Purchase(ulong ulAmount, ulong ulAddAmount, byte bMerchIdx);
        public _Purchase Purchase;

        public delegate int _Refund(ulong ulAmount, ulong ulAddAmount, byte bMerchIdx, [MarshalAs(UnmanagedType.LPStr)] string bsRRN);
        public _Refund Refund;

        public delegate int _Void(uint ulInvoiceNum, byte bMerchIdx);
        public _Void Void;

        public delegate int _Settlement(byte bMerchIdx);
        public _Settlement Settlement;

        public delegate int _PrintBatchTotals(byte bMerchIdx);
        public _PrintBatchTotals PrintBatchTotals;

        public delegate int _PurchaseService(byte bMerchIdx, uint ulAmount, [MarshalAs(UnmanagedType.LPStr)] string bsServiceParams);
        public _PurchaseService PurchaseService;

        public delegate int _SetErrorLang(byte bErrorLanguage);
        public _SetErrorLang SetErrorLang;

        public delegate int _IdentifyCard(byte bMerchIdx, [MarshalAs(UnmanagedType.LPStr)] string bsCurrCode, byte bAccNumber);
        public _IdentifyCard IdentifyCard;

        /// <summary>
        /// Declared as returning byte rather than int, as are LastErrorCode, TxnType and SignVerif.
        /// </summary>
        public delegate byte _LastResult();
        public _LastResult LastResult;

        public delegate byte _LastErrorCode();
        public _LastErrorCode LastErrorCode;

        public delegate int _ResponseCode();
        public _ResponseCode ResponseCode;

        /// <summary>
        /// A StringBuilder argument is an output buffer that native code writes into. No length is
        /// passed, so the caller must set Capacity large enough before the call.
        /// </summary>
        public delegate int _DateTime([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _DateTime DateTime;

        public delegate int _RRN([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _RRN RRN;

        public delegate byte _TxnType();
        public _TxnType TxnType;

        public delegate int _TerminalID([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _TerminalID TerminalID;

        public delegate int _MerchantID([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _MerchantID MerchantID;

        public delegate int _AuthCode([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _AuthCode AuthCode;

        /// <summary>
        /// Unlike most buffers here, this one has no MarshalAs attribute, so the default
        /// StringBuilder marshaling for delegate parameters applies. LastStatMsgDescription is the
        /// same.
        /// </summary>
        public delegate int _LastErrorDescription(StringBuilder sVal);
        public _LastErrorDescription LastErrorDescription;

        public delegate int _LastStatMsgCode();
        public _LastStatMsgCode LastStatMsgCode;

        public delegate int _LastStatMsgDescription(StringBuilder sVal);
        public _LastStatMsgDescription LastStatMsgDescription;

        public delegate int _PAN([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _PAN PAN;

        public delegate int _ExpDate([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _ExpDate ExpDate;

        public delegate int _CardHolder([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _CardHolder CardHolder;

        public delegate int _IssueName([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _IssueName IssueName;

        public delegate int _InvoiceNum();
        public _InvoiceNum InvoiceNum;

        public delegate int _TotalsDebitAmt();
        public _TotalsDebitAmt TotalsDebitAmt;

        public delegate int _TotalsDebitNum();
        public _TotalsDebitNum TotalsDebitNum;

        public delegate int _TotalsCreditAmt();
        public _TotalsCreditAmt TotalsCreditAmt;

        public delegate int _TotalsCreditNum();
        public _TotalsCreditNum TotalsCreditNum;

        public delegate int _TotalsCancelledAmt();
        public _TotalsCancelledAmt TotalsCancelledAmt;

        public delegate int _TotalsCancelledNum();
        public _TotalsCancelledNum TotalsCancelledNum;

        public delegate byte _SignVerif();
        public _SignVerif SignVerif;

        public delegate int _Receipt([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _Receipt Receipt;

        public delegate int _emvAID([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _emvAID emvAID;

        public delegate int _EntryMode();
        public _EntryMode EntryMode;

        public delegate int _TxnNum();
        public _TxnNum TxnNum;

        public delegate int _Amount();
        public _Amount Amount;

        public delegate int _AddAmount();
        public _AddAmount AddAmount;

        public delegate int _TermStatus();
        public _TermStatus TermStatus;

        public delegate int _Key();
        public _Key Key;

        public delegate int _Track3([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _Track3 Track3;

        public delegate int _TrnStatus();
        public _TrnStatus TrnStatus;

        public delegate int _Currency([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _Currency Currency;

        public delegate int _TrnBatchNum();
        public _TrnBatchNum TrnBatchNum;

        public delegate int _RNK([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _RNK RNK;

        public delegate int _CurrencyCode([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _CurrencyCode CurrencyCode;

        public delegate int _AddData([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _AddData AddData;

        public delegate int _DiscountName([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _DiscountName DiscountName;

        public delegate int _DiscountAttribute();
        public _DiscountAttribute DiscountAttribute;

        public delegate int _ECRDataTM([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _ECRDataTM ECRDataTM;

        public delegate int _LibraryVersion([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _LibraryVersion LibraryVersion;

        public delegate int _ScenarioData([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _ScenarioData ScenarioData;

        public delegate int _GetTxnNum();
        public _GetTxnNum GetTxnNum;

        /// <summary>
        /// ulOrderNum selects a stored transaction by its position. GetTxnDataByInv instead looks
        /// one up by invoice number and merchant index.
        /// </summary>
        public delegate int _GetTxnDataByOrder(uint ulOrderNum);
        public _GetTxnDataByOrder GetTxnDataByOrder;

        public delegate int _GetTxnDataByInv(uint ulInvoiceNum, byte bMerchIdx);
        public _GetTxnDataByInv GetTxnDataByInv;

        public delegate int _GetBatchTotals(byte bMerchIdx);
        public _GetBatchTotals GetBatchTotals;

        public delegate int _CheckConnection(byte bMerchIdx);
        public _CheckConnection CheckConnection;

        public delegate int _ReqCurrReceipt();
        public _ReqCurrReceipt ReqCurrReceipt;

        public delegate int _PrintLastSettleCopy(byte bMerchIdx);
        public _PrintLastSettleCopy PrintLastSettleCopy;

        public delegate int _PrintBatchJournal(byte bMerchIdx);
        public _PrintBatchJournal PrintBatchJournal;

        public delegate int _ReqReceiptByInv(uint ulInvoiceNum, byte bMerchIdx);
        public _ReqReceiptByInv ReqReceiptByInv;

        /// <summary>
        /// With no MarshalAs attribute, a bool parameter is marshaled as a 4-byte Win32 BOOL by
        /// default.
        /// </summary>
        public delegate int _SetControlMode(bool isCtrlMode);
        public _SetControlMode SetControlMode;

        public delegate int _ReadKey(byte bTimeOut);
        public _ReadKey ReadKey;

        public delegate int _DisplayText(byte bBeep);
        public _DisplayText DisplayText;

        /// <summary>
        /// Here the StringBuilder carries input text to native code rather than receiving output.
        /// </summary>
        public delegate int _SetLine(byte bRow, byte bCol, [MarshalAs(UnmanagedType.LPStr)] StringBuilder bsText, byte bInvert);
        public _SetLine SetLine;

        public delegate int _ExchangeStatuses(byte bECRStatus);
        public _ExchangeStatuses ExchangeStatuses;

        /// <summary>
        /// The RRN is passed as a StringBuilder here, whereas Refund passes it as a string, and
        /// both use LPStr.
        /// </summary>
        public delegate int _Completion(byte bMerchIdx, uint ulAmount, [MarshalAs(UnmanagedType.LPStr)] StringBuilder bsRRN, uint ulInvoiceNum);
        public _Completion Completion;

        public delegate int _ReadCard();
        public _ReadCard ReadCard;

        public delegate int _Balance(byte bMerchIdx, [MarshalAs(UnmanagedType.LPStr)] StringBuilder bsCurrCode, byte bAccNumber);
        public _Balance Balance;

        public delegate int _Deposit(byte bMerchIdx, uint ulAmount, [MarshalAs(UnmanagedType.LPStr)] StringBuilder bsCurrCode, byte bAccNumber);
        public _Deposit Deposit;

        public delegate int _POSGetInfo();
        public _POSGetInfo POSGetInfo;

        public delegate int _POSExTransaction();
        public _POSExTransaction POSExTransaction;

        public delegate int _SelectApp([MarshalAs(UnmanagedType.LPStr)] StringBuilder bsAppName, uint ulAppIdx);
        public _SelectApp SelectApp;

        public delegate int _CloseApp();
        public _CloseApp CloseApp;

        public delegate int _StartScenario(uint ulScenarioID, [MarshalAs(UnmanagedType.LPStr)] StringBuilder bsScenarioData);
        public _StartScenario StartScenario;

        public delegate int _SetExtraPrintData([MarshalAs(UnmanagedType.LPStr)] StringBuilder bsExtraPrintData);
        public _SetExtraPrintData SetExtraPrintData;

        public delegate int _SetExtraXmlData([MarshalAs(UnmanagedType.LPStr)] StringBuilder bsExtraXmlData);
        public _SetExtraXmlData SetExtraXmlData;

        /// <summary>
        /// The lowercase field name is used verbatim, so the export looked up is
        /// "BPOSLib_useLogging".
        /// </summary>
        public delegate int _useLogging(byte bLoggingLevel, [MarshalAs(UnmanagedType.LPStr)] string bsFilePath);
        public _useLogging useLogging;

        /// <summary>
        /// bsFullPath is the path of the file to send, and the two byte codes are passed through
        /// unchanged.
        /// </summary>
        public delegate int _SendFile([MarshalAs(UnmanagedType.LPStr)] StringBuilder bsFullPath, byte bECRDataType, byte bECRCommand);
        public _SendFile SendFile;

        public delegate int _SetScreen(uint ulScreenNumber);
        public _SetScreen SetScreen;

        public delegate int _CorrectTransaction(uint ulAmount, uint ulAddAmount);
        public _CorrectTransaction CorrectTransaction;

        public delegate int _CashAdvance(byte bMerchIdx, uint ulAmount, [MarshalAs(UnmanagedType.LPStr)] StringBuilder sCurrCode, byte bAccNumber);
        public _CashAdvance CashAdvance;

        public delegate int _ReadBankCard();
        public _ReadBankCard ReadBankCard;

        public delegate int _FlagAcquirer();
        public _FlagAcquirer FlagAcquirer;

        /// <summary>
        /// Like the other StringBuilder getters, this one fills a caller-sized buffer and returns
        /// an int status.
        /// </summary>
        public delegate int _CryptedData([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _CryptedData CryptedData;

        public delegate int _ExtraCardData([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _ExtraCardData ExtraCardData;

        public delegate int _Ping();
        public _Ping Ping;

        public delegate int _CheckTerminal();
        public _CheckTerminal CheckTerminal;

        public delegate int _ReqDataFile();
        public _ReqDataFile ReqDataFile;

        public delegate int _DataFile([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _DataFile DataFile;

        public delegate int _PanHash([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        public _PanHash PanHash;

        public delegate int _SlipPrinted();
        public _SlipPrinted SlipPrinted;

        public delegate int _TerminalInfo([MarshalAs(UnmanagedType.LPStr)] StringBuilder sVal);
        /// <summary>
        /// This field is bound the same way as every other delegate field, through reflection at
        /// construction time.
        /// </summary>
        public _TerminalInfo TerminalInfo;
    }
}
