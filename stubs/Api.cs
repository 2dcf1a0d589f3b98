// Stand-in for the host program's plug-in API, namespace Brarovo.Front.Api: only the members that the
// fixed-price meal plug-in calls or implements. The host that serves them is StandInHost.Host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Disposables;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.OperationContexts;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    public static class PluginContext
    {
        public static IOperationService Operations { get; internal set; }
        public static INotificationService Notifications { get; internal set; }
        public static ILog Log { get; internal set; }
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message, Exception exception);
    }

    public interface IOperationService
    {
        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor);

        IDisposable RegisterBuildEInvoiceOrderItemsHandler(
            Func<(IOrder order, Guid? selectedGuest, PaymentSplitMode splitMode,
                    IReadOnlyCollection<(Guid? guestId, decimal sum, bool isEInvoice)> allGuestsAndSum,
                    IReadOnlyCollection<VatInvoiceOrderItem> guestOrderItems),
                IReadOnlyCollection<VatInvoiceOrderItem>> handler);

        IDisposable RegisterBeforeFormatDocumentHandler(Func<(Guid orderId, Document document), Document> handler);

        (Guid buttonId, IDisposable removeButton) AddButtonToPaymentScreen(string caption, bool toggleButton,
            bool useWholeRow,
            Action<(IOrder order, IOperationService operationService, IViewManager viewManager,
                (Guid id, string caption, bool isChecked, string iconData) args)> callback,
            string iconData);

        void UpdatePaymentScreenButtonState(Guid buttonId, string caption = null, bool? buttonOn = null,
            bool? buttonEnabled = null);

        /// <summary>Throws <see cref="Exceptions.EntityNotFoundException"/> when there is no such order.</summary>
        IOrder GetOrderById(Guid orderId);

        /// <summary>Null when there is no such order.</summary>
        IOrder TryGetOrderById(Guid orderId);

        /// <summary>Null when the order holds nothing under the key.</summary>
        string TryGetOrderExternalDataByKey(IOrder order, string key);

        void AddOrderExternalData(string key, ExternalDataItem item, IOrder order, ICredentials credentials);

        void DeleteOrderExternalData(string key, IOrder order, ICredentials credentials);

        ICredentials AuthenticateByPin(string pin);
    }

    public interface INotificationService
    {
        /// <summary>A handler with a result: the bill asks each one for its additions.</summary>
        Handlers<Func<Guid, ChequeExtensions>> BillChequePrinting { get; }

        IObservable<(IPaymentScreenUpdatedContext context, IViewManager viewManager)> PaymentScreenUpdated { get; }

        IObservable<(IOrder order, IReadOnlyCollection<IPaymentItem> payments, IOperationService operationService,
            IViewManager viewManager)> BeforeDoCheque { get; }

        IObservable<(CultureInfo culture, CultureInfo uiCulture)> CurrentCultureChanged { get; }

        IObservable<(IOrder prevOrder, IOrder childOrder, IOperationService operationService,
            IViewManager viewManager)> ChildOrderCreated { get; }

        IObservable<(IOrder prevOrder, Guid stornedOrderId, IUser user)> OrderStorned { get; }
    }

    /// <summary>
    /// The handlers registered for one host call, in the order of registration; disposing what
    /// Subscribe returns unregisters the handler.
    /// </summary>
    public sealed class Handlers<T> : IEnumerable<T>
    {
        private readonly List<T> _handlers = new List<T>();

        public IDisposable Subscribe(T handler)
        {
            _handlers.Add(handler);
            return Disposable.Create(() => _handlers.Remove(handler));
        }

        public IEnumerator<T> GetEnumerator() => _handlers.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class DecimalExtensions
    {
        /// <summary>
        /// Splits the amount in proportion to the weights, rounded to the currency's 0.01, so that the
        /// parts add up to the amount exactly: the cents left over by rounding down go to the parts
        /// with the largest remainders. When the weights add up to zero the parts are equal.
        /// </summary>
        public static decimal[] CurrencySpecificFractionalDistributeUniformly(this decimal amount,
            IReadOnlyList<decimal> weights)
        {
            var totalWeight = weights.Sum();
            var cents = Math.Round(amount * 100);
            var exact = weights.Select(w => cents * (totalWeight == 0 ? 1m / weights.Count : w / totalWeight)).ToArray();
            var parts = exact.Select(Math.Truncate).ToArray();
            var left = cents - parts.Sum();
            foreach (var i in Enumerable.Range(0, parts.Length).OrderByDescending(i => Math.Abs(exact[i] - parts[i]))
                         .Take((int)Math.Abs(left)))
            {
                parts[i] += Math.Sign(left);
            }

            return parts.Select(p => p / 100).ToArray();
        }
    }
}
