/*
 * Driver for a scale on a serial line. It sends a three-byte command, optionally preceded by a
 * price, and the reply holds weight, price and amount as decimal digits sent least-significant
 * first. GetWeight builds the command, calls Open to create or reuse a DeviceManager, writes,
 * waits one second, reads up to 18 bytes and decodes the three fields, then calls Disconnect. The
 * last price sent is kept in defaultPrice, so the set-price command is added only when the price
 * changes.
 */
namespace POSServer.ScalesServer.Protocols.Obrilia
{
    using CommonClasses;
    using CommonClasses.ClassesExtension;
    using CommonClasses.Devices;
    using CommonClasses.ScalesServer.Devices;
    using CommonClasses.ScalesServer.Devices.ConnectProperties;
    using Newtonsoft.Json;
    using POSServer.ScalesServer.Interfaces;
    using POSServer.ScalesServer.Schemas.Request;
    using POSServer.ScalesServer.Schemas.Response;
    using BaseResponseDTO = POSServer.ScalesServer.Schemas.Response.BaseResponseDTO;
    using System;
    using System.IO.Ports;
    using System.Linq;
    using System.Threading;

    /// <summary>
    /// Весы фирмы Mettler-Toledo
    /// Модель: Tiger E
    /// </summary>
    internal class MettlerToledoTigerE : ScaleInterfaceBase, IDisposable
    {
        public override string LogFileName { get => "mtte"; }

        /// <summary>
        /// Last price placed in a set-price command. It starts at 0, so a request price of 0 on the
        /// first call sends no price.
        /// </summary>
        private uint defaultPrice;
        /// <summary>
        /// Digits per field: used for the price sent, for the weight and amount read, and for the 3
        /// × 6 = 18 bytes requested.
        /// </summary>
        private int dataLenght = 6;

        public MettlerToledoTigerE(ScaleDeviceDTO deviceDTO) : base(deviceDTO) { }

        public MettlerToledoTigerE(ScaleDeviceDTO deviceDTO, DeviceManager DeviceManager) : this(deviceDTO) 
        {
            this.DeviceManager = DeviceManager;
        }

        private bool Open()
        {            
            // A DeviceManager passed to the constructor is used as it is. Otherwise one is created
            // here from the device properties and configured only for RS-232; TCP or any other
            // settings throw TypeOfConnectIsNotSupported.
            if (DeviceManager == null)
            {
                this.DeviceManager = new DeviceManager(ScaleDevice?.Properties, null);

                switch (ScaleDevice?.Properties)
                {
                    case ScaleTCP tcp:
                        throw ExceptionExtension.GetServiceCommandException(ScaleStatuses.TypeOfConnectIsNotSupported, tcp.Mode.ToString() ?? "");
                    case ScaleRS232 rs232:
                        // Serial settings are 8 data bits, even parity and one stop bit, with the
                        // baud rate taken from the device settings.
                        DeviceManager.SetParameter("BaudRate", rs232.baudrate);
                        DeviceManager.SetParameter("Parity", Parity.Even);
                        DeviceManager.SetParameter("DataBits", 8);
                        DeviceManager.SetParameter("StopBits", StopBits.One);
                        DeviceManager.SetParameter("ReadTimeout", 3000);
                        break;
                    default:
                        throw ExceptionExtension.GetServiceCommandException(ScaleStatuses.TypeOfConnectIsNotSupported, JsonConvert.SerializeObject(ScaleDevice?.Properties) ?? "");
                }
            }

            // An already open connection is reused without opening it again.
            if (DeviceManager.IsConnected)
            {
                return true;
            }

            Logger.Information($"Open device > {this.DeviceManager.GetConnectionPath()}");
            bool blRes = this.DeviceManager.Open();
            // A failure is logged and reported as false; the caller reads the reason from
            // DeviceManager.Exception.
            if (!blRes)
            {
                Logger.Information($"Error open device > {this.DeviceManager.Error}");
                return false;
            }
            return true;
        }

        public void Dispose()
        {
            this.Disconnect();
        }

        public void Disconnect()
        {
            if(DeviceManager == null)
            {
                return;
            }

            if(DeviceManager.IsConnected)
            {
                Logger.Information("Closing COM port");
                DeviceManager?.Close();
            }
        }

        /// <summary>
        /// Each command is two zero bytes followed by a code byte; an unknown command gives null.
        /// </summary>
        private byte[] CommandToByte(Command command)
        {
            switch (command)
            {
                case Command.Tara:
                    return new byte[] { 0x00, 0x00, 0x01 };
                case Command.SetPrice:
                    return new byte[] { 0x00, 0x00, 0x02 };
                case Command.GetWeight:
                    return new byte[] { 0x00, 0x00, 0x03 };
                default:
                    return null;
            }
        }

        /// <summary>
        /// Writes the value as zero-padded ASCII decimal with dataLenght digits, least-significant
        /// digit first. Example: 150 becomes "000150" and then bytes 30 35 31 30 30 30. A value
        /// with more than six digits produces a longer field.
        /// </summary>
        private byte[] IntToBytes(int value)
        {
            var result = System.Text.Encoding.ASCII.GetBytes(value.ToString($"D{this.dataLenght}"));
            Array.Reverse(result);

            return result;
        }

        /// <summary>
        /// Reverses a field received least-significant digit first, so that its ASCII text parses
        /// as a normal number.
        /// </summary>
        private byte[] GetDataFromPacket(byte[] packet, int offset, int lenght)
        {
            var result = new byte[lenght];

            Array.Copy(packet, offset, result, 0, lenght);
            Logger.Information($"GetDataFromPacket > {BitConverter.ToString(result)}");
            Array.Reverse(result);
            Logger.Information($"GetDataFromPacket reverse > {BitConverter.ToString(result)}");

            return result;            
        }

