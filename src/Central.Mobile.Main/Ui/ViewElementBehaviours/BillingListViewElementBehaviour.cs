/*
 * Keeps the billing line items of a work log and records which ids were added or removed since
 * they were loaded, so changes can be persisted as deltas. Items passed in as existing are not
 * counted as added. Removing a newly added item simply forgets it, while removing an existing one
 * records it as removed. Separate ids mark time-track items: one item linked to the duration, plus
 * the inventory items of the current state. GetTotalStrings reports either an item count or price
 * and GST totals, depending on the user's policies for the workflow. The lists stay null until
 * PreInitialise, Load or Reset creates them.
 */
using System.Linq;
using Central.Mobile.Main.Ui.Checklists;
using Central.Mobile.Main.Ui.Persistance;
using Central.Mobile.Main.Utilities;
using System.Collections.Generic;
using System;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
    public class BillingListViewElementBehaviour : ViewElementBehaviour
    {
        /// <summary>
        /// Cached result of the policy check. It is null until the first GetTotalStrings call and
        /// is not saved, loaded or reset, so it lasts for the life of the instance.
        /// </summary>
        private bool? _showTotal = null;
        /// <summary>
        /// Id of the item linked to the duration; 0 means none.
        /// </summary>
        private long _timeTrackBillingItemLinkedToDuration = 0;

        /// <summary>
        /// Ids of time-track inventory items added for the current state.
        /// </summary>
        private List<long> _timeTrackBillingIds ;
        private List<Model.Billing> _billingItems;
        /// <summary>
        /// Ids added since loading. Existing items are never placed here.
        /// </summary>
        private List<long> _addedBillingItems;
        /// <summary>
        /// Ids of previously existing items that have been removed.
        /// </summary>
        private List<long> _removedBillingItems;

        public class Totals
        {
            public Totals(string priceString = "", string gstString = "")
            {
                TotalPrice = priceString;
                TotalGST = gstString;
            }

            public string TotalPrice { get; set; }

            public string TotalGST { get; set; }
        }

        public IEnumerable<Model.Billing> BillingItems { get { return _billingItems; } }

        public IEnumerable<Model.Billing> VisibleBillingItems {
            get {
                // When ShowNonChargedItems is false, items not charged to the client are filtered
                // out.
                return ShowNonChargedItems ? _billingItems : _billingItems.Where(b => b.ChargeClient);
            }
        }

        public bool TaxInclusive { get; set; }

        public bool ShowPrices { get; set; }

        public bool ShowTotals { get; set; }

        public bool ShowNonChargedItems { get; set; } = true;

        public long WorkLogId { get; set; }

        public IEnumerable<long> AddedBillingIds { get { return _addedBillingItems; } }

        public IEnumerable<long> RemovedBillingIds { get { return _removedBillingItems; } }

        /// <summary>
        /// Null when no item is linked (id 0) or the linked item has been removed.
        /// </summary>
        public Model.Billing TimeTrackBillingItemLinkedToDuration { get { return _billingItems.FirstOrDefault(a => a.Id == _timeTrackBillingItemLinkedToDuration); } }

        public IEnumerable<Model.Billing> TimeTrackInventoryItems { get { return BillingItems.Where(a => _timeTrackBillingIds.Contains(a.Id)); } }

        protected override void PreInitialise()
        {
            // The null check keeps PreInitialise from wiping lists that Load has already restored.
            if (_addedBillingItems == null)
            {
                _addedBillingItems = new List<long>();
                _removedBillingItems = new List<long>();
                _timeTrackBillingIds = new List<long>();
                _billingItems = new List<Model.Billing>();
            }
        }

        public override bool ShouldShow()
        {
            return true;
        }

        public override bool StretchElement()
        {
            return true;
        }

        /// <summary>
        /// Pass isExisting true for items loaded from storage, so they are not reported as newly
        /// added.
        /// </summary>
        public void AddBillingItem(Model.Billing billingItem, bool isExisting = false)
        {
            if (!isExisting)
            {
                _addedBillingItems.Add(billingItem.Id);
            }

            _billingItems.Add(billingItem);
        }

        /// <summary>
        /// Replaces the first item with the same id. If no item matches, nothing is added.
        /// </summary>
        public void UpdateBillingItem(Model.Billing billingItem)
        {
            for (int i = 0; i < _billingItems.Count; i++)
            {
                if (_billingItems[i].Id == billingItem.Id)
                {
                    _billingItems[i] = billingItem;
                    return;
                }
            }
        }

        /// <summary>
        /// Removing the previous linked item first means at most one item is linked to the duration
        /// at a time.
        /// </summary>
        public void AddTimeTrackBillingItemLinkedToDuration(Model.Billing billingItem)
        {
            RemoveBillingItem(_timeTrackBillingItemLinkedToDuration);

            _billingItems.Add(billingItem);
            _addedBillingItems.Add(billingItem.Id);
            _timeTrackBillingItemLinkedToDuration = billingItem.Id;
        }

        /// <summary>
        /// Any item with the same id is removed first, so adding again replaces it. Only
        /// current-state items are tracked as time-track ids, so RemoveAllTimeTrackBilling leaves
        /// the others in place.
        /// </summary>
        public void AddTimeTrackInventoryItem(Model.Billing billingItem, bool isCurrentState)
        {
            RemoveBillingItem(billingItem.Id);
            if (isCurrentState)
            {
                _timeTrackBillingIds.Add(billingItem.Id);
            }

            _billingItems.Add(billingItem);
            _addedBillingItems.Add(billingItem.Id);
        }

        public void RemoveAllTimeTrackBilling()
        {
            // Iterates over a copy, because RemoveBillingItem also removes the id from
            // _timeTrackBillingIds.
            foreach (long id in _timeTrackBillingIds.ToArray())
            {
                RemoveBillingItem(id);
            }
        }

        /// <summary>
        /// Removes the first item with this id. For example, an item added this session is dropped
        /// from the added list and leaves no trace, while a loaded item is recorded in the removed
        /// list. Returning right after the Remove avoids continuing a foreach over the modified
        /// list.
        /// </summary>
        public void RemoveBillingItem(long id)
        {
            foreach (Model.Billing b in _billingItems)
            {
                if (b.Id == id)
                {
                    _billingItems.Remove(b);
                    if (!_addedBillingItems.Contains(b.Id))
                    {
                        _removedBillingItems.Add(b.Id);
                    }
                    _addedBillingItems.Remove(b.Id);
                    _timeTrackBillingIds.Remove(b.Id);

                    if (_timeTrackBillingItemLinkedToDuration == b.Id)
                    {
                        _timeTrackBillingItemLinkedToDuration = 0;
                    }

                    return;
                }
            }
        }

        public Totals GetTotalStrings()
        {
            if (!_showTotal.HasValue)
            {
                string workflow = Context.GetWorkflowObject().GetWorkflow();
                // Totals need both the WLShowTotals and the WLShowPrices policies for the current
                // workflow. Without both, only a count is shown.
                bool showTotals = Services.CentralInstance.LoggedInUser.EnabledPolicies[workflow].Contains("WLShowTotals");
                bool showPrices = Services.CentralInstance.LoggedInUser.EnabledPolicies[workflow].Contains("WLShowPrices");
                if (!showTotals || !showPrices)
                {
                    _showTotal = false;
                }
                else
                {
                    _showTotal = true;
                }
            }

            if (!_showTotal.Value)
            {
                // For example, three visible items give "3 Item(s)" and an empty GST string.
                return new Totals(string.Format("{0} Item(s)", VisibleBillingItems.Count()), "");
            }

            double priceForThisJob = 0;
            double priceForLinkedJobs = 0;
            double gstForThisJob = 0;
            double gstForLinkedJobs = 0;

            foreach (Model.Billing b in VisibleBillingItems)
            {
                if (b.ChargeClient)
                {
                    // Items belonging to this work log or to the current state are summed apart
                    // from linked-job items, but both sums are added together in the strings
                    // below.
                    if (b.RelatedWorklogId == WorkLogId || b.IsCurrentStateBilling)
                    {
                        priceForThisJob += CentralMath.GetLineTotal(b, TaxInclusive);
                        gstForThisJob += CentralMath.GetLineTotalTax(b, TaxInclusive);
                    }
                    else
                    {
                        priceForLinkedJobs += CentralMath.GetLineTotal(b, TaxInclusive);
                        gstForLinkedJobs += CentralMath.GetLineTotalTax(b, TaxInclusive);
                    }
                }
            }

            Totals t = new Totals("", "");
            string inclusiveString = TaxInclusive ? "inc. GST" : "exc. GST";
            // Produces, for example, "Total (inc. GST): " followed by the sum formatted with
            // CentralMath's total rounding.
            t.TotalPrice = "Total (" + inclusiveString + "): " + (priceForThisJob + priceForLinkedJobs).ToString(CentralMath.RoundingFor.Total);
            t.TotalGST = "GST: " + (gstForThisJob + gstForLinkedJobs).ToString(CentralMath.RoundingFor.Total);
            return t;
        }

        public override void Save(ISaver saver)
        {
            base.Save(saver);

            saver.PutSerializable("BillingItems", _billingItems);
            saver.PutBool("TaxInclusive", TaxInclusive);
            saver.PutBool("ShowPrices", ShowPrices);
            saver.PutBool("ShowTotals", ShowTotals);
            saver.PutBool("ShowNonChargedItems", ShowNonChargedItems);
            saver.PutLong("WorkLogId", WorkLogId);
            // The added and removed ids are persisted so that the delta survives a save and
            // restore.
            saver.PutLongArray("AddedBillingIds", AddedBillingIds.ToArray());
            saver.PutLongArray("RemovedBillingIds", RemovedBillingIds.ToArray());
            saver.PutLong("TimeTrackBillingItemId", _timeTrackBillingItemLinkedToDuration);
            saver.PutLongArray("TimeTrackInventoryItemIds", _timeTrackBillingIds.ToArray());
        }

        public override void Load(ILoader loader)
        {
            base.Load(loader);
            _billingItems = loader.GetSerializable<List<Model.Billing>>("BillingItems");
            TaxInclusive = loader.GetBool("TaxInclusive");
            ShowPrices = loader.GetBool("ShowPrices");
            ShowTotals = loader.GetBool("ShowTotals");
            ShowNonChargedItems = loader.GetBool("ShowNonChargedItems");
            WorkLogId = loader.GetLong("WorkLogId");
            _addedBillingItems = new List<long>(loader.GetLongArray("AddedBillingIds"));
            _removedBillingItems = new List<long>(loader.GetLongArray("RemovedBillingIds"));
            _timeTrackBillingItemLinkedToDuration = loader.GetLong("TimeTrackBillingItemId");
            _timeTrackBillingIds = new List<long>(loader.GetLongArray("TimeTrackInventoryItemIds"));
        }

        /// <summary>
        /// Clears everything except the cached _showTotal policy result.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            _billingItems = new List<Model.Billing>();
            TaxInclusive = false;
            ShowPrices = false;
            ShowTotals = false;
            ShowNonChargedItems = true;
            WorkLogId = 0;
            _addedBillingItems = new List<long>();
            _removedBillingItems = new List<long>();
            _timeTrackBillingItemLinkedToDuration = 0;
            _timeTrackBillingIds = new List<long>();
        }
    }
}
