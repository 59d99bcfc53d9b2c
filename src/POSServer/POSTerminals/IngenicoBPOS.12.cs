/*
 * Runs merchant listing, batch totals, batch journal printing, settlement and last-settlement
 * copies on the terminal held in POSTerminal. Every command except BreakCurrentCommand opens the
 * connection (CommOpenByType or OpenConnect), issues one terminal call, reads the outcome through
 * ReturnValues, then calls CommClose. Totals and settlement make a second exchange,
 * ReqCurrReceipt, to attach the receipt. The merchant_id argument is a receiver index parsed as a
 * byte. When the terminal leaves txn_type at NONE, it is replaced with a status naming the
 * operation.
 */
using RestSharp;
using Serilog;
using System;
using System.Collections.Generic;

namespace POSServer.POSTerminals
{
    internal partial class IngenicoBPOS : POSInterfaceBase
    {
        /// <summary>
        /// Builds the merchant list in one of two ways, chosen by isGetAlternativeMerchants. If
        /// POSTerminal is null or the connection cannot be opened, an empty array is returned and
        /// CommClose is not called.
        /// </summary>
        public override CommonClasses.Merchants GetMerchants()
        {
            Log.Information($"Start run command \"GetMerchants\"");
            List<CommonClasses.Merchant> merchants = new List<CommonClasses.Merchant>();
            // Because of short-circuit evaluation, CommOpenByType is only attempted when a
            // terminal object exists.
            if (POSTerminal != null && CommOpenByType())
            {
                if (isGetAlternativeMerchants)
                {
                    POSTerminal.POSGetInfo();
                    var result = ReturnValues();
                    if (result.success && !string.IsNullOrWhiteSpace(result.result.terminal_info))
                    {
                        // The first '/' segment is skipped and each later segment becomes a
                        // merchant whose id is its position; for "A/B/C" the result is ids "1","2"
                        // with names "B","C", and a string with no '/' yields no merchants.
                        var merchant_names = result.result.terminal_info.Split('/');
                        var count = merchant_names.Length;
                        if (count > 1)
                        {
                            for (int i = 1; i < count; i++)
                            {
                                merchants.Add(new CommonClasses.Merchant
                                {
                                    id = i.ToString(),
                                    name = merchant_names[i]
                                });
                            }
                        }
                    }
                }
                else
                {
                    //Receiver connection test
                    bool first = true;
                    // Probes receivers 1 to 254 in order; because i is a byte, the bound of 255
                    // keeps the loop from wrapping around to 0.
                    for (byte i = 1; first && i < 255; i++)
                    {
                        try
                        {
                            POSTerminal.CheckConnection(i);
                            var result = ReturnValues();
                            if (result.success && !string.IsNullOrWhiteSpace(result.result.merchant_id))
                            {
                                Log.Information($"{i} => {POSTerminal.MerchantID}");
                                merchants.Add(new CommonClasses.Merchant
                                {
                                    id = i.ToString(),
                                    name = result.result.merchant_id
                                });
                            }
                            else
                            {
                                // Probing stops at the first receiver without a merchant_id, so
                                // receivers after a gap are never listed.
                                first = false;
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception also ends probing, but merchants already collected are
                            // still returned.
                            first = false;
                            Log.Fatal(ex.Message);
                        }
                    }
                }

                POSTerminal.CommClose();
            }

            return new CommonClasses.Merchants { merchants = merchants.ToArray() };
        }

        /// <summary>
        /// If OpenConnect fails, the result object it produced is returned without any terminal
        /// command.
        /// </summary>
        public override CommonClasses.BaseResponseDTO GetBatchTotals(string merchant_id = "")
        {
            Log.Information($"Start run command \"GetBatchTotals({merchant_id})\"");
            CommonClasses.BaseResponseDTO result = null;
            if (OpenConnect(out result))
            {
                byte receiver_index = 0;
                try
                {
                    // An empty, non-numeric or out-of-range merchant_id (e.g. "", "abc", "300")
                    // throws here; the error is logged and receiver index 0 is used instead.
                    receiver_index = byte.Parse(merchant_id);
                }
                catch (Exception ex)
                {
                    Log.Fatal(ex.Message ?? "");
                }
                POSTerminal.GetBatchTotals(receiver_index);
                var responce_result = ReturnValues();
                // Copies the totals outcome before asking for the receipt, so a failed receipt
                // request does not lose it.
                result.success = responce_result.success;
                result.result = responce_result.result;
                if (responce_result.success)
                {
                    // A second request fetches the receipt; if it fails, the totals result is
                    // returned without a receipt.
                    POSTerminal.ReqCurrReceipt();
                    var responce_result2 = ReturnValues();
                    if (responce_result2.success)
                    {
                        result.result.receipt = responce_result2.result.receipt;
                    }
                    // Only a NONE value is overwritten, so a transaction type reported by the
                    // terminal is kept.
                    if (result?.result != null && result.result.txn_type == (int)TerminalOperStatus.NONE)
                    {
                        result.result.txn_type = (int)TerminalOperStatus.BatchTotals;
                    }
                }
                POSTerminal.CommClose();
            }
            return result;
        }
        /// <summary>
        /// Follows the same flow as GetBatchTotals with the print command, and also tags an untyped
        /// result as BatchTotals.
        /// </summary>
        public override CommonClasses.BaseResponseDTO PrintBatchTotals(string merchant_id = "")
        {
            Log.Information($"Start run command \"PrintBatchTotals({merchant_id})\"");
            CommonClasses.BaseResponseDTO result = null;
            if (OpenConnect(out result))
            {
                byte receiver_index = 0;
                try
                {
                    receiver_index = byte.Parse(merchant_id);
                }
                catch (Exception ex)
                {
                    Log.Fatal(ex.Message ?? "");
                }
                POSTerminal.PrintBatchTotals(receiver_index);//Start print batch
                var responce_result = ReturnValues();
                result.success = responce_result.success;
                result.result = responce_result.result;
                if (responce_result.success)
                {
                    POSTerminal.ReqCurrReceipt();
                    var responce_result2 = ReturnValues();
                    if (responce_result2.success)
                    {
                        result.result.receipt = responce_result2.result.receipt;
                    }
                    if (result?.result != null && result.result.txn_type == (int)TerminalOperStatus.NONE)
                    {
                        result.result.txn_type = (int)TerminalOperStatus.BatchTotals;
                    }
                }
                POSTerminal.CommClose();
            }
            return result;
        }

        /// <summary>
        /// Makes no receipt request, and the txn_type check sits outside any success test, so a
        /// failed journal result is tagged as well.
        /// </summary>
        public override CommonClasses.BaseResponseDTO PrintBatchJournal(string merchant_id = "")
        {
            Log.Information($"Start run command \"PrintBatchJournal({merchant_id})\"");
            CommonClasses.BaseResponseDTO result = null;
            if (OpenConnect(out result))
            {
                byte receiver_index = 0;
                try
                {
                    receiver_index = byte.Parse(merchant_id);
                }
                catch (Exception ex)
                {
                    Log.Fatal(ex.Message ?? "");
                }
                POSTerminal.PrintBatchJournal(receiver_index);
                var responce_result = ReturnValues();
                result.success = responce_result.success;
                result.result = responce_result.result;
                if (result?.result != null && result.result.txn_type == (int)TerminalOperStatus.NONE)
                {
                    result.result.txn_type = (int)TerminalOperStatus.PrintBatchJournal;
                }
                POSTerminal.CommClose();
            }
            return result;
        }

        /// <summary>
        /// Unlike the totals methods, an empty or whitespace merchant_id maps to index 0 without an
        /// exception, while an unparsable one throws inside the try and skips the terminal command.
        /// In that case, result keeps whatever OpenConnect put there.
        /// </summary>
        public override CommonClasses.BaseResponseDTO Settlement(string merchant_id = "")
        {
            Log.Information($"Start run command \"Settlement({merchant_id})\"");
            CommonClasses.BaseResponseDTO result = null;
            if (OpenConnect(out result))
            {
                try
                {
                    byte receiver_index = string.IsNullOrWhiteSpace(merchant_id) ? (byte)0 : byte.Parse(merchant_id);
                    POSTerminal.Settlement(receiver_index);//Start settlement process
                    var responce_result = ReturnValues();
                    result.success = responce_result.success;
                    result.result = responce_result.result;
                    if (responce_result.success)
                    {
                        POSTerminal.ReqCurrReceipt();
                        var responce_result2 = ReturnValues();
                        if (responce_result2.success)
                        {
                            result.result.receipt = responce_result2.result.receipt;
                        }
                        // Tagging happens only on success, after the receipt is attached.
                        if (result?.result != null && result.result.txn_type == (int)TerminalOperStatus.NONE)
                        {
                            result.result.txn_type = (int)TerminalOperStatus.Settlement;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Fatal(ex.Message ?? "");
                }
                // Sits outside the try, so the connection is closed even when parsing or the
                // terminal exchange throws.
                POSTerminal.CommClose();
            }
            return result;
        }

        /// <summary>
        /// Handles merchant_id as Settlement does, but makes no receipt request and tags any
        /// untyped result, whether or not it succeeded.
        /// </summary>
        public override CommonClasses.BaseResponseDTO PrintLastSettleCopy(string merchant_id = "")
        {
            Log.Information($"Start run command \"PrintLastSettleCopy({merchant_id})\"");
            CommonClasses.BaseResponseDTO result = null;
            if (OpenConnect(out result))
            {
                try
                {
                    byte receiver_index = string.IsNullOrWhiteSpace(merchant_id) ? (byte)0 : byte.Parse(merchant_id);
                    POSTerminal.PrintLastSettleCopy(receiver_index);
                    var responce_result = ReturnValues();
                    result.success = responce_result.success;
                    result.result = responce_result.result;
                    if (result?.result != null && result.result.txn_type == (int)TerminalOperStatus.NONE)
                    {
                        result.result.txn_type = (int)TerminalOperStatus.PrintLastSettlement;
                    }
                }
                catch (Exception ex)
                {
                    Log.Fatal(ex.Message ?? "");
                }
                POSTerminal.CommClose();
            }
            return result;
        }

        /// <summary>
        /// Does not contact the terminal.
        /// </summary>
        public override CommonClasses.Result BreakCurrentCommand()
        {
            Log.Information($"Start run command \"BreakCurrentCommand\"");
            // Always reports failure, so callers cannot interrupt a running command on this
            // terminal.
            return CommonClasses.Result.Fail("This is command not support");
        }

    }
}
