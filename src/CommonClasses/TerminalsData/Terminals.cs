/*
 * Loads a JSON catalogue of terminal vendors and their devices, and answers lookups by USB vendor
 * and product identifiers. Each VendorProductData entry holds a vendor id and a list of DeviceInfo
 * records, whose device_id joins the vendor and product ids with '&'. GetVidPidFromHardwareId cuts
 * those two ids out of a hardware ID string. The lookups then match them against the catalogue to
 * get a description or a DeviceModel, falling back to the vendor default when a device has none.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace CommonClasses.TerminalsData
{
    public class DeviceInfo
    {
        [JsonProperty("device_id", Required = Required.Always)]
        public string DeviceId { get; set; } = string.Empty;
        [JsonProperty("description", Required = Required.Always)]
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// Newtonsoft.Json still fills the private setter because the property carries
        /// JsonProperty, so the model comes only from the catalogue file.
        /// </summary>
        [JsonProperty("device_model", Required = Required.Default)]
        public DeviceModel DeviceModel { get; private set; }
    }

    public class VendorProductData
    {
        [JsonProperty("vendor_id", Required = Required.Always)]
        public string VendorId { get; set; } = string.Empty;

        [JsonProperty("description", Required = Required.Always)]
        public string Description { get; set; } = string.Empty;

        [JsonProperty("driver", Required = Required.Default)]
        public string driver { get; set; } = string.Empty;

        /// <summary>
        /// Vendor-wide model. GetDeviceModel returns it directly when it is one of the _All values,
        /// and uses it when a device record has model none.
        /// </summary>
        [JsonProperty("device_model_default", Required = Required.Default)]
        public DeviceModel DeviceModel { get; private set; }

        [JsonProperty("devices", Required = Required.Always)]
        public List<DeviceInfo> devices { get; set; } 
    }
    
    public class Terminals
    {
        /// <summary>
        /// Starts empty, so a missing file leaves every lookup returning nothing rather than
        /// failing.
        /// </summary>
        private List<VendorProductData> terminals =  new List<VendorProductData>();

        public Terminals(string fileName)
        {
            if(System.IO.File.Exists(fileName))
            {
                using (System.IO.StreamReader reader = new System.IO.StreamReader(fileName))
                {
                    try
                    {
                        // If parsing throws, the assignment never happens and the empty list from
                        // the field initializer remains.
                        terminals = JsonConvert.DeserializeObject<List<VendorProductData>>(reader.ReadToEnd());
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Fatal(ex, "Unhandled exception");
                    }
                }
            }
        }

        /// <summary>
        /// Vendor ids are compared exactly, including case and any VID_ prefix. Null is returned
        /// when no vendor matches.
        /// </summary>
        public VendorProductData getVendorProductData(string VID)
        {
            // Перевірка чи існує VID дескриптор.
            var data = terminals.Find(delegate (VendorProductData d) { return d.VendorId.Equals(VID); });
            return data;
        }

        public string? getVendorDescription(string VID)
        {
            var data = terminals.Find(delegate (VendorProductData d) { return d.VendorId.Equals(VID); });
            return data?.Description;
        }

        public DeviceInfo? getProductData(VendorProductData VendorProduct, string PID)
        {
            
            // A null vendor ends the lookup here. Otherwise, vendor "VID_1234" with PID "PID_5678"
            // is searched as device id "VID_1234&PID_5678".
            if (VendorProduct == null) return null;

            // Перевірка чи існує VID дескриптор.
            var deviceInfo = VendorProduct.devices.Find(delegate (DeviceInfo d) { return d.DeviceId.Equals(VendorProduct.VendorId + "&" + PID); });
            return deviceInfo;
        }

        public string getProductDescription(string VID, string PID)
        {
            // Returned when either the vendor or the product is not in the catalogue.
            string description = "Unknown device";
            if (isFoundTerminals(VID, PID, out var val))  description = val;
            return description;
        }

        public bool isFoundTerminals(string VID, string PID, out string description)
        {
            bool result = false;
            description = string.Empty;
            // Перевірка чи існує VID дескриптор.
            var data = getVendorProductData(VID);
            var deviceInfo = getProductData(data, PID);

            if (deviceInfo != null)
            {
                description = deviceInfo.Description; 
                result = true;
            }

            return result;
        }

        public static bool GetVidPidFromHardwareId(string hardwareId, out string vid, out string pid)
        {
            var isFound = false;
            vid = string.Empty;
            pid = string.Empty;

            // Перевірка чи існує додаткова інформація про підключүений пристрій.
            if (!String.IsNullOrWhiteSpace(hardwareId))
            {
                // For "USB\VID_1234&PID_5678&REV_0100", the text from "VID" on splits into
                // VID_1234, PID_5678 and REV_0100. That gives vid "VID_1234" and pid "PID_5678",
                // prefixes kept, which is the form getProductData expects.
                int vidPos = hardwareId.IndexOf("VID");
                if (vidPos != -1)
                {
                    string[] p = hardwareId.Substring(vidPos).Split('&');
                    foreach (string v in p)
                    {
                        // В чергу дивимось чи є VID рудиментом строки.
                        if (v.StartsWith("VID_"))
                        {
                            vid = v;
                        }
                        else if (v.StartsWith("PID_"))
                        {
                            pid = v;
                        }
                    }

                    // True whenever "VID" occurs, even if no part starts with VID_ or PID_, so
                    // callers may still get empty outputs.
                    isFound = true;
                }
            }
        
            return isFound;
        }

        public DeviceModel GetDeviceModel(string VID, string PID)
        {
            var deviceModel = DeviceModel.none;
            var productData = terminals.Find(delegate (VendorProductData d) { return d.VendorId.Equals(VID); });

            // A vendor-wide model wins at once, without looking at the product id.
            if (productData?.DeviceModel == DeviceModel.Ingenico_All || productData?.DeviceModel == DeviceModel.Verifone_All)
                return productData.DeviceModel;

            var dataProduct = getProductData(productData, PID);

            // A device with model none inherits the vendor default. An unknown device leaves the
            // result at none.
            if (dataProduct?.DeviceModel == DeviceModel.none)
            {
                if(productData?.DeviceModel == DeviceModel.none)
                     deviceModel = DeviceModel.none;
                else
                    deviceModel = productData.DeviceModel;
            }
            else if (dataProduct != null)
                deviceModel = dataProduct.DeviceModel;

            return deviceModel;
       }
    }
}
