/*
 * Builds an inventory item from an "inv_item" row and its "inv_item_supplier" rows, or from
 * defaults alone. Every constructor ends in Initialise, which resets all defaults first. When a
 * row is given, Initialise then copies its columns into the properties and turns the matching
 * supplier rows into ItemSupplier objects. The data-set constructor chooses the item row and, for
 * a non-zero id, narrows the supplier table before calling Initialise.
 */
using Central.Mobile.Main.Webservices.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Central.Mobile.Main.Model
{
    public class InventoryItem
    {
        public InventoryItem()
        {
            Initialise(null, null);
        }

        public InventoryItem(IDataSetMobile itemDetails, int invItemId = 0)
        {
            // An id of 0 means the first item row and the whole supplier table are used, so the
            // item table is expected to hold at least one row.
            if(invItemId == 0)
            {
                Initialise(itemDetails["inv_item"].Rows[0], itemDetails["inv_item_supplier"]);
            }
            else
            {
                // The new table gets the supplier table's column names and types, so the rows
                // chosen below keep their layout.
                DataTableMobile suppliers = new DataTableMobile(itemDetails);
                foreach (var column in itemDetails["inv_item_supplier"].Columns)
                {
                    suppliers.MColumns.Add(new DataColumnMobile(column.ColumnName, column.ColumnType));
                }
                // also add the rows that are relevant for this Id
                IEnumerable<DataRowMobile> selectedSuppliers = itemDetails["inv_item_supplier"].Rows
                    .Where(a => (int)a["inv_item_id"] == invItemId);
                // For example, with invItemId 5 only the rows whose inv_item_id is 5 are added.
                foreach (var supplier in selectedSuppliers)
                {
                    suppliers.MRows.Add(supplier);
                }

                // First throws when no item row has this id, and this call sits outside the try in
                // Initialise, so that exception reaches the caller instead of being logged.
                Initialise(itemDetails["inv_item"].Rows.First(a => (int)a["id"] == invItemId), suppliers);    
            }
        }

        /// <summary>
        /// With no row the object keeps only the defaults, and a supplier table passed alone adds
        /// nothing, because suppliers are read only after an item row is present.
        /// </summary>
        public InventoryItem(DataRowMobile item = null, DataTableMobile itemSuppliers = null)
        {
            Initialise(item, itemSuppliers);
        }
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string ExternalRef { get; set; }
        public string Barcode { get; set; }
        public int Type { get; set; }
        public string Code { get; set; }
        public string PartNo { get; set; }
        public int SafetyStock { get; set; }
        public int Multiplier { get; set; }
        public int CostCenterCode { get; set; }

        public int Manufacturer { get; set; }
        public string Model { get; set; }

        public int PrimarySupplier { get; set; }

        public bool IsSerialised { get; set; }
        public bool IsStocked { get; set; }
        public bool IsDiminishing { get; set; }
        public bool InUse { get; set; }
        public bool RepresentsLabour { get; set; }

        public double LastPurchasePrice { get; set; }
        public string BuyingUom { get; set; }
        public int BuyingItemsPerUnit { get; set; }
        public bool BuyingTaxInclusive { get; set; }
        public bool BuyingTaxExempt { get; set; }

        public double SellingPrice { get; set; }

        public string SellingUom { get; set; }

        public int SellingItemsPerUnit { get; set; }
        public bool SellingTaxInclusive { get; set; }
        public bool SellingTaxExempt { get; set; }
        public double CostPrice { get; set; }

        public int LastUserRef { get; set; }

        public DateTime LastModified { get; set; }

        public List<ItemSupplier> Suppliers { get; set; }

        /// <summary>
        /// Initialise never sets these three, so they keep their type defaults until a caller sets
        /// them.
        /// </summary>
        public string Quantity { get; set; }
        public string Location { get; set; }
        public int LocationId { get; set; }

        private void Initialise(DataRowMobile item, DataTableMobile itemSuppliers)
        {
            // Defaults come before the null check so that a missing row, or a cast that fails
            // partway through the try, leaves the remaining properties at these values.
            Suppliers = new List<ItemSupplier>();
            InUse = true;
            IsStocked = true;
            IsDiminishing = true;
            Name = string.Empty;
            Description = string.Empty;
            ExternalRef = string.Empty;
            Barcode = string.Empty;
            Code = string.Empty;
            PartNo = string.Empty;

            Model = string.Empty;
            BuyingUom = string.Empty;
            SellingUom = string.Empty;
            BuyingItemsPerUnit = 1;
            SellingItemsPerUnit = 1;
            SellingTaxInclusive = true;
            BuyingTaxInclusive = true;

            if (item == null)
            {
                return;
            }
            // Each cast unboxes the column value, so a null or a value of another type (such as a
            // long in an int column) throws. The catch then leaves the properties before the
            // failing column filled from the row and the rest at their defaults.
            try
            {
                Id = (int)item["id"];
                InUse = (bool)item["in_use"];
                Name = (string)item["name"];
                Description = (string)item["description"];
                ExternalRef = (string)item["external_ref"];
                Type = (int)item["type_id"];
                IsSerialised = (bool)item["serialized"];
                LastPurchasePrice = (double)item["last_purchase_price"];
                BuyingUom = (string)item["purchase_uom"];
                BuyingItemsPerUnit = (int)item["purchase_no_items_per_unit"];
                BuyingTaxInclusive = (bool)item["purchase_gst_inclusive"];
                BuyingTaxExempt = (bool)item["purchase_tax_exempt"];
                SellingPrice = (double)item["selling_price"];
                SellingUom = (string)item["selling_uom"];
                SellingItemsPerUnit = (int)item["selling_no_items_per_unit"];
                SellingTaxInclusive = (bool)item["selling_gst_inclusive"];
                SellingTaxExempt = (bool)item["selling_tax_exempt"];
                Barcode = (string)item["barcode"];
                PrimarySupplier = (int)item["supplier_ref"];
                LastUserRef = (int)item["last_user_ref"];
                LastModified = (DateTime)item["last_modified"];
                PartNo = (string)item["supplier_part_no"];
                IsStocked = (bool)item["stocked"];
                IsDiminishing = (bool)item["diminishing"];
                SafetyStock = (int)item["safety_stock"];
                CostPrice = (double)item["cost_price"];
                RepresentsLabour = (bool)item["represents_labour"];
                Code = (string)item["code"];
                Manufacturer = (int)item["manufacturer_ref"];
                Model = (string)item["model"];
                CostCenterCode = (int)item["cost_center_code_id"];
                // this is Optional
                if (itemSuppliers != null)
                {
                    // Supplier rows are filtered by the Id just read, so a whole supplier table
                    // may be passed in.
                    foreach (var supplier in itemSuppliers.Rows.Where(a => (int)a["inv_item_id"] == Id))
                    {
                        var newSupplier = new ItemSupplier(supplier);
                        // With PrimarySupplier 7 and supplier rows for 7 and 9, only the first is
                        // marked primary, and several rows for 7 would all be marked.
                        if (newSupplier.SupplierRef == PrimarySupplier)
                        {
                            newSupplier.IsPrimary = true;
                        }

                        Suppliers.Add(newSupplier);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so the constructor still returns an
                // object that may be only partly filled.
                Services.Log.Error("InventoryItem", "Error in InventoryItem.Initialise: " + ex);
            }
        }
    }
}
