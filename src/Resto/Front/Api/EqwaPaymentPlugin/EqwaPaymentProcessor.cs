/*
 * Implements the host's payment-system interface on top of the Eqwa wrapper. Pay and PaySilently
 * charge the card and store the terminal's key=value response as rollback data with the payment.
 * ReturnPayment and ReturnPaymentSilently read that data back to find the InvoiceNumber, try a
 * void, and fall back to a refund; the emergency cancels reuse ReturnPayment.
 * ReturnPaymentWithoutOrder asks the cashier for the number instead. A response counts as approved
 * only when the value on its first line is Y, and each approved operation prints the terminal's
 * receipt as a slip.
 */
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Linq;

namespace Resto.Front.Api.EqwaPaymentPlugin
{
    /// <summary>
    /// Payment system adapter. Every terminal failure is surfaced as PaymentActionFailedException,
    /// and any other exception is logged and wrapped in one. A slip the printer fails on is only
    /// logged, since the terminal's operation is already done.
    /// </summary>
    public class EqwaPaymentProcessor : IPaymentProcessor
    {
        public string PaymentSystemKey => "Eqwa";
        public string PaymentSystemName => "Eqwa";

        /// <summary>
        /// Returns false for every sum, order and payment type.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return false;
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Both emergency cancels run the ordinary return path; the silent one passes null for the
        /// view manager, which ReturnPayment never reads.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, viewManager, context);
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }

