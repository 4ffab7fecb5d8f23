// The tests share PluginContext, the console and the terminal stand-in's state, so none run in parallel.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Resto.Front.Api.EqwaPaymentPlugin.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.Serialization;
    using Resto.Front.Api.Data.Cheques;
    using Resto.Front.Api.Exceptions;
    using Xunit;

    /// <summary>
    /// The payment jobs through the plug-in's own code, with the host and the terminal played by the
    /// stand-ins in stubs/. The log and the printed slips are read from the console.
    /// </summary>
    public class PaymentJobsTests : IDisposable
    {
        /// <summary>
        /// Slips reach the console one Console.WriteLine per line, so their lines end in
        /// Environment.NewLine, while the request fields in the log are matched with a literal
        /// \r\n.
        /// </summary>
        private static readonly string NewLine = Environment.NewLine;

        /// <summary>
        /// The real writer and reader are kept so that Dispose can put them back after a test has
        /// swapped in its own.
        /// </summary>
        private readonly TextWriter consoleOut = Console.Out;
        private readonly TextReader consoleIn = Console.In;
        /// <summary>
        /// Collects everything ConsoleHost writes: log lines, slip lines and keyboard captions. The
        /// assertions search this text.
        /// </summary>
        private readonly StringWriter output = new StringWriter();
        private readonly ConsoleHost host;
        private readonly EqwaPaymentProcessor processor = new EqwaPaymentProcessor();

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh output, host and
        /// processor.
        /// </summary>
        public PaymentJobsTests()
        {
            Console.SetOut(this.output);
            // Constructing the host points the static PluginContext at it, replacing the previous
            // test's host. Standard output is redirected first so that nothing written afterwards
            // is lost.
            this.host = new ConsoleHost(Path.Combine(Path.GetTempPath(), "eqwa-tests"));
        }

        public void Dispose()
        {
            Console.SetOut(this.consoleOut);
            Console.SetIn(this.consoleIn);
        }

        /// <summary>
        /// Opens an order with the given number and pays it through the host. It returns what
        /// ReturnPayment later needs: the order id under which the host finds the order, and the
        /// context where the payment kept its rollback data.
        /// </summary>
        private (Guid OrderId, PaymentDataContext Context) Pay(int number, decimal sum, IReceiptPrinter printer = null)
        {
            var orderId = Guid.NewGuid();
            var context = new PaymentDataContext();
            // A fixed open time makes each order the same on every run, so what the plug-in logs
            // for it can be asserted as a constant.
            this.host.Orders[orderId] = new Order { OpenTime = new DateTime(2024, 3, 5, 10, 0, 0), Number = number };
            this.processor.Pay(sum, this.host.Orders[orderId], null, Guid.NewGuid(), null, null, this.host, printer ?? this.host, this.host, context);
            return (orderId, context);
        }

        /// <summary>
        /// Reads back the List&lt;Line&gt; the payment stored. Single throws unless exactly one
        /// entry has the key InvoiceNumber.
        /// </summary>
        private static string InvoiceOf(PaymentDataContext context) =>
            context.GetRollbackData<List<Line>>().Single(line => line.key == "InvoiceNumber").value;

        [Fact]
        public void PaySendsThePurchaseKeepsTheInvoiceAndPrintsTheSlip()
        {
            // A sum of 12.345 comes out as 1234 in the request and as 12.34 on the slip, so the
            // amount carries only two decimals.
            var payment = this.Pay(12, 12.345m);

            var log = this.output.ToString();
            Assert.Contains("ECRReceiptNumber=0503202412\r\n", log);
            Assert.Contains("TransactionAmount=1234\r\n", log);
            // The token is masked in the log, and the configured value must appear nowhere in it.
            Assert.Contains("Token=***\r\n", log);
            Assert.DoesNotContain(Properties.Settings.Default.token, log);
            // The payment slip keeps the blank line after the terminal's name.
            Assert.Contains($"PAYMENT TERMINAL{NewLine}{NewLine}PURCHASE{NewLine}AMOUNT 12.34 RUB{NewLine}INVOICE {InvoiceOf(payment.Context)}{NewLine}", log);
        }

        [Fact]
        public void ReturnPaymentVoidsThePayment()
        {
            var payment = this.Pay(13, 5m);

            this.processor.ReturnPayment(5m, payment.OrderId, Guid.Empty, Guid.NewGuid(), null, null, this.host, this.host, payment.Context);

            var log = this.output.ToString();
            // The void is addressed by the invoice that the payment kept, and it goes as VOI with
            // no REF.
            Assert.Contains($"ECRReceiptNumber={InvoiceOf(payment.Context)}\r\n", log);
            Assert.Contains("MessageID=VOI", log);
            Assert.DoesNotContain("MessageID=REF", log);
            Assert.Contains($"VOID{NewLine}AMOUNT 5.00 RUB{NewLine}INVOICE {InvoiceOf(payment.Context)}{NewLine}", log);
        }

        [Fact]
        public void ReturnPaymentWithoutOrderRefundsTheTypedRrn()
        {
            // ConsoleHost.ShowKeyboard reads one line from Console.In, so this line is the RRN the
            // cashier types.
            Console.SetIn(new StringReader("000042" + NewLine));

            // There is neither an order nor a context here, so the typed RRN is all the refund
            // has.
            this.processor.ReturnPaymentWithoutOrder(2m, null, Guid.Empty, null, null, this.host, this.host);

            var log = this.output.ToString();
            Assert.Contains("ECRReceiptNumber=000042\r\n", log);
            Assert.Contains("MessageID=REF", log);
            Assert.Contains($"REFUND{NewLine}AMOUNT 2.00 RUB{NewLine}INVOICE ", log);
        }

        [Fact]
        public void SettlementPrintsTheTotalsWithoutEmptyLines()
        {
            // The plug-in's constructor needs WPF, so the settlement runs on an object made without it.
            var plugin = FormatterServices.GetUninitializedObject(typeof(EqwaPaymentPlugin));
            // The parameter types pick the overload that takes an IReceiptPrinter. Errors thrown
            // inside it surface from Invoke wrapped in TargetInvocationException.
            var closeSession = typeof(EqwaPaymentPlugin).GetMethod("CloseSession", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(IReceiptPrinter) }, null);
            // Settles whatever earlier tests left on the terminal, so the second settlement counts
            // only this payment of 5: COUNT 1, TOTAL 5.00.
            closeSession.Invoke(plugin, new object[] { this.host });
            this.Pay(14, 5m);

            closeSession.Invoke(plugin, new object[] { this.host });

            var log = this.output.ToString();
            Assert.Contains("MessageID=STL", log);
            Assert.Contains($"PAYMENT TERMINAL{NewLine}SETTLEMENT{NewLine}COUNT 1{NewLine}TOTAL 5.00{NewLine}", log);
        }

        [Fact]
        public void PaymentFailsWhenDeclinedOrRefused()
        {
            // A zero sum is declined, and this gives a different message from the refusal below.
            var declined = Assert.Throws<PaymentActionFailedException>(() => this.Pay(15, 0m));
            Assert.Equal("Ошибка при оплате", declined.Message);

            var token = Properties.Settings.Default.token;
            // The indexer changes the in-memory setting only. The finally block restores it,
            // because the Settings.Default instance stays shared with the tests that run after
            // this one.
            Properties.Settings.Default["token"] = string.Empty;
            try
            {
                // Without a token the terminal refuses, and the request is logged unchanged.
                var refused = Assert.Throws<PaymentActionFailedException>(() => this.Pay(16, 1m));
                Assert.Equal("Ошибка оплаты", refused.Message);
                Assert.Contains("ECRnumber=16\r\nToken=\r\nMerchantNo=", this.output.ToString());
            }
            finally
            {
                Properties.Settings.Default["token"] = token;
            }
        }

        [Fact]
        public void RefundFallsBackOrFails()
        {
            // A void of an invoice the terminal never gave falls back to the refund.
            var orderId = Guid.NewGuid();
            var context = new PaymentDataContext();
            this.host.Orders[orderId] = new Order { OpenTime = DateTime.Now, Number = 17 };
            // GetRollbackData casts the stored object back, so this must be a List<Line> for
            // InvoiceOf and the plug-in to read it.
            context.SetRollbackData(new List<Line> { new Line { key = "InvoiceNumber", value = "999999" } });
            this.processor.ReturnPayment(1m, orderId, Guid.Empty, Guid.NewGuid(), null, null, this.host, this.host, context);
            Assert.Contains("Void error, try to return", this.output.ToString());
            Assert.Contains($"REFUND{NewLine}AMOUNT 1.00 RUB{NewLine}INVOICE ", this.output.ToString());

            // An empty RRN is declined.
            Console.SetIn(new StringReader(NewLine));
            // The keyboard returns an empty string, and the terminal declines it.
            var failed = Assert.Throws<PaymentActionFailedException>(() => this.processor.ReturnPaymentWithoutOrder(1m, null, Guid.Empty, null, null, this.host, this.host));
            Assert.Equal("Ошибка при возврате", failed.Message);

            // After settlement the terminal declines the void, so the payment is refunded.
            var payment = this.Pay(18, 3m);
            var silentPayment = this.Pay(19, 4m);
            // Both out results are discarded; only the terminal's state after settlement matters
            // here.
            Eqwa.CloseSession(out _, out _);
            this.processor.ReturnPayment(3m, payment.OrderId, Guid.Empty, Guid.NewGuid(), null, null, this.host, this.host, payment.Context);
            // The silent variant falls back to a refund in the same way.
            this.processor.ReturnPaymentSilently(4m, silentPayment.OrderId, Guid.Empty, Guid.NewGuid(), null, null, this.host, silentPayment.Context);
            Assert.Contains($"REFUND{NewLine}AMOUNT 3.00 RUB{NewLine}INVOICE ", this.output.ToString());
            Assert.Contains($"REFUND{NewLine}AMOUNT 4.00 RUB{NewLine}INVOICE ", this.output.ToString());
        }

        [Fact]
        public void PrinterFailureLeavesTheOperationDone()
        {
            // The terminal's operation is done, so a slip the printer fails on does not fail it.
            var printer = new FailingPrinter();
            // No assertion follows: the test passes if none of these six jobs throws while every
            // slip fails to print. The host stays the view manager.
            var payment = this.Pay(20, 6m, printer);
            var otherPayment = this.Pay(21, 7m, printer);
            this.processor.PaySilently(8m, new Order { OpenTime = DateTime.Now, Number = 22 }, null, Guid.NewGuid(), null, null, printer, new PaymentDataContext());
            this.processor.ReturnPayment(6m, payment.OrderId, Guid.Empty, Guid.NewGuid(), null, null, printer, this.host, payment.Context);
            this.processor.ReturnPaymentSilently(7m, otherPayment.OrderId, Guid.Empty, Guid.NewGuid(), null, null, printer, otherPayment.Context);
            // The RRN for the refund below, as in ReturnPaymentWithoutOrderRefundsTheTypedRrn.
            Console.SetIn(new StringReader("000042" + NewLine));
            this.processor.ReturnPaymentWithoutOrder(8m, null, Guid.Empty, null, null, printer, this.host);
        }

        private class FailingPrinter : IReceiptPrinter
        {
            /// <summary>
            /// Fails on every slip, so each job's printing step throws.
            /// </summary>
            public void Print(ReceiptSlip slip) => throw new InvalidOperationException("Out of paper");
        }
    }
}
