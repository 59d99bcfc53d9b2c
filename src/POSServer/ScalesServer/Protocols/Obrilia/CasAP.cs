/*
 * Driver for a scale on an RS-232 port that uses an ENQ/ACK handshake followed by a DC2 request.
 * For each call GetWeight opens its own RS232Transport and sends ENQ; on ACK it sends DC2 and
 * collects bytes until EOT arrives or three seconds pass. TryParseDc2 then checks the 37-byte
 * frame's markers and XOR block checks, and ParseToMinimalUnits turns the ASCII weight and final
 * price into integers without a decimal point. The weighing path never touches the inherited
 * DeviceManager; only Disconnect uses it.
 */
namespace POSServer.ScalesServer.Protocols.Obrilia
{
    using CommonClasses;
    using CommonClasses.ClassesExtension;
    using CommonClasses.Devices;
    using CommonClasses.Devices.POSTerminal.Statuses;
    using CommonClasses.Devices.Transport;
    using CommonClasses.Localization;
    using CommonClasses.ScalesServer.Devices;
    using CommonClasses.ScalesServer.Devices.ConnectProperties;
    using POSServer.ScalesServer.Interfaces;
    using POSServer.ScalesServer.Schemas.Request;
    using POSServer.ScalesServer.Schemas.Response;
    using BaseResponseDTO = POSServer.ScalesServer.Schemas.Response.BaseResponseDTO;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    internal class CasAp : ScaleInterfaceBase, IDisposable
    {
        public override string LogFileName { get => "cas"; }
        /// <summary>
        /// Language of the error texts returned when the device settings are not RS-232.
        /// </summary>
        private CommonClasses.Language lang = CommonClasses.Language.Uk;

        // SOH + (STX, 8, BCC, ETX) + (STX, 10, BCC, ETX) + (STX, 8, BCC, ETX) + EOT
        private const int Dc2PacketLength = 37;

        public CasAp(ScaleDeviceDTO deviceDTO) : base(deviceDTO)
        {
        }

        public CasAp(ScaleDeviceDTO deviceDTO, DeviceManager DeviceManager) : this(deviceDTO)
        {
            this.DeviceManager = DeviceManager;
        }

        public void Dispose()
        {
            this.Disconnect();
        }

        /// <summary>
        /// Closes only a DeviceManager that was passed to the second constructor and is currently
        /// connected; with none, it does nothing.
        /// </summary>
        public void Disconnect()
        {
            if (DeviceManager == null)
            {
                return;
            }

            if (DeviceManager.IsConnected)
            {
                this.Logger.Information("Closing COM port");
                DeviceManager?.Close();
            }
        }

        /// <summary>
        /// XOR of length bytes starting at start. Callers pass only a block's data bytes, not its
        /// STX, BCC or ETX. Example: 0x30 and 0x31 give 0x01.
        /// </summary>
        private static byte CalculateBcc(byte[] data, int start, int length)
        {
            byte bcc = 0;
            for (int i = start; i < start + length; i++)
                bcc ^= data[i];

            return bcc;
        }

        /// <summary>
        /// Copies lenght bytes from offset and reverses them, which puts a field sent
        /// least-significant byte first into normal order. Both the raw and the reversed bytes are
        /// logged.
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
        /// Big-endian encoding of the low lenght bytes of value; higher bytes are dropped. Example:
        /// 0x010203 with lenght 2 gives 02 03.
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

        // Парсинг числового рядка → ціле значення без десяткової крапки
        private static int ParseToMinimalUnits(string raw, int defaultDecimals = 3)
        {
            // A field that is blank, made only of 'F', or not a valid int becomes 0, so a result
            // of 0 cannot tell an unreadable field from a real zero. A point is removed rather
            // than applied: "01.250" becomes "01250" and then 1250, and "1.50" becomes 150.
            if (string.IsNullOrWhiteSpace(raw))
                return 0;

            raw = raw.Trim();

            // якщо весь рядок = F → значення недоступне
            if (raw.All(c => c == 'F'))
                return 0;

            // якщо є десяткова крапка, прибрати її
            if (raw.Contains("."))
            {
                if (int.TryParse(raw.Replace(".", ""), out int as_is))
                    return as_is; // залишаємо як є

                return 0;
            }

            // INT (без крапки) → як є
            if (int.TryParse(raw, out int value))
                return value;

            return 0;
        }

        // визначити кількість знаків після крапки за одиницею
        private static int GetWeightDecimals(string unit)
        {
            // Every unit, null included, maps to 3.
            return unit?.Trim().ToLower() switch
            {
                "kg" => 3,
                "lb" => 3,
                _ => 3
            };
        }

        // визначити кількість знаків після крапки для ціни
        private static int GetPriceDecimals()
        {
            // Price decimals are fixed at 2 whatever the unit.
            return 2;
        }
        
        private bool TryParseDc2(
            byte[] buffer,
            out CasApDc2Data result,
            out string error)
        {
            result = null;
            error = null;

            // Only the first 37 bytes are inspected; a longer buffer is accepted and its trailing
            // bytes are ignored.
            if (buffer == null || buffer.Length < Dc2PacketLength)
            {
                error = "Buffer too short";
                return false;
            }

            // i walks the frame and each read below advances it, so the reads must stay in wire
            // order.
            int i = 0;

            // 01
            if (buffer[i++] != 0x01)
            {
                error = "SOH not found";
                return false;
            }

            // 02 (price block)
            if (buffer[i++] != 0x02)
            {
                error = "STX (price block) not found";
                return false;
            }

            int priceBlockStart = i;
            // The first price block is read and its checksum is verified, but the result later
            // takes its price from the final price block.
            var priceRaw = System.Text.Encoding.ASCII.GetString(buffer, i, 8);
            i += 8;

            byte bccAfterPrice = buffer[i++];

            // 03
            if (buffer[i++] != 0x03)
            {
                error = "ETX after price not found";
                return false;
            }

            // Перевірка BCC ціни
            byte calcBccPrice = CalculateBcc(buffer, priceBlockStart, 8);
            if (bccAfterPrice != calcBccPrice)
            {
                error = "Invalid BCC (price)";
                return false;
            }

            // 02 (weight block)
            if (buffer[i++] != 0x02)
            {
                error = "STX (weight block) not found";
                return false;
            }

            int weightBlockStart = i;
            // The weight block has 10 data bytes: a stability flag, a sign, six ASCII weight
            // characters and a two-character unit.
            char isStable = (char)buffer[i++];
            char sign = (char)buffer[i++];
            var weightRaw = System.Text.Encoding.ASCII.GetString(buffer, i, 6);
            i += 6;
            var unit = System.Text.Encoding.ASCII.GetString(buffer, i, 2);
            i += 2;

            byte bccAfterWeight = buffer[i++];

            // 03
            if (buffer[i++] != 0x03)
            {
                error = "ETX after weight not found";
                return false;
            }

            // Перевірка BCC ваги
            byte calcBccWeight = CalculateBcc(buffer, weightBlockStart, 10);
            if (bccAfterWeight != calcBccWeight)
            {
                error = "Invalid BCC (weight)";
                return false;
            }

            // 02 (final price)
            if (buffer[i++] != 0x02)
            {
                error = "STX (final price) not found";
                return false;
            }

            int priceFinalStart = i;
            var priceFinalRaw = System.Text.Encoding.ASCII.GetString(buffer, i, 8);
            i += 8;

            byte bccFinalPrice = buffer[i++];

            // 03
            if (buffer[i++] != 0x03)
            {
                error = "ETX after final price not found";
                return false;
            }

            // 04
            if (buffer[i++] != 0x04)
            {
                error = "EOT not found";
                return false;
            }

            // Перевірка BCC кінцевої ціни
            byte calcBccFinalPrice = CalculateBcc(buffer, priceFinalStart, 8);
            // The final price checksum is tested only after the EOT check, so a frame with both
            // faults reports the missing EOT.
            if (bccFinalPrice != calcBccFinalPrice)
            {
                error = "Invalid BCC (final price)";
                return false;
            }

            // Only 'S' counts as stable, and a sign of '-' negates the parsed weight below.
            // Example: flag 'S', sign '-', weight "01.250" and unit "kg" give a Weight of -1250.
            result = new CasApDc2Data
            {
                IsStable = isStable == 'S',
                Sign = sign,

                WeightRaw = weightRaw,
                Unit = unit,

                PriceRaw = priceFinalRaw
            };

            int weightDecimals = GetWeightDecimals(result.Unit);
            int priceDecimals = GetPriceDecimals();

            result.Weight = ParseToMinimalUnits(result.WeightRaw, weightDecimals);
            result.Price = ParseToMinimalUnits(result.PriceRaw, priceDecimals);

            if (result.Sign == '-')
            {
                result.Weight *= -1;
            }

            return true;
        }

        public override Result GetWeight(WeightRequest request = null)
        {
            // Only RS-232 settings are handled; anything else, missing properties included, fails
            // with the ProtocolIsNotSupported status and its Ukrainian texts.
            if (!(ScaleDevice?.Properties is ScaleRS232 deviceSettings))
            {
                return Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = TerminalStatuses.ProtocolIsNotSupported.Code(),
                    description = TerminalStatuses.ProtocolIsNotSupported.Description(lang) ?? "",
                    error = TerminalStatuses.ProtocolIsNotSupported.DescriptionAdditional(lang)
                });
            }

