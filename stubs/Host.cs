// Stand-in for the host program that loads the fixed-price meal plug-in: a plain in-memory point of
// sale that plays the host's side of each call (orders and their external data, the payment screen and
// its buttons, notifications and registered handlers, a console dialog, the log) and prints what comes
// back. It does none of the plug-in's own work and checks no licence: it starts the plug-in where the
// real host would after its own licence check.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Reflection;
using System.Xml.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.OperationContexts;
using Brarovo.Front.Api.UI;

namespace StandInHost
{
    public sealed class Host : IOperationService, INotificationService, ILog, IViewManager
    {
        private readonly TextReader _input;
        private readonly TextWriter _output;
        private readonly Dictionary<(Guid orderId, string key), string> _externalData = new Dictionary<(Guid orderId, string key), string>();
        private readonly Dictionary<Guid, Button> _buttons = new Dictionary<Guid, Button>();
        private readonly Dictionary<Guid, decimal?> _taxCategories = new Dictionary<Guid, decimal?>();
        private readonly Handlers<IChequeTaskProcessor> _processors = new Handlers<IChequeTaskProcessor>();
        private readonly Handlers<Func<(IOrder order, Guid? selectedGuest, PaymentSplitMode splitMode,
                IReadOnlyCollection<(Guid? guestId, decimal sum, bool isEInvoice)> allGuestsAndSum,
                IReadOnlyCollection<VatInvoiceOrderItem> guestOrderItems), IReadOnlyCollection<VatInvoiceOrderItem>>>
            _eInvoiceHandlers = new Handlers<Func<(IOrder order, Guid? selectedGuest, PaymentSplitMode splitMode,
                IReadOnlyCollection<(Guid? guestId, decimal sum, bool isEInvoice)> allGuestsAndSum,
                IReadOnlyCollection<VatInvoiceOrderItem> guestOrderItems), IReadOnlyCollection<VatInvoiceOrderItem>>>();
        private readonly Handlers<Func<(Guid orderId, Document document), Document>> _formatHandlers =
            new Handlers<Func<(Guid orderId, Document document), Document>>();
        private readonly Subject<(IPaymentScreenUpdatedContext context, IViewManager viewManager)> _paymentScreenUpdated =
            new Subject<(IPaymentScreenUpdatedContext context, IViewManager viewManager)>();
        private readonly Subject<(IOrder order, IReadOnlyCollection<IPaymentItem> payments, IOperationService operationService,
            IViewManager viewManager)> _beforeDoCheque = new Subject<(IOrder order, IReadOnlyCollection<IPaymentItem> payments,
            IOperationService operationService, IViewManager viewManager)>();
        private readonly Subject<(CultureInfo culture, CultureInfo uiCulture)> _cultureChanged =
            new Subject<(CultureInfo culture, CultureInfo uiCulture)>();
        private readonly Subject<(IOrder prevOrder, IOrder childOrder, IOperationService operationService, IViewManager viewManager)>
            _childOrderCreated = new Subject<(IOrder prevOrder, IOrder childOrder, IOperationService operationService, IViewManager viewManager)>();
        private readonly Subject<(IOrder prevOrder, Guid stornedOrderId, IUser user)> _orderStorned =
            new Subject<(IOrder prevOrder, Guid stornedOrderId, IUser user)>();

        private static readonly Dictionary<string, PaymentSplitMode> Modes = new Dictionary<string, PaymentSplitMode>
        {
            ["whole"] = PaymentSplitMode.Consolidated, ["dish"] = PaymentSplitMode.Split, ["amount"] = PaymentSplitMode.Other
        };

        private IFrontPlugin _plugin;
        private Order _order;
        private PaymentSplitMode _mode;
        private Guest _guest;

        /// <summary>
        /// Orders come as &lt;order number="N"&gt; with &lt;guest name=".."&gt; elements holding
        /// &lt;dish name=".." amount="1" sum="10.00" vat="8" taxable="false"/&gt; (vat and taxable optional).
        /// </summary>
        public Host(XElement orders, TextReader input, TextWriter output)
        {
            _input = input;
            _output = output;
            Orders = orders.Elements("order").Select(o => new Order((int)o.Attribute("number"),
                o.Elements("guest").Select((g, rank) => new Guest((string)g.Attribute("name"), rank,
                    g.Elements("dish").Select(d => new Dish((string)d.Attribute("name"), (decimal)d.Attribute("amount"),
                        (decimal)d.Attribute("sum"), (decimal?)d.Attribute("vat"), (bool?)d.Attribute("taxable") ?? true)).ToList())).ToList())).ToList();
        }

