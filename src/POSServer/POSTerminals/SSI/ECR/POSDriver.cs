/*
 * Loads the AxECR98 COM protocol driver for the SSI ECR terminal and maps the terminal's numeric
 * response codes to TerminalStatuses values. POSDriver creates the COM object in its constructor.
 * A constructed instance therefore holds posApi, or construction ends with a
 * ServiceCommandsExceptions that says whether the driver is missing or unregistered. Device
 * settings are not passed to the constructor: callers assign DeviceConfig afterwards, and
 * ConnectProperty reads through it. ECR98TerminalStatus keeps no state, and its string overload
 * parses the code before handing it to the numeric overload.
 */
using AXECR98Lib;
using CommonClasses;
using CommonClasses.ClassesExtension;
using CommonClasses.Consts;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using CommonClasses.Localization;
using Serilog;
using Serilog.Context;
using System;

namespace POSServer.POSTerminals.SSI.ECR
{
    /// <summary>
    /// Класс POSDriver необходим для пошуку и создания класса работы с протоколом SSI.
    /// </summary>
    internal class POSDriver
    {
        /// <summary>
        /// Об'єкт драйвера протоколу.
        /// </summary>
        public AXECR98Lib.AxECRClass98 posApi;

        /// <summary>
        /// Ініціалізація драйвера протоколу.
        /// </summary>
        public POSDriver()
        {
            // The boolean result is discarded because failure is reported only by the exceptions
            // thrown inside. Once construction returns, posApi has been assigned.
            CreateObjectWindows();
        }

        private bool CreateObjectWindows()
        {
            Log.Information($"Load protocol driver for Windows ...");
            // Looks up the COM class by its registered ProgID. A null type means the ProgID is not
            // registered on the machine, which is reported as DriverNotInstalled.
            System.Type t = System.Type.GetTypeFromProgID("AxECR98.AxECRClass98");
            if (t==null)
            {
                // The message uses lang, which the field initializer sets to Uk before the
                // constructor body runs. The ProgID is appended so the error shows which class was
                // looked for.
                throw new ServiceCommandsExceptions(TerminalStatuses.DriverNotInstalled.Code(), $"{TerminalStatuses.DriverNotInstalled.Description(lang)} > \"AxECR98.AxECRClass98\"", TerminalStatuses.DriverNotInstalled.DescriptionAdditional(lang));
            }
            try
            {
                // Creating the object can still fail when the ProgID is known but the library
                // behind it cannot be loaded. That case is turned into DriverNotRegistered below.
                posApi = (AXECR98Lib.AxECRClass98)Activator.CreateInstance(t);
            }
            catch (System.Exception ex)
            {
                Serilog.Log.Error(ex.Message);
                // The Ukrainian message tells the operator to register AxECR98.dll with regsvr32
                // from an administrator console, in the application folder taken from
                // Program.settings. Only ex.Message is logged, and the caught exception is not
                // attached to the one thrown.
                throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.DriverNotRegistered, $"Виконайте реєстрацію бібліотеки AxECR98.dll в системі.{Environment.NewLine}Запустіть консоль з правами адміністратора та перейдіть в теку {Program.settings.ConstsEnv[CommonClasses.Consts.TypeConst.pathApp]} та виконайте команду{Environment.NewLine}regsvr32 AxECR98.dll");
            }
            return true;
        }


        /// <summary>
        /// Пристрій для роботи з POS терміналом.
        /// </summary>
        public CommonClasses.Devices.POSDeviceDTO DeviceConfig = null;
        /// <summary>
        /// Параметри підключення POS термінала.
        /// </summary>
        public POSConnectPropertiesBase ConnectProperty
        {
            get
            {
                // Returns null while DeviceConfig is unassigned, so DeviceConfig must be set
                // before connection parameters are read here.
                return this.DeviceConfig?.Properties;
            }
        }

        /// <summary>
        /// Чи включений режим підтвердження оплати
        /// </summary>
        public bool isConfirmEnabled = false;

        /// <summary>
        /// Назва лог файлу.
        /// </summary>
        public string logName = "";