            Result oRes = Result.Ok();

            // The transport is created for each call and disposed when the using block ends.
            using (var rs232 = new RS232Transport($"COM{deviceSettings.port}", (int)deviceSettings.baudrate, 12000, null))
            {
                rs232.Open();              
               
                // === 1. Надсилаємо ENQ ===
                Logger.Information($"Command > {(byte)ASCII.ENQ}");
                var enq = new System.IO.MemoryStream();
                enq.WriteByte((byte)ASCII.ENQ);
                rs232.Write(enq.ToArray());

                // === 2. Очікуємо ACK або NAK ===
                var response = rs232.Read(1,3);
                // If ENQ gets no reply, the initial Ok result is returned without weight data.
                if (response == null || response.Length == 0)
                    return oRes;

                Logger.Information($"Answer > {BitConverter.ToString(response)}");

                // Any first byte other than ACK, NAK for example, skips the DC2 request and also
                // ends with the empty Ok result.
                if (response[0] == (byte)ASCII.ACK)
                {
                    // === 3. Надсилаємо DC2 (18) ===
                    Logger.Information($"Command > {(byte)ASCII.DC2}");
                    rs232.Write(new [] { (byte)ASCII.DC2 });
                    
                    // Bytes are read one at a time until EOT arrives or three seconds pass; a
                    // frame cut off by the deadline still goes to the parser and fails its checks.
                    var packet = new List<byte>();
                    DateTime endtime = DateTime.Now.AddSeconds(3);
                    while (DateTime.Now < endtime)
                    {
                        var r = rs232.Read(1, 1);
                        if (r != null && r.Length > 0)
                        {
                            packet.Add(r[0]);
                            if (r[0] == (byte)ASCII.EOT)
                                break;
                        }
                    }

                    var tPacket = packet.ToArray();
                    Logger.Information($"Answer > {BitConverter.ToString(tPacket)}");

                    if (tPacket.Length == 0)
                        return Result.Fail("Empty DC2 response");

                    if (TryParseDc2(tPacket, out var parsed, out var err))
                    {
                        // A frame whose stability flag is not 'S' is a failure, not a partial
                        // result.
                        if (!parsed.IsStable)
                            return Result.Fail("Вага нестабільна");

                        // Amount is always 0 for this scale, and the price comes from the final
                        // price block.
                        var wr = new WeightResponse()
                        {
                            Amount = 0,
                            Price = (uint)parsed.Price,
                            Weight = parsed.Weight
                        };

                        oRes = Result.Ok(new BaseResponseDTO()
                        {
                            Success = true,
                            Result = wr
                        });
                    }
                    else
                        return Result.Fail("Parse error: " + err + ". RAW: " + BitConverter.ToString(tPacket));
                }
            }
            return oRes;
        }
    }
}
