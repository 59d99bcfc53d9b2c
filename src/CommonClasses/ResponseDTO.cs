/*
 * Data of one terminal operation. The members are named as the JSON keys, texts are strings, and
 * counts and amounts are unsigned integers. Keys outside this set go into AdditionalProperties
 * through AddExternalKey.
 */
using System.Collections.Generic;

namespace CommonClasses
{
    /// <summary>
    /// Data of a terminal operation; the JSON names are the member names.
    /// </summary>
    public class ResponseDTO
    {
        public string terminal_id { get; set; }
        public string terminal { get; set; }
        public string merchant_id { get; set; }
        public string pan { get; set; }
        public string card_mask { get; set; }
        public string rrn { get; set; }
        public string currency { get; set; }
        public string currency_code { get; set; }
        public string auth_code { get; set; }
        public string date_time { get; set; }
        public uint invoice_num { get; set; }
        public string receipt_no { get; set; }
        public string exp_date { get; set; }
        public string card_holder { get; set; }
        public string issuer_name { get; set; }
        public string payment_system { get; set; }
        public string bankAcquirer { get; set; }
        public string bank_name { get; set; }
        public uint totals_debit_num { get; set; }
        public uint totals_debit_amt { get; set; }
        public uint totals_credit_num { get; set; }
        public uint totals_credit_amt { get; set; }
        public uint totals_cancelled_num { get; set; }
        public uint totals_cancelled_amt { get; set; }
        public bool sign_verif { get; set; }
        public bool signature_required { get; set; }
        public uint txn_num { get; set; }
        public uint amount { get; set; }
        public uint add_amount { get; set; }
        public uint discountedAmount { get; set; }
        /// <summary>
        /// Byte code of the transaction type. Operations values are written here, and
        /// TransactionTypeHelper.GetTransactionType maps a code back, giving Undefined for a code
        /// that has no member.
        /// </summary>
        public byte txn_type { get; set; }
        public ushort entry_mode { get; set; }
        public string emv_aid { get; set; }
        public string scenario_data { get; set; }
        public string terminal_info { get; set; }
        public string receipt { get; set; }
        /// <summary>
        /// Null until the first AddExternalKey call creates it.
        /// </summary>
        public IDictionary<string, object> AdditionalProperties { get; set; }

        /// <summary>
        /// Adds a value under a key of its own; a key given twice throws.
        /// </summary>
        public void AddExternalKey(string key, object value)
        {
            // Created on first use, so a response without extra keys keeps the property null.
            if (AdditionalProperties == null)
                AdditionalProperties = new Dictionary<string, object>();
            // Dictionary.Add throws ArgumentException on a repeated key and ArgumentNullException
            // on a null key. For example, adding "x" twice throws on the second call, and the
            // first value stays.
            AdditionalProperties.Add(key, value);
        }
    }
}
