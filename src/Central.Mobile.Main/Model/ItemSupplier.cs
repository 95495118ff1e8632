/*
 * Holds one supplier entry of an inventory item, read from an inv_item_supplier row and written
 * back to one by FillRow under the same column names.
 */
using Central.Mobile.Main.Webservices.Data;
using System;

namespace Central.Mobile.Main.Model
{
    public class ItemSupplier
    {
        public ItemSupplier()
            : this(null)
        {
        }

        /// <summary>
        /// A null row leaves every value at its type default except PartNo, which becomes an empty
        /// string. Otherwise each non-string cast throws on a null or mismatched value.
        /// </summary>
        public ItemSupplier(DataRowMobile itemSupplier)
        {
            if (itemSupplier != null)
            {
                SupplierRef = (int)itemSupplier["supplier_ref"];
                LastUserRef = (int)itemSupplier["last_user_ref"];
                LastModified = (DateTime)itemSupplier["last_modified"];
                PartNo = (string)itemSupplier["supplier_part_no"];
                PurchasePrice = (double)itemSupplier["supplier_purchase_price"];
                TaxExempt = (bool)itemSupplier["purchase_gst_exempt"];
                TaxInclusive = (bool)itemSupplier["purchase_gst_inclusive"];
            }
            else
                PartNo = string.Empty;
        }

        public int SupplierRef { get; set; }

        public string PartNo { get; set; }

        public double PurchasePrice { get; set; }

        public bool TaxInclusive { get; set; }

        public bool TaxExempt { get; set; }

        public bool IsPrimary { get; set; }

        public int LastUserRef { get; set; }

        public DateTime LastModified { get; set; }
        /// <summary>
        /// Writes every field except IsPrimary into the given row, takes the item id from the
        /// caller, and returns that same row so calls can be chained.
        /// </summary>
        public DataRowMobile FillRow(int invItemId, DataRowMobile row) {
            row["inv_item_id"] = invItemId;
            row["supplier_ref"] = SupplierRef;
            row["last_user_ref"] = LastUserRef;
            row["last_modified"] = LastModified;
            row["supplier_part_no"] = PartNo;
            row["supplier_purchase_price"] = PurchasePrice;
            row["purchase_gst_exempt"] = TaxExempt;
            row["purchase_gst_inclusive"] = TaxInclusive;
            return row;
        }
    }
}
