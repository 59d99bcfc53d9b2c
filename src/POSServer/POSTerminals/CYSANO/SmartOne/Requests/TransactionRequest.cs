using Newtonsoft.Json;

namespace POSServer.POSTerminals.CYSANO.SmartOne.Requests
{
    /// <summary>
    /// Тіло запита операції. payId - зовнішній ідентифікатор операції, за ним термінал
    /// відповідає на /check.
    /// </summary>
    internal class TransactionRequest
    {
        [JsonProperty("payId")]
        public string Id { get; set; }

        [JsonProperty("currencyName")]
        public string CurrencyName { get; set; }

        /// <summary>
        /// Сума в копійках.
        /// </summary>
        [JsonProperty("amount")]
        public uint Amount { get; set; }

        [JsonProperty("merchantId")]
        public int MerchantId { get; set; }
    }

    /// <summary>
    /// Запит повернення: RRN операції, що повертається.
    /// </summary>
    internal class TransactionRefundRequest : TransactionRequest
    {
        [JsonProperty("rrn")]
        public string RRN { get; set; }
    }

    /// <summary>
    /// Тіло запита /check.
    /// </summary>
    internal class CheckRequest
    {
        [JsonProperty("payId")]
        public string PayId { get; set; }
    }
}
