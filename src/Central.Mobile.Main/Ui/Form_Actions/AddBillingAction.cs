/*
 * Foreground form action carrying the settings for adding a billing item: markup scales, time
 * increments, start and duration, tax, worker and charge options. The class is abstract, so a
 * subclass supplies the behaviour that uses these values.
 */
using System;
using Central.Mobile.Main.Model;
using Central.Mobile.Main.Utilities;

namespace Central.Mobile.Main.Ui.Form_Actions
{
    public abstract class AddBillingAction : FormAction
    {
        public int ChargeMarkupScaleId { get; set; }

        public int InventoryMarkupScaleId { get; set; }

        public int BillingTimeIncrements { get; set; }

        public DateTime StartTime { get; set; }

        public int Duration { get; set; }

        public bool TaxInclusive { get; set; }

        public Billing BillingItem { set; get; }

        public Form Form { get; set; }

        public int WorkerGroupRef { get; set; }

        public int WorkerUserRef { get; set; }

        public bool ChargeClient { get; set; }

        public Billing.ItemType Type { get; set; }

        public override bool IsBackgroundTask()
        {
            return false;
        }

        public override string GetDisplayText()
        {
            return "Add Billing";
        }
    }
}
