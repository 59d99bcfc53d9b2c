/*
 * JSON-serializable cashier record: identifier, full name (JSON key "full_name") and a nested
 * permissions object, mapped through Newtonsoft property names.
 */
using System;
using Newtonsoft.Json;

namespace CommonClasses.CashRegisterAuth
{
    [Serializable]
    public class CashierDTO
    {
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }
        
        [JsonProperty(PropertyName = "full_name")]
        public string FullName { get; set; }
        
        [JsonProperty(PropertyName = "permissions")]
        public PermissionsDTO Permissions { get; set; }
    }
}
