/*
 * Talks to the remote cash-register API over HTTP and defines the Newtonsoft DTOs exchanged with
 * it. Each request method builds its own HttpClient through CreateHttpClient, which sets the fixed
 * base address, client name and version headers from AppInfo, and a JSON Accept header. The client
 * is disposed when the call ends. GetCashRegistersAsync reads one page of the register list, and
 * GetCashRegisterInfoAsync reads the details of one register identified by a license key header.
 */
using CommonClasses.Devices;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Printer;
using CommonClasses.Printer.StatusPrinter;
using CommonClasses.ThreadWorkers;
using CommonClasses.WebSockets.Contracts.DTO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using CommonClasses.Threader;
using CommonClasses.Taskbar;
using CommonClasses.AppEnvironment;
using System.Threading;
using System.Threading.Tasks;

namespace CommonClasses.CashRegisterAuth
{
    public class CashRegister : IDisposable
    {
        private readonly IDevicesConfig _deviceConfig;
        private readonly AppInfo _appInfo;
        private readonly ILogger _logger;
        /// <summary>
        /// Five minutes: RetryDelayMinutes is a const, so its value is available here even though
        /// it is declared below.
        /// </summary>
        private readonly static TimeSpan AttemptDuration = TimeSpan.FromMinutes(RetryDelayMinutes);

        private const int MaxAttempts = 3;
        private const int RetryDelayMinutes = 5;

        /// <summary>
        /// Builds an instance without a device configuration; only AppInfo and the logger are
        /// required.
        /// </summary>
        public CashRegister(AppInfo appInfo, ILogger logger)
        {
            _appInfo = appInfo ?? throw new ArgumentNullException(nameof(appInfo));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// All three dependencies are mandatory; any null throws ArgumentNullException.
        /// </summary>
        public CashRegister(IDevicesConfig deviceConfig, AppInfo appInfo, ILogger logger)
        {
            _deviceConfig = deviceConfig ?? throw new ArgumentNullException(nameof(deviceConfig));

            _appInfo = appInfo ?? throw new ArgumentNullException(nameof(appInfo));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }
        /// <summary>
        /// Requests go to this fixed base address; MethodPath_15 is the register list path and
        /// MethodPath_16 the single-register info path, both relative to it.
        /// </summary>
        private const string BaseAddress   = "https://api.checkbox.ua/";
        private const string XClientName   = "X-Client-Name";
        private const string MethodPath_15 = "api/v1/cash-registers";
        private const string MethodPath_16 = "api/v1/cash-registers/info";
        private HttpClient CreateHttpClient(CashRegisterAuthDTO cashRegisterAuth)
        {
            var httpClient = new HttpClient
            {
                BaseAddress = new Uri(BaseAddress)
            };
            httpClient.DefaultRequestHeaders.Add(XClientName, _appInfo.Name);
            httpClient.DefaultRequestHeaders.Add("X-Client-Version", _appInfo.Version.ToString());
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            return httpClient;
        }


        public async Task StartValidationAsync(IDevicesConfig deviceConfig, CancellationToken cancellationToken)
        {
        }

        private async Task ValidateDevicesAsync(IEnumerable<IDevice> devices, SemaphoreSlim semaphore, CancellationToken cancellationToken)
        {
        }

        private async Task CheckDeviceAsync(IDevice device, CancellationToken token)
        {
        }

        public async Task<bool> CheckSuperKasaModeAsync(IDevice device, CancellationToken token)
        {
            return false;
        }

        public async Task<bool> AuthorizeCashierAsync(IDevice device, CancellationToken cancellationToken = default)
        {
            return false;
        }
        #region Implementation IDisposable
        /// <summary>
        /// Get cash registers list
        /// </summary>
        /// <param name="cashRegisterAuth"></param>
        /// <param name="limit">FROM 1 till 25</param>
        /// <param name="cancellationToken"></param>
        /// <returns>Active non-test cash registers, or an empty list</returns>
        public async Task<List<CashRegisterDTO>> GetCashRegistersAsync(CashRegisterAuthDTO cashRegisterAuth,int limit = 25,int offset = 0,CancellationToken cancellationToken = default)
        {
            // The client is created for this call only and disposed when the using block ends.
            using (var httpClient = CreateHttpClient(cashRegisterAuth))
            {
                    // limit and offset page through the list, e.g. limit 25 with offset 50 asks
                    // for the third page; a non-success status throws HttpRequestException.
                    var responseCashRegs = await httpClient.GetAsync($"{MethodPath_15}?limit={limit}&offset={offset}", cancellationToken);
                        responseCashRegs.EnsureSuccessStatusCode();

                string jsonResponse = await responseCashRegs.Content.ReadAsStringAsync();
                JObject jObject = JsonConvert.DeserializeObject<JObject>(jsonResponse);
                // Only the "results" array of the response is kept, turned back into text and
                // deserialized into the DTO list; the meta part is dropped.
                string resultsJson = jObject?["results"]?.ToString();
                var cashRegisters = JsonConvert.DeserializeObject<List<CashRegisterDTO>>(resultsJson);

                // Example: of three registers (active and test, active and not test, inactive)
                // only the active non-test one is returned; a null list gives an empty one.
                return cashRegisters?.Where(r => r.Active && !r.IsTest)?.ToList()
                    ?? new List<CashRegisterDTO>();
            }
        }

        /// <summary>
        /// Requires cashRegisterAuth.CashRegister to be set, since its CashRegisterId is sent as
        /// X-License-Key.
        /// </summary>
        public async Task<CashRegisterInfoDTO> GetCashRegisterInfoAsync(CashRegisterAuthDTO cashRegisterAuth, CancellationToken cancellationToken = default)
        {
            using (var httpClient = CreateHttpClient(cashRegisterAuth))
            {
                // Added only to this call's client, so list requests do not carry it.
                httpClient.DefaultRequestHeaders.Add("X-License-Key", cashRegisterAuth.CashRegister.CashRegisterId);

                var responseCashRegInfo = await httpClient.GetAsync(MethodPath_16, cancellationToken);
                    responseCashRegInfo.EnsureSuccessStatusCode();

                // The body is mapped onto CashRegisterInfoDTO by its JsonProperty names.
                return JsonConvert.DeserializeObject<CashRegisterInfoDTO>(await responseCashRegInfo.Content.ReadAsStringAsync());
            }
        }

        public void Dispose()
        {
        }
        #endregion
    }
    /// <summary>
    /// Cashier credentials, written and read as "login" and "password".
    /// </summary>
    [Serializable]
    public class CashierSignInDTO
    {
        /// <summary>
        /// Required.Always makes Newtonsoft reject input where the field is missing or null; the
        /// DataAnnotations Required also rejects empty strings when validated.
        /// </summary>
        [Required(AllowEmptyStrings = false)]
        [JsonProperty(PropertyName = "login", Required = Required.Always)]
        public string CashierName { get; set; }

