/*
 * Runs a card purchase on the Ingenico terminal and turns the device's outcome into a
 * BaseResponseDTO. Outside PaymentSignMode it opens the link with CommOpenByType and sends
 * Purchase. In PaymentSignMode it reuses the link without opening it and sends CorrectTransaction
 * or Cancel. ReturnValues reads each result, and Confirm follows only when isConfirmEnabled is
 * false. Failures at every stage go through getStatusCode to a code, localized texts in lang, and
 * the terminal's own error description. The link is closed at the end except in sign mode.
 */
using CommonClasses;
using CommonClasses.ClassesExtension;
using CommonClasses.Localization;
using CommonClasses.Devices.POSTerminal.Statuses;
using Newtonsoft.Json;
using Serilog;
using Serilog.Events;
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Management;
using System.Text.Json;

namespace POSServer.POSTerminals
{
    partial class IngenicoBPOS: POSInterfaceBase
    {
        /// <summary>
        /// Amount and discount are cast to ulong, and merchant_id must parse as a byte. A
        /// non-numeric value or one above 255, such as "256", throws inside the try and is reported
        /// through the catch block.
        /// </summary>
        public override BaseResponseDTO Purchase(PerformPurchaseDTO value)
        {
            Log.Information("Start run command \"Purchase\"");
            var task = new BaseResponseDTO();
            if (value == null)
            {
                task.success = false;
                task.terminalStatus = TerminalStatuses.ValueIsNullOrEmpty;
                task.code = TerminalStatuses.ValueIsNullOrEmpty.Code();
                task.error = TerminalStatuses.ValueIsNullOrEmpty.Description(lang);
                task.msg = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(lang);
                Log.Information("Return: "+ JsonConvert.SerializeObject(task));
                return task;
            }

            Log.Information("Runing command \"CommOpenByType\"");
            // The || short-circuits, so CommOpenByType is not called in sign mode. Outside sign
            // mode, a false result skips to the failure branch at the end.
            if (PaymentSignMode || CommOpenByType())
            {
                try
                {Log.Information("Runing command \"Purchase\"");
                    if (PaymentSignMode)
                    {
                        // Any Continue_Payment other than true sends Cancel, not
                        // CorrectTransaction.
                        if (value.Continue_Payment == true)
                        {Log.Information("Runing command \"CorrectTransaction\"");
                            POSTerminal.CorrectTransaction((ulong)value.amount, (ulong)value.discount);
                        }
                        else
                        {
                            Log.Information("Runing command \"Cancel\"");
                            POSTerminal.Cancel();
                        }
                    }
                    else
                    {
                        POSTerminal.Purchase((ulong)value.amount, (ulong)value.discount, byte.Parse(value.merchant_id));
                    }

                    // ReturnValues reports on whichever command was just sent: Purchase,
                    // CorrectTransaction or Cancel.
                    var resSucc = ReturnValues();
                    if (resSucc.success && !PaymentSignMode)
                    {
                        // Outside sign mode, a success without an rrn is downgraded to failure and
                        // logged as fatal, so it takes the error path below.
                        if (String.IsNullOrEmpty(resSucc.result?.rrn))
                        {
                            resSucc.success = false;
                            Log.Fatal("Incorrect status 'success' for returns value. Data > " + JsonConvert.SerializeObject(resSucc));
                        }
                    }
                    if (resSucc.success)
                    {
                        task.result = resSucc.result;
                        // In sign mode the result is returned with the PaymentSignMode status, and
                        // task.success is not set in this branch.
                        if (PaymentSignMode)
                        {
                            task.terminalStatus = TerminalStatuses.PaymentSignMode;
                            task.code = TerminalStatuses.PaymentSignMode.Code();
                        }
                        else if (!isConfirmEnabled)
                        {
                            Log.Information("Runing command \"Confirm\"");
                            POSTerminal.Confirm();
                            // resSucc now holds the Confirm outcome, which the final check below
                            // uses instead of the purchase outcome.
                            resSucc = ReturnValues();
                            if (resSucc.success)
                            {
                                task.success = true;
                                try
                                {
                                    // LastErrorCode 4 with ResponseCode -8, 8 or 1008 is reported
                                    // as code 0. For example, LastErrorCode 4 with ResponseCode 8
                                    // gives code 0. Otherwise the text of LastErrorCode is parsed,
                                    // and the code stays unchanged if parsing fails.
                                    if((int)POSTerminal.LastErrorCode == 4 && (POSTerminal.ResponseCode == -8 || POSTerminal.ResponseCode == 8 || POSTerminal.ResponseCode == 1008))
                                        task.code = 0;
                                    else if(int.TryParse(POSTerminal.LastErrorCode.ToString(), out int codeVal))
                                        task.code = codeVal;
                                }
                                catch (Exception e)
                                {
                                    // A failure while reading these codes is only logged, so
                                    // task.success stays true.
                                    Log.Fatal(e.Message??"");
                                }
                            }
                            else
                            {
                                // Confirm failed; the mapping below matches the one used for a
                                // failed purchase.
                                TerminalStatuses Statuscode = getStatusCode();
                                if (Statuscode == TerminalStatuses.None)
                                {
                                    task.code = TerminalStatuses.ResultCodeIsUnknown.Code();
                                    // With no mapped status, the error is built from the raw
                                    // fields. For example, LastErrorCode 4, ResponseCode 51 and a
                                    // blank description give "ResponseCode=51 : Unknown
                                    // description".
                                    task.error = $"{(POSTerminal.LastErrorCode == 4 ? $"ResponseCode={POSTerminal.ResponseCode}" : $"ErrorCode={POSTerminal.LastErrorCode}")} " +
                                                 $"{(!String.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) ? $": {POSTerminal.LastErrorDescription}" : ": Unknown description")}";
                                    task.msg = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(lang);

                                }
                                else
                                {
                                    task.code = Statuscode.Code();
                                    task.error = Statuscode.Description(lang);
                                    if (!String.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription))
                                        task.error = $"{task.error}. {POSTerminal.LastErrorDescription}";
                                    task.msg = Statuscode.DescriptionAdditional(lang);
                                }
                            }
                        }
                        // BPOS1_NO_CONFIRM sends no Confirm: the approved purchase is the outcome.
                        else
                            task.success = true;
                    }
                    else
                    {
                        // When LastResult is 2, Cancel is sent before the failure is reported.
                        if ((int)POSTerminal.LastResult == 2)
                        {
                            Log.Information("Runing command \"Cancel\"");
                            POSTerminal.Cancel();
                        }
                        // For a failed purchase the code comes from getStatusCode, or from the raw
                        // terminal fields when it returns None.
                        TerminalStatuses Statuscode = getStatusCode();
                        if (Statuscode == TerminalStatuses.None)
                        {
                            task.code = TerminalStatuses.ResultCodeIsUnknown.Code();
                            task.error = $"{(POSTerminal.LastErrorCode == 4 ? $"ResponseCode={POSTerminal.ResponseCode}" : $"ErrorCode={POSTerminal.LastErrorCode}")} " +
                                         $"{(!String.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) ? $": {POSTerminal.LastErrorDescription}" : ": Unknown description")}";
                            task.msg = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(lang);
                        }
                        else
                        {
                            task.code = Statuscode.Code();
                            task.error = Statuscode.Description(lang);
                            if (!String.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription))
                                task.error = $"{task.error}. {POSTerminal.LastErrorDescription}";
                            task.msg = Statuscode.DescriptionAdditional(lang);
                        }

                    }

                    // This covers both the failed purchase and the failed Confirm; on success
                    // task.success is set by Confirm, or directly when no Confirm is sent.
                    if (!resSucc.success)
                    {
                        task.success = false;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the terminal calls or from parsing ends here.
                    // AdditionalData supplies the code and texts, and the request is serialized
                    // into the error for diagnosis.
                    task.success = false;
                    var addData = ex.AdditionalData();
                    task.code = addData.ErrorCode;
                    task.error = addData.ErrorMessage + " => value : " + JsonConvert.SerializeObject(value);
                    task.msg = addData.ErrorDescription;
                }

                // This runs after the catch too, because the catch does not rethrow, so the link
                // is closed on both success and exception outside sign mode.
                if (!PaymentSignMode)
                    POSTerminal.CommClose();
            }
            else
            {
                task.success = false;
                // Opening the link failed, so no terminal command was sent.
                TerminalStatuses Statuscode = getStatusCode();

                if (Statuscode == TerminalStatuses.None)
                {
                    task.code = TerminalStatuses.ResultCodeIsUnknown.Code();
                    task.error = $"{(POSTerminal.LastErrorCode == 4 ? $"ResponseCode={POSTerminal.ResponseCode}" : $"ErrorCode={POSTerminal.LastErrorCode}")} " +
                                 $"{(!String.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) ? $": {POSTerminal.LastErrorDescription}" : ": Unknown description")}";
                    task.msg = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(lang);
                }
                else
                {
                    // The mode check ignores case. In TCP mode any recognised status is replaced
                    // with HostNotFound, while an unmapped status still uses the raw error text.
                    if (Mode.ToLower().Equals("commopentcp"))
                    {
                        Statuscode = TerminalStatuses.HostNotFound;
                    }
                    task.code = Statuscode.Code();
                    task.error = Statuscode.Description(lang);
                    if (!String.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription))
                        task.error = $"{task.error}. {POSTerminal.LastErrorDescription}";
                    task.msg = Statuscode.DescriptionAdditional(lang);
                }
            }
            // Every path that gets past the null check logs its response here once before
            // returning.
            Log.Information("Return: " + JsonConvert.SerializeObject(task));
            return task;
        }
    }
}
