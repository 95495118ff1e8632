/*
 * Plays the billing side of a work log through the phone UI. Each test checks both what the form
 * pages show and the rows the server stores; the last tests call BillingHelpers directly for the
 * rules behind the lines. The private helpers find controls by their text or by the label before
 * them, act through Host, and call Host.WaitIdle after each action so the next lookup sees the
 * recalculated page. A typical test runs OpenWorkLog, adds lines with AddBilling, Type, Pick and
 * Toolbar("Add"), then calls Accept and queries task_billing on the server.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Central.Mobile.Main.Forms;
using Central.Mobile.Main.Model;
using Central.Mobile.Main.Utilities;
using Xamarin.Forms;
using Xunit;
using static Central.Mobile.Main.Utilities.CentralMath;

namespace Central.Mobile.Main.Tests
{
    // The work log's actions and billing, played on TSK1002 (In Progress, billed to Acme: charge markup Labour $95, inventory +20%,
    // GST 10%, 15-minute billing increments, negative billing disabled); a server of its own for each test.
    public class BillingTests : IAsyncLifetime
    {
        private readonly Server _server = new Server();

        /// <summary>
        /// xUnit awaits this before each test and DisposeAsync after it, so every test starts on a
        /// fresh Server.
        /// </summary>
        public Task InitializeAsync() => _server.InitializeAsync();

        public Task DisposeAsync() => _server.DisposeAsync();

        /// <summary>
        /// Each of these two returns null when nothing with that exact text is shown, which the
        /// asserts use to mean "not on the page".
        /// </summary>
        private static Label Label(string text) => Phone.Elements().OfType<Label>().FirstOrDefault(l => l.Text == text);

        private static Button Button(string text) => Phone.Elements().OfType<Button>().FirstOrDefault(b => b.Text == text);

        // The first control of that kind after the label (an element's title).
        private static T After<T>(string label) where T : Element => Phone.Elements().SkipWhile(e => (e as Label)?.Text != label).OfType<T>().First();

        /// <summary>
        /// WaitIdle lets the form recompute its total and title before the test reads them.
        /// </summary>
        private static void Type(string label, string text)
        {
            Host.Type(After<Entry>(label), text);
            Host.WaitIdle();
        }

        /// <summary>
        /// Matches the picker by the start of its Title. IndexOf gives -1 for an item that is not
        /// listed, and -1 leaves the picker with no selection.
        /// </summary>
        private static void Pick(string title, string item)
        {
            var picker = Phone.Elements().OfType<Picker>().First(p => p.Title.StartsWith(title));
            picker.SelectedIndex = picker.Items.IndexOf(item);
            Host.WaitIdle();
        }

        /// <summary>
        /// Waits until the app has a question pending, answers it, then lets the app's continuation
        /// run.
        /// </summary>
        private static void Answer(string text)
        {
            Phone.WaitForQuestion().Answer(text);
            Host.WaitIdle();
        }

        private static void Toolbar(string text)
        {
            Host.Tap(Host.TopPage.ToolbarItems.First(t => t.Text == text));
            Host.WaitIdle();
        }

        private static void Tap(string text)
        {
            // Prefers a button with that text and falls back to a label. The cast to Element gives
            // both sides of ?? the same type.
            Host.Tap((Element)Button(text) ?? Label(text));
            Host.WaitIdle();
        }

        private static string Money(double amount) => amount.ToString(RoundingFor.Total);

        /// <summary>
        /// Line builds the text of a billing row, e.g. Line("Labour", "1 h", 95, 95) gives "Labour:
        /// 1 h x " followed by 95 with price rounding, " = " and 95 with total rounding.
        /// </summary>
        private static string Line(string name, string quantity, double price, double total, string note = "") =>
            $"{name}: {quantity} x {price.ToString(RoundingFor.Price)} = {Money(total)}{note}";

        private object Scalar(string sql) => _server.Scalar(sql);

        private void LogIn(string dataFolder = null)
        {
            Phone.Start(dataFolder);
            Phone.LogIn(_server.Address, "demo", "demo");
            Assert.True(Phone.WaitFor(() => Host.TopPage is Dashboard));
        }

        private void OpenTask()
        {
            Phone.Tap("TasksButton");
            // Waits for the TSK1002 row before tapping it; the "Add Work Log" button then shows
            // that the task detail has loaded.
            Assert.True(Phone.WaitFor(() => Phone.Elements().OfType<Label>().Any(l => l.Text.StartsWith("TSK1002:"))));
            Host.Tap(Phone.Elements().OfType<Label>().First(l => l.Text.StartsWith("TSK1002:")));
            Assert.True(Phone.WaitFor(() => Button("Add Work Log") != null));
        }

        // TSK1002 entered In Progress 50 minutes ago: its work log starts then and bills that time as an hour of Labour.
        private void OpenWorkLog(string dataFolder = null)
        {
            // SQLite's datetime('now', '-50 minutes') back-dates StartWork. With 15-minute billing
            // increments, 50 minutes rounds up to 60, which is the 1 h Labour line the wait below
            // expects.
            _server.Execute("UPDATE transition_log SET transitionTime = datetime('now', '-50 minutes') WHERE tokenId = 102 AND transition = 'StartWork'");
            LogIn(dataFolder);
            OpenTask();
            Tap("Add Work Log");
            Assert.True(Phone.WaitFor(() => Host.TopPage is FormPage && Button("Accept") != null && Label(Line("Labour", "1 h", 95, 95)) != null));
        }

        private static void AddBilling(string type)
        {
            Tap("Add Billing");
            Answer(type);
            // The billing form is open once its page carries the Add toolbar item.
            Assert.True(Phone.WaitFor(() => Host.TopPage.ToolbarItems.Any(t => t.Text == "Add")));
        }

        private static void AddNonInventory(string name, string price, string chargeClient = "Yes")
        {
            AddBilling("Non-Inventory");
            Type("Purchase", name);
            Type("Sale Price", price);
            Pick("Charge Client", chargeClient);
            Toolbar("Add");
        }

        private void Accept()
        {
            // Types into the first Editor on the page, accepts, and waits until the task detail is
            // back on top.
            Host.Type(Phone.Elements().OfType<Editor>().First(), "Billed");
            Tap("Accept");
            Assert.True(Phone.WaitFor(() => Host.TopPage is TokenDetail));
        }

        [Fact]
        public void TimeInventoryAndNonInventoryLines_AddUpWithGst_AndGoToTheServerWithTheWorkLog()
        {
            OpenWorkLog();

            // 40 minutes rounds up to 45: 0.75 h of Labour at the Acme rate
            AddBilling("Time");
            Pick("Category", "Labour");
            Type("Billable Time", "0:40");
            // 0.75 h × 95 = 71.25.
            Assert.Equal("Total: " + Money(71.25), Host.TopPage.Title);
            Toolbar("Add");

            // found by part of its name; $45 marked up 20%
            AddBilling("Inventory");
            Tap("Search Inventory");
            Host.Type(Phone.Elements().OfType<Entry>().First(e => e.Placeholder == "Name"), "filt");
            Toolbar("Search");
            // The search results come as a question, and answering with an item's text picks it.
            Answer("Air filter F7 (AF-F7)");
            Type("Quantity", "5");
            // 45 × 1.2 = 54 each, and 5 × 54 = 270.
            Assert.Equal("Total: " + Money(270), Host.TopPage.Title);
            Toolbar("Add");

            AddBilling("Non-Inventory");
            Type("Purchase", "Parking");
            Type("Sale Price", "12.50");
            Type("Discount", "10");
            Pick("Charge Client", "No");
            // A discount of 10 takes 10 percent off 12.50, leaving 11.25 with 1.25 discounted.
            Assert.Equal($"Total: {Money(11.25)} ({Money(1.25)} discount)", Host.TopPage.Title);
            Toolbar("Add");

            Assert.NotNull(Label(Line("Labour", "0.75 h", 95, 71.25)));
            Assert.NotNull(Label(Line("Air filter F7", "5 each", 54, 270)));
            Assert.NotNull(Label(Line("Parking", "1", 12.5, 11.25, " (not charged)")));
            // 95 + 71.25 + 270 charged; GST 9.50 + 7.125 + 27.00 = 43.625
            Assert.NotNull(Label("Total (exc. GST): " + Money(436.25)));
            // The GST of 43.625 is shown rounded to 43.63.
            Assert.NotNull(Label("GST: " + Money(43.63)));

            Accept();
            // Rows come back in insertion order. Time lines give category, minutes, charge rate,
            // cost rate and total, e.g. Labour at 60 minutes, 95 charged and 48 cost. Charged
            // purchases give name, quantity, sale price, purchase price and total. The uncharged
            // Parking line gives its charge_client 0, discount 1.25 and total 11.25.
            Assert.Equal("Labour 60 95.0 48.0 95.0|Labour 45 95.0 48.0 71.25|Air filter F7 5.0 54.0 28.0 270.0|Parking 0 1.25 11.25", Scalar(
                "SELECT group_concat(x, '|') FROM (SELECT CASE WHEN category <> 'Purchase' THEN category || ' ' || billable_time || ' ' || charge_rate || ' ' || cost_rate "
                + "WHEN charge_client THEN purchase_name || ' ' || purchase_quantity || ' ' || purchase_sale_price || ' ' || purchase_purchase_price "
                + "ELSE purchase_name || ' ' || charge_client || ' ' || discount_amount END || ' ' || line_total AS x FROM task_billing WHERE token_id = 102 ORDER BY rowid)"));
        }

        [Fact]
        public void ATimeLineOfAQuantityCategory_IsTotalledFromTheQuantityTyped()
        {
            OpenWorkLog();
            AddBilling("Time");
            Pick("Category", "Call-out Fee");
            Type("Quantity", "2");
            // This category bills by quantity, so 2 gives 120, i.e. 60 each.
            Assert.Equal("Total: " + Money(120), Host.TopPage.Title);
        }

        [Fact]
        public void ChargedOnlyHidesTheOtherLines_AndALineIsEditedOrRemoved()
        {
            OpenWorkLog();
            AddNonInventory("Parking", "12.50", "No");
            AddNonInventory("Gloves", "5");

            Tap("Set Billing View");
            Answer("Charged Only");
            // Parking is not charged, so the Charged Only view hides it, and the heading says so.
            Assert.Null(Label(Line("Parking", "1", 12.5, 12.5, " (not charged)")));
            Assert.NotNull(Label("Billing (charged only)"));

            Tap(Line("Labour", "1 h", 95, 95));
            // The Labour line made from the tracked time is refused for editing.
            Assert.Equal("This line can't be changed.", Phone.WaitForQuestion().Message);
            Answer("OK");

            Tap(Line("Gloves", "1", 5, 5));
            Answer("Edit");
            Type("Quantity", "3");
            Toolbar("Save");
            Assert.NotNull(Label(Line("Gloves", "3", 5, 15)));
            // 3 × 5 = 15, plus the 95 of Labour gives 110; Parking is not charged, so it adds
            // nothing.
            Assert.NotNull(Label("Total (exc. GST): " + Money(110)));

            Tap(Line("Gloves", "3", 5, 15));
            Answer("Remove");
            Assert.Null(Label(Line("Gloves", "3", 5, 15)));
            // Only the 95 of Labour is left.
            Assert.NotNull(Label("Total (exc. GST): " + Money(95)));
        }

        [Fact]
        public void ANegativeQuantityTurnsPositive_AndALineInALockedPeriodIsRefused()
        {
            OpenWorkLog();
            AddBilling("Non-Inventory");
            Type("Purchase", "Refund");
            Type("Sale Price", "10");
            Type("Quantity", "-2");
            Assert.Equal("2", After<Entry>("Quantity").Text);
            // The quantity -2 is shown as 2, so the total is 10 × 2 = 20.
            Assert.Equal("Total: " + Money(20), Host.TopPage.Title);

            After<DatePicker>("Start Time").Date = new DateTime(2024, 12, 20);
            Host.WaitIdle();
            Toolbar("Add");
            // 20 December 2024 falls in a locked period on the server, so the line is refused.
            Assert.StartsWith("The locking period group \"Billing\" is preventing you from saving this billing item.", Phone.WaitForQuestion().Message);
            Answer("OK");
            Assert.IsType<FormPage>(Host.TopPage);
            // The form stays open with its Add item, so the line can still be corrected.
            Assert.Contains(Host.TopPage.ToolbarItems, t => t.Text == "Add");
        }

        [Fact]
        public void LeavingTheBillableStateAsksForItsBilling_AndTheNextWorkLogBillsThatTime()
        {
            // StartWork is moved back 1 day and 100 minutes, i.e. 25 h 40 min, which the billing
            // increments round up to the 25 hours and 45 minutes shown below.
            _server.Execute("UPDATE transition_log SET transitionTime = datetime('now', '-1 day', '-100 minutes') WHERE tokenId = 102 AND transition = 'StartWork'");
            LogIn();
            OpenTask();
            Tap("Pause Work");
            Assert.True(Phone.WaitFor(() => Host.TopPage is FormPage && Host.TopPage.Title == "Add Time Billing"));
            Assert.NotNull(Phone.Elements().OfType<Label>().FirstOrDefault(l => l.Text.StartsWith("In Progress since") && l.Text.EndsWith(": 25 hours and 45 minutes")));
            Assert.Equal("Billing Category: Labour", Phone.Elements().OfType<Picker>().Select(p => $"{p.Title}: {p.Items[p.SelectedIndex]}").First());
            Tap("Add Billing");
            Assert.True(Phone.WaitFor(() => Host.TopPage is TokenDetail && Button("Start Work") != null));
            // Pausing leaves a billing_time_track row linked from the transition log: task back to
            // Assigned, category id 1, billed 0, Labour, cost center 1.
            Assert.Equal("Assigned 1 0 Labour 1", Scalar("SELECT t.currentPlace || ' ' || b.billing_category_id || ' ' || b.billed || ' ' || b.billing_category || ' ' "
                + "|| b.cost_center_code_id FROM billing_time_track b JOIN tokens t ON t.tokenId = b.token_id JOIN transition_log l ON l.timeTrackId = b.id"));

            Tap("Add Work Log");
            // The next work log bills the tracked time: 25.75 h × 95 = 2446.25.
            Assert.True(Phone.WaitFor(() => Label(Line("Labour", "25.75 h", 95, 2446.25)) != null));
            Accept();
            Assert.Equal(1L, Scalar("SELECT billed FROM billing_time_track"));
            // 25.75 h is 1545 minutes, and the tracked row is now marked billed.
            Assert.Equal(1545L, Scalar("SELECT billable_time FROM task_billing WHERE token_id = 102"));
        }

        [Fact]
        public void BillingLinesAndAnOpenBillingFormComeBackAfterTheAppSleeps()
        {
            OpenWorkLog();
            AddNonInventory("Parking", "12.50");
            Host.Sleep();
            Host.Resume();
            // The added line is still there after sleep and resume.
            Assert.True(Phone.WaitFor(() => Label(Line("Parking", "1", 12.5, 12.5)) != null));

            AddBilling("Non-Inventory");
            Type("Purchase", "Gloves");
            Type("Sale Price", "5");
            var before = Host.TopPage;
            Host.Sleep();
            Host.Resume();
            // After resume the open form comes back as a new page; adding it still gives Gloves at
            // 5, so the typed name and price came back with it.
            Assert.True(Phone.WaitFor(() => Host.TopPage != before && Host.TopPage.ToolbarItems.Any(t => t.Text == "Add")));
            Toolbar("Add");
            Assert.True(Phone.WaitFor(() => Label(Line("Gloves", "1", 5, 5)) != null && Label(Line("Parking", "1", 12.5, 12.5)) != null));

            Accept();
            // The server keeps the lines in the order they were added.
            Assert.Equal("Labour,Parking,Gloves", Scalar("SELECT group_concat(CASE category WHEN 'Purchase' THEN purchase_name ELSE category END) FROM task_billing WHERE token_id = 102"));
        }

        // The rules the lines rest on, with the app's services (the server's markup scales, cost rates and bill-to).
        [Fact]
        public void WorkerCostRate_IsThePersonsRateForTheCategory_ElseTheCategorysRate()
        {
            LogIn();
            Assert.Equal(48, BillingHelpers.GetWorkerCostRate(1, 1));  // Dana's own Labour rate
            Assert.Equal(45, BillingHelpers.GetWorkerCostRate(1, 4));  // Carol has none: Labour's
            Assert.Equal(25, BillingHelpers.GetWorkerCostRate(3, 1));  // Travel's
            Assert.Equal(0, BillingHelpers.GetWorkerCostRate(0, 1));   // no category
        }

        [Fact]
        public void SellingPrice_MarksUpBySellPriceOrLastPurchasePrice_WhenAScaleAndItemMarkupApply()
        {
            LogIn();
            var filter = new InventoryItem { Type = 1, SellingPrice = 45, LastPurchasePrice = 28, SellingTaxInclusive = true, BuyingTaxInclusive = false };
            // 45 marked up 20% gives 54, and the result follows the selling price's tax-inclusive
            // setting. With 0 as the second argument no markup applies.
            Assert.Equal(54, BillingHelpers.CalculateSellingPrice(filter, 1, 10, out var inclusive, out _));
            Assert.True(inclusive);
            Assert.Equal(45, BillingHelpers.CalculateSellingPrice(filter, 0, 10, out _, out _));
            Services.GlobalConfig["inventory.markupField"] = "lastpurchaseprice";
            // With the markup based on the last purchase price, 28 × 1.2 = 33.6.
            Assert.Equal(33.6, BillingHelpers.CalculateSellingPrice(filter, 1, 10, out inclusive, out _));
            Assert.False(inclusive); // the buying price's tax setting
            Services.GlobalConfig["inventory.useItemMarkup"] = "false";
            // Turning item markup off leaves the plain selling price of 45.
            Assert.Equal(45, BillingHelpers.CalculateSellingPrice(filter, 1, 10, out _, out _));
        }

        [Theory]
        [InlineData(10, 0, 4, 40)]     // no unit size counts as 1
        [InlineData(1, 3, 1, 0.3333)]  // rounded as a price
        public void BuyingAmount_IsConvertedPerSellingUnit(double price, int buyingUnit, int sellingUnit, double expected)
        {
            // E.g. 10 per buying unit of size 0, counted as 1, gives 10 × 4 = 40 for a selling
            // unit of 4; 1 over a unit of 3 gives 0.3333.
            Assert.Equal(expected, BillingHelpers.ConvertBuyingAmountToSaleAmount(price, buyingUnit, sellingUnit));
        }

        [Fact]
        public void BillTo_IsTheTasksOwn_ElseItsParentTasks()
        {
            // Clears task 101's own bill-to and sets company 2 on tasks 102 and 103; task 104
            // keeps its own.
            _server.Execute("UPDATE task SET bill_to = 0 WHERE token_id = 101; UPDATE task SET bill_to = 2 WHERE token_id IN (102, 103)");
            LogIn();
            var own = BillingHelpers.GetBillTo(Services.WorkflowObjectFactory.GetNewFromTokenId(104, "Tasks"));
            Assert.Equal(("person", 4), (own.Type, own.Ref));
            var parents = BillingHelpers.GetBillTo(Services.WorkflowObjectFactory.GetNewFromTokenId(101, "Tasks"));
            // Task 104 keeps its own bill-to, a person with ref 4. Task 101, with bill_to 0, gets
            // its parent task's, company 2.
            Assert.Equal(("company", 2), (parents.Type, parents.Ref));
        }
    }
}
