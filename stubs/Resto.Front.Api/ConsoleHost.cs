// Stands in for the point-of-sale host's side of its plug-in API (Resto.Front.Api): a plain console
// host that sets PluginContext and serves the plug-in's calls, so that a program or a test can
// drive the plug-in. It neither checks nor grants a licence.
namespace Resto.Front.Api
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reactive.Disposables;
    using System.Reactive.Subjects;
    using Resto.Front.Api.Data.Cheques;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Payments;
    using Resto.Front.Api.UI;

    /// <summary>
    /// The host on a console: log lines, slips and the keyboard's caption go to standard output,
    /// the keyboard reads a line from standard input, and orders are held by id.
    /// </summary>
    public class ConsoleHost : ILog, IOperationService, INotificationService, IIntegrationService, IReceiptPrinter, IViewManager
    {
        private readonly Subject<(IReceiptPrinter, IViewManager)> cafeSessionClosing = new Subject<(IReceiptPrinter, IViewManager)>();
        private readonly string dataStorageDirectoryPath;

        /// <summary>
        /// Creates the data storage folder and makes this host the one PluginContext serves.
        /// </summary>
        public ConsoleHost(string dataStorageDirectoryPath)
        {
            this.dataStorageDirectoryPath = Directory.CreateDirectory(dataStorageDirectoryPath).FullName;
            PluginContext.Log = this;
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Integration = this;
        }

        public List<IPaymentProcessor> PaymentSystems { get; } = new List<IPaymentProcessor>();

        public Dictionary<string, Action<(IViewManager, IReceiptPrinter)>> PluginsMenu { get; } = new Dictionary<string, Action<(IViewManager, IReceiptPrinter)>>();

        public Dictionary<Guid, IOrder> Orders { get; } = new Dictionary<Guid, IOrder>();

        public IObservable<(IReceiptPrinter, IViewManager)> CafeSessionClosing => this.cafeSessionClosing;

        public void Info(string message) => Console.WriteLine($"[INFO] {message}");

        public void Error(string message) => Console.WriteLine($"[ERROR] {message}");

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool isFiscal, FiscalPaymentTypeGroup fiscalPaymentTypeGroup)
        {
            this.PaymentSystems.Add(paymentProcessor);
            return Disposable.Create(() => this.PaymentSystems.Remove(paymentProcessor));
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager, IReceiptPrinter)> callback)
        {
            this.PluginsMenu.Add(caption, callback);
            return Disposable.Create(() => this.PluginsMenu.Remove(caption));
        }

        public void AddWarningMessage(string message, string source) => Console.WriteLine($"[WARNING] {source}: {message}");

        public IOrder GetOrderById(Guid orderId) => this.Orders[orderId];

        public string GetDataStorageDirectoryPath() => this.dataStorageDirectoryPath;

        public void Print(ReceiptSlip slip)
        {
            foreach (var line in slip.Doc.Elements())
            {
                Console.WriteLine(line.Value);
            }
        }

        public string ShowKeyboard(string caption, string initialText, bool isMultiline, int maxLength)
        {
            Console.WriteLine(caption);
            return Console.ReadLine();
        }

        /// <summary>
        /// Closes the cafe session: tells every subscriber, with this host as printer and view manager.
        /// </summary>
        public void CloseCafeSession() => this.cafeSessionClosing.OnNext((this, this));
    }

    /// <summary>
    /// An order as the host holds it.
    /// </summary>
    public class Order : IOrder
    {
        public DateTime OpenTime { get; set; }

        public int Number { get; set; }
    }

    /// <summary>
    /// Keeps one payment's rollback data in memory.
    /// </summary>
    public class PaymentDataContext : IPaymentDataContext
    {
        private object rollbackData;

        public void SetRollbackData<T>(T data) => this.rollbackData = data;

        public T GetRollbackData<T>() => (T)this.rollbackData;
    }
}
