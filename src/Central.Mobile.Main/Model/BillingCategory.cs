namespace Central.Mobile.Main.Model
{
    /// <summary>
    /// A plain data holder with no logic or validation; any combination of values can be set.
    /// </summary>
    public class BillingCategory
    {
        public int Id
        { get; set; }

        public string Name
        { get; set; }

        /// <summary>
        /// A single rate with no tax-inclusive counterpart, unlike the paired rates on Billing.
        /// </summary>
        public double ChargeRate
        { get; set; }

        public int ParentId
        { get; set; }

        public string Path
        { get; set; }

        public double CostRate
        { get; set; }

        public int CostCentreCodeId
        { get; set; }

        public string LinkType
        { get; set; }
        /// <summary>
        /// Id of object for the LinkType that is used for a parent one.   
        /// </summary>
        public int LinkId
        { get; set; }

        /// <summary>
        /// If Quantity then everything is in units of it and it has a unit e.g. m
        /// </summary>
        public bool IsQuantity
        { get; set; }

        public string Unit
        { get; set; }

        /// <summary>
        /// Whether the billing category is visible
        /// </summary>
        public bool Hidden
        { get; set; }

        /// <summary>
        /// Whether the billing category is labour
        /// </summary>
        public bool IsLabour
        { get; set; }
    }
}
