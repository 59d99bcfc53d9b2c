/*
 * Converts a SmartOne terminal reply into the common BaseResponseDTO. The top-level Status sets
 * the first success flag. Each key of the receipt object is then matched case-insensitively and
 * copied into a ResponseDTO. Expiry parts and terminal identity fields are collected during the
 * loop and combined after it. ResolveTerminalStatus then derives terminalStatus from the receipt's
 * status and error values, separately from the success flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommonClasses;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.ClassesExtension;
using POSServer.POSTerminals.CYSANO.SmartOne;
using POSServer.POSTerminals.CYSANO.SmartOne.Enums;
using POSServer.POSTerminals.CYSANO.SmartOne.Responses;
using Serilog;
using Newtonsoft.Json.Linq;

namespace POSServer.POSTerminals.CYSANO.SmartOne;

/// <summary>
/// Converts <see cref="CheckResponse"/> to <see cref="BaseResponseDTO"/>.
///
/// Receipt fields are taken from the <c>print_data</c> object when present,
/// otherwise from the data object itself. Unknown fields are kept
/// through <c>AddExternalKey</c>.
/// </summary>
internal static class SmartOneResponseParser
{
    internal static BaseResponseDTO Parse(this CheckResponse checkResponse, ILogger logger = null)
    {
        if (checkResponse == null)
        {
            throw new ArgumentNullException(nameof(checkResponse));
        }

        var convert = new BaseResponseDTO();
        var result = new ResponseDTO();

        // This is the starting value; a txnresult key further down can only lower it.
        convert.success = checkResponse.Status.GetValueOrDefault() == ResponseStatus.Success;

        // When Data is missing or is not a JSON object, only success is set; result and
        // terminalStatus are never assigned.
        if (!(checkResponse.Data is JObject payload))
        {
            return convert;
        }

        // A print_data value that is not an object is treated as absent, and fields are read from
        // the payload itself.
        var printData = payload.ContainsKey("print_data")
            ? payload["print_data"] as JObject
            : null;
        if (printData == null)
        {
            printData = payload;
        }

        string status = string.Empty;
        string cardError = string.Empty;
        string expMonthRaw = string.Empty;
        string expYearRaw = string.Empty;
        var terminal_info = new Dictionary<string, string>();

        foreach (var kv in printData)
        {
            // Keys are lowercased first, so "RRN" and "rrn" both land in rrn, and the later one
            // wins if both appear.
            switch (kv.Key.ToLowerInvariant())
            {
                case "status":
                    {
                        status = kv.Value?.ToString();
                    }
                    break;

                case "error":
                    {
                        cardError = kv.Value?.ToString();
                    }
                    break;

                case "amount":
                    {
                        var rawAmount = kv.Value?.ToString();
                        // An amount that cannot be parsed, such as a negative number, leaves
                        // amount unset instead of failing the whole parse.
                        if (uint.TryParse(rawAmount, NumberStyles.Any, CultureInfo.InvariantCulture, out uint parsedAmount))
                            result.amount = parsedAmount;
                    }
                    break;

                case "currency":
                    {
                        // The currency may be an object, in which case its numericCode is used, or
                        // a plain value that is used as it stands.
                        if (kv.Value is JObject currencyObj)
                            result.currency_code = currencyObj["numericCode"]?.ToString();
                        else
                            result.currency_code = kv.Value?.ToString();
                    }
                    break;

                case "binname":
                    {
                        result.payment_system = kv.Value?.ToString();
                    }
                    break;

                case "maskedpan":
                    {
                        result.pan = kv.Value?.ToString();
                    }
                    break;

                case "expirydateyear":
                    {
                        expYearRaw = kv.Value?.ToString();
                    }
                    break;

                case "expirydatemonth":
                    {
                        expMonthRaw = kv.Value?.ToString();
                    }
                    break;

                case "rrn":
                    {
                        result.rrn = kv.Value?.ToString();
                    }
                    break;

                case "authcode":
                    {
                        result.auth_code = kv.Value?.ToString();
                    }
                    break;

                case "invoice":
                    {
                        result.receipt_no = kv.Value?.ToString();
                    }
                    break;

                case "printdata":
                    {
                        result.receipt = kv.Value?.ToString();
                    }
                    break;

                case "operationtype":
                    {
                        string operation = kv.Value?.ToString();
                        switch (operation.ToLowerInvariant())
                        {
                            case "purchase":
                                result.txn_type = (int)TxnTypes.Purchase;
                                break;
                            case "refund":
                                result.txn_type = (int)TxnTypes.Refund;
                                break;
                            // A void is reported as RefundRequest, not as a separate type.
                            case "void":
                                result.txn_type = (int)TxnTypes.RefundRequest;
                                break;
                            // Other operation names are not dropped; they are kept as an external
                            // key under the original key name.
                            default:
                                try { result.AddExternalKey(kv.Key, operation); } 
                                catch (Exception exp) 
                                { 
                                    if(logger != null)
                                    {
                                        logger.Fatal(exp.Message);
                                    }
                                    
                                }
                                break;
                        }
                    }
                    break;

                case "merchantid":
                    {
                        result.merchant_id = kv.Value?.ToString();
                    }
                    break;

                case "terminalid":
                    {
                        result.terminal = kv.Value?.ToString();
                    }
                    break;

                case "terminalname":
                {
                    // terminalname fills the id part of terminal_info, not the terminal field.
                    var terminalId = kv.Value?.ToString();
                    if (!string.IsNullOrWhiteSpace(terminalId))
                    {
                        terminal_info["id"] = terminalId;
                    }
                }
                    break;

                case "serialnumber":
                {
                    var sn = kv.Value?.ToString();
                    if (!string.IsNullOrWhiteSpace(sn))
                    {
                        terminal_info["sn"] = $"S/N {sn}";
                    }
                }
                    break;

                case "txnresult":
                    {
                        string txnResult = kv.Value?.ToString();
                        // txnresult can only turn success off. When Status was Success, any value
                        // other than OK, SUCCESS or APPROVED, for example DECLINED, makes success
                        // false.
                        if (convert.success)
                        {
                            convert.success = string.Equals(txnResult, "OK", StringComparison.OrdinalIgnoreCase) ||
                                              string.Equals(txnResult, "SUCCESS", StringComparison.OrdinalIgnoreCase) ||
                                              string.Equals(txnResult, "APPROVED", StringComparison.OrdinalIgnoreCase);
                        }
                    }
                    break;

                case "txntime":
                    {
                        var rawTime = kv.Value?.ToString();
                        // AdjustToUniversal converts a time that carries an offset to UTC before
                        // it is formatted as dd.MM.yyyy HH:mm:ss. Text that cannot be parsed
                        // leaves date_time unset.
                        if (DateTime.TryParse(rawTime, CultureInfo.InvariantCulture,
                                DateTimeStyles.AdjustToUniversal, out DateTime txnTime))
                        {
                            result.date_time = txnTime.ToString("dd.MM.yyyy HH:mm:ss");
                        }
                    }
                    break;

                case "bankname":
                    {
                        result.bank_name = kv.Value?.ToString();
                    }
                    break;

                case "licenseid":
                {
                    var licenseId = kv.Value?.ToString();
                    if (!string.IsNullOrWhiteSpace(licenseId))
                    {
                        terminal_info["lic"] = $"lic. {licenseId}";
                    }
                }
                    break;

                case "versionname":
                {
                    var versionName = kv.Value?.ToString();
                    if (!string.IsNullOrWhiteSpace(versionName))
                    {
                        terminal_info["ver"] = $"ver. {versionName}";
                    }
                }
                    break;

                // Unrecognized keys are carried over through AddExternalKey. Its exceptions are
                // logged when a logger is given and ignored otherwise, so one bad key never stops
                // the parse.
                default:
                    try { result.AddExternalKey(kv.Key, kv.Value); } 
                    catch (Exception exp) 
                    {
                        if(logger != null)
                        {
                            logger.Fatal(exp.Message);
                        }
                    }
                    break;
            }
        }

        // Both parts must parse as integers. D2 pads to at least two digits: year "27" with month
        // "3" gives "2703", while a four-digit year gives six digits.
        if (!string.IsNullOrWhiteSpace(expYearRaw) && int.TryParse(expYearRaw, out int expYear) &&
            !string.IsNullOrWhiteSpace(expMonthRaw) && int.TryParse(expMonthRaw, out int expMonth))
        {
            result.exp_date = expYear.ToString("D2") + expMonth.ToString("D2");
        }

        // Joins whichever parts are present in a fixed order, whatever their order in the reply,
        // for example "T1, S/N 55, ver. 2".
        if (terminal_info.Count > 0)
        {
            // Порядок: identity → service-блок (через запятую).
            string[] order = { "id", "sn", "lic", "ver" };
            result.terminal_info = string.Join(", ",
                order.Where(k => terminal_info.ContainsKey(k))
                     .Select(k => terminal_info[k]));
        }

        convert.result = result;
        // terminalStatus is taken only from the status and error keys and is not checked against
        // success.
        convert.terminalStatus = ResolveTerminalStatus(status, cardError);

        return convert;
    }

    /// <summary>
    /// An empty status gives None. APPROVED or SUCCESS gives Success, and DECLINED gives Decline.
    /// ERROR gives TransactionCanceledByUser only when the error is CANCELLED_BY_USER; otherwise it
    /// breaks out to Error. Anything else gives ResultCodeIsUnknown.
    /// </summary>
    private static TerminalStatuses ResolveTerminalStatus(string status, string error)
    {
        if (string.IsNullOrEmpty(status))
            return TerminalStatuses.None;

        switch (status.ToUpperInvariant())
        {
            case "APPROVED":
            case "SUCCESS":
                return TerminalStatuses.Success;
            case "ERROR":
                if (string.Equals(error, "CANCELLED_BY_USER", StringComparison.OrdinalIgnoreCase))
                    return TerminalStatuses.TransactionCanceledByUser;
                break;
            case "DECLINED":
                return TerminalStatuses.Decline;
            default:
                return TerminalStatuses.ResultCodeIsUnknown;
        }

        return TerminalStatuses.Error;
    }
}
