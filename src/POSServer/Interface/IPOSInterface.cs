/*
 * Common operations a POS terminal driver exposes: ping, terminal and merchant info, purchase,
 * refund and void, batch totals, journal and settlement reports, and breaking the running command.
 * Refund and Void both take a PerformVoidDTO.
 */
using CommonClasses;
using Newtonsoft.Json;
using System;

namespace POSServer.Interface
{
    internal interface IPOSInterface
    {
        string id { get; set; }
        bool connected { get; set; }

        Result Ping();

        Result GetTerminalInfo();

        Merchants GetAcquirers();
        Merchants GetMerchants();

        BaseResponseDTO Purchase(PerformPurchaseDTO value);
        BaseResponseDTO Refund(PerformVoidDTO value);
        BaseResponseDTO Void(PerformVoidDTO value);

        BaseResponseDTO GetBatchTotals(string merchant_id = "");
        BaseResponseDTO PrintBatchTotals(string merchant_id = "");
        BaseResponseDTO PrintBatchJournal(string merchant_id = "");
        BaseResponseDTO Settlement(string merchant_id = "");
        BaseResponseDTO PrintLastSettleCopy(string merchant_id = "");

        Result BreakCurrentCommand();
    }
}
