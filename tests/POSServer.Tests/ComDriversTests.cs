using System;
using System.IO;
using System.Linq;
using CommonClasses;
using CommonClasses.ClassesExtension;
using CommonClasses.Devices;
using CommonClasses.Devices.POSTerminal.Statuses;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using CommonClasses.Localization;
using POSServer.POSTerminals;
using Xunit;

namespace POSServer.Tests
{
    /// <summary>
    /// Verifone Printec (through the CardPay.PosApi stand-in).
    /// </summary>
    public class ComDriversTests
    {
        /// <summary>
        /// Log folder handed to every driver built here, under the system temp path and shared by
        /// both tests.
        /// </summary>
        static readonly string Logs = Path.Combine(Path.GetTempPath(), "posserver-comdrivers-tests");

        /// <summary>
        /// Builds a device with a fresh Guid id and a TCP link to a port that ServerHost.FreePort
        /// reports as free when called; MerchantId "1" matches the merchant ids the requests use.
        /// </summary>
        static POSDeviceDTO Device(ProtocolType protocol) => new POSDeviceDTO
        {
            Id = Guid.NewGuid().ToString(),
            Protocol = protocol,
            // Each port is a terminal of its own for the stand-in, so every test starts with an empty batch.
            Properties = new TCPConnectPropertiesPOS { Host = "127.0.0.1", Port = (uint)ServerHost.FreePort(), MerchantId = "1" }
        };

        [Fact]
        public void VerifonePurchaseRefundAndVoidComeBackFromTheTerminal()
        {
            var driver = new VerifonePrintec(Device(ProtocolType.VerifonePrintec), Logs);

            // Assert.Equal on sequences also compares order, so the terminal must list merchant
            // "1" before "2".
            Assert.Equal(new[] { "1", "2" }, driver.GetMerchants().merchants.Select(m => m.id));

            var purchase = driver.Purchase(new PerformPurchaseDTO { amount = 12345, merchant_id = "1" });
            Assert.True(purchase.success);
            Assert.Equal(12345u, purchase.result.amount);
            Assert.False(string.IsNullOrWhiteSpace(purchase.result.rrn));
            Assert.Equal((byte)TransactionType.Purchase, purchase.result.txn_type);

            // Refund by rrn of part of the purchase (2345 of 12345); the result carries a new rrn
            // of its own, not the purchase's.
            var refund = driver.Refund(new PerformVoidDTO { amount = 2345, rrn = purchase.result.rrn, merchant_id = "1" });
            Assert.True(refund.success);
            Assert.Equal(2345u, refund.result.amount);
            Assert.NotEqual(purchase.result.rrn, refund.result.rrn);
            Assert.Equal((byte)TransactionType.Refund, refund.result.txn_type);

            // With an invoice number the refund goes as a void of that receipt.
            var voided = driver.Refund(new PerformVoidDTO { amount = 12345, invoicenum = purchase.result.invoice_num.ToString(), merchant_id = "1" });
            Assert.True(voided.success);
            Assert.Equal((byte)TransactionType.VoidRefund, voided.result.txn_type);

            // The terminal knows no such original: the failure maps into code and description.
            var unknown = driver.Refund(new PerformVoidDTO { amount = 100, rrn = "999999999999", merchant_id = "1" });
            Assert.False(unknown.success);
            // Code and text both come from the same TerminalStatuses value; the error only has to
            // contain the Ukrainian description, not equal it.
            Assert.Equal(TerminalStatuses.OriginalRequestNotFound.Code(), unknown.code);
            Assert.Contains(TerminalStatuses.OriginalRequestNotFound.Description(Language.Uk), unknown.error);
        }

        [Fact]
        public void VerifoneSignatureStepKeepsTheLinkUntilThePaymentIsResumed()
        {
            var driver = new VerifonePrintec(Device(ProtocolType.VerifonePrintec), Logs);

            // Confirm_Signature stops the purchase before it completes: the answer carries the
            // PaymentSignMode code instead of success, and the driver's flag stays set.
            var held = driver.Purchase(new PerformPurchaseDTO { amount = 500, merchant_id = "1", Confirm_Signature = true });
            Assert.Equal(TerminalStatuses.PaymentSignMode.Code(), held.code);
            Assert.True(driver.PaymentSignMode);

            // The same amount and merchant with Continue_Payment finish the held payment;
            // afterwards the flag is cleared.
            var done = driver.Purchase(new PerformPurchaseDTO { amount = 500, merchant_id = "1", Continue_Payment = true });
            Assert.True(done.success);
            Assert.Equal(500u, done.result.amount);
            Assert.False(string.IsNullOrWhiteSpace(done.result.rrn));
            Assert.False(driver.PaymentSignMode);
        }
    }
}
