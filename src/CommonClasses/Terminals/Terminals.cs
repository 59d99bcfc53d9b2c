/*
 * Describes which payment terminals each bank supports and how the application connects to them.
 * GetBankDevices lists the terminal models offered for a bank. GetProtocolType(DeviceType,
 * DeviceModel) turns a bank and model into candidate protocol schemas, and each schema is built by
 * GetProtocolInformation, which reads default and allowed TCP ports from two static tables keyed
 * by bank and protocol. Display text for enum members comes from DescriptionAttribute through
 * reflection, and PaymentModeAttribute on enum members drives the payment-mode filters. The static
 * tables are only read after initialisation, so the methods need no call order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CommonClasses.ClassesExtension;
using CommonClasses.SwaggerSchemas.Devices.POS;
using CommonClasses.SwaggerSchemas.Drivers.Protocol;

namespace CommonClasses.Terminals
{
    public static class Terminals
    {
        /// <summary>
        /// Tells whether an enum member carries a PaymentModeAttribute that lists the given mode.
        /// The member's field is found by the name ToString returns, so value has to be a single
        /// declared member. A member without the attribute counts as supporting no mode and yields
        /// false.
        /// </summary>
        private static bool IsPaymentMode<T>(T value, PaymentMode paymentMode) where T : Enum
        {
            var fi = value.GetType().GetField(value.ToString());

            // Attribute.GetCustomAttribute returns null when the member has no
            // PaymentModeAttribute, and the null check below turns that case into false.
            var attribute = (PaymentModeAttribute)Attribute.GetCustomAttribute(fi, typeof(PaymentModeAttribute));

            return attribute != null && attribute.PaymentModes.Contains(paymentMode);
        }

        /// <summary>
        /// Returns the DescriptionAttribute text of a member, or its ToString name when the member
        /// has no such attribute. T is unconstrained, but the field is looked up by the ToString
        /// name, which matches a field for enum members such as the DeviceModel and ProtocolType
        /// values passed in this class.
        /// </summary>
        public static string GetDescription<T>(T value)
        {
            return value.GetType()
                .GetField(value.ToString())
                .GetCustomAttributes(typeof(DescriptionAttribute), false)
                .SingleOrDefault() is DescriptionAttribute attribute
                ? attribute.Description
                : value.ToString();
        }

        /// <summary>
        /// Lists the terminal models a bank supports, each paired with its display text from
        /// GetDescription. List order follows the Add calls in each case. DeviceType.none gets
        /// every model except none and QR, and a DeviceType with no case gets an empty list.
        /// </summary>
        public static List<Device> GetBankDevices(DeviceType deviceType)
        {
            var return_value = new List<Device>();
            switch (deviceType)
            {
                // oschadbank offers the two generic families Ingenico_All and Verifone_All plus
                // Tactilion_P2000L and SmartOne. In GetProtocolType(DeviceModel) the last two map
                // to their own protocols, Asap_PEC and SmartOne_PEC.
                case DeviceType.oschadbank:
                    return_value.Add(new Device
                    {
                        Value = DeviceModel.Ingenico_All,
                        Description = GetDescription(DeviceModel.Ingenico_All)
                    });
                    return_value.Add(new Device
                    {
                        Value = DeviceModel.Verifone_All,
                        Description = GetDescription(DeviceModel.Verifone_All)
                    });

                    return_value.Add(new Device
                    {
                        Value = DeviceModel.Tactilion_P2000L,
                        Description = GetDescription(DeviceModel.Tactilion_P2000L)
                    });
                    return_value.Add(new Device
                    {
                        Value = DeviceModel.SmartOne,
                        Description = GetDescription(DeviceModel.SmartOne)
                    });

                    break;
                // Among the named banks, only privatbank lists the PAX, NEWLAND and specific
                // Verifone V520/V675 models. It is also the bank for which
                // GetProtocolType(DeviceType, DeviceModel) adds PrivatJSON to these models.
                case DeviceType.privatbank:
                    return_value.Add(new Device
                    {
                        Value = DeviceModel.Ingenico_All,
                        Description = GetDescription(DeviceModel.Ingenico_All)
                    });
                    return_value.Add(new Device
                    {
                        Value = DeviceModel.PAX_A930,
                        Description = GetDescription(DeviceModel.PAX_A930)
                    });
                    return_value.Add(new Device
                    {
                        Value = DeviceModel.NEWLAND_N950,
                        Description = GetDescription(DeviceModel.NEWLAND_N950)
                    });
                    return_value.Add(new Device
                    {
                        Value = DeviceModel.PAX_S800,
                        Description = GetDescription(DeviceModel.PAX_S800)
                    });
                    return_value.Add(new Device
                    {
                        Value = DeviceModel.Verifone_V520,
                        Description = GetDescription(DeviceModel.Verifone_V520)
                    });
                    return_value.Add(new Device
                    {
                        Value = DeviceModel.Verifone_V675,
                        Description = GetDescription(DeviceModel.Verifone_V675)
                    });
                    break;
                // monobank gets only Verifone_All, which GetProtocolType(DeviceType, DeviceModel)
                // resolves to SSIJson alone for this bank.
                case DeviceType.monobank:
                    return_value.Add(new Device
                    {
                        Value = DeviceModel.Verifone_All,
                        Description = GetDescription(DeviceModel.Verifone_All)
                    });
                    break;
                // The next four banks each offer only Ingenico_All, so their protocol list is
                // IngenicoBPOS with ports from the tables. ukrsibbank gets default 2001 and ports
                // 2001, 2100 and 3000. The other three have no table entries and fall back to 3000
                // and {3000}.
                case DeviceType.pivdennyybank:
                    return_value.Add(new Device
                    {
                        Value = DeviceModel.Ingenico_All,
                        Description = GetDescription(DeviceModel.Ingenico_All)
                    });
                    break;
                case DeviceType.ukrgasbank:
                    return_value.Add(new Device
                    {
                        Value = DeviceModel.Ingenico_All,
                        Description = GetDescription(DeviceModel.Ingenico_All)
                    });
                    break;
                case DeviceType.ukrsibbank:
                    return_value.Add(new Device
                    {
                        Value = DeviceModel.Ingenico_All,
                        Description = GetDescription(DeviceModel.Ingenico_All)
                    });
                    break;
                case DeviceType.vostokbank:
                    return_value.Add(new Device
                    {
                        Value = DeviceModel.Ingenico_All,
                        Description = GetDescription(DeviceModel.Ingenico_All)
                    });
                    break;

                // avalbank, pumb, sensbank and ukrposhta pair Verifone_All with
                // Castles_Saturn_1000, Ingenico_All or both. In GetProtocolType(DeviceModel),
                // Verifone_All and Castles_Saturn_1000 both resolve to VerifonePrintec.
                case DeviceType.avalbank:
                    return_value.Add(new Device
                    {
                        Value = DeviceModel.Verifone_All,
                        Description = GetDescription(DeviceModel.Verifone_All)
                    });
                    return_value.Add(new Device
                    {
                        Value = DeviceModel.Castles_Saturn_1000,
                        Description = GetDescription(DeviceModel.Castles_Saturn_1000)
                    });
                    return_value.Add(new Device
                    {
                        Value = DeviceModel.Ingenico_All,
                        Description = GetDescription(DeviceModel.Ingenico_All)
                    });
                    break;
                case DeviceType.pumb:
                    return_value.Add(new Device
                    {
                        Value = DeviceModel.Verifone_All,
                        Description = GetDescription(DeviceModel.Verifone_All)
                    });
                    return_value.Add(new Device
                    {
                        Value = DeviceModel.Castles_Saturn_1000,
                        Description = GetDescription(DeviceModel.Castles_Saturn_1000)
                    });
                    break;
                case DeviceType.sensbank:
                    return_value.Add(new Device
                    {
                        Value = DeviceModel.Verifone_All,
                        Description = GetDescription(DeviceModel.Verifone_All)
                    });
                    return_value.Add(new Device
                    {
                        Value = DeviceModel.Ingenico_All,
                        Description = GetDescription(DeviceModel.Ingenico_All)
                    });
                    break;
                case DeviceType.ukrposhta:
                    return_value.Add(new Device
                    {
                        Value = DeviceModel.Verifone_All,
                        Description = GetDescription(DeviceModel.Verifone_All)
                    });
                    return_value.Add(new Device
                    {
                        Value = DeviceModel.Ingenico_All,
                        Description = GetDescription(DeviceModel.Ingenico_All)
                    });
                    break;
                // abank offers Ingenico_All only. Its IngenicoBPOS pair has no entry in
                // _defaultPortMap, so the default port is the protocol fallback 3000, while
                // _portMap allows 2000 and 3000.
                case DeviceType.abank:
                    return_value.Add(new Device
                    {
                        Value = DeviceModel.Ingenico_All,
                        Description = GetDescription(DeviceModel.Ingenico_All)
                    });
                    break;
                // Walks every DeviceModel value in the order Enum.GetValues returns them and adds
                // all of them except none and QR. No bank case above lists QR either, so this
                // method never offers it.
                case DeviceType.none:
                    foreach (var deviceModel in (DeviceModel[])Enum.GetValues(typeof(DeviceModel)))
                    {
                        switch (deviceModel)
                        {
                            case DeviceModel.none:
                                break;
                            case DeviceModel.QR:
                                break;
                            default:
                                return_value.Add(new Device
                                {
                                    Value = deviceModel,
                                    Description = GetDescription(deviceModel)
                                });
                                break;
                        }
                    }

                    break;
            }

            // Any DeviceType without a case reaches this return with an empty list.
            return return_value;
        }

        /// <summary>
        /// Returns the banks whose DeviceType member carries a PaymentModeAttribute listing
        /// paymentMode. Members without the attribute are left out, and the result keeps the
        /// Enum.GetValues order.
        /// </summary>
        public static DeviceType[] GetDeviceTypes(PaymentMode paymentMode)
        {
            return ((DeviceType[])Enum.GetValues(typeof(DeviceType))).Cast<DeviceType>().Where(e => IsPaymentMode(e, paymentMode)).ToArray();
        }

        /// <summary>
        /// Applies the same filter to DeviceModel members: a model is returned only if its
        /// PaymentModeAttribute includes paymentMode.
        /// </summary>
        public static DeviceModel[] GetDeviceModels(PaymentMode paymentMode)
        {
            return ((DeviceModel[])Enum.GetValues(typeof(DeviceModel))).Cast<DeviceModel>().Where(e => IsPaymentMode(e, paymentMode)).ToArray();
        }

        public static DeviceModel[] GetDeviceModels(DeviceType deviceType, PaymentMode paymentMode)
        {
            return Enum.GetValues(typeof(DeviceModel)).Cast<DeviceModel>().Where(e => IsPaymentMode(e, paymentMode)).ToArray();
        }

        /// <summary>
        /// Default TCP port for each (bank, protocol) pair. Only IngenicoBPOS pairs are listed, and
        /// every other pair falls back to the per-protocol default written in
        /// GetProtocolInformation. For example, (oschadbank, IngenicoBPOS) gives 2100, while
        /// (abank, IngenicoBPOS) is absent and gets 3000.
        /// </summary>
        private static readonly Dictionary<(DeviceType Bank, ProtocolType Protocol), uint> _defaultPortMap = new Dictionary<(
            DeviceType Bank, ProtocolType Protocol), uint>
        {
            { (DeviceType.privatbank, ProtocolType.IngenicoBPOS), 2000 },
            { (DeviceType.ukrsibbank, ProtocolType.IngenicoBPOS), 2001 },
            { (DeviceType.oschadbank, ProtocolType.IngenicoBPOS), 2100 }
        };
        /// <summary>
        /// TCP ports a bank may use with a protocol, read into SupportTCPPorts. A missing pair gets
        /// a one-element list holding the protocol's fallback port. The entries are independent of
        /// _defaultPortMap. For example, (pumb, VerifonePrintec) lists 2000, 5000 and 5001 but has
        /// no default entry, so its default is the VerifonePrintec fallback 5001, which is in the
        /// list.
        /// </summary>
        private static readonly Dictionary<(DeviceType Bank, ProtocolType Protocol), List<uint>> _portMap = new Dictionary<(
            DeviceType Bank, ProtocolType Protocol), List<uint>>
        {
            { (DeviceType.privatbank, ProtocolType.IngenicoBPOS), new List<uint>() { 2000} },
            { (DeviceType.ukrsibbank, ProtocolType.IngenicoBPOS), new List<uint>() { 2001, 2100 , 3000} },
            { (DeviceType.oschadbank, ProtocolType.IngenicoBPOS), new List<uint>() {2000, 2100, 3000} },
            { (DeviceType.abank, ProtocolType.IngenicoBPOS), new List<uint>() { 2000, 3000 } },
            { (DeviceType.pumb, ProtocolType.VerifonePrintec), new List<uint>() { 2000, 5000, 5001 } },
        };
        /// <summary>
        /// Maps a terminal model to one protocol. Models without a case here, NEWLAND_N950 and none
        /// among them, give ProtocolType.None.
        /// </summary>
        public static ProtocolType GetProtocolType(DeviceModel deviceModel)
        {
            var return_value = ProtocolType.None;
            switch (deviceModel)
            {
                case DeviceModel.Ingenico_All:
                    return_value = ProtocolType.IngenicoBPOS;
                    break;
                // PAX_A930, PAX_S800, Verifone_V520 and Verifone_V675 all resolve to PrivatJSON
                // here, since this overload does not look at the bank.
                case DeviceModel.PAX_A930:
                    return_value = ProtocolType.PrivatJSON;
                    break;
                case DeviceModel.PAX_S800:
                    return_value = ProtocolType.PrivatJSON;
                    break;
                case DeviceModel.Verifone_V520:
                    return_value = ProtocolType.PrivatJSON;
                    break;
                case DeviceModel.Verifone_V675:
                    return_value = ProtocolType.PrivatJSON;
                    break;
                case DeviceModel.QR:
                    return_value = ProtocolType.QRPay;
                    break;
                case DeviceModel.Verifone_All:
                    return_value = ProtocolType.VerifonePrintec;
                    break;
                case DeviceModel.Castles_Saturn_1000:
                    return_value = ProtocolType.VerifonePrintec;
                    break;
                case DeviceModel.Tactilion_P2000L:
                    return_value = ProtocolType.Asap_PEC;
                    break;
                case DeviceModel.SmartOne:
                    return_value = ProtocolType.SmartOne_PEC;
                    break;
                default:
                    return_value = ProtocolType.None;
                    break;
            }

            return return_value;
        }

        /// <summary>
        /// Builds the connection schema for one protocol as used by one bank. Branches with TCP
        /// ports take the default port from _defaultPortMap and the allowed list from _portMap,
        /// keyed by (bank, protocolType), or else a fixed per-protocol fallback. Each schema
        /// returned sets DefaultBaudrate to 115200. Protocols without a case return null, so
        /// callers that add the result to a list can get null entries.
        /// </summary>
        public static POSProtocolSchema GetProtocolInformation(this ProtocolType protocolType, DeviceType bank)
        {
            // Locals declared in any switch section share the scope of the whole switch block, so
            // each out variable (port, port2 and so on) needs its own name.
            switch (protocolType)
            {
                // IngenicoBPOS and BPOS1_NO_CONFIRM share this branch, but Protocol and the table
                // keys use the actual protocolType. Both maps only list IngenicoBPOS. So
                // privatbank with BPOS1_NO_CONFIRM gets default 3000 and ports {3000}, while
                // privatbank with IngenicoBPOS gets 2000 and {2000}.
                case ProtocolType.IngenicoBPOS:
                case ProtocolType.BPOS1_NO_CONFIRM:
                    return new POSProtocolSchema
                    {
                        Protocol = protocolType,
                        Description = GetDescription(protocolType),
                        DefaultBaudrate = 115200,
                        DefaultTCPPort = _defaultPortMap.TryGetValue((bank, protocolType), out var port)
                            ? port
                            : (uint)3000,
                        SupportTCPPorts = _portMap.TryGetValue((bank, protocolType), out var supportedTCPPorts)
                            ? supportedTCPPorts
                            : new List<uint>() { 3000 },
                        SupportCOMConnection = true,
                        SupportTCPConnection = true,
                        SupportMultiMerchants = true,
                        DriverUsed = true,
                        DriverProtocol = new DriverProtocolSchema
                        {
                            DriverFilename = "ECRcommX.dll",
                            DriverInstance = "ECRCommX.BPOS1Lib",
                            DriverRegister = "regsvr32",
                        }

                    };
                // PrivatJSON falls back to port 2000 and the list {2000}. Neither table names this
                // protocol, so every bank gets those values. No driver is set, so DriverUsed and
                // DriverProtocol stay at their defaults.
                case ProtocolType.PrivatJSON:
                    return new POSProtocolSchema
                    {
                        Protocol = protocolType,
                        Description = GetDescription(protocolType),
                        DefaultBaudrate = 115200,
                        DefaultTCPPort = _defaultPortMap.TryGetValue((bank, protocolType), out var port2)
                            ? port2
                            : (uint)2000,
                        SupportTCPPorts = _portMap.TryGetValue((bank, protocolType), out var supportedTCPPorts2)
                            ? supportedTCPPorts2
                            : new List<uint>() { 2000 },
                        SupportCOMConnection = true,
                        SupportTCPConnection = true,
                        SupportMultiMerchants = true
                    };
                // SSIJson is TCP-only, since SupportCOMConnection is false. Neither table names
                // it, so the 3000 default and the {3000} list apply to every bank.
                case ProtocolType.SSIJson:
                    return new POSProtocolSchema
                    {
                        Protocol = protocolType,
                        Description = GetDescription(protocolType),
                        DefaultBaudrate = 115200,
                        DefaultTCPPort = _defaultPortMap.TryGetValue((bank, protocolType), out var port3)
                            ? port3
                            : (uint)3000,
                        SupportTCPPorts = _portMap.TryGetValue((bank, protocolType), out var supportedTCPPorts3)
                            ? supportedTCPPorts3
                            : new List<uint>() { 3000 },
                        SupportCOMConnection = false,
                        SupportTCPConnection = true,
                        SupportMultiMerchants = true
                    };

                // SSIECR supports COM and TCP, falls back to port 2000 and names a driver DLL to
                // register through regsvr32. SupportMultiMerchants is not set in this branch.
                case ProtocolType.SSIECR:
                    return new POSProtocolSchema
                    {
                        Protocol = protocolType,
                        Description = GetDescription(protocolType),
                        DefaultBaudrate = 115200,
                        DefaultTCPPort = _defaultPortMap.TryGetValue((bank, protocolType), out var port4)
                            ? port4
                            : (uint)2000,
                        SupportTCPPorts = _portMap.TryGetValue((bank, protocolType), out var supportedTCPPorts4)
                            ? supportedTCPPorts4
                            : new List<uint>() { 2000 },
                        SupportCOMConnection = true,
                        SupportTCPConnection = true,
                        DriverUsed = true,
                        DriverProtocol = new DriverProtocolSchema
                        {
                            DriverFilename = "AxECR98.dll",
                            DriverInstance = "AxECR98.AxECRClass98",
                            DriverRegister = "regsvr32",
                        }
                    };
                // VerifonePrintec falls back to 5001 and {5001}, and pumb overrides only the
                // allowed list through _portMap. The driver has StatusInstalled set to
                // DllImportMode and no DriverRegister. SupportConfirmSignature is the only
                // capability flag in this method that depends on the bank; it comes from the
                // SupportConfirmSignature extension on ProtocolType.
                case ProtocolType.VerifonePrintec:
                    return new POSProtocolSchema
                    {
                        Protocol = protocolType,
                        Description = GetDescription(protocolType),
                        DefaultBaudrate = 115200,
                        DefaultTCPPort = _defaultPortMap.TryGetValue((bank, protocolType), out var port5)
                            ? port5
                            : (uint)5001,
                        SupportTCPPorts = _portMap.TryGetValue((bank, protocolType), out var supportedTCPPorts5)
                            ? supportedTCPPorts5
                            : new List<uint>() { 5001 },
                        SupportCOMConnection = true,
                        SupportTCPConnection = true,
                        SupportMultiMerchants = true,
                        DriverUsed = true,
                        DriverProtocol = new DriverProtocolSchema
                        {
                            StatusInstalled = Drivers.Statuses.DllImportMode,
                            DriverFilename = "posnet.dll"
                        },
                        SupportConfirmSignature = protocolType.SupportConfirmSignature(bank)
                        
                    };
                
                // The two KKM branches build the same schema apart from Protocol and Description.
                // DefaultTCPPort is 0, neither table is consulted, and SupportTCPPorts is left at
                // its default.
                case ProtocolType.KKM_2_0:
                    return new POSProtocolSchema
                    {
                        Protocol = protocolType,
                        Description = GetDescription(protocolType),
                        DefaultBaudrate =  115200,
                        DefaultTCPPort = 0,
                        SupportCOMConnection = true,
                        SupportTCPConnection = true
                    };
                case ProtocolType.KKM_3_0:
                    return new POSProtocolSchema
                    {
                        Protocol = protocolType,
                        Description = GetDescription(protocolType),
                        DefaultBaudrate =  115200,
                        DefaultTCPPort = 0,
                        SupportCOMConnection = true,
                        SupportTCPConnection = true
                    };
                // Asap_PEC falls back to port 57771 and the list {57771}. As with VerifonePrintec,
                // its driver uses DllImportMode and names no registration command.
                case ProtocolType.Asap_PEC:
                    return new POSProtocolSchema
                    {
                        Protocol = protocolType,
                        Description = GetDescription(protocolType),
                        DefaultBaudrate = 115200,
                        DefaultTCPPort = _defaultPortMap.TryGetValue((bank, protocolType), out var port6)
                            ? port6
                            : (uint)57771,
                        SupportTCPPorts = _portMap.TryGetValue((bank, protocolType), out var supportedTCPPorts6)
                            ? supportedTCPPorts6
                            : new List<uint>() { 57771 },
                        SupportCOMConnection = true,
                        SupportTCPConnection = true,
                        SupportMultiMerchants = true,
                        DriverUsed = true,
                        DriverProtocol = new DriverProtocolSchema
                        {
                            StatusInstalled = Drivers.Statuses.DllImportMode,
                            DriverFilename = "asapecr.dll"
                        }
                    };
                // SmartOne_PEC is TCP-only, falls back to port 8888 and {8888}, and sets no driver
                // block.
                case ProtocolType.SmartOne_PEC:
                    return new POSProtocolSchema
                    {
                        Protocol = protocolType,
                        Description = GetDescription(protocolType),
                        DefaultBaudrate =  115200,
                        DefaultTCPPort = _defaultPortMap.TryGetValue((bank, protocolType), out var port7)
                            ? port7
                            : (uint)8888,
                        SupportTCPPorts = _portMap.TryGetValue((bank, protocolType), out var supportedTCPPorts7)
                            ? supportedTCPPorts7
                            : new List<uint>() { 8888 },
                        SupportCOMConnection = false,
                        SupportTCPConnection = true,
                        SupportMultiMerchants = true
                    };
                // QRPay, None and any other protocol without a case end here with null.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns every protocol schema a bank can use with a model, in the order of the Add calls
        /// below. Each entry comes from GetProtocolInformation, so each call builds fresh schemas
        /// with ports resolved for this bank. Models without a case, such as DeviceModel.none,
        /// yield an empty list. For example, Verifone_All with pumb gives VerifonePrintec (default
        /// 5001, ports 2000, 5000 and 5001), SSIJson (3000), SSIECR (2000), KKM_2_0 and KKM_3_0.
        /// </summary>
        public static List<POSProtocolSchema> GetProtocolType(DeviceType deviceType, DeviceModel deviceModel)
        {
            var return_value = new List<POSProtocolSchema>();
            switch (deviceModel)
            {
                // For privatbank, an Ingenico terminal also gets PrivatJSON and BPOS1_NO_CONFIRM
                // after IngenicoBPOS. Other banks get IngenicoBPOS alone; for oschadbank that
                // means default port 2100, with 2000, 2100 and 3000 allowed.
                case DeviceModel.Ingenico_All:
                    return_value.Add(ProtocolType.IngenicoBPOS.GetProtocolInformation(deviceType));
                    if (deviceType == DeviceType.privatbank)
                    {
                        return_value.Add(ProtocolType.PrivatJSON.GetProtocolInformation(deviceType));
                        return_value.Add(ProtocolType.BPOS1_NO_CONFIRM.GetProtocolInformation(deviceType));
                    }
                    break;
                // PAX_A930 gets PrivatJSON for any bank. The models below add PrivatJSON only when
                // the bank is privatbank, and they put it first.
                case DeviceModel.PAX_A930:
                    return_value.Add(ProtocolType.PrivatJSON.GetProtocolInformation(deviceType));
                    break;
                case DeviceModel.PAX_S800:
                    if (deviceType == DeviceType.privatbank)
                    {
                        return_value.Add(ProtocolType.PrivatJSON.GetProtocolInformation(deviceType));
                    }
                    return_value.Add(ProtocolType.KKM_2_0.GetProtocolInformation(deviceType));
                    return_value.Add(ProtocolType.KKM_3_0.GetProtocolInformation(deviceType));
                    break;
                case DeviceModel.Verifone_V520:
                    if (deviceType == DeviceType.privatbank)
                    {
                        return_value.Add(ProtocolType.PrivatJSON.GetProtocolInformation(deviceType));
                    }
                    return_value.Add(ProtocolType.VerifonePrintec.GetProtocolInformation(deviceType));
                    return_value.Add(ProtocolType.SSIJson.GetProtocolInformation(deviceType));
                    return_value.Add(ProtocolType.SSIECR.GetProtocolInformation(deviceType));
                    return_value.Add(ProtocolType.KKM_2_0.GetProtocolInformation(deviceType));
                    return_value.Add(ProtocolType.KKM_3_0.GetProtocolInformation(deviceType));
                    break;
                case DeviceModel.Verifone_V675:
                    if (deviceType == DeviceType.privatbank)
                    {
                        return_value.Add(ProtocolType.PrivatJSON.GetProtocolInformation(deviceType));
                    }
                    return_value.Add(ProtocolType.SSIJson.GetProtocolInformation(deviceType));
                    return_value.Add(ProtocolType.KKM_2_0.GetProtocolInformation(deviceType));
                    return_value.Add(ProtocolType.KKM_3_0.GetProtocolInformation(deviceType));
                    break;
                // QRPay has no branch in GetProtocolInformation, so a QR model yields a list
                // holding one null entry.
                case DeviceModel.QR:
                    return_value.Add(ProtocolType.QRPay.GetProtocolInformation(deviceType));
                    break;
                // monobank gets SSIJson alone. Every other bank gets five protocols; for
                // privatbank, PrivatJSON is prepended, making six.
                case DeviceModel.Verifone_All:
                    if (deviceType == DeviceType.monobank)
                    {
                        return_value.Add(ProtocolType.SSIJson.GetProtocolInformation(deviceType));
                    }
                    else
                    {
                        if (deviceType == DeviceType.privatbank)
                        {
                            return_value.Add(ProtocolType.PrivatJSON.GetProtocolInformation(deviceType));
                        }
                        return_value.Add(ProtocolType.VerifonePrintec.GetProtocolInformation(deviceType));
                        return_value.Add(ProtocolType.SSIJson.GetProtocolInformation(deviceType));
                        return_value.Add(ProtocolType.SSIECR.GetProtocolInformation(deviceType));
                        return_value.Add(ProtocolType.KKM_2_0.GetProtocolInformation(deviceType));
                        return_value.Add(ProtocolType.KKM_3_0.GetProtocolInformation(deviceType));
                    }
                    break;
                // Castles_Saturn_1000 uses only VerifonePrintec, as Tactilion_P2000L uses only
                // Asap_PEC and SmartOne only SmartOne_PEC, matching GetProtocolType(DeviceModel).
                case DeviceModel.Castles_Saturn_1000:
                    return_value.Add(ProtocolType.VerifonePrintec.GetProtocolInformation(deviceType));
                    break;
                case DeviceModel.Tactilion_P2000L:
                    return_value.Add(ProtocolType.Asap_PEC.GetProtocolInformation(deviceType));
                    break;
                // NEWLAND_N950 offers SSIJson for any bank, preceded by PrivatJSON for privatbank.
                case DeviceModel.NEWLAND_N950:
                    if (deviceType == DeviceType.privatbank)
                    {
                        return_value.Add(ProtocolType.PrivatJSON.GetProtocolInformation(deviceType));
                    }
                    return_value.Add(ProtocolType.SSIJson.GetProtocolInformation(deviceType));
                    break;
                case DeviceModel.SmartOne:
                    return_value.Add(ProtocolType.SmartOne_PEC.GetProtocolInformation(deviceType));
                    break;
            }

            return return_value;
        }
    }
}