        public List<Order> Orders { get; }

        /// <summary>Creates the class of the plug-in's assembly that implements IFrontPlugin, then tells it the culture.</summary>
        public void Load(string assemblyName)
        {
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Log = this;
            var pluginType = Assembly.Load(assemblyName).GetTypes().Single(t => typeof(IFrontPlugin).IsAssignableFrom(t));
            _plugin = (IFrontPlugin)Activator.CreateInstance(pluginType);
            _cultureChanged.OnNext((CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture));
            _output.WriteLine($"loaded {pluginType.Name}: {Registrations()}");
            foreach (var button in _buttons.Values)
                _output.WriteLine($"button \"{button.Caption}\" with a {Convert.FromBase64String(button.IconData).Length}-byte icon");
        }

        /// <summary>Reads the cashier's commands, one a line, until quit or the end; then unloads the plug-in.</summary>
        public void Run()
        {
            string line;
            while ((line = _input.ReadLine()) != null && line.Trim() != "quit")
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                try
                {
                    Execute(words);
                }
                catch (Exception e)
                {
                    _output.WriteLine($"error: {e.Message}");
                }

                foreach (var button in _buttons.Values)
                    _output.WriteLine($"[button \"{button.Caption}\" {(button.On ? "on" : "off")}, {(button.Enabled ? "enabled" : "disabled")}]");
            }

            _plugin.Dispose();
            _output.WriteLine($"unloaded: {Registrations()}");
        }

        private string Registrations()
        {
            var handlers = _processors.Count() + _eInvoiceHandlers.Count() + _formatHandlers.Count() + BillChequePrinting.Count();
            var subscriptions = new[] { _paymentScreenUpdated.HasObservers, _beforeDoCheque.HasObservers, _cultureChanged.HasObservers,
                _childOrderCreated.HasObservers, _orderStorned.HasObservers }.Count(x => x);
            return $"{_buttons.Count} button(s), {handlers} handler(s), {subscriptions} subscription(s)";
        }

        private void Execute(string[] words)
        {
            switch (words[0])
            {
                case "order":
                    _order = Orders.Single(o => o.Number == int.Parse(words[1]));
                    _output.WriteLine($"order {_order.Number}: guests {string.Join(", ", _order.GuestList.Select(g => g.Name))}");
                    break;
                case "whole":
                case "dish":
                case "amount":
                    Show(Modes[words[0]], words.ElementAtOrDefault(1));
                    break;
                case "press":
                    var button = _buttons.Values.Single();
                    button.Callback((_order, this, this, (button.Id, button.Caption, button.On, button.IconData)));
                    break;
                case "pay":
                    Pay(words.Length > 1 && words[1] == "nonfiscal");
                    break;
                case "bill":
                    Bill();
                    break;
                case "invoice":
                    Invoice();
                    break;
                case "culture":
                    var culture = CultureInfo.GetCultureInfo(words[1]);
                    _cultureChanged.OnNext((culture, culture));
                    break;
                case "move":
                    Move(words.Skip(1).ToList());
                    break;
                case "storno":
                    Storno();
                    break;
                default:
                    _output.WriteLine("commands: order N, whole, dish GUEST, amount GUEST, press, pay, pay nonfiscal, bill, invoice, culture NAME, move GUEST..., storno, quit");
                    break;
            }
        }

        private void Show(PaymentSplitMode mode, string guestName)
        {
            _mode = mode;
            _guest = guestName == null ? null : _order.GuestList.Single(g => g.Name == guestName);
            _output.WriteLine($"order {_order.Number} paid {mode}{(_guest == null ? "" : " for " + _guest.Name)}");
            _paymentScreenUpdated.OnNext((new PaymentScreen
            {
                OrderId = _order.Id,
                PaymentSplitMode = mode,
                PaymentSplitSelectedGuestId = _guest?.Id,
                PaymentSplitGuestInfos = _order.GuestList.Select(g => new PaymentSplitGuestInfo { GuestId = g.Id, IsProcessed = g.Paid }).ToList()
            }, this));
        }

