// Stands in for the point-of-sale host's plug-in API (Resto.Front.Api): only the types and members
// the plug-in calls. The host's side that serves them is ConsoleHost.
namespace Resto.Front.Api
{
    using System;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Payments;
    using Resto.Front.Api.UI;

    /// <summary>
    /// The host's services as a plug-in sees them. The host sets them before it loads a plug-in.
    /// </summary>
    public static class PluginContext
    {
        public static ILog Log { get; internal set; }
        public static IOperationService Operations { get; internal set; }
        public static INotificationService Notifications { get; internal set; }
        public static IIntegrationService Integration { get; internal set; }
    }

    /// <summary>
    /// A plug-in the host loads; the host disposes it when it stops.
    /// </summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);
        void Error(string message);
    }

    public interface IOperationService
    {
        /// <summary>
        /// Adds a payment system to the host; disposing the result removes it.
        /// </summary>
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool isFiscal, FiscalPaymentTypeGroup fiscalPaymentTypeGroup);

        /// <summary>
        /// Adds a button to the plug-ins menu; disposing the result removes it.
        /// </summary>
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager, IReceiptPrinter)> callback);

        void AddWarningMessage(string message, string source);

        IOrder GetOrderById(Guid orderId);
    }

    public interface INotificationService
    {
        /// <summary>
        /// Raised when the cashier closes the cafe session, with the printer and the view manager to use.
        /// </summary>
        IObservable<(IReceiptPrinter, IViewManager)> CafeSessionClosing { get; }
    }

    public interface IIntegrationService
    {
        /// <summary>
        /// A folder that exists and where the plug-in may keep its files.
        /// </summary>
        string GetDataStorageDirectoryPath();
    }

    public interface IReceiptPrinter
    {
        void Print(Data.Cheques.ReceiptSlip slip);
    }
}
