using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.FixedPriceMeal;
using Brarovo.Front.Api.FixedPriceMeal.Properties;
using StandInHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// One test a job, each played at the stand-in host on example/orders.xml, then the rules
    /// and error paths that the jobs rest on.
    /// </summary>
    public class PluginTests
    {
        /// <summary>
        /// xUnit makes a new instance of the class for each test, so every test starts with an
        /// empty writer; prompts, log lines, errors, cheques and button states land here in the
        /// order the host wrote them.
        /// </summary>
        private readonly StringWriter _output = new StringWriter();

        /// <summary>
        /// Returns the host loaded but not yet run, so a test can seed stored data or read orders
        /// before calling Run. The commands become one newline-joined text that both the command
        /// loop and ShowInputDialog read, so a number placed after press is taken as the dialog
        /// answer, not as a command.
        /// </summary>
        private Host Start(params string[] commands)
        {
            // The plug-in sets the default thread culture; every test starts from the machine's own.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = null;
            var host = new Host(XElement.Load("orders.xml"), new StringReader(string.Join("\n", commands)), _output);
            host.Load("Brarovo.Front.Api.FixedPriceMeal");
            return host;
        }

        private string Run(params string[] commands)
        {
            Start(commands).Run();
            return _output.ToString();
        }

        /// <summary>The FPM button's state printed after each command.</summary>
        private static string[] Button(string output) =>
            Regex.Matches(output, @"\[button "".*"" (\w+, \w+)\]").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();

        [Fact]
        public void LoadAddsTheButtonAndRegistrationsAndUnloadRemovesThem()
        {
            var output = Run();
            // Four handlers are one each in the cheque processor, e-invoice, format and
            // bill-cheque lists; five subscriptions means every subject that Registrations checks
            // has an observer.
            Assert.Contains("loaded FixedPriceMealPlugin: 1 button(s), 4 handler(s), 5 subscription(s)", output);
            // The caption is printed unformatted at load, placeholders and all; the byte count is
            // the icon's length after the host decodes it from Base64.
            Assert.Contains("button \"{0} (FPM count = {1})\" with a 801-byte icon", output);
            Assert.Contains("unloaded: 0 button(s), 0 handler(s), 0 subscription(s)", output);
        }

        [Fact]
        public void WholeOrderMealIsSavedThenTurnedOffOrCancelled()
        {
            // The first press reads 3 and turns the meal on. The second turns it off without
            // asking, as the five entries show, since a dialog there would have eaten the third
            // press. The last press reads past the end of the script, which int.TryParse rejects,
            // so that dialog cancels.
            var output = Run("order 1", "whole", "press", "3", "press", "press", "");
            Assert.Contains("<Guests /><FpmCount>3</FpmCount>", output);
            Assert.Contains("Entering amount canceled", output);
            Assert.Equal(new[] { "off, enabled", "off, enabled", "on, enabled", "off, enabled", "off, enabled" }, Button(output));
        }

        [Fact]
        public void PerGuestMealFollowsTheSelectedGuestAndIsFixedOncePaid()
        {
            // Entries in order: order 1, dish Anna, press (2) on, dish Ben off, dish Anna on
            // again, pay, dish Anna disabled because the host now marks her as processed, dish
            // Ben, press (1) on, press off.
            var output = Run("order 1", "dish Anna", "press", "2", "dish Ben", "dish Anna", "pay", "dish Anna", "dish Ben", "press", "1", "press");
            Assert.Equal(new[] { "off, enabled", "off, enabled", "on, enabled", "off, enabled", "on, enabled", "on, enabled",
                "on, disabled", "off, enabled", "on, enabled", "off, enabled" }, Button(output));
        }

        [Fact]
        public void ByAmountTheButtonIsOnAndPaymentAddsTheGuest()
        {
            // In amount mode the button is on for Ben without a press. The cheque line names start
            // with the meal count: 1 for Ben, who entered none, and 2 for Cleo, who entered 2.
            var output = Run("order 1", "amount Ben", "whole", "amount Ben", "pay", "amount Cleo", "press", "2", "pay");
            Assert.Equal(new[] { "off, enabled", "on, enabled", "off, enabled", "on, enabled" }, Button(output).Take(4));
            Assert.Contains("1 x Only Fixed Price Meal  1 x 15.00 = 15.00  VAT 8", output);
            Assert.Contains("2 x Only Fixed Price Meal  1 x 20.00 = 20.00  VAT 23", output);
        }

        [Fact]
        public void PaymentSavesTheStateAndDeletesTheEntryWhenOff()
        {
            // Split on the bill header, bills[1] runs from the first bill through the payment and
            // bills[2] from the second bill on. The meal text is there at the first bill, after
            // the press that turned it off, and gone after the payment.
            var output = Run("order 1", "whole", "press", "2", "press", "bill", "pay", "bill", "press", "2", "order 2", "pay");
            var bills = Regex.Split(output, "bill, order 1");
            Assert.Contains("Dished FPM", bills[1]);
            Assert.Contains("External data from order #1", bills[1]);
            Assert.DoesNotContain("Dished FPM", bills[2]);
            Assert.Contains("Soup  1 x 12.50 = 12.50", output);
            // Paying an order that is not on the payment screen leaves the stored meals alone.
            Assert.Contains("Water  1 x 0.00 = 0.00", output);
        }

        [Fact]
        public void ChangingTheSplitModeDropsTheMeal()
        {
            // Picking Anna by dish after a whole-order press drops that meal, so her payment
            // prints her own dishes.
            var output = Run("order 1", "whole", "press", "3", "dish Anna", "pay");
            Assert.Contains("External data from order #1", output);
            Assert.Contains("Soup  1 x 12.50 = 12.50", output);
        }

        [Fact]
        public void FiscalChequeHasOneLinePerVatAndTaxablePair()
        {
            // Order 1's meal of 3 becomes one line of amount 1 per pair of VAT rate and taxable
            // flag, and the lines add to the total: 27.50 + 50.00 + 5.00 = 82.50.
            var output = Run("order 1", "whole", "press", "3", "pay", "order 2", "whole", "pay");
            // The host ends lines with Environment.NewLine, so carriage returns are stripped
            // before matching across lines.
            Assert.Contains("cheque:\n  3 x Only Fixed Price Meal  1 x 27.50 = 27.50  VAT 8\n" +
                            "  3 x Only Fixed Price Meal  1 x 50.00 = 50.00  VAT 23\n" +
                            "  3 x Only Fixed Price Meal  1 x 5.00 = 5.00  VAT 8, not taxable\n  total 82.50", output.Replace("\r", ""));
            Assert.Contains("Water  1 x 0.00 = 0.00  VAT 8", output);
        }

        [Fact]
        public void BillOfAnOrderWithAMealGetsTheFooter()
        {
            // Order 2 is billed first with no meal, so the single footer, found after order 1's
            // bill header, belongs to order 1.
            var output = Run("order 2", "bill", "order 1", "whole", "press", "2", "bill");
            Assert.Single(Regex.Matches(output, "Dished FPM will be merged on final bill."));
            Assert.True(output.IndexOf("Dished FPM") > output.IndexOf("bill, order 1"));
        }

        [Fact]
        public void NonFiscalDocumentShowsTheMealOrNothingForAZeroTotal()
        {
            // Settings.Default lives for the whole process, so the finally puts it back to false
            // for the test that expects the document untouched.
            Settings.Default["UseForNonFiskalPayments"] = true;
            try
            {
                // With the setting on, order 1's table becomes the meal line with 3 in the next
                // cell and no Soup. Order 2, paid with a meal on a zero total, prints an empty doc
                // element.
                var output = Run("order 1", "whole", "press", "3", "pay nonfiscal", "order 2", "whole", "press", "1", "pay nonfiscal");
                Assert.Contains("<c>Only Fixed Price Meal</c>\n      <ct>3</ct>", output.Replace("\r", ""));
                Assert.DoesNotContain("<c>Soup</c>", output);
                Assert.Contains("<doc />", output);
            }
            finally
            {
                Settings.Default["UseForNonFiskalPayments"] = false;
            }
        }

        [Fact]
        public void WithTheSettingFalseTheDocumentIsUnchanged()
        {
            var output = Run("order 1", "whole", "press", "3", "pay nonfiscal");
            Assert.Contains("<c>Soup</c>", output);
            Assert.DoesNotContain("Only Fixed Price Meal", output);
        }

        [Fact]
        public void WholeOrderInvoiceHasOneLinePerTaxCategoryUnderTheFirstGuest()
        {
            // The first invoice comes before the press, so no handler answers and the host prints
            // its own lines. After the press there is one meal line per tax category under Anna;
            // the nets are gross over 1 plus the rate, 32.50 / 1.08 = 30.09 and 50.00 / 1.23 =
            // 40.65.
            var output = Run("order 1", "whole", "invoice", "press", "2", "invoice");
            var invoices = Regex.Split(output, "e-invoice");
            Assert.Contains("the host's own lines:", invoices[1]);
            Assert.Contains("Anna: Soup", invoices[1]);
            Assert.Equal(new[] { "Anna: Only Fixed Price Meal  1 x 25.00 = 32.50 (net 30.09, VAT 8)",
                "Anna: Only Fixed Price Meal  1 x 50.00 = 50.00 (net 40.65, VAT 23)" }, Lines(invoices[2]));
        }

        [Fact]
        public void ByDishTheMealGuestIsSummedAndOthersItemised()
        {
            // Ben, the meal guest, gets one summed line with 20.00 / 1.08 = 18.52 net. Anna,
            // without a meal, keeps her dishes itemised, with 12.50 / 1.08 = 11.57 and 30.00 /
            // 1.23 = 24.39 net.
            var output = Run("order 1", "dish Ben", "press", "2", "invoice", "dish Anna", "invoice");
            var invoices = Regex.Split(output, "e-invoice");
            Assert.Equal(new[] { "Ben: Only Fixed Price Meal  1 x 12.50 = 20.00 (net 18.52, VAT 8)" }, Lines(invoices[1]));
            Assert.Equal(new[] { "Anna: Soup  1 x 12.50 = 12.50 (net 11.57, VAT 8)",
                "Anna: Steak  1 x 30.00 = 30.00 (net 24.39, VAT 23)" }, Lines(invoices[2]));
        }

        [Fact]
        public void ByAmountTheGuestGetsItsShareOfEachTaxCategory()
        {
            // The 0 is StringSplitOptions.None. Splitting on the header with the colon skips the
            // host's own header, so index 1 holds the lines a handler returned; Ben's two shares
            // add to 7.88 + 12.12 = 20.00.
            var output = Run("order 1", "amount Ben", "invoice");
            Assert.Equal(new[] { "Ben: Only Fixed Price Meal  1 x 6.06 = 7.88 (net 7.29, VAT 8)",
                "Ben: Only Fixed Price Meal  1 x 12.12 = 12.12 (net 9.86, VAT 23)" }, Lines(output.Split(new[] { "e-invoice:" }, 0)[1]));
        }

        /// <summary>
        /// Lines starting with a bracket are dropped because the button caption printed after each
        /// command also contains an equals sign between spaces.
        /// </summary>
        private static string[] Lines(string text) =>
            text.Split('\n').Select(l => l.Trim()).Where(l => l.Contains(" = ") && !l.StartsWith("[")).ToArray();

        [Fact]
        public void CultureDecidesTheChequeLineName()
        {
            // The culture change comes before the order, and the meal lines then carry their VAT
            // rate. The comma in 27,50 comes from the host's own 0.00 formatting, which uses the
            // thread's current culture.
            var output = Run("culture pl-PL", "order 1", "whole", "press", "3", "pay");
            Assert.Contains("3 x Only Fixed Price Meal 8%  1 x 27,50", output);
            Assert.Contains("3 x Only Fixed Price Meal 23%", output);
        }

        [Fact]
        public void GuestsMovedIntoAChildOrderKeepTheirMealThere()
        {
            var host = Start("order 1", "dish Anna", "press", "2", "dish Ben", "press", "1", "move Anna Cleo", "pay",
                "order 3", "dish Anna", "dish Cleo");
            host.Run();
            var (parent, child) = (host.Orders[0], host.Orders[2]);
            // Of the ten entries, the last two are dish Anna (on) and dish Cleo (off) in the child
            // order 3 that the move made.
            Assert.Equal(new[] { "on, enabled", "off, enabled" }, Button(_output.ToString()).Skip(8));
            // Host.Move copies the whole stored entry to the child, so these four asserts show
            // that each order's entry keeps only its own guests.
            Assert.Contains(parent.GuestList[0].Id.ToString(), host.TryGetOrderExternalDataByKey(parent, "FixedPriceMeal"));
            Assert.DoesNotContain(child.GuestList[0].Id.ToString(), host.TryGetOrderExternalDataByKey(parent, "FixedPriceMeal"));
            Assert.Contains(child.GuestList[0].Id.ToString(), host.TryGetOrderExternalDataByKey(child, "FixedPriceMeal"));
            Assert.DoesNotContain(parent.GuestList[0].Id.ToString(), host.TryGetOrderExternalDataByKey(child, "FixedPriceMeal"));
        }

        [Fact]
        public void GuestsGoneFromTheSplitAreDroppedFromTheMeal()
        {
            // With order 2 on the screen when Anna moves out of order 1, her child order keeps a copy of
            // all of order 1's meal guests.
            var host = Start("order 1", "dish Anna", "press", "1", "dish Ben", "press", "1", "order 2", "whole",
                "order 1", "move Anna", "order 3", "dish Anna", "pay", "order 2", "whole", "order 1", "move Ben", "dish Cleo", "pay");
            host.Run();
            var childData = host.TryGetOrderExternalDataByKey(host.Orders[2], "FixedPriceMeal");
            Assert.Contains(host.Orders[2].GuestList[0].Id.ToString(), childData);
            Assert.DoesNotContain(host.Orders[0].GuestList[0].Id.ToString(), childData);
            // With both meal guests gone, Cleo's cheque is her dish and order 1 keeps no entry.
            Assert.Contains("cheque:\n  Wine  1 x 20.00 = 20.00  VAT 23\n", _output.ToString().Replace("\r", ""));
            // The host gives null when no entry is stored for the key.
            Assert.Null(host.TryGetOrderExternalDataByKey(host.Orders[0], "FixedPriceMeal"));
        }

        [Fact]
        public void MovingGuestsIsRefusedWhenTheStateDoesNotFit()
        {
            // The command loop prints the message of any exception from a command and goes on, so
            // a refused child order shows up as an error line. Order 2 holds a whole-order meal
            // when Dan is moved out of it.
            var output = Run("order 2", "whole", "press", "1", "order 1", "move Anna", "order 2", "move Dan");
            Assert.Contains("error: Unable to process ChildOrderCreated notification.", output);
            Assert.Contains("because fpm state initialized as WholeOrder.", output);
        }

        [Fact]
        public void ReversedOrderShowsTheMealOnItsNewGuests()
        {
            var host = Start("order 1", "dish Anna", "press", "2", "pay", "storno", "order 3", "dish Ben", "dish Anna", "pay");
            // A guest without a mapping keeps the meal under its own id.
            var (ben, oldAnna, newAnna) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
            // Orders[1] is order 2 from the file, which the script never touches, so its entry is
            // free for this check.
            host.Orders[1].SaveFpmDto(host, new FixedPriceMealDto { Guests = { oldAnna, ben } });
            var state = new FixedPriceMealState();
            state.AddGuestIdMapping(new[] { (oldAnna, newAnna) });
            state.TryLoadToCache(host.Orders[1].Id);
            // The mapping applies on load: oldAnna reads as newAnna, while Ben, with no mapping,
            // stays under his own id.
            Assert.True(state.GetIsSplitByGuestFpm(newAnna) && state.GetIsSplitByGuestFpm(ben) && !state.GetIsSplitByGuestFpm(oldAnna));

            host.Run();
            var output = _output.ToString();
            // Storno gives the reversed order 3 new guest ids. Skip(6) lands on dish Ben (off) and
            // dish Anna (on), and its payment prints a refund cheque because the host marks the
            // order as a storno.
            Assert.Equal(new[] { "off, enabled", "on, enabled" }, Button(output).Skip(6).Take(2));
            Assert.Contains("refund cheque:\n  2 x Only Fixed Price Meal  1 x 12.50", output.Replace("\r", ""));
        }

        [Fact]
        public void StateTurnsWholeOrderIntoPerGuestAndClearsWithTheLastGuest()
        {
            var state = new FixedPriceMealState();
            var (anna, ben) = (Guid.NewGuid(), Guid.NewGuid());
            state.InitializeAsConsolidated(2);
            Assert.True(state.GetConsolidatedIsFpm());
            state.InitializeAsSplitByGuestsIfNeedAndAddGuest(anna);
            // Adding a guest turns the whole-order state into a per-guest one, and the count given
            // with Ben replaces the 2.
            state.InitializeAsSplitByGuestsIfNeedAndAddGuest(ben, fpmCount: 3);
            Assert.Equal(3, state.FpmCount);
            // The argument lists the guests still in the split, so Anna, who is not listed, is
            // dropped and Ben is kept.
            state.RemoveExcludedGuestsFromSplitByGuestFpm(new[] { ben });
            Assert.False(state.GetIsSplitByGuestFpm(anna));
            Assert.True(state.GetIsSplitByGuestFpm(ben));
            state.RemoveGuestAndClearCacheIfNeed(ben);
            Assert.True(state.IsEmpty());
        }

        [Fact]
        public void StateRefusesInconsistentChanges()
        {
            var state = new FixedPriceMealState();
            var guest = Guid.NewGuid();
            // A new state has no count. Each Throws marks a step that does not fit the current
            // state: removing from an empty state, initialising whole-order twice, pruning a
            // whole-order state, adding a guest twice, asking a per-guest state for the
            // whole-order flag, removing an unknown guest, and mapping one old id twice.
            Assert.Null(state.FpmCount);
            Assert.Throws<InvalidOperationException>(() => state.RemoveGuestAndClearCacheIfNeed(guest));
            state.InitializeAsConsolidated();
            Assert.Throws<InvalidOperationException>(() => state.InitializeAsConsolidated());
            Assert.Throws<InvalidOperationException>(() => state.RemoveExcludedGuestsFromSplitByGuestFpm(new[] { guest }));
            state.InitializeAsSplitByGuestsIfNeedAndAddGuest(guest);
            Assert.Throws<InvalidOperationException>(() => state.InitializeAsSplitByGuestsIfNeedAndAddGuest(guest));
            Assert.Throws<InvalidOperationException>(() => state.GetConsolidatedIsFpm());
            Assert.Throws<InvalidOperationException>(() => state.RemoveGuestAndClearCacheIfNeed(Guid.NewGuid()));
            state.AddGuestIdMapping(new[] { (guest, Guid.NewGuid()) });
            Assert.Throws<ArgumentException>(() => state.AddGuestIdMapping(new[] { (guest, Guid.NewGuid()) }));
        }

        [Fact]
        public void StoredMealRoundTripsAndACorruptEntryReadsAsNothing()
        {
            // The script plays only at the end, after the stored entry has been overwritten.
            var host = Start("order 1", "pay");
            var order = host.Orders[0];
            var guest = Guid.NewGuid();
            order.SaveFpmDto(host, new FixedPriceMealDto(4) { Guests = { guest } });
            var dto = order.LoadFpmDtoSafe();
            Assert.Equal(4, dto.FpmCount);
            Assert.Equal(new[] { guest }, dto.Guests);

            // The value stops mid-element, so it is not well-formed XML. LoadFpmDtoSafe reads it
            // as no entry, and the payment then prints order 1's plain dishes.
            host.AddOrderExternalData("FixedPriceMeal", new ExternalDataItem("<FixedPriceMealDto><FpmCount>", false), order, null);
            Assert.Null(order.LoadFpmDtoSafe());
            host.Run();
            Assert.Contains("Soup  1 x 12.50 = 12.50", _output.ToString());
        }

        [Fact]
        public void PaymentScreenRefusesASelectedGuestThatDoesNotFitTheMode()
        {
            // Host.Show stores the mode and guest before raising the update, so they stay even
            // when the plug-in throws. The pay after amount runs with no guest under Other, and
            // its output is expected to name _currentPaymentSplitGuestId.
            var output = Run("order 1", "amount", "pay", "whole Anna", "dish");
            Assert.Contains("error: Selected guest cannot be null with PaymentSplitMode is Other.", output);
            Assert.Contains("_currentPaymentSplitGuestId", output);
            Assert.Contains("error: Selected guest must be null with PaymentSplitMode is Consolidated.", output);
            Assert.Contains("error: Selected guest cannot be null with PaymentSplitMode is Split.", output);
        }

        [Fact]
        public void StornoRefusesAMealGuestWithoutPayment()
        {
            // The pay comes with Ben selected, so only Ben has a payment. Anna's meal has none,
            // and the storno notification is refused.
            var output = Run("order 1", "dish Anna", "press", "1", "dish Ben", "press", "1", "pay", "storno");
            Assert.Contains("contains fpm state with guests, but does not have payments for guests", output);
        }
    }
}