        /// <summary>Pays the whole order, or the selected guest's dishes, fiscally or not.</summary>
        private void Pay(bool nonFiscal)
        {
            var payment = new Payment(Guid.NewGuid(), _guest?.Id);
            _beforeDoCheque.OnNext((_order, new IPaymentItem[] { payment }, this, this));
            _order.PaymentList.Add(payment);
            if (_mode == PaymentSplitMode.Split)
                _guest.Paid = true;

            var sales = (_guest == null ? _order.GuestList : new List<Guest> { _guest })
                .SelectMany(g => g.Dishes.Select(d => new ChequeSale(d.Name, "", d.Sum / d.Amount, d.Amount, g.Name, 0, d.Vat,
                    null, null, d.Sum, "", ChequeTransferType.WithOrder) { IsTaxable = d.Taxable }))
                .ToList();
            if (nonFiscal)
                PrintDocument(sales);
            else
                PrintCheque(sales);
        }

        private void PrintCheque(List<ChequeSale> sales)
        {
            var task = new ChequeTask { OrderId = _order.Id, IsRefund = _order.IsStorno, Sales = sales, ResultSum = sales.Sum(s => s.Sum) };
            foreach (var processor in _processors)
            {
                var result = processor.BeforeDoChequeAction(task, null, new CashRegisterChequeExtensions(), this);
                if (result?.Sales != null) task.Sales = result.Sales;
            }

            _output.WriteLine(task.IsRefund ? "refund cheque:" : "cheque:");
            foreach (var sale in task.Sales)
                _output.WriteLine($"  {sale.Name}  {sale.Amount} x {sale.Price:0.00} = {sale.Sum:0.00}  VAT {sale.Vat?.ToString() ?? "none"}{(sale.IsTaxable ? "" : ", not taxable")}");
            _output.WriteLine($"  total {task.Sales.Sum(s => s.Sum):0.00}");
        }

        private void PrintDocument(List<ChequeSale> sales)
        {
            var document = new Document
            {
                Markup = new XElement("doc",
                    new XElement("table", new XElement("cells",
                        sales.SelectMany(s => new[] { new XElement("c", s.Name), new XElement("ct", s.Amount), new XElement("ct", s.Sum) }))),
                    new XElement("pair", new XAttribute("left", "TOTAL"),
                        new XAttribute("right", sales.Sum(s => s.Sum).ToString("0.00", CultureInfo.InvariantCulture))))
            };
            foreach (var handler in _formatHandlers)
                document = handler((_order.Id, document));
            _output.WriteLine("non-fiscal document:");
            _output.WriteLine(document.Markup);
        }

        private void Bill()
        {
            _output.WriteLine($"bill, order {_order.Number}:");
            foreach (var guest in _order.GuestList)
            foreach (var dish in guest.Dishes)
                _output.WriteLine($"  {guest.Name}: {dish.Name}  {dish.Amount} = {dish.Sum:0.00}");
            _output.WriteLine($"  total {_order.GuestList.SelectMany(g => g.Dishes).Sum(d => d.Sum):0.00}");
            foreach (var handler in BillChequePrinting)
            {
                var extensions = handler(_order.Id);
                if (extensions?.AfterFooter != null) _output.WriteLine(extensions.AfterFooter.Markup);
            }
        }

        /// <summary>Asks the handlers for the e-invoice lines of the screen's mode and guest; none answering, prints the host's own.</summary>
        private void Invoice()
        {
            var items = _order.GuestList.SelectMany(g => g.Dishes.Select(d => new VatInvoiceOrderItem
            {
                Name = d.Name,
                Amount = d.Amount,
                GuestId = g.Id,
                PriceWithVat = d.Sum / d.Amount,
                PriceWithoutVat = Math.Round(d.Sum / d.Amount / (1 + (d.Vat ?? 0) / 100), 2),
                SumWithVat = d.Sum,
                SumWithoutVat = Math.Round(d.Sum / (1 + (d.Vat ?? 0) / 100), 2),
                FullSumWithVat = d.Sum,
                TaxCategoryId = TaxCategory(d.Vat)
            })).ToList();
            var guests = _order.GuestList.Select(g => ((Guid?)g.Id, g.Dishes.Sum(d => d.Sum), g == _guest)).ToList();
            var lines = _eInvoiceHandlers.Select(handler => handler((_order, _guest?.Id, _mode, guests, items))).FirstOrDefault(l => l != null);
            _output.WriteLine(lines == null ? "e-invoice, the host's own lines:" : "e-invoice:");
            foreach (var item in lines ?? items)
                _output.WriteLine($"  {_order.GuestList.First(g => g.Id == item.GuestId).Name}: {item.Name}  {item.Amount} x {item.PriceWithVat:0.00}" +
                                  $" = {item.SumWithVat:0.00} (net {item.SumWithoutVat:0.00}, VAT {_taxCategories[item.TaxCategoryId.Value]?.ToString() ?? "none"})");
        }