        /// <summary>
        /// Big-endian encoding of the low lenght bytes of value; higher bytes are dropped.
        /// </summary>
        private byte[] IntToBytes(int value, int lenght)
        {
            byte[] result = new byte[lenght];

            // Заполняем массив с конца, начиная с последнего байта
            for (int i = 0; i < lenght; i++)
            {
                result[lenght - i - 1] = (byte)(value & 0xFF); // Берем последние 8 бит значения
                value >>= 8; // Сдвигаем значение на 8 бит вправо
            }

            return result;
        }

        public override Result GetWeight(WeightRequest request = null)
        {
            Logger.Information($"Call {nameof(GetWeight)}");

            WeightResponse oResult = new WeightResponse();
            Result oRes = Result.Ok();
            
            byte[] commandBytes = new byte[0];

            if (request != null)
            {
                // request is non-null here. The price command is prepended only when the price
                // differs from the last one recorded, and the record is updated before anything is
                // sent. Example: price 150 gives the full command 00 00 02 30 35 31 30 30 30 00 00
                // 03.
                if (request?.Price != this.defaultPrice)
                {
                    this.defaultPrice = (uint)request.Price;
                    var setPriceCommand = this.CommandToByte(Command.SetPrice);
                    if (setPriceCommand != null)
                    {
                        commandBytes = setPriceCommand.Concat(IntToBytes((int)this.defaultPrice)).ToArray();
                    }
                }
            }

            var getWeightCommand = this.CommandToByte(Command.GetWeight);
            if (getWeightCommand == null)
            {
                return oRes;
            }
            commandBytes = commandBytes.Concat(getWeightCommand).ToArray();

            Logger.Information($"Command > {BitConverter.ToString(commandBytes)}");
            try
            {
                // When Open returns false, the method returns here without calling Disconnect.
                // Exceptions thrown by Open, such as for an unsupported connection type, go to the
                // catch below instead.
                if (!Open())
                {
                    var error = DeviceManager.Exception.AdditionalData();
                    oRes = Result.Fail(new ErrorResponse() { success = false, code = error.ErrorCode, error = error.ErrorMessage ?? "" });
                    return oRes;
                }

                Logger.Information($"Write data > {BitConverter.ToString(commandBytes)}");
                // Stale input is cleared before writing so that the read sees only the reply to
                // this command; the one-second sleep gives the scale time to answer.
                DeviceManager.ClearStream();
                DeviceManager.WriteData(commandBytes);
                Thread.Sleep(1000);
                var receivePacket = DeviceManager.ReadData(3 * this.dataLenght);

                // An empty reply still yields success, with every field left at 0.
                if (receivePacket != null && receivePacket.Length > 0)
                {
                    Logger.Information($"Read data > {BitConverter.ToString(receivePacket)}");
                    // An 18-byte reply has a six-digit price; any other length is decoded with a
                    // five-digit price. A reply too short for the offsets below makes Array.Copy
                    // throw, and the catch turns that into a failed result.
                    int lenDataRaw = (receivePacket.Length == 18) ? 6 : 5;
                    
                    // Some replies carry raw digit values 0-9 instead of ASCII characters. OR-ing
                    // with 0x30 turns them into '0'-'9', for example 0x05 | 0x30 = 0x35 ('5').
                    // Only the first byte is tested, but every byte is changed.
                    if (receivePacket[0] <= 0x2F)
                    {
                        receivePacket = receivePacket.Select(b => (byte)(b | 0x30)).ToArray();
                    }
                    
                    var packet = GetDataFromPacket(receivePacket, 0, this.dataLenght);
                    var dataString = System.Text.Encoding.ASCII.GetString(packet);
                    Logger.Information($"Weight > {dataString}");
                    // An unparseable field becomes 0. Example: bytes 35 32 31 30 30 30 reverse to
                    // "000125", giving a weight of 125.
                    oResult.Weight = int.TryParse(dataString, out int weight) ? weight : 0;

                    packet = GetDataFromPacket(receivePacket, 6, lenDataRaw);
                    dataString = System.Text.Encoding.ASCII.GetString(packet);
                    Logger.Information($"Price > {dataString}");
                    oResult.Price = (uint)(uint.TryParse(dataString, out uint price) ? price : 0);
                    
                    // Amount follows the price: at offset 12 in an 18-byte reply, otherwise at
                    // offset 11.
                    packet = GetDataFromPacket(receivePacket, (6 + lenDataRaw), this.dataLenght);
                    dataString = System.Text.Encoding.ASCII.GetString(packet);
                    Logger.Information($"Amount > {dataString}");
                    oResult.Amount = (uint)(uint.TryParse(dataString, out uint amount) ? amount : 0);
                }

                oRes = Result.Ok(new BaseResponseDTO()
                {
                    Success = true,
                    Result = oResult
                });
            }
            catch (Exception ex)
            {
                Logger.Fatal($"Fatal error > {ex.Message}", ex);
                var error = ex.AdditionalData();
                oRes = Result.Fail(new ErrorResponse() { success = false, code = error.ErrorCode, error = error.ErrorMessage ?? "" });
            }
            // Reached after success and after a caught exception, so the port is closed after
            // every call that got past the Open check.
            Disconnect();
            return oRes;
        }
    }
}