        /// <summary>
        /// Adding or deleting a payment does nothing here, and preliminary payment editing always
        /// returns false.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {

        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {

        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        /// <summary>
        /// Charges the sum for the order, using the order number as the cheque number. A nonzero
        /// status, an empty response or an unapproved first line throws
        /// PaymentActionFailedException before any rollback data is stored.
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                string respond;
                string receipt;

                var ret = Eqwa.Pay(order.OpenTime, order.Number, sum, out respond, out receipt);

                if (ret != 0 || string.IsNullOrEmpty(respond))
                {
                    throw new PaymentActionFailedException("Ошибка оплаты");
                }

                // The first line is split on '=' and its second piece must be exactly Y. A line
                // such as X=Y passes and X=N fails. A line without '=' throws
                // IndexOutOfRangeException, which the outer catch turns into a payment failure.
                if (respond.Split('\n')[0].Split('=')[1] != "Y")
                {
                    throw new PaymentActionFailedException("Ошибка при оплате");
                }

                // Every non-empty line containing '=' becomes a Line, and other lines are skipped.
                // Only the text between the first and second '=' is kept as the value, so a=b=c
                // gives key a and value b.
                var aftPosKeys = respond
                              .Split('\n')
                              .Select(a => 
                              {
                                  if (string.IsNullOrEmpty(a)) return null;
                                  if(!a.Contains("=")) return null;

                                  return new Line
                                  {
                                      key = a.Split('=')[0],
                                      value = a.Split('=')[1],
                                  };
                              })
                              .Where(a => a != null)
                              .ToList();

                // Saved with the payment; ReturnPayment and ReturnPaymentSilently read it back as
                // List<Line> to find InvoiceNumber.
                context.SetRollbackData(
                    aftPosKeys
                    );

                // Unlike settlement, empty receipt lines are kept here, each as its own left
                // element.
                if (!string.IsNullOrEmpty(receipt))
                {
                    var slip = new XElement("left");
                    foreach (var line in receipt.Replace("\\r\\n", "\n").Split('\n'))
                    {
                        slip.Add(new XElement("left", line));
                    }

                    try
                    {
                        printer.Print(new ReceiptSlip
                        {
                            Doc = slip,
                        });
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error(ex.ToString());
                    }
                }
            }
            catch (PaymentActionFailedException ex)
            {
                PluginContext.Log.Error(ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message);
            }
        }

        /// <summary>
        /// Same steps as Pay, without a view manager.
        /// </summary>
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            try
            {
                string respond;
                string receipt;

                var ret = Eqwa.Pay(order.OpenTime, order.Number, sum, out respond, out receipt);

                if (ret != 0 || string.IsNullOrEmpty(respond))
                {
                    throw new PaymentActionFailedException("Ошибка оплаты");
                }

                if (respond.Split('\n')[0].Split('=')[1] != "Y")
                {
                    throw new PaymentActionFailedException("Ошибка при оплате");
                }

                var aftPosKeys = respond
                              .Split('\n')
                              .Select(a =>
                              {
                                  if (string.IsNullOrEmpty(a)) return null;
                                  if (!a.Contains("=")) return null;

                                  return new Line
                                  {
                                      key = a.Split('=')[0],
                                      value = a.Split('=')[1],
                                  };
                              })
                              .Where(a => a != null)
                              .ToList();

                context.SetRollbackData(
                    aftPosKeys
                    );

                if (!string.IsNullOrEmpty(receipt))
                {
                    var slip = new XElement("left");
                    foreach (var line in receipt.Replace("\\r\\n", "\n").Split('\n'))
                    {
                        slip.Add(new XElement("left", line));
                    }

                    try
                    {
                        printer.Print(new ReceiptSlip
                        {
                            Doc = slip,
                        });
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error(ex.ToString());
                    }
                }
            }
            catch (PaymentActionFailedException ex)
            {
                PluginContext.Log.Error(ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message);
            }
        }

        /// <summary>
        /// Tries a void with the stored InvoiceNumber and falls back to a refund if the void fails,
        /// is declined or returns nothing. A null orderId throws at .Value and is reported as a
        /// payment failure.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                // orderId must have a value; the order supplies OpenTime and Number for the
                // wrapper calls.
                var order = PluginContext.Operations.GetOrderById(orderId.Value);
                // These are the pairs Pay stored for this payment.
                var lines = context.GetRollbackData<List<Line>>();

                string respond, receipt;
                PluginContext.Log.Info("Try to void");

                // With no InvoiceNumber pair, the lookup yields null and Eqwa.Void throws on it.
                // That ends as a payment failure without trying Return.
                var ret = Eqwa.Void(order.OpenTime, order.Number.ToString(), lines.FirstOrDefault(a => a.key == "InvoiceNumber")?.value, sum, out respond, out receipt);

                // The || short-circuits, so the first-line check runs only when the status is 0
                // and the response is non-empty. A first line without '=' still throws here and
                // skips the refund.
                if (ret != 0 || string.IsNullOrEmpty(respond) || respond.Split('\n')[0].Split('=')[1] != "Y")
                {
                    PluginContext.Log.Info("Void error, try to return");
                    // The refund's status, response and receipt replace the void's, so the checks
                    // below judge whichever operation ran last.
                    ret = Eqwa.Return(order.OpenTime, order.Number.ToString(), lines.FirstOrDefault(a => a.key == "InvoiceNumber")?.value, sum, out respond, out receipt);
                }

                if (ret != 0 || string.IsNullOrEmpty(respond))
                {
                    throw new PaymentActionFailedException("Ошибка возврата");
                }

                if (respond.Split('\n')[0].Split('=')[1] != "Y")
                {
                    throw new PaymentActionFailedException("Ошибка при оплате");
                }

                if (!string.IsNullOrEmpty(receipt))
                {
                    var slip = new XElement("left");

                    foreach (var line in receipt.Replace("\\r\\n", "\n").Split('\n'))
                    {
                        slip.Add(new XElement("left", line));
                    }

                    try
                    {
                        printer.Print(new ReceiptSlip
                        {
                            Doc = slip,
                        });
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error(ex.ToString());
                    }
                }
            }
            catch (PaymentActionFailedException ex)
            {
                PluginContext.Log.Error(ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message);
            }
        }

        /// <summary>
        /// Same void-then-refund sequence as ReturnPayment, without its log lines.
        /// </summary>
        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            try
            {
                var order = PluginContext.Operations.GetOrderById(orderId.Value);
                var lines = context.GetRollbackData<List<Line>>();

                string respond, receipt;

                var ret = Eqwa.Void(order.OpenTime, order.Number.ToString(), lines.FirstOrDefault(a => a.key == "InvoiceNumber")?.value, sum, out respond, out receipt);

                if (ret != 0 || string.IsNullOrEmpty(respond) || respond.Split('\n')[0].Split('=')[1] != "Y")
                {
                    ret = Eqwa.Return(order.OpenTime, order.Number.ToString(), lines.FirstOrDefault(a => a.key == "InvoiceNumber")?.value, sum, out respond, out receipt);
                }

                if (ret != 0 || string.IsNullOrEmpty(respond))
                {
                    throw new PaymentActionFailedException("Ошибка возврата");
                }

                if (respond.Split('\n')[0].Split('=')[1] != "Y")
                {
                    throw new PaymentActionFailedException("Ошибка при оплате");
                }

                if (!string.IsNullOrEmpty(receipt))
                {
                    var slip = new XElement("left");

                    foreach (var line in receipt.Replace("\\r\\n", "\n").Split('\n'))
                    {
                        slip.Add(new XElement("left", line));
                    }

                    try
                    {
                        printer.Print(new ReceiptSlip
                        {
                            Doc = slip,
                        });
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error(ex.ToString());
                    }
                }
            }
            catch (PaymentActionFailedException ex)
            {
                PluginContext.Log.Error(ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message);
            }
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, UI.IViewManager viewManager)
        {
            try
            {
                // The number the cashier types is sent as both cheque and rrn, with no open time.
                var rrn = viewManager.ShowKeyboard("Введите RRN",
                    string.Empty, true, int.MaxValue);

                string respond;
                string receipt;

                // Only a refund is tried here, never a void.
                var ret = Eqwa.Return(null, rrn, rrn, sum, out respond, out receipt);

                if (ret != 0 || string.IsNullOrEmpty(respond))
                {
                    if (ret != 0 || string.IsNullOrEmpty(respond))
                    {
                        throw new PaymentActionFailedException("Ошибка возврата");
                    }
                }

                // Same first-line approval check as Pay.
                if (respond.Split('\n')[0].Split('=')[1] != "Y")
                {
                    throw new PaymentActionFailedException("Ошибка при возврате");
                }

                if (!string.IsNullOrEmpty(receipt))
                {
                    var slip = new XElement("left");

                    foreach (var line in receipt.Replace("\\r\\n", "\n").Split('\n'))
                    {
                        slip.Add(new XElement("left", line));
                    }

                    try
                    {
                        printer.Print(new ReceiptSlip
                        {
                            Doc = slip,
                        });
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error(ex.ToString());
                    }
                }
            }
            catch (PaymentActionFailedException ex)
            {
                PluginContext.Log.Error(ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message);
            }
        }
    }
}