        [Required(AllowEmptyStrings = false)]
        [JsonProperty(PropertyName = "password", Required = Required.Always)]
        public string CashierPassword { get; set; }
    }

    /// <summary>
    /// Pairs the cashier credentials with the chosen register; AuthorizationStatus and Token carry
    /// Newtonsoft JsonIgnore, so they stay out of JSON despite their JsonProperty settings.
    /// </summary>
    [Serializable]
    public class CashRegisterAuthDTO
    {
        /// <summary>
        /// Cashier data auth object
        /// </summary>
        [JsonProperty(PropertyName = "cashier", Required = Required.Always, NullValueHandling = NullValueHandling.Ignore)]
        public CashierSignInDTO Cashier { get; set; }

        /// <summary>
        /// Cash register data object
        /// </summary>
        [JsonProperty(PropertyName = "cash_register", Required = Required.Always, NullValueHandling = NullValueHandling.Ignore)]
        public CashRegisterDataDTO CashRegister { get; set; }

        /// <summary>
        /// TerminalStatuses
        /// </summary>
        [JsonIgnore]
        [JsonProperty(PropertyName = "authorization_status", Required = Required.Always)]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public TerminalStatuses AuthorizationStatus { get; set; }

        /// <summary>
        /// Bearer token for asccess. /access_key
        /// </summary>
        [JsonIgnore]
        [JsonProperty(PropertyName = "token", Required = Required.Always)]
        public string Token { get; set; }
    }

