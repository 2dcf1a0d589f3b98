/*
 * Adds a payment-screen button that turns the fpm mode on or off for an order, and keeps that
 * choice in a FixedPriceMealState. The choice then changes the printed documents, the bill-cheque
 * footer and the e-invoice line items. The constructor registers every handler and keeps each
 * registration in one CompositeDisposable, which Dispose releases. PaymentScreenUpdated is the
 * only place that sets the current order id, split mode and selected guest. The button callback,
 * BeforeDoCheque and the e-invoice builders read those fields, so a screen update for an order
 * must arrive before they act on it. The state is saved into the order itself, and it is carried
 * over or remapped when an order is storned or split into child orders.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Disposables;
using System.Runtime.Remoting;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.FixedPriceMeal.Properties;
using Brarovo.Front.Api.OperationContexts;
using Brarovo.Front.Api.UI;
using System;
using System.Xml.Linq;

namespace Brarovo.Front.Api.FixedPriceMeal
{
	[PluginLicenseModuleId(21042518)]
	public sealed class FixedPriceMealPlugin : IFrontPlugin
	{
		public FixedPriceMealPlugin()
		{
			// Every subscription and registration goes into this collection, so one Dispose call
			// releases all of them.
			var notificationsDisposables = new CompositeDisposable
			{
				PluginContext.Operations.RegisterChequeTaskProcessor(new FixedPriceMealProcessor()),
				PluginContext.Notifications.BillChequePrinting.Subscribe(OnBillPrinting),
				PluginContext.Notifications.PaymentScreenUpdated.Subscribe(PaymentScreenUpdated),
				PluginContext.Operations.RegisterBuildEInvoiceOrderItemsHandler(BuildEInvoiceOrderItems),
				PluginContext.Notifications.BeforeDoCheque.Subscribe(BeforeDoCheque),
				PluginContext.Notifications.CurrentCultureChanged.Subscribe(OnCultureChanged),
				PluginContext.Notifications.ChildOrderCreated.Subscribe(OnChildOrdersCreated),
				PluginContext.Notifications.OrderStorned.Subscribe(OnOrderStorned),
				PluginContext.Operations.RegisterBeforeFormatDocumentHandler(FormatDocumentHandler)
			};
			// The button is a whole-row, non-toggle button. Its id is kept so later handlers can
			// change its caption and its on and enabled flags. Its removal handle is added to the
			// same disposables below.
			var (buttonId, removeButtonDisposable) = PluginContext.Operations.AddButtonToPaymentScreen(
				Resources.FixedPriceMealButton, toggleButton: false, useWholeRow: true, FpmButtonCallback,
				Resources.IconData);

			notificationsDisposables.Add(removeButtonDisposable);
			_buttonId = buttonId;
			_disposables = notificationsDisposables;
		}

		/// <summary>
		/// Runs before a document is formatted. When consolidated fpm is active, it either blanks a
		/// zero-total document or collapses its item tables in place. Any exception is logged and
		/// the input document is returned, possibly already partly changed, because ApplyFpm edits
		/// the markup it is given.
		/// </summary>
		private Document FormatDocumentHandler((Guid orderId, Document document) tuple)
		{
			try
			{
				// Only the consolidated-mode flag is checked here. Split-by-guest fpm never
				// changes formatted documents.
				if (!NeedFPM()) return tuple.document;

				// A zero-total document is not returned at all; an empty "doc" element takes its
				// place.
				if (IsTotalZeroPresent(tuple.document.Markup.Elements()))
				{
					return new Document()
					{
						Markup = new XElement("doc")
					};
				}

				ApplyFpm(tuple.document.Markup.Elements());
			}
			catch (Exception e)
			{
				PluginContext.Log.Error("Formatting document error.", e);
			}

			return tuple.document;
		}

		private bool NeedFPM()
		{
			return _state.GetConsolidatedIsFpm() && Settings.Default.UseForNonFiskalPayments;
		}

		/// <summary>
		/// Scans only the direct children it is given. An element matches when its first attribute
		/// value contains "TOTAL" and its last attribute value is exactly "0.00". With a single
		/// attribute, that one attribute is both first and last, so name="TOTAL0.00" would need
		/// both tests on the same text. A value of "0" or "0,00" does not match.
		/// </summary>
		private bool IsTotalZeroPresent(IEnumerable<XElement> elements)
		{
			foreach (XElement element in elements)
			{
				if (element.FirstAttribute != null && element.LastAttribute != null
				                                   && element.FirstAttribute.Value.Contains("TOTAL")
				                                   && element.LastAttribute.Value.Equals("0.00"))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Every direct child table that has a cells element loses all of its cells and gets new
		/// ones. These are two header cells, a line cell, and one row holding the dish name from
		/// resources and the fpm count. Tables without cells are left untouched.
		/// </summary>
		private void ApplyFpm(IEnumerable<XElement> elements)
		{
			foreach (var element in elements)
			{
				if (element.Name.LocalName != "table") continue;

				var cellsElement = element.Element("cells");
				if (cellsElement != null)
				{
					cellsElement.RemoveAll();
					cellsElement.Add(new XElement("ct", "Name"));
					cellsElement.Add(new XElement("ct", "Qty"));
					cellsElement.Add(new XElement("linecell"));
					cellsElement.Add(new XElement("c", Resources.FixedPriceMealDish));
					// The count is formatted through string interpolation, so it follows the
					// current culture.
					cellsElement.Add(new XElement("ct", $"{_state.FpmCount}"));
				}
			}
		}

		/// <summary>
		/// Called when an order is storned. It rebuilds the pairing of old guest ids to new ones by
		/// matching payment ids between the original order and the storned order, then hands the
		/// pairs to the state.
		/// </summary>
		private void OnOrderStorned((IOrder prevOrder, Guid stornedOrderId, IUser user) obj)
		{
			var prevFpmDto = XmlHelper.LoadFpmDtoSafe(obj.prevOrder);
			// There is nothing to remap when the original order has no fpm data or no fpm guests.
			if (prevFpmDto == null || prevFpmDto.Guests.Count == 0)
			{
				return;
			}
			// If any payment lacks a guest, the handler returns quietly rather than throwing,
			// unlike the checks on the storned order below.
			if (obj.prevOrder.Payments.Any(x => x.GuestId is null))
			{
				return;
			}

			// Gives one entry per fpm guest, keyed by the id of that guest's first payment. Guests
			// with no fpm flag are filtered out. Fpm guests with no payment never appear, which
			// the count check below catches.
			var prevOrderMap = obj.prevOrder.Payments
				.GroupBy(x => x.GuestId.Value)
				.Where(x => prevFpmDto.Guests.Contains(x.Key))
				.ToDictionary(x => x.First().Id, x => x.Key);
			// Example: fpm guests {A, B} where only A has payments gives a map of size 1, and the
			// exception lists B as missing.
			if (prevOrderMap.Count != prevFpmDto.Guests.Count)
			{
				var missingGuests = prevFpmDto.Guests.Except(prevOrderMap.Values);
				throw new InvalidOperationException($"Order {obj.prevOrder.ToLogString()} contains fpm state with guests, but does not have payments for guests {string.Join(", ", missingGuests)}.");
			}

			// The storned order must also carry fpm data, have a guest on every payment and
			// contain every payment id chosen above; otherwise the pairing below would be
			// incomplete.
			var stornedOrder = PluginContext.Operations.GetOrderById(obj.stornedOrderId);
			if (XmlHelper.LoadFpmDtoSafe(stornedOrder) == null)
			{
				throw new InvalidOperationException($"Storned order {stornedOrder.ToLogString()} does not contain fpm state, but original order {obj.prevOrder.ToLogString()} contains one.");
			}
			if (stornedOrder.Payments.Any(x => x.GuestId == null))
			{
				throw new InvalidOperationException($"Storned order {stornedOrder.ToLogString()} contains payments with empty GuestId");
			}
			if (prevOrderMap.Keys.Any(x => stornedOrder.Payments.All(p => p.Id != x)))
			{
				throw new InvalidOperationException($"Cannot find payments from source order {obj.prevOrder.ToLogString()} in storned order {stornedOrder.ToLogString()} by Id.");
			}

			//prevOrder Guid -> stornedOrder Guid
			IEnumerable<(Guid prevOrderGuid, Guid stornedOrderGuid)> mapGuestIds = from prevOrderPayment in prevOrderMap
				join stornedOrderPayment in stornedOrder.Payments on prevOrderPayment.Key equals stornedOrderPayment.Id
				select (prevOrderPayment.Value, stornedOrderPayment.GuestId.Value);

			// The join pairs each original guest with the guest of the storned payment that has
			// the same id. The query is not run until the state enumerates it.
			_state.AddGuestIdMapping(mapGuestIds);
		}

		/// <summary>
		/// When a child order is split off the current order, the child gets its share of the fpm
		/// guests and those guests are removed from the parent's cached state.
		/// </summary>
		private void OnChildOrdersCreated((IOrder prevOrder, IOrder childOrder, IOperationService operationService, IViewManager) obj)
		{
			if (_state.IsEmpty()) return;

			// Child orders are accepted only from the order the payment screen last reported. Any
			// other parent means the cache belongs to a different order.
			if (_currentOrderId != obj.prevOrder.Id)
			{
				throw new InvalidOperationException(
					$"Unable to process {nameof(PluginContext.Notifications.ChildOrderCreated)} notification. Current id is {_currentOrderId}, order id in notification {obj.prevOrder.Id}.");
			}

			var childOrderFpmDto = XmlHelper.LoadFpmDtoSafe(obj.childOrder);
			// A child order with no fpm data is left as it is; only an existing DTO gets its guest
			// list replaced.
			if (childOrderFpmDto is null)
			{
				return;
			}
			// The child's guest list is replaced and saved before the parent's cache is pruned, so
			// the guests are read from the state before being removed from it.
			childOrderFpmDto.Guests = _state.GetFpmGuestsForChildOrder(obj.childOrder);
			XmlHelper.SaveFpmDto(obj.childOrder, obj.operationService, childOrderFpmDto);
			_state.RemoveChildOrderGuestsAndClearCacheIfNeed(obj.prevOrder);
		}

		/// <summary>
		/// Sets the process-wide default cultures and then sets the button caption again, so the
		/// resource string is read once more after the change.
		/// </summary>
		private void OnCultureChanged((CultureInfo culture, CultureInfo uiCulture) tuple)
		{
			CultureInfo.DefaultThreadCurrentUICulture = tuple.uiCulture;
			CultureInfo.DefaultThreadCurrentCulture = tuple.culture;
			PluginContext.Operations.UpdatePaymentScreenButtonState(_buttonId, Resources.FixedPriceMealButton);
		}

		private void BeforeDoCheque((IOrder order, IReadOnlyCollection<IPaymentItem> payment, IOperationService operationService, IViewManager) obj)
		{
			//при old-loyalty дополнительный вызов данного метода не должен сохранять стейт
			if (_currentOrderId != obj.order.Id)
			{
				return;
			}

			// In Other mode, the selected guest is added to the split-by-guest state with the flag
			// false and no count just before saving. PaymentScreenUpdated rejects Other mode
			// without a guest, so a null here means no screen update was seen for this order.
			if (_currentPaymentSplitMode == PaymentSplitMode.Other)
			{
				if (_currentPaymentSplitGuestId == null)
				{
					throw new ArgumentNullException(nameof(_currentPaymentSplitGuestId));
				}

				_state.InitializeAsSplitByGuestsIfNeedAndAddGuest(_currentPaymentSplitGuestId.Value, false, null);
			}

			// The state is written into the order before the cheque, so later handlers such as
			// bill printing and storno can read it back from the order.
			_state.Save(obj.order, obj.operationService);
		}

		/// <summary>
		/// Collapses items into one aggregate per TaxCategoryId by summing every money field. A
		/// null category forms its own group, and groups keep the order of first appearance.
		/// Example: T1 items summing 100 and 50 plus a T2 item of 30 give two entries, T1 = 150 and
		/// T2 = 30.
		/// </summary>
		private static IReadOnlyList<VatInvoiceInfo> CreateItemsForWholeOrder(IEnumerable<VatInvoiceOrderItem> orderItems)
		{
			return orderItems
				.GroupBy(x => x.TaxCategoryId)
				.Select(itemsByVat => new VatInvoiceInfo(
					discountSum: itemsByVat.Sum(x => x.DiscountSum),
					increaseSum: itemsByVat.Sum(x => x.IncreaseSum),
					priceWithoutVat: itemsByVat.Sum(x => x.PriceWithoutVat),
					priceWithVat: itemsByVat.Sum(x => x.PriceWithVat),
					sumWithoutVat: itemsByVat.Sum(x => x.SumWithoutVat),
					sumWithVat: itemsByVat.Sum(x => x.SumWithVat),
					fullSumWithVat: itemsByVat.Sum(x => x.FullSumWithVat),
					taxCategoryId: itemsByVat.Key))
				.ToList();
		}

		/// <summary>
		/// Turns one tax-group aggregate into a single invoice line for the fpm dish: amount 1,
		/// number "1", an empty unit name, and the sums copied unchanged.
		/// </summary>
		private static VatInvoiceOrderItem CreateVatInvoiceOrderItem(Guid guestId, VatInvoiceInfo vatInvoiceInfo)
		{
			return new VatInvoiceOrderItem
			{
				Name = Resources.FixedPriceMealDish,
				Amount = 1,
				DiscountSum = vatInvoiceInfo.DiscountSum,
				GuestId = guestId,
				IncreaseSum = vatInvoiceInfo.IncreaseSum,
				MeasuringUnitName = string.Empty,
				Number = "1",
				PriceWithoutVat = vatInvoiceInfo.PriceWithoutVat,
				PriceWithVat = vatInvoiceInfo.PriceWithVat,
				SumWithoutVat = vatInvoiceInfo.SumWithoutVat,
				SumWithVat = vatInvoiceInfo.SumWithVat,
				FullSumWithVat = vatInvoiceInfo.FullSumWithVat,
				TaxCategoryId = vatInvoiceInfo.TaxCategoryId
			};
		}

		/// <summary>
		/// Immutable holder for one tax group's summed money fields, used between aggregation and
		/// line creation.
		/// </summary>
		private sealed class VatInvoiceInfo
		{
			public VatInvoiceInfo(
				decimal discountSum,
				decimal increaseSum,
				decimal priceWithoutVat,
				decimal priceWithVat,
				decimal sumWithoutVat,
				decimal sumWithVat,
				decimal fullSumWithVat,
				Guid? taxCategoryId)
			{
				DiscountSum = discountSum;
				IncreaseSum = increaseSum;
				PriceWithoutVat = priceWithoutVat;
				PriceWithVat = priceWithVat;
				SumWithoutVat = sumWithoutVat;
				SumWithVat = sumWithVat;
				FullSumWithVat = fullSumWithVat;
				TaxCategoryId = taxCategoryId;
			}

			public decimal DiscountSum { get; }

			public decimal IncreaseSum { get; }

			public decimal PriceWithoutVat { get; }

			public decimal PriceWithVat { get; }

			public decimal SumWithoutVat { get; }

			public decimal SumWithVat { get; }

			public decimal FullSumWithVat { get; }

			public Guid? TaxCategoryId { get; }
		}

		/// <summary>
		/// Replaces e-invoice order items with fpm dish lines according to the split mode. In
		/// consolidated mode without fpm it returns null rather than a list.
		/// </summary>
		private IReadOnlyCollection<VatInvoiceOrderItem> BuildEInvoiceOrderItems(
			(IOrder order, Guid? selectedGuest, PaymentSplitMode splitMode,
				IReadOnlyCollection<(Guid? guestId, decimal sum, bool isEInvoice)> allGuestsAndSum,
				IReadOnlyCollection<VatInvoiceOrderItem> guestOrderItems) arg)
		{
			var (order, selectedGuest, splitMode, allGuestsAndSum, guestOrderItems) = arg;

			switch (splitMode)
			{
				case PaymentSplitMode.Consolidated:
					if (!_state.GetConsolidatedIsFpm())
					{
						return null;
					}

					// The whole order is put on the guest with the lowest Rank. First throws if
					// the order has no guests.
					return BuildEInvoiceOrderItemsForWholeOrder(order.Guests.OrderBy(x => x.Rank).First().Id,
						guestOrderItems);
				// Other mode splits the whole order's totals across all guests, so the full item
				// list is passed on, not just the selected guest's items.
				case PaymentSplitMode.Other:
					if (selectedGuest is null)
					{
						throw new InvalidOperationException(
							$"Cannot build EInvoice order items for order #{order.Number} {order.Id}. Current {nameof(selectedGuest)} is null.");
					}

					if (allGuestsAndSum.Any(x => x.guestId == null))
					{
						throw new InvalidOperationException(
							$"Cannot build EInvoice order items for order #{order.Number} {order.Id}. Current {nameof(allGuestsAndSum)} contains guests with null guestId.");
					}

					// First throws if the selected guest is not in allGuestsAndSum.
					var guest = allGuestsAndSum
						.First(x => x.guestId == selectedGuest);

					if (!guest.isEInvoice)
					{
						throw new InvalidOperationException(
							$"Cannot build EInvoice order items for order #{order.Number} {order.Id}. {nameof(guest.isEInvoice)} for current guest is false.");
					}

					return BuildEInvoiceOrderItemsSplitByPrice(guest.guestId.Value, allGuestsAndSum, guestOrderItems);
				// Split mode keeps each guest's own dishes, so only items with the selected
				// guest's id are passed on.
				case PaymentSplitMode.Split:
					if (selectedGuest is null)
					{
						throw new InvalidOperationException(
							$"Cannot build EInvoice order items for order #{order.Number} {order.Id}. Current {nameof(selectedGuest)} is null.");
					}

					if (allGuestsAndSum.Any(x => x.guestId == null))
					{
						throw new InvalidOperationException(
							$"Cannot build EInvoice order items for order #{order.Number} {order.Id}. Current {nameof(allGuestsAndSum)} contains guests with null guestId.");
					}

					guest = allGuestsAndSum
						.First(x => x.guestId == selectedGuest);

					if (!guest.isEInvoice)
					{
						throw new InvalidOperationException(
							$"Cannot build EInvoice order items for order #{order.Number} {order.Id}. {nameof(guest.isEInvoice)} for current guest is false.");
					}

					return BuildEInvoiceOrderItemsSplitByDish(order, guest.guestId.Value,
						guestOrderItems.Where(x => x.GuestId == selectedGuest.Value).ToList());
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Builds one line per tax group for the whole order, all on the default guest.
		/// </summary>
		private static IReadOnlyCollection<VatInvoiceOrderItem> BuildEInvoiceOrderItemsForWholeOrder(Guid defaultGuestId,
			IReadOnlyCollection<VatInvoiceOrderItem> orderItems)
		{
			return CreateItemsForWholeOrder(orderItems)
				.Select(vatInvoiceInfo => CreateVatInvoiceOrderItem(defaultGuestId, vatInvoiceInfo)
				).ToList();
		}

		/// <summary>
		/// For the order currently on screen, the live cached state decides whether the guest uses
		/// fpm. For any other order, the fpm data saved in the order decides. Guests without fpm
		/// get their items back unchanged.
		/// </summary>
		private IReadOnlyCollection<VatInvoiceOrderItem> BuildEInvoiceOrderItemsSplitByDish(IOrder order,
			Guid selectedGuestId, IReadOnlyCollection<VatInvoiceOrderItem> guestOrderItems)
		{
			if (_currentOrderId == order.Id
				? _state.GetIsSplitByGuestFpm(selectedGuestId)
				: XmlHelper.LoadFpmDtoSafe(order)?.Guests.Contains(selectedGuestId) is true)
			{
				// Same per-tax grouping as CreateItemsForWholeOrder, but every line is put on the
				// selected guest.
				return
					guestOrderItems
						.GroupBy(g => g.TaxCategoryId)
						.Select(itemsByVat => CreateVatInvoiceOrderItem(selectedGuestId,
							new VatInvoiceInfo(
								discountSum: itemsByVat.Sum(x => x.DiscountSum),
								increaseSum: itemsByVat.Sum(x => x.IncreaseSum),
								priceWithoutVat: itemsByVat.Sum(x => x.PriceWithoutVat),
								priceWithVat: itemsByVat.Sum(x => x.PriceWithVat),
								sumWithoutVat: itemsByVat.Sum(x => x.SumWithoutVat),
								sumWithVat: itemsByVat.Sum(x => x.SumWithVat),
								fullSumWithVat: itemsByVat.Sum(x => x.FullSumWithVat),
								taxCategoryId: itemsByVat.Key)))
						.ToList();
			}
			else
			{
				return guestOrderItems;
			}
		}

		/// <summary>
		/// Works in two steps. First, each whole-order total is spread across the guests by
		/// CurrencySpecificFractionalDistributeUniformly, using the guests' sums as the
		/// distribution values. Then the selected guest's share of each total is spread across the
		/// tax groups, using the whole-order per-tax values.
		/// </summary>
		private static IReadOnlyCollection<VatInvoiceOrderItem> BuildEInvoiceOrderItemsSplitByPrice(
			Guid selectedGuest,
			IReadOnlyCollection<(Guid? guestId, decimal sum, bool isEInvoice)> guests,
			IEnumerable<VatInvoiceOrderItem> orderItems)
		{
			var itemsWholeOrder = CreateItemsForWholeOrder(orderItems);

			// The guest sums are put into an array in guests' order. Every distributed array below
			// is indexed in that same order, which is what lets currentGuestIndex pick the right
			// share.
			var sumValuesForCurrencyDistribution = guests.Select(i => i.sum).ToArray();
			var (discounts,
					increases,
					withoutVats,
					withVats,
					sumsWithoutVat,
					sumsWithVat,
					fullSumsWithVat) =
				(itemsWholeOrder.Sum(x => x.DiscountSum)
				 .CurrencySpecificFractionalDistributeUniformly(sumValuesForCurrencyDistribution),
					itemsWholeOrder.Sum(x => x.IncreaseSum).CurrencySpecificFractionalDistributeUniformly(
						sumValuesForCurrencyDistribution),
					itemsWholeOrder.Sum(x => x.PriceWithoutVat).CurrencySpecificFractionalDistributeUniformly(
						sumValuesForCurrencyDistribution),
					itemsWholeOrder.Sum(x => x.PriceWithVat).CurrencySpecificFractionalDistributeUniformly(
						sumValuesForCurrencyDistribution),
					itemsWholeOrder.Sum(x => x.SumWithoutVat).CurrencySpecificFractionalDistributeUniformly(
						sumValuesForCurrencyDistribution),
					itemsWholeOrder.Sum(x => x.SumWithVat).CurrencySpecificFractionalDistributeUniformly(
						sumValuesForCurrencyDistribution),
					itemsWholeOrder.Sum(x => x.FullSumWithVat).CurrencySpecificFractionalDistributeUniformly(
						sumValuesForCurrencyDistribution));


			// Per-tax values are listed in itemsWholeOrder order, so each second-level result
			// lines up with itemsWholeOrder by index.
			var (discountsByTax, increasesByTax, withoutVatsByTax, withVatsByTax, sumsWithoutVatByTax,
					sumsWithVatByTax, fullSumsWithVatByTax) =
				(itemsWholeOrder.Select(x => x.DiscountSum).ToList(),
					itemsWholeOrder.Select(x => x.IncreaseSum).ToList(),
					itemsWholeOrder.Select(x => x.PriceWithoutVat).ToList(),
					itemsWholeOrder.Select(x => x.PriceWithVat).ToList(),
					itemsWholeOrder.Select(x => x.SumWithoutVat).ToList(),
					itemsWholeOrder.Select(x => x.SumWithVat).ToList(),
					itemsWholeOrder.Select(x => x.FullSumWithVat).ToList());

			// The selected guest's position in guests. First throws if the guest is absent.
			var currentGuestIndex =
				guests.Select((x, index) => (x, index)).First(x => x.x.guestId == selectedGuest).index;
			var (currentGuestDiscountByTax, currentGuestIncreaseByTax, currentGuestWithoutVatByTax,
					currentGuestWithVatByTax, currentGuestSumsWithoutVatByTax, currentGuestSumsWithVatByTax,
					currentGuestFullSumsWithVatByTax) =
				(discounts[currentGuestIndex]
					 .CurrencySpecificFractionalDistributeUniformly(discountsByTax),
					increases[currentGuestIndex]
						.CurrencySpecificFractionalDistributeUniformly(increasesByTax),
					withoutVats[currentGuestIndex]
						.CurrencySpecificFractionalDistributeUniformly(withoutVatsByTax),
					withVats[currentGuestIndex]
						.CurrencySpecificFractionalDistributeUniformly(withVatsByTax),
					sumsWithoutVat[currentGuestIndex]
						.CurrencySpecificFractionalDistributeUniformly(sumsWithoutVatByTax),
					sumsWithVat[currentGuestIndex]
						.CurrencySpecificFractionalDistributeUniformly(sumsWithVatByTax),
					fullSumsWithVat[currentGuestIndex]
						.CurrencySpecificFractionalDistributeUniformly(fullSumsWithVatByTax));

			// One line per tax group, in itemsWholeOrder order, holding only the selected guest's
			// shares.
			return itemsWholeOrder.Select((_, taxIndex) => CreateVatInvoiceOrderItem(selectedGuest,
					new VatInvoiceInfo(
						discountSum: currentGuestDiscountByTax[taxIndex],
						increaseSum: currentGuestIncreaseByTax[taxIndex],
						priceWithoutVat: currentGuestWithoutVatByTax[taxIndex],
						priceWithVat: currentGuestWithVatByTax[taxIndex],
						sumWithoutVat: currentGuestSumsWithoutVatByTax[taxIndex],
						sumWithVat: currentGuestSumsWithVatByTax[taxIndex],
						fullSumWithVat: currentGuestFullSumsWithVatByTax[taxIndex],
						taxCategoryId: itemsWholeOrder[taxIndex].TaxCategoryId)))
				.ToList();
		}

		/// <summary>
		/// Keeps the current order, split mode and selected guest in sync with the payment screen,
		/// and sets the button's on and enabled flags from the state.
		/// </summary>
		private void PaymentScreenUpdated((IPaymentScreenUpdatedContext context, IViewManager _) obj)
		{
			// On a new order, the mode is set here together with loading the state. The
			// mode-change branch below therefore does not run for the first update of an order,
			// and the freshly loaded cache is not cleared.
			if (_currentOrderId != obj.context.OrderId)
			{
				_currentOrderId = obj.context.OrderId;
				_currentPaymentSplitMode = obj.context.PaymentSplitMode;
				_state.TryLoadToCache(obj.context.OrderId);
			}

			// Consolidated mode must have no selected guest, while Split and Other modes must have
			// one.
			if (obj.context.PaymentSplitMode == PaymentSplitMode.Consolidated && obj.context.PaymentSplitSelectedGuestId != null)
			{
				throw new InvalidOperationException(
					$"Selected guest must be null with {nameof(obj.context.PaymentSplitMode)} is {obj.context.PaymentSplitMode}.");
			}

			if (obj.context.PaymentSplitMode == PaymentSplitMode.Split &&
			    obj.context.PaymentSplitSelectedGuestId == null)
			{
				throw new InvalidOperationException(
					$"Selected guest cannot be null with {nameof(obj.context.PaymentSplitMode)} is {obj.context.PaymentSplitMode}.");
			}

			if (obj.context.PaymentSplitMode == PaymentSplitMode.Other && obj.context.PaymentSplitSelectedGuestId == null)
			{
				throw new InvalidOperationException(
					$"Selected guest cannot be null with {nameof(obj.context.PaymentSplitMode)} is {obj.context.PaymentSplitMode}.");
			}

			// The selected guest is overwritten on every update, even when the mode has not
			// changed.
			_currentPaymentSplitGuestId = obj.context.PaymentSplitSelectedGuestId;
			// Switching mode on the same order drops the cached state. Only Other mode shows the
			// button as on straight away.
			if (_currentPaymentSplitMode != obj.context.PaymentSplitMode)
			{
				_currentPaymentSplitMode = obj.context.PaymentSplitMode;
				_state.ClearCache();
				if (_currentPaymentSplitMode == PaymentSplitMode.Other)
				{
					PluginContext.Operations.UpdatePaymentScreenButtonState(_buttonId, buttonOn: true, buttonEnabled: true);
				}
				else
				{
					PluginContext.Operations.UpdatePaymentScreenButtonState(_buttonId, buttonOn: false, buttonEnabled: true);
				}
			}
			else
			{
				// With an unchanged mode, the button mirrors the state. In Split mode it is
				// disabled once the selected guest is processed; First throws if that guest is not
				// in the guest infos.
				bool buttonEnabled;
				bool buttonOn;
				switch (_currentPaymentSplitMode)
				{
					case PaymentSplitMode.Consolidated:
						buttonEnabled = true;
						buttonOn = _state.GetConsolidatedIsFpm();
						break;
					case PaymentSplitMode.Other:
						buttonEnabled = true;
						buttonOn = true;
						break;
					case PaymentSplitMode.Split:
						buttonEnabled = !obj.context.PaymentSplitGuestInfos
							.First(x => x.GuestId == _currentPaymentSplitGuestId.Value).IsProcessed;
						buttonOn = _state.GetIsSplitByGuestFpm(_currentPaymentSplitGuestId.Value);

						// Guests that no longer appear on the screen are removed from the
						// split-by-guest fpm set. GuestId!.Value throws if any guest info lacks an
						// id.
						_state.RemoveExcludedGuestsFromSplitByGuestFpm(obj.context.PaymentSplitGuestInfos
							.Select(x => x.GuestId!.Value).ToHashSet());

						break;
					default:
						throw new ArgumentOutOfRangeException();
				}

				PluginContext.Operations.UpdatePaymentScreenButtonState(_buttonId, buttonOn: buttonOn,
					buttonEnabled: buttonEnabled);
			}
		}

		/// <summary>
		/// Handles a button click. When isChecked is set, Consolidated and Split modes drop the fpm
		/// state, turn the button off and stop there. Other mode keeps its state, leaves the button
		/// on and goes on to ask for the amount again.
		/// </summary>
		private void FpmButtonCallback((IOrder order, IOperationService operationService, IViewManager viewManager, (Guid id, string caption, bool isChecked, string iconData) args) obj)
		{
			var operationService = obj.operationService;
			if (obj.args.isChecked)
			{
				switch (_currentPaymentSplitMode)
				{
					case PaymentSplitMode.Consolidated:
						_state.ClearCache();
						break;
					case PaymentSplitMode.Other:
						break;
					case PaymentSplitMode.Split:
						_state.RemoveGuestAndClearCacheIfNeed(_currentPaymentSplitGuestId.Value);
						break;
					default:
						throw new ArgumentOutOfRangeException(
							$"Unsupported {nameof(PaymentSplitMode)} value {_currentPaymentSplitMode}");
				}

				if (_currentPaymentSplitMode != PaymentSplitMode.Other)
				{
					operationService.UpdatePaymentScreenButtonState(_buttonId, buttonOn: false);
					return;
				}

				operationService.UpdatePaymentScreenButtonState(_buttonId, buttonOn: true);
			}

			// Asks for a number with 1 as the default. The cast yields null on cancel or on any
			// other kind of result.
			NumberInputDialogResult result =
				obj.viewManager.ShowInputDialog(Resources.EnterAmount, InputDialogTypes.Number, 1) as
					NumberInputDialogResult;
			// On cancel, the state is dropped in the same way as for an unchecking click, and the
			// button is turned off.
			if (result == null)
			{
				PluginContext.Log.Info($"Entering amount canceled by user {obj.order.Id}");
				switch (_currentPaymentSplitMode)
				{
					case PaymentSplitMode.Consolidated:
						_state.ClearCache();
						break;
					case PaymentSplitMode.Other:
						break;
					case PaymentSplitMode.Split:
						_state.RemoveGuestAndClearCacheIfNeed(_currentPaymentSplitGuestId.Value);
						break;
					default:
						throw new ArgumentOutOfRangeException(
							$"Unsupported {nameof(PaymentSplitMode)} value {_currentPaymentSplitMode}");
				}

				operationService.UpdatePaymentScreenButtonState(_buttonId, buttonOn: false);
				return;
			}

			// The entered number becomes the fpm count, for the whole order or for the selected
			// guest, and it is saved into the order at once.
			switch (_currentPaymentSplitMode)
			{
				case PaymentSplitMode.Consolidated:
					_state.InitializeAsConsolidated(result.Number);
					_state.Save(obj.order, operationService);
					break;
				case PaymentSplitMode.Other:
				case PaymentSplitMode.Split:
					_state.InitializeAsSplitByGuestsIfNeedAndAddGuest(_currentPaymentSplitGuestId.Value, true,
						result.Number);
					_state.Save(obj.order, operationService);
					break;
				default:
					throw new ArgumentOutOfRangeException(
						$"Unsupported {nameof(PaymentSplitMode)} value {_currentPaymentSplitMode}");
			}

			operationService.UpdatePaymentScreenButtonState(_buttonId, buttonOn: true);
		}

		/// <summary>
		/// Only RemotingException is swallowed here; any other exception from disposal propagates.
		/// </summary>
		public void Dispose()
		{
			try
			{
				_disposables.Dispose();
			}
			catch (RemotingException)
			{
			}
		}

		/// <summary>
		/// Adds a centered footer to the bill cheque when the order has saved fpm data. An unknown
		/// order gets empty extensions and an order without fpm data gets null. It reads the saved
		/// DTO, not the cache.
		/// </summary>
		private static ChequeExtensions OnBillPrinting(Guid orderId)
		{
			var order = PluginContext.Operations.TryGetOrderById(orderId);
			if (order == null)
				return new ChequeExtensions();

			if (XmlHelper.LoadFpmDtoSafe(order) == null)
			{
				return null;
			}

			var footer = new Document();
			footer.Markup = new XElement("center", Resources.DishedWillBeMergedOnBill);

			return new ChequeExtensions
			{
				AfterFooter = footer
			};
		}

		private readonly IDisposable _disposables;
		/// <summary>
		/// One state object serves every order; PaymentScreenUpdated swaps its cache when the
		/// current order changes.
		/// </summary>
		private readonly FixedPriceMealState _state = new FixedPriceMealState();
		private readonly Guid _buttonId;

		/// <summary>
		/// Set only by PaymentScreenUpdated and null until the first update. A null mode reaches
		/// the default branch of the callback's switch statements, which throws.
		/// </summary>
		private PaymentSplitMode? _currentPaymentSplitMode;
		private Guid? _currentPaymentSplitGuestId;

		/// <summary>
		/// The order the payment screen last reported. Handlers compare it with their
		/// notification's order before touching the cache.
		/// </summary>
		private Guid? _currentOrderId;
	}
}