        /// <summary>
        /// Мова локалізації помилки.
        /// </summary>
        Language lang = Language.Uk;
    }


    /// <summary>
    /// Сбойні статуси терміналу.
    /// </summary>
    static class ECR98TerminalStatus
    {
        /// <summary>
        /// Отримати статус роботи з терміналом.
        /// </summary>
        /// <param name="resp_code">Код відповіді терміналу.</param>
        public static TerminalStatuses GetTerminalStatus(uint resp_code)
        {
            // None is only a starting value, because every switch branch, including default,
            // overwrites it.
            TerminalStatuses terminalStatus = TerminalStatuses.None;
            // Several codes share one status. Codes 15 and 31 give NoSuchIssuer, 33 and 54 give
            // CardExpired, 38 and 75 give NoMoreAttemptsEnterPINCode, and 57 and 58 give
            // TransactionMeansOfPaymentIsNotAllowed.
            switch (resp_code)
            {
                case 0: terminalStatus = TerminalStatuses.Success; break;
                case 1: terminalStatus = TerminalStatuses.ContactIssuingBank; break;
                case 2: terminalStatus = TerminalStatuses.NeedsTelephoneAuthorisation; break;
                case 3: terminalStatus = TerminalStatuses.FormatError; break;
                case 4: terminalStatus = TerminalStatuses.RetainCard; break;
                case 5: terminalStatus = TerminalStatuses.AuthorisationDeclined; break;
                case 8: terminalStatus = TerminalStatuses.ServiceWithIdentification; break;
                case 12: terminalStatus = TerminalStatuses.InvalidTransaction; break;
                case 13: terminalStatus = TerminalStatuses.EnteredIncorrectlyAmount; break;
                case 14: terminalStatus = TerminalStatuses.InvalidCard; break;
                case 15: terminalStatus = TerminalStatuses.NoSuchIssuer; break;
                case 17: terminalStatus = TerminalStatuses.RefusalOfClient; break;
                case 20: terminalStatus = TerminalStatuses.VerificationFault; break;
                case 21: terminalStatus = TerminalStatuses.NoAction; break;
                case 30: terminalStatus = TerminalStatuses.IncorrectFormat; break;
                case 31: terminalStatus = TerminalStatuses.NoSuchIssuer; break;
                case 32: terminalStatus = TerminalStatuses.PartiallyCompleted; break;
                case 33: terminalStatus = TerminalStatuses.CardExpired; break;
                case 37: terminalStatus = TerminalStatuses.CallIssuingBank; break;
                case 38: terminalStatus = TerminalStatuses.NoMoreAttemptsEnterPINCode; break;
                case 41: terminalStatus = TerminalStatuses.LostCard; break;
                case 43: terminalStatus = TerminalStatuses.StolenCard; break;
                case 51: terminalStatus = TerminalStatuses.InsufficientFundsOnAccount; break;
                case 52: terminalStatus = TerminalStatuses.NonVerifyingAccount; break;
                case 54: terminalStatus = TerminalStatuses.CardExpired; break;
                case 55: terminalStatus = TerminalStatuses.IncorrectPINCode; break;
                case 57: terminalStatus = TerminalStatuses.TransactionMeansOfPaymentIsNotAllowed; break;
                case 58: terminalStatus = TerminalStatuses.TransactionMeansOfPaymentIsNotAllowed; break;
                case 61: terminalStatus = TerminalStatuses.WithdrawalLimitHasBeenExceeded; break;
                case 62: terminalStatus = TerminalStatuses.ProhibitedMeansOfPayment; break;
                case 65: terminalStatus = TerminalStatuses.AccountTransactionLimitHasBeenExceeded; break;
                case 66: terminalStatus = TerminalStatuses.ContactAcquiringBank; break;
                case 67: terminalStatus = TerminalStatuses.MeansOfPaymentWasWithdrawnFromATM; break;
                case 68: terminalStatus = TerminalStatuses.AnswerReceivedTooLate; break;
                case 75: terminalStatus = TerminalStatuses.NoMoreAttemptsEnterPINCode; break;
                case 76: terminalStatus = TerminalStatuses.PreviousMessageNotFound; break;
                case 77: terminalStatus = TerminalStatuses.DataDoesNotMatchOriginal; break;
                case 81: terminalStatus = TerminalStatuses.ErrorInPINCodeCipher; break;
                case 82: terminalStatus = TerminalStatuses.InvalidCVV; break;
                case 85: terminalStatus = TerminalStatuses.NoReasonToRefuse; break;
                case 91: terminalStatus = TerminalStatuses.NoConnectionWithIssuingBank; break;
                case 92: terminalStatus = TerminalStatuses.RequestFailed; break;
                case 94: terminalStatus = TerminalStatuses.TransmissionDuplication; break;
                case 96: terminalStatus = TerminalStatuses.SystemError; break;
                // Any code not listed above, such as 6 or 99, falls back to the generic Error
                // status.
                default: terminalStatus = TerminalStatuses.Error; break;
            }
            return terminalStatus;
        }

        /// <summary>
        /// Отримати статус роботи з терміналом.
        /// </summary>
        /// <param name="resp_code">Код відповіді терміналу.</param>
        public static TerminalStatuses GetTerminalStatus(string resp_code)
        {
            UInt32 code;
            // Leading zeros are accepted, so "00" maps to Success and "05" to
            // AuthorisationDeclined. Null, empty, negative or non-numeric text fails to parse and
            // yields Error.
            if (UInt32.TryParse(resp_code, out code))
            {
                return GetTerminalStatus(code);
            }
            return TerminalStatuses.Error;
        }
    }
}
