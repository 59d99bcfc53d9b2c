using System;

namespace CommonClasses.Helpers
{
    public static class TransactionTypeHelper
    {
        /// <summary>
        /// TransactionType of a txn_type code; a code with no member gives Undefined.
        /// </summary>
        public static TransactionType GetTransactionType(byte code)
        {
            return Enum.IsDefined(typeof(TransactionType), code) ? (TransactionType)code : TransactionType.Undefined;
        }
    }
}
