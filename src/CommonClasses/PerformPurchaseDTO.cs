/*
 * Carries the cash register's purchase and cancel requests. Amounts are unsigned whole numbers,
 * and the JSON keys are the member names.
 */
namespace CommonClasses
{
    /// <summary>
    /// Purchase request of the cash register.
    /// </summary>
    public class PerformPurchaseDTO
    {
        public string id { get; set; }
        public uint amount { get; set; }
        public uint discount { get; set; }
        public uint discountedAmount { get; set; }
        public string merchant_id { get; set; }
        public int amountOfParts { get; set; }
        public bool facepay { get; set; }
        /// <summary>
        /// Nullable, so step, Continue_Payment and Confirm_Signature stay null when the request
        /// leaves them out.
        /// </summary>
        public uint? step { get; set; }
        public bool? Continue_Payment { get; set; }
        public bool? Confirm_Signature { get; set; }
        public bool RequireAck { get; set; }
    }

    /// <summary>
    /// Cancel (void or refund) request of the cash register.
    /// </summary>
    public class PerformVoidDTO
    {
        public string id { get; set; }
        public uint amount { get; set; }
        public uint discount { get; set; }
        public string merchant_id { get; set; }
        public string rrn { get; set; }
        /// <summary>
        /// Stays an empty string rather than null when the request leaves it out.
        /// </summary>
        public string invoicenum { get; set; } = string.Empty;
        public string auth_code { get; set; }
        public bool RequireAck { get; set; }
    }
}