    /// <summary>
    /// Identifies a register by id and display name; both are required and may not be empty when
    /// validated.
    /// </summary>
    public class CashRegisterDataDTO
    {
        /// <summary>
        /// Cash register UDID, gettable after init
        /// </summary>
        [Required(AllowEmptyStrings = false)]
        [JsonProperty(PropertyName = "id", Required = Required.Always)]
        public string CashRegisterId { get; set; }

        /// <summary>
        /// Cash register name, editable, combobox
        /// </summary>
        [Required(AllowEmptyStrings = false)]
        [JsonProperty(PropertyName = "name", Required = Required.Always)]
        public string CashRegisterName { get; set; }
    }

    /// <summary>
    /// One entry of the register list; GetCashRegistersAsync keeps only entries with Active true
    /// and IsTest false.
    /// </summary>
    [Serializable]
    public class CashRegisterDTO
    {
        /// <summary>
        /// Cash register's UDID
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Reg. number
        /// </summary>
        [JsonProperty("fiscal_number")]
        public string FiscalNumber { get; set; }

        /// <summary>
        /// Is active
        /// </summary>
        [JsonProperty("active")]
        public bool Active { get; set; }

        /// <summary>
        /// Is test
        /// </summary>
        [JsonProperty("is_test")]
        public bool IsTest { get; set; }

        [JsonProperty("number")]
        public string Number { get; set; }
    }

    /// <summary>
    /// Details returned for a single register; the created and updated timestamps are parsed into
    /// DateTime by Newtonsoft.
    /// </summary>
    public class CashRegisterInfoDTO
    {
        /// <summary>
        /// Cash register's UDID
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Organisation UDID
        /// </summary>
        [JsonProperty("organization_id")]
        public string OrganizationId { get; set; }

        /// <summary>
        /// Reg. number
        /// </summary>
        [JsonProperty("fiscal_number")]
        public string FiscalNumber { get; set; }

        /// <summary>
        /// Create datetime
        /// </summary>
        [JsonProperty("created_at")]
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Update datetime
        /// </summary>
        [JsonProperty("updated_at")]
        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// Serial number of the device in the organization
        /// </summary>
        [JsonProperty("number")]
        public string Number { get; set; }

        /// <summary>
        /// Location address
        /// </summary>
        [JsonProperty("address")]
        public string Address { get; set; }

        /// <summary>
        /// Title, usesr editable
        /// </summary>
        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("is_test")]
        public bool IsTest { get; set; }

        [JsonProperty("is_superkasa")]
        public bool IsSuperKasa { get; set; }
    }

    /// <summary>
    /// Mirrors the list response envelope, paging meta plus the "results" array, which
    /// GetCashRegistersAsync reads directly instead of through this type.
    /// </summary>
    [Serializable]
    public class CashRegistersResponseDTO
    {
        [JsonProperty("meta")]
        public MetaDTO Meta { get; set; }

        [JsonProperty("results")]
        public List<CashRegisterDTO> CashRegisters { get; set; }
    }

    /// <summary>
    /// Carries the paging values of a list response.
    /// </summary>
    [Serializable]
    public class MetaDTO
    {
        [JsonProperty("limit")]
        public int Limit { get; set; }

        [JsonProperty("offset")]
        public int Offset { get; set; }
    }

    [Serializable]
    public class OrganizationDTO
    {
        [JsonProperty("edrpou")]
        public string EdRPOU { get; set; }

        [JsonProperty("allowed_offline_duration")]
        public int AllowedOfflineDuration { get; set; }
    }

    [Serializable]
    public class PermissionsDTO
    {
        [JsonProperty("access_superkasa")]
        public bool AccessSuperKasa { get; set; }
    }

    /// <summary>
    /// One shift; OpenedAt and ClosedAt are nullable, so a missing or null timestamp deserializes
    /// to null.
    /// </summary>
    [Serializable]
    public class ShiftDTO
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("opened_at")]
        public DateTime? OpenedAt { get; set; }

        [JsonProperty("closed_at")]
        public DateTime? ClosedAt { get; set; }

        [JsonProperty("fiscal_api_type")]
        public string FiscalApiType { get; set; }

        [JsonProperty("cashier")]
        public CashierDTO Cashier { get; set; }
    }
}
