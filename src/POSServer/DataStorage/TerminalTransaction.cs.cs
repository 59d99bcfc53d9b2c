using CommonClasses;
using System;

namespace POSServer.DataStorage
{
    /// <summary>
    /// Transaction from terminal
    /// </summary>
    class TerminalTransaction
    {
        /// <summary>
        /// GUID of request
        /// </summary>
        public string Id_Request { get; set; } = string.Empty;
        /// <summary>
        /// Terminal GUID
        /// </summary>
        public string Id_Terminal { get; set; } = string.Empty;

        /// <summary>
        /// Transaction type code
        /// </summary>
        public byte TxnTypeCode { get; set; }
        /// <summary>
        /// Transaction type code converted to <see cref="TransactionType"/>
        /// </summary>
        public TransactionType TxnType { get; set; }
        /// <summary>
        /// Transaction data from terminal
        /// </summary>
        public byte[] TransactionData { get; set; } = new byte[0];
        /// <summary>
        /// Date of execution of request
        /// </summary>
        public DateTime TransactionDate { get; set; } = System.DateTime.Now;
    }
}
