/*
 * Runs two terminal drivers against native libraries built beforehand and checks the values each
 * operation hands back. The static constructor makes sure both libraries can be loaded before any
 * test runs. Device gives each test its own fixed port, so the terminal behind it starts with an
 * empty batch. The tests follow a batch through purchase, void, totals and settlement, and the
 * last one also reads the configuration and operation files the driver writes.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using CommonClasses;
using CommonClasses.ClassesExtension;
using CommonClasses.Devices;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using POSServer.POSTerminals;
using POSServer.POSTerminals.AsaPECr;
using Xunit;

namespace POSServer.Tests
{
    /// <summary>
    /// The Ingenico BPOS and Asap PEC drivers against the native stand-ins built by
    /// stubs/native/build.sh. The BPOS library keeps one terminal per link, so each test opens its
    /// own port and starts with an empty batch.
    /// </summary>
    public class NativeStandInTests
    {
        /// <summary>
        /// Created once when the class is first used; CreateDirectory returns the existing folder
        /// if it is already there.
        /// </summary>
        private static readonly string LogsPath = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "posserver-tests")).FullName;

        /// <summary>
        /// Runs once, before the first test of the class touches a driver.
        /// </summary>
        static NativeStandInTests()
        {
            // .ci/run puts stubs/native/build on LD_LIBRARY_PATH. Without it, load the built
            // libraries by path: the drivers' later loads by name then find them by their SONAME.
            string build = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/native/build"));
            // TryLoad by bare name succeeds when the search path already finds the library, and
            // only then is the full path skipped; Load throws if the file is not in the build
            // folder either, so the whole class fails at this point.
            foreach (string name in new[] { "libcBPOSLib.so", "libasapecr.dll.so" })
                if (!NativeLibrary.TryLoad(name, out _))
                    NativeLibrary.Load(Path.Combine(build, name));
        }

        private static POSDeviceDTO Device(ProtocolType protocol, uint port) => new POSDeviceDTO
        {
            Id = Guid.NewGuid().ToString(),
            Protocol = protocol,
            Properties = new TCPConnectPropertiesPOS { Host = "127.0.0.1", Port = port, MerchantId = "1" }
        };

        [Fact]
        public void BposPurchaseVoidAndTotalsComeFromTheLibrary()
        {
            // Ports 3101 and 3102 differ, so the two tests of this driver never share a terminal
            // or a batch.
            var bpos = new IngenicoBPOS(Device(ProtocolType.IngenicoBPOS, 3101), LogsPath);

            BaseResponseDTO first = bpos.Purchase(new PerformPurchaseDTO { amount = 1250, merchant_id = "1" });
            Assert.True(first.success, first.error);
            Assert.Equal(0, first.code);
            Assert.Equal(1250u, first.result.amount);
            // Invoice numbers start at 1 in the fresh batch and go up by one per purchase, so the
            // second purchase gets 2.
            Assert.Equal(1u, first.result.invoice_num);
            Assert.Matches("^[0-9]{12}$", first.result.rrn);
            // The receipt shows the amount in minor units divided by 100: 1250 prints as 12.50.
            Assert.Contains("AMOUNT 12.50 UAH", first.result.receipt);
            BaseResponseDTO second = bpos.Purchase(new PerformPurchaseDTO { amount = 300, merchant_id = "1" });
            Assert.Equal(2u, second.result.invoice_num);
            Assert.NotEqual(first.result.rrn, second.result.rrn);

            // Kept so the same request can be sent again below; the void names only the invoice
            // and gives no amount.
            var voidFirst = new PerformVoidDTO { invoicenum = "1", merchant_id = "1" };
            BaseResponseDTO voided = bpos.Void(voidFirst);
            Assert.True(voided.success, voided.error);
            Assert.Equal((byte)TransactionType.Void, voided.result.txn_type);
            // The void carries the original purchase's rrn and its full amount, 1250, taken from
            // the terminal and not from the request.
            Assert.Equal(first.result.rrn, voided.result.rrn);
            Assert.Equal(1250u, voided.result.amount);

            BaseResponseDTO totals = bpos.GetBatchTotals("1");
            Assert.True(totals.success, totals.error);
            Assert.Equal((byte)TransactionType.XBalance, totals.result.txn_type);
            // After the void, the batch counts only the second purchase as a debit (1 for 300) and
            // the voided first one as cancelled (1 for 1250).
            Assert.Equal(1u, totals.result.totals_debit_num);
            Assert.Equal(300u, totals.result.totals_debit_amt);
            Assert.Equal(1u, totals.result.totals_cancelled_num);
            Assert.Equal(1250u, totals.result.totals_cancelled_amt);
            Assert.Contains("BATCH TOTALS", totals.result.receipt);

            // A second void of the same invoice: the terminal answers "already complete".
            BaseResponseDTO again = bpos.Void(voidFirst);
            // Voiding invoice 1 again fails, and the terminal's reason maps to
            // TransactionIsAlreadyComplete with its text kept in error.
            Assert.False(again.success);
            Assert.Equal(TerminalStatuses.TransactionIsAlreadyComplete.Code(), again.code);
            Assert.Contains("Invoice 1 is already voided", again.error);
        }

        [Fact]
        public void BposWithoutConfirmKeepsThePurchaseForSettlement()
        {
            // The same driver class with the BPOS1_NO_CONFIRM protocol type; the discount of 200
            // on 4200 comes back as add_amount, and amount stays 4200 instead of being reduced.
            var bpos = new IngenicoBPOS(Device(ProtocolType.BPOS1_NO_CONFIRM, 3102), LogsPath);

            BaseResponseDTO purchase = bpos.Purchase(new PerformPurchaseDTO { amount = 4200, discount = 200, merchant_id = "2" });
            Assert.True(purchase.success, purchase.error);
            Assert.Equal(4200u, purchase.result.amount);
            Assert.Equal(200u, purchase.result.add_amount);

            // Settlement with an empty merchant id closes the batch as ZBalance with the one
            // purchase; the totals asked for afterwards show no debits, so the batch was cleared.
            BaseResponseDTO settlement = bpos.Settlement("");
            Assert.True(settlement.success, settlement.error);
            Assert.Equal((byte)TransactionType.ZBalance, settlement.result.txn_type);
            Assert.Equal(1u, settlement.result.totals_debit_num);
            Assert.Equal(4200u, settlement.result.totals_debit_amt);
            Assert.Equal(0u, bpos.GetBatchTotals("").result.totals_debit_num);
        }

        [Fact]
        public void AsapPurchaseAndSettlementComeFromTheLibrary()
        {
            // A config folder for this test alone, named by a Guid so repeated runs never collide;
            // removed in finally.
            string config = Directory.CreateDirectory(Path.Combine(LogsPath, Guid.NewGuid().ToString("N"))).FullName;
            POSDeviceDTO device = Device(ProtocolType.Asap_PEC, 57771);
            // The driver writes this file next to the test binaries, named by the device id
            // without dashes plus _oper.data; it sits outside config, so finally deletes it on its
            // own.
            string operationFile = Path.Combine(AppContext.BaseDirectory, device.Id.Replace("-", "") + "_oper.data");
            try
            {
                var asap = new Asap(device, config, LogsPath);

                // The driver splits "ECR1=M42" at the equals sign: the operation file stores ECR1
                // as ECR_MID, and M42 comes back as the result's merchant_id.
                BaseResponseDTO purchase = asap.Purchase(new PerformPurchaseDTO { amount = 1250, merchant_id = "ECR1=M42" });
                Assert.True(purchase.success, purchase.error);
                Assert.Equal(1250u, purchase.result.amount);
                Assert.Equal("000000000001", purchase.result.rrn);
                Assert.Equal(1u, purchase.result.invoice_num);
                Assert.Equal("M42", purchase.result.merchant_id);
                Assert.Equal((byte)TransactionType.Purchase, purchase.result.txn_type);
                Assert.Contains("AMOUNT 12.50 UAH", purchase.result.receipt);
                var operation = TransactionConfig.LoadFromFile(operationFile);
                Assert.Equal(1, operation.ECRReceiptNumber);
                Assert.Equal("ECR1", operation.ECR_MID);
                var terminal = TerminalConfig.LoadFromFile(Path.Combine(config, device.Id.Replace("-", "") + "_setup.cfg"));
                Assert.Equal("127.0.0.1:57771", terminal.Terminal.Url);
                Assert.Equal(POSServer.POSTerminals.AsaPECr.LogLevel.DEBUG, terminal.Log.LogLevel);

                BaseResponseDTO settlement = asap.Settlement("");
                Assert.True(settlement.success, settlement.error);
                Assert.Equal((byte)TransactionType.Settlement, settlement.result.txn_type);
                // Settlement totals come back as strings in AdditionalProperties, with the amount
                // in major units and two decimals: 1250 becomes "12.50".
                Assert.Equal("1", settlement.result.AdditionalProperties["SalesCount"]);
                Assert.Equal("12.50", settlement.result.AdditionalProperties["SalesAmount"]);
                Assert.Contains("SETTLEMENT", settlement.result.receipt);
            }
            finally
            {
                Directory.Delete(config, true);
                File.Delete(operationFile);
            }
        }
    }
}