        private Guid TaxCategory(decimal? vat)
        {
            var id = _taxCategories.FirstOrDefault(c => c.Value == vat).Key;
            if (id == Guid.Empty) _taxCategories.Add(id = Guid.NewGuid(), vat);
            return id;
        }

        /// <summary>Moves the guests into a new child order that takes a copy of the order's external data.</summary>
        private void Move(List<string> guestNames)
        {
            var child = new Order(Orders.Max(o => o.Number) + 1, _order.GuestList.Where(g => guestNames.Contains(g.Name)).ToList());
            _order.GuestList.RemoveAll(child.GuestList.Contains);
            CopyExternalData(_order, child);
            Orders.Add(child);
            _output.WriteLine($"order {child.Number} made from order {_order.Number}: guests {string.Join(", ", guestNames)}");
            _childOrderCreated.OnNext((_order, child, this, this));
        }

        /// <summary>Reverses the order: a new order with new guest ids, the same payment ids and a copy of the external data.</summary>
        private void Storno()
        {
            var newGuests = _order.GuestList.ToDictionary(g => g.Id, g => new Guest(g.Name, g.Rank, g.Dishes));
            var reversed = new Order(Orders.Max(o => o.Number) + 1, newGuests.Values.ToList()) { IsStorno = true };
            reversed.PaymentList.AddRange(_order.PaymentList.Select(p => new Payment(p.Id, p.GuestId == null ? (Guid?)null : newGuests[p.GuestId.Value].Id)));
            CopyExternalData(_order, reversed);
            Orders.Add(reversed);
            _output.WriteLine($"order {reversed.Number} reverses order {_order.Number}");
            _orderStorned.OnNext((_order, reversed.Id, new Cashier()));
        }

