// Stands in for the point-of-sale host's plug-in API (Resto.Front.Api): the data, attribute,
// exception and UI types the plug-in names, each in its namespace.
namespace Resto.Front.Api.Attributes
{
    using System;

    /// <summary>
    /// Declares the licence module a plug-in belongs to. This stand-in neither checks nor grants a licence.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
        }
    }
}

namespace Resto.Front.Api.Data.Cheques
{
    using System.Xml.Linq;

    /// <summary>
    /// A slip for the receipt printer; each child element of Doc is a line.
    /// </summary>
    public class ReceiptSlip
    {
        public XElement Doc { get; set; }
    }
}

namespace Resto.Front.Api.Data.Common
{
    /// <summary>
    /// The plug-in names this namespace in a using line but calls nothing from it.
    /// </summary>
    internal static class NamespaceAnchor
    {
    }
}

namespace Resto.Front.Api.Data.Orders
{
    using System;

    public interface IOrder
    {
        DateTime OpenTime { get; }

        int Number { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale
    {
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum FiscalPaymentTypeGroup
    {
        Electronically,
    }

    public interface IPaymentItem
    {
    }

    /// <summary>
    /// Where a payment system keeps what it needs to undo a payment later.
    /// </summary>
    public interface IPaymentDataContext
    {
        void SetRollbackData<T>(T data);

        T GetRollbackData<T>();
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
    }
}

namespace Resto.Front.Api.Exceptions
{
    using System;

    /// <summary>
    /// Tells the host that a payment operation failed; the host shows its message to the cashier.
    /// </summary>
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message)
            : base(message)
        {
        }
    }
}

namespace Resto.Front.Api.Extensions
{
    /// <summary>
    /// The plug-in names this namespace in a using line but calls nothing from it.
    /// </summary>
    internal static class NamespaceAnchor
    {
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        /// <summary>
        /// Shows the on-screen keyboard with a caption and returns what the cashier typed.
        /// </summary>
        string ShowKeyboard(string caption, string initialText, bool isMultiline, int maxLength);
    }
}
