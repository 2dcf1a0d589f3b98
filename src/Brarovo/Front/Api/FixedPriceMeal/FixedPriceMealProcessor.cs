/*
 * Collapses a cheque's sales into fixed-price-meal lines just before the cheque is printed, for
 * orders that carry fixed-price-meal data. BeforeDoChequeAction looks up the order, reads its
 * stored fixed-price-meal record through XmlHelper, and returns replacement sales only when that
 * record exists. Returning null leaves the cheque as it was. Session, pay-in, pay-out, report and
 * correction hooks do nothing, and the correction hook returns null, so only ordinary cheques are
 * rewritten.
 */
using System.Linq;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.FixedPriceMeal.Properties;
using Brarovo.Front.Api.Data.Common;

namespace Brarovo.Front.Api.FixedPriceMeal
{
    public sealed class FixedPriceMealProcessor : IChequeTaskProcessor
    {
        public void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
        }

        public bool IsPrimary
        {
            get { return true; }
        }

        public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
        }

        public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
        }

        public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        public BeforeDoChequeActionResult BeforeDoChequeAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
        {
            var order = PluginContext.Operations.TryGetOrderById(chequeTask.OrderId);
            // A missing order or a missing or unreadable fixed-price-meal record both return null,
            // and the cheque is printed with its original sales.
            if (order == null)
            {
                PluginContext.Log.Warn(string.Format("Order with id '{0}' not found. Return empty BeforeDoChequeResult.", chequeTask.OrderId));
                return null;
            }

            var dto = order.LoadFpmDtoSafe();

            if (dto == null)
            {
                return null;
            }

            PluginContext.Log.Info(string.Format("Applying FPM to order with id '{0}'. IsRefund={1}.", chequeTask.OrderId, chequeTask.IsRefund));

            // Each distinct pair of VAT rate and taxable flag becomes one line carrying that
            // group's total. For example, taxable items at VAT 10 summing 100, 50 and 30 plus one
            // item at VAT 20 summing 40 give two lines, of 180 and 40, and the cheque total stays
            // 220.
            var sales = chequeTask.Sales.GroupBy(i => (i.Vat, i.IsTaxable))
                .Select(s =>
                {
                    var sum = s.Sum(i => i.Sum);
                    // The group total is passed as both sum arguments with unit quantities. The
                    // guest name and tax id come from the group's first item, falling back to the
                    // default guest resource and an empty tax id.
                    return new ChequeSale(XmlHelper.GetFixedPriceMealItemName(order, s.Key.Vat), "1", sum, 1,
                        s.Select(i => i.GuestName).FirstOrDefault() ?? Resources.DefaultGuest, 0, s.Key.Vat, null, null, sum,
                        s.FirstOrDefault()?.TaxId ?? string.Empty, ChequeTransferType.WithOrder)
                    {
                        IsTaxable = s.Key.IsTaxable
                    };
                }).ToList();

            // The before and after listing is logged only when there were sales, so an empty
            // cheque produces no comparison entry.
            if (chequeTask.Sales.Count > 0)
            {
                var sb = new System.Text.StringBuilder("ChequeTask sales before applying FPM:");

                sb.AppendLine();
                chequeTask.Sales.ForEach(i =>
                {
                    sb.AppendFormat("{0, -20} х{1,-5} {2,-5} {3,8:F}", i.Name, i.Amount, i.Vat, i.Sum).AppendLine();
                });

                sb.AppendLine(string.Format("Sum: {0:F}", chequeTask.ResultSum));
                sb.AppendLine("ChequeTask sales after applying FPM:");

                sales.ForEach(i =>
                {
                    sb.AppendFormat("{0, -20} х{1,-5} {2,-5} {3,8:F}", i.Name, i.Amount, i.Vat, i.Sum).AppendLine();
                });

                // This sum should equal ResultSum above unless ResultSum differs from the plain
                // sum of item sums.
                sb.AppendLine(string.Format("Sum: {0:F}", sales.Sum(i => i.Sum)));

                PluginContext.Log.Info(sb.ToString());
            }

            return new BeforeDoChequeActionResult {Sales = sales};
        }

        public void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }

        public void AfterDoChequeAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IOperationService operationService, IViewManager viewManager)
        {
        }

        public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager)
        {
        }

        public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager)
        {
        }

        public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }

        public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
        }

        public BeforeDoChequeActionResult BeforeDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask, ICashRegisterInfo device, IViewManager viewManager)
        {
            return null;
        }

        public void AfterDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask, PostResult result, ICashRegisterInfo device, IOperationService operationService, IViewManager viewManager)
        {
        }
    }
}
