using System;
using Newtonsoft.Json;

namespace CommonClasses.CashRegisterAuth
{
    /// <summary>
    /// Информация о филиале организации
    /// </summary>
    [Serializable]
    public class BranchDTO
    {
        /// <summary>
        /// UUID филиала
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }
        
        /// <summary>
        /// Название филиала
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }
        
        /// <summary>
        /// Организация
        /// </summary>
        [JsonProperty(PropertyName = "organization")]
        public OrganizationDTO Organization { get; set; }
    }
}
