// Stands in for the point-of-sale host program: a console program that plays the host's part for the
// plug-in's payment processor, with the host's side from stubs/Resto.Front.Api. The plug-in's
// constructor needs WPF's Application, which Mono lacks, so the processor is created here as the
// plug-in creates it.
namespace FrontHost
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using Resto.Front.Api;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.EqwaPaymentPlugin;
    using Resto.Front.Api.Exceptions;

    /// <summary>
    /// Reads the cashier's commands from standard input, one a line, and calls the processor as the
    /// host would: pay N SUM, paysilently N SUM, return N SUM, returnsilently N SUM, cancel N SUM,
    /// cancelsilently N SUM, and refund SUM, whose keyboard reads the RRN from the next line.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var host = new ConsoleHost(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
            var processor = new EqwaPaymentProcessor();
            var payments = new Dictionary<string, (Guid OrderId, PaymentDataContext Context)>();

            // Opens order number N now; its payment's data context is kept for the later commands.
            IOrder Open(string number)
            {
                payments[number] = (Guid.NewGuid(), new PaymentDataContext());
                var order = new Order { OpenTime = DateTime.Now, Number = int.Parse(number) };
                host.Orders[payments[number].OrderId] = order;
                return order;
            }

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(' ');
                decimal sum;
                if (words.Length < 2 || !decimal.TryParse(words[words.Length - 1], NumberStyles.Number, CultureInfo.InvariantCulture, out sum))
                {
                    Console.WriteLine($"Unknown command: {line}");
                    continue;
                }

                try
                {
                    switch (words[0])
                    {
                        case "pay":
                            processor.Pay(sum, Open(words[1]), null, Guid.NewGuid(), null, null, host, host, host, payments[words[1]].Context);
                            break;
                        case "paysilently":
                            processor.PaySilently(sum, Open(words[1]), null, Guid.NewGuid(), null, null, host, payments[words[1]].Context);
                            break;
                        case "return":
                            processor.ReturnPayment(sum, payments[words[1]].OrderId, Guid.Empty, Guid.NewGuid(), null, null, host, host, payments[words[1]].Context);
                            break;
                        case "returnsilently":
                            processor.ReturnPaymentSilently(sum, payments[words[1]].OrderId, Guid.Empty, Guid.NewGuid(), null, null, host, payments[words[1]].Context);
                            break;
                        case "cancel":
                            processor.EmergencyCancelPayment(sum, payments[words[1]].OrderId, Guid.Empty, Guid.NewGuid(), null, null, host, host, payments[words[1]].Context);
                            break;
                        case "cancelsilently":
                            processor.EmergencyCancelPaymentSilently(sum, payments[words[1]].OrderId, Guid.Empty, Guid.NewGuid(), null, null, host, payments[words[1]].Context);
                            break;
                        case "refund":
                            processor.ReturnPaymentWithoutOrder(sum, null, Guid.Empty, null, null, host, host);
                            break;
                        default:
                            Console.WriteLine($"Unknown command: {line}");
                            break;
                    }
                }
                catch (PaymentActionFailedException ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }
    }
}