        private void CopyExternalData(Order from, Order to)
        {
            foreach (var entry in _externalData.Where(e => e.Key.orderId == from.Id).ToList())
                _externalData[(to.Id, entry.Key.key)] = entry.Value;
        }

        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor) => _processors.Subscribe(processor);

        public IDisposable RegisterBuildEInvoiceOrderItemsHandler(
            Func<(IOrder order, Guid? selectedGuest, PaymentSplitMode splitMode,
                    IReadOnlyCollection<(Guid? guestId, decimal sum, bool isEInvoice)> allGuestsAndSum,
                    IReadOnlyCollection<VatInvoiceOrderItem> guestOrderItems),
                IReadOnlyCollection<VatInvoiceOrderItem>> handler) => _eInvoiceHandlers.Subscribe(handler);

        public IDisposable RegisterBeforeFormatDocumentHandler(Func<(Guid orderId, Document document), Document> handler) =>
            _formatHandlers.Subscribe(handler);

        public (Guid buttonId, IDisposable removeButton) AddButtonToPaymentScreen(string caption, bool toggleButton, bool useWholeRow,
            Action<(IOrder order, IOperationService operationService, IViewManager viewManager,
                (Guid id, string caption, bool isChecked, string iconData) args)> callback, string iconData)
        {
            var button = new Button { Id = Guid.NewGuid(), Caption = caption, Callback = callback, IconData = iconData };
            _buttons.Add(button.Id, button);
            return (button.Id, Disposable.Create(() => _buttons.Remove(button.Id)));
        }

        public void UpdatePaymentScreenButtonState(Guid buttonId, string caption = null, bool? buttonOn = null, bool? buttonEnabled = null)
        {
            var button = _buttons[buttonId];
            button.Caption = caption ?? button.Caption;
            button.On = buttonOn ?? button.On;
            button.Enabled = buttonEnabled ?? button.Enabled;
        }

        public IOrder GetOrderById(Guid orderId) => TryGetOrderById(orderId) ?? throw new EntityNotFoundException($"Order {orderId} not found.");

        public IOrder TryGetOrderById(Guid orderId) => Orders.FirstOrDefault(o => o.Id == orderId);

        public string TryGetOrderExternalDataByKey(IOrder order, string key) =>
            _externalData.TryGetValue((order.Id, key), out var value) ? value : null;

        public void AddOrderExternalData(string key, ExternalDataItem item, IOrder order, ICredentials credentials) =>
            _externalData[(order.Id, key)] = item.Value;

        /// <summary>Deleting a key that is not there is no error.</summary>
        public void DeleteOrderExternalData(string key, IOrder order, ICredentials credentials) => _externalData.Remove((order.Id, key));

        /// <summary>A plain sign-in stand-in: any PIN signs in.</summary>
        public ICredentials AuthenticateByPin(string pin) => new Cashier();

        public Handlers<Func<Guid, ChequeExtensions>> BillChequePrinting { get; } = new Handlers<Func<Guid, ChequeExtensions>>();

        public IObservable<(IPaymentScreenUpdatedContext context, IViewManager viewManager)> PaymentScreenUpdated => _paymentScreenUpdated;

        public IObservable<(IOrder order, IReadOnlyCollection<IPaymentItem> payments, IOperationService operationService,
            IViewManager viewManager)> BeforeDoCheque => _beforeDoCheque;

        public IObservable<(CultureInfo culture, CultureInfo uiCulture)> CurrentCultureChanged => _cultureChanged;

        public IObservable<(IOrder prevOrder, IOrder childOrder, IOperationService operationService,
            IViewManager viewManager)> ChildOrderCreated => _childOrderCreated;

        public IObservable<(IOrder prevOrder, Guid stornedOrderId, IUser user)> OrderStorned => _orderStorned;

        public void Info(string message) => _output.WriteLine($"[log] {message}");

        public void Warn(string message) => _output.WriteLine($"[log warning] {message}");

        public void Error(string message, Exception exception) => _output.WriteLine($"[log error] {message} {exception.Message}");

        /// <summary>Reads a number from the input; an empty line (or anything but a number) cancels.</summary>
        public object ShowInputDialog(string title, InputDialogTypes type, int initialValue)
        {
            _output.WriteLine($"{title} ({type}, {initialValue} at first; an empty line cancels):");
            return int.TryParse(_input.ReadLine(), out var number) ? new NumberInputDialogResult { Number = number } : null;
        }

        private sealed class Button
        {
            public Guid Id;
            public string Caption;
            public bool On;
            public bool Enabled = true;
            public string IconData;
            public Action<(IOrder, IOperationService, IViewManager, (Guid, string, bool, string))> Callback;
        }

        private sealed class PaymentScreen : IPaymentScreenUpdatedContext
        {
            public Guid OrderId { get; set; }
            public PaymentSplitMode PaymentSplitMode { get; set; }
            public Guid? PaymentSplitSelectedGuestId { get; set; }
            public IReadOnlyCollection<PaymentSplitGuestInfo> PaymentSplitGuestInfos { get; set; }
        }

        private sealed class Cashier : IUser, ICredentials
        {
        }
    }

    public sealed class Order : IOrder
    {
        public Order(int number, List<Guest> guests)
        {
            Number = number;
            GuestList = guests;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; }
        public List<Guest> GuestList { get; }
        public List<Payment> PaymentList { get; } = new List<Payment>();
        public bool IsStorno { get; set; }
        public IReadOnlyList<IGuest> Guests => GuestList;
        public IReadOnlyList<IPaymentItem> Payments => PaymentList;
    }

    public sealed class Guest : IGuest
    {
        public Guest(string name, int rank, List<Dish> dishes)
        {
            Name = name;
            Rank = rank;
            Dishes = dishes;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public int Rank { get; }
        public string Name { get; }
        public List<Dish> Dishes { get; }
        public bool Paid { get; set; }
    }

    public sealed class Dish
    {
        public Dish(string name, decimal amount, decimal sum, decimal? vat, bool taxable)
        {
            Name = name;
            Amount = amount;
            Sum = sum;
            Vat = vat;
            Taxable = taxable;
        }

        public string Name { get; }
        public decimal Amount { get; }
        public decimal Sum { get; }
        public decimal? Vat { get; }
        public bool Taxable { get; }
    }

    public sealed class Payment : IPaymentItem
    {
        public Payment(Guid id, Guid? guestId)
        {
            Id = id;
            GuestId = guestId;
        }

        public Guid Id { get; }
        public Guid? GuestId { get; }
    }
}
