using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace POSServer.POSTerminals.CYSANO.SmartOne.Models.Terminals
{
    /// <summary>
    /// Дані відповіді /terminals: по рядку на кожного мерчанта кожного термінала, наприклад
    /// [{"terminal":"1","terminalId":"S1000001","merchantId":1,"merchantName":"Shop"}].
    /// </summary>
    internal class TerminalsData : List<MerchantInfo>
    {
        /// <summary>
        /// Перший рядок кожного термінала, в порядку відповіді.
        /// </summary>
        public IEnumerable<MerchantInfo> GetUniqueTerminals()
        {
            return this.GroupBy(m => m.Terminal).Select(g => g.First());
        }

        public IEnumerable<MerchantInfo> GetMerchantsByTerminal(string terminal)
        {
            return this.Where(m => m.Terminal == terminal);
        }
    }

    internal class MerchantInfo
    {
        [JsonProperty("terminal")]
        public string Terminal { get; set; }

        [JsonProperty("terminalId")]
        public string TerminalId { get; set; }

        [JsonProperty("merchantId")]
        public int Merchant { get; set; }

        [JsonProperty("merchantName")]
        public string MerchantName { get; set; }
    }
}
