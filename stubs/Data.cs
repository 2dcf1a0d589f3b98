// Stand-in for the data types of the host program's plug-in API (Brarovo.Front.Api.*): only what the
// fixed-price meal plug-in reads, writes or implements, and what the stand-in host needs to serve it.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;

namespace Brarovo.Front.Api.Attributes
{
    /// <summary>
    /// Names the licence module that the real host checks before it loads the plug-in. Declared
    /// only: the stand-in grants and checks nothing.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
        }
    }
}

namespace Brarovo.Front.Api.Data.Orders
{
    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        IReadOnlyList<IGuest> Guests { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }

    public interface IGuest
    {
        Guid Id { get; }
        int Rank { get; }
    }

    public enum PaymentScopeState
    {
        WholeOrder
    }

    public class VatInvoiceOrderItem
    {
        public string Name { get; set; }
        public decimal Amount { get; set; }
        public Guid? GuestId { get; set; }
        public string Number { get; set; }
        public string MeasuringUnitName { get; set; }
        public decimal DiscountSum { get; set; }
        public decimal IncreaseSum { get; set; }
        public decimal PriceWithoutVat { get; set; }
        public decimal PriceWithVat { get; set; }
        public decimal SumWithoutVat { get; set; }
        public decimal SumWithVat { get; set; }
        public decimal FullSumWithVat { get; set; }
        public Guid? TaxCategoryId { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Payments
{
    public interface IPaymentItem
    {
        Guid Id { get; }
        Guid? GuestId { get; }
    }

    public enum PaymentSplitMode
    {
        Consolidated,
        Split,
        Other
    }
}

namespace Brarovo.Front.Api.Data.Common
{
    public class ExternalDataItem
    {
        public ExternalDataItem(string value, bool isPublic)
        {
            Value = value;
        }

        public string Value { get; }
    }
}

namespace Brarovo.Front.Api.Data.Security
{
    public interface IUser
    {
    }

    public interface ICredentials
    {
    }
}

namespace Brarovo.Front.Api.Data.Print
{
    public class Document
    {
        public XElement Markup { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Cheques
{
    public class ChequeExtensions
    {
        public Print.Document AfterFooter { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.View
{
    public enum InputDialogTypes
    {
        Number
    }

    public class NumberInputDialogResult
    {
        public int Number { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Device
{
    public interface ICashRegisterInfo
    {
    }

    public class CashRegisterChequeExtensions
    {
    }
}

namespace Brarovo.Front.Api.Data.Device.Results
{
    public class PostResult
    {
    }

    public class BeforeDoChequeActionResult
    {
        /// <summary>When set, replaces the sales of the cheque task.</summary>
        public List<ChequeSale> Sales { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Device.Tasks
{
    public enum ChequeTransferType
    {
        WithOrder
    }

    public class ChequeSale
    {
        public ChequeSale(string name, string code, decimal price, decimal amount, string guestName,
            decimal discountSum, decimal? vat, string comment, string barcode, decimal sum, string taxId,
            ChequeTransferType transferType)
        {
            Name = name;
            Price = price;
            Amount = amount;
            GuestName = guestName;
            Vat = vat;
            Sum = sum;
            TaxId = taxId;
        }

        public string Name { get; }
        public decimal Price { get; }
        public decimal Amount { get; }
        public string GuestName { get; }
        public decimal? Vat { get; }
        public decimal Sum { get; }
        public string TaxId { get; }
        public bool IsTaxable { get; set; }
    }

    public class ChequeTask
    {
        public Guid OrderId { get; set; }
        public bool IsRefund { get; set; }
        public List<ChequeSale> Sales { get; set; }
        public decimal ResultSum { get; set; }
    }

    public class Ffd11CorrectionTask
    {
    }
}

namespace Brarovo.Front.Api.Devices
{
    /// <summary>Hooks that the host calls around the operations of a cash register.</summary>
    public interface IChequeTaskProcessor
    {
        bool IsPrimary { get; }
        void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, UI.IViewManager viewManager);
        void AfterOpenSession(ICashRegisterInfo device, PostResult result, UI.IViewManager viewManager);
        void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, UI.IViewManager viewManager);
        void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, UI.IViewManager viewManager);
        void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, UI.IViewManager viewManager);
        void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, UI.IViewManager viewManager);
        BeforeDoChequeActionResult BeforeDoChequeAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, UI.IViewManager viewManager);
        void AfterDoChequeAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IOperationService operationService, UI.IViewManager viewManager);
        void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, UI.IViewManager viewManager);
        void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, UI.IViewManager viewManager);
        void BeforeXReport(ICashRegisterInfo device, IUser authUser, UI.IViewManager viewManager);
        void AfterXReport(ICashRegisterInfo device, PostResult result, UI.IViewManager viewManager);
        BeforeDoChequeActionResult BeforeDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask, ICashRegisterInfo device, UI.IViewManager viewManager);
        void AfterDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask, PostResult result, ICashRegisterInfo device, IOperationService operationService, UI.IViewManager viewManager);
    }
}

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>Thrown by the host when the entity asked for does not exist.</summary>
    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(string message) : base(message)
        {
        }
    }
}

namespace Brarovo.Front.Api.Extensions
{
    public static class OrderExtensions
    {
        public static string TryGetOrderExternalDataByKey(this IOrder order, string key)
        {
            return PluginContext.Operations.TryGetOrderExternalDataByKey(order, key);
        }
    }
}

namespace Brarovo.Front.Api.OperationContexts
{
    public interface IPaymentScreenUpdatedContext
    {
        Guid OrderId { get; }
        PaymentSplitMode PaymentSplitMode { get; }
        Guid? PaymentSplitSelectedGuestId { get; }
        IReadOnlyCollection<PaymentSplitGuestInfo> PaymentSplitGuestInfos { get; }
    }

    public class PaymentSplitGuestInfo
    {
        public Guid? GuestId { get; set; }

        /// <summary>True when the guest has already paid.</summary>
        public bool IsProcessed { get; set; }
    }
}

namespace Brarovo.Front.Api.UI
{
    public interface IViewManager
    {
        /// <summary>Null when the user cancels; a <see cref="NumberInputDialogResult"/> for a number.</summary>
        object ShowInputDialog(string title, InputDialogTypes type, int initialValue);
    }
}
