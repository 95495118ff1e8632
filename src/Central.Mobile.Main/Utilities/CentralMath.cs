using Central.Mobile.Main.Model;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Central.Mobile.Main.Utilities
{
    /// <summary>
    /// Round math amounts.
    /// </summary>
    public static class CentralMath
    {
        /// <summary>
        /// Decimal places used: Quantity 4, Price 4, Total 2.
        /// </summary>
        public enum RoundingFor
        {
            Quantity,
            Price,
            Total
        }

        private static int RoundToDecimals(RoundingFor aMethod)
        {
            switch (aMethod)
            {
                case RoundingFor.Quantity:
                    return 4;

                case RoundingFor.Total:
                    return 2;

                case RoundingFor.Price:
                    return 4;

                default:
                    return 4;
            }
        }

        /// <summary>
        /// Rounds up to a whole multiple of roundingMinutes; for example, 20 at 15 gives 30.
        /// Anything below one increment, including 0, gives one increment, so 7 at 15 gives 15.
        /// roundingMinutes must be non-zero.
        /// </summary>
        public static int RoundUpMinutes(this double aMinutes, int roundingMinutes)
        {
            if (aMinutes < roundingMinutes) return roundingMinutes;
            return (int)Math.Ceiling(aMinutes / roundingMinutes) * roundingMinutes;
        }

        public static double Round(this double aValue, RoundingFor aMethod)
        {
            // Rounds via decimal so the decimal value is what gets rounded; for example, 2.675 at
            // Total gives 2.68.
            return (double)Round((decimal)aValue, aMethod);
        }

        public static decimal Round(this decimal aValue, RoundingFor aMethod)
        {
            // Midpoints round away from zero: 0.125 at Total gives 0.13, not the banker's 0.12.
            return Math.Round(aValue, RoundToDecimals(aMethod), MidpointRounding.AwayFromZero);
        }

        public static string ToString(this double aValue, RoundingFor aMethod)
        {
            return ToString(aValue, aMethod, false);
        }

        /// <summary>
        /// Price and Total use the currency format and Quantity the number format.
        /// aNoCurrencySymbol forces the number format.
        /// </summary>
        public static string ToString(this double aValue, RoundingFor aMethod, bool aNoCurrencySymbol)
        {
            string format = string.Empty;

            switch (aMethod)
            {
                case RoundingFor.Price:
                    format = "C";
                    break;

                case RoundingFor.Quantity:
                    format = "F";
                    break;

                case RoundingFor.Total:
                    format = "C";
                    break;
            }

            if (aNoCurrencySymbol)
            {
                format = "F";
            }

            // Gives "C4" for Price, "C2" for Total and "F4" for Quantity.
            format += RoundToDecimals(aMethod);
            var Rounded = aValue.Round(aMethod);
            var ToStringValue = Rounded.ToString(format);
            if (aMethod == RoundingFor.Price)
            {
                // A price with at most two decimals loses its last two digits: 12.5 gives
                // "$12.5000", then "$12.50" (en-US). Other prices trim trailing zeros, so 12.345
                // gives "$12.345".
                if (Rounded == Math.Round(Rounded, 2, MidpointRounding.AwayFromZero))
                {
                    //strip out the extra '0' characters to the right of the decimal
                    string decimalSeparator = aNoCurrencySymbol ? NumberFormatInfo.CurrentInfo.NumberDecimalSeparator : NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator;
                    int decimalPointIndex = ToStringValue.IndexOf(decimalSeparator);
                    // Keeps the separator and the two digits after it, and removes the next two.
                    return ToStringValue.Remove(decimalPointIndex + decimalSeparator.Length + 2, 2);
                }
                else
                {
                    return ToStringValue.TrimEnd('0');
                }
            }
            else if (aMethod == RoundingFor.Quantity)
            {
                // Drops trailing zeros and then a bare separator: 2.5000 gives "2.5" and 3.0000
                // gives "3".
                return ToStringValue.TrimEnd('0').TrimEnd(NumberFormatInfo.CurrentInfo.NumberDecimalSeparator.ToCharArray());
            }
            else return ToStringValue;
        }

        /// <summary>
        /// For example, 90 minutes gives 1.5 and 20 minutes gives 0.3333.
        /// </summary>
        public static double ConvertMinutesToHours(this int aValue)
        {
            return (double)(Convert.ToDecimal(aValue) / new decimal(60)).Round(RoundingFor.Quantity);
        }

        /// <summary>
        /// "Purchase" lines use quantity times sale price. Any other category is time-based, using
        /// billable minutes as hours times the charge rate. The category comparison is
        /// case-sensitive.
        /// </summary>
        public static double GetLineTotal(this Billing aBilling, bool aIsTaxInclusive)
        {
            double LineTotal = 0;

            if (aIsTaxInclusive)
            {
                if (aBilling.Category == "Purchase")
                {
                    LineTotal = (double)CalculateLine(aBilling.PurchaseQuantity, aBilling.PurchaseSalePriceInclusive, aBilling.Discount);
                }
                else
                {
                    LineTotal = (double)CalculateLine(aBilling.BillableTime.ConvertMinutesToHours(), aBilling.ChargeRateInclusive, aBilling.Discount);
                }
            }
            else
            {
                if (aBilling.Category == "Purchase")
                {
                    LineTotal = (double)CalculateLine(aBilling.PurchaseQuantity, aBilling.PurchaseSalePriceExclusive, aBilling.Discount);
                }
                else
                {
                    LineTotal = (double)CalculateLine(aBilling.BillableTime.ConvertMinutesToHours(), aBilling.ChargeRateExclusive, aBilling.Discount);
                }
            }

            return LineTotal;
        }

        /// <summary>
        /// Returns the stored line tax; nothing is recalculated here.
        /// </summary>
        public static double GetLineTotalTax(this Billing aBilling, bool aIsTaxInclusive)
        {
            double LineTotalTax = 0;

            if (aIsTaxInclusive)
            {
                if (aBilling.Category == "Purchase")
                {
                    LineTotalTax = aBilling.PurchaseSaleLineTaxInclusive;
                }
                else
                {
                    LineTotalTax = aBilling.ChargeRateLineTaxInclusive;
                }
            }
            else
            {
                if (aBilling.Category == "Purchase")
                {
                    LineTotalTax = aBilling.PurchaseSaleLineTaxExclusive;
                }
                else
                {
                    LineTotalTax = aBilling.ChargeRateLineTaxExclusive;
                }
            }

            return LineTotalTax;
        }

        /// <summary>
        /// Line cost at exclusive cost prices, with no discount applied.
        /// </summary>
        public static double GetLineCost(this Billing aBilling)
        {
            double LineCost = 0;

            if (aBilling.Category == "Purchase")
            {
                LineCost = (double)CalculateLine(aBilling.PurchaseQuantity, aBilling.PurchasePurchasePriceExclusive, 0);
            }
            else
            {
                LineCost = (double)CalculateLine(aBilling.BillableTime.ConvertMinutesToHours(), aBilling.CostRateExclusive, 0);
            }
            return LineCost;
        }

        /// <summary>
        /// aDiscount is a percentage; for example, 2 × 85.50 less 10% gives 153.90.
        /// </summary>
        public static decimal CalculateLine(double aQuantity, double aAmount, double aDiscount)
        {
            double discount = 1;

            if (aDiscount != 0)
            {
                // For example, 12.5 gives 0.875. A discount of 100 gives 0, so the line total is
                // zero.
                discount = 1 - (aDiscount / 100);
            }

            // Quantity and price are rounded to 4 places before multiplying. Only the product is
            // rounded to 2.
            return ((decimal)aQuantity.Round(RoundingFor.Quantity) * (decimal)aAmount.Round(RoundingFor.Price) * (decimal)discount).Round(RoundingFor.Total);
        }

        /// <summary>
        /// Tax to add to an exclusive amount, rounded to 2 places.
        /// </summary>
        public static double GetGstFor(this double aAmount, double aGSTRate)
        {
            return GetGstForUnrounded(aAmount, aGSTRate).Round(RoundingFor.Total);
        }

        /// <summary>
        /// Tax contained in an inclusive amount, rounded to 2 places.
        /// </summary>
        public static double GetIncGstFor(this double aAmount, double aGSTRate)
        {
            return GetIncGstForUnrounded(aAmount, aGSTRate).Round(RoundingFor.Total);
        }

        public static decimal GetGstFor(this decimal aAmount, double aGSTRate)
        {
            return GetGstForUnrounded(aAmount, aGSTRate).Round(RoundingFor.Total);
        }

        public static decimal GetIncGstFor(this decimal aAmount, double aGSTRate)
        {
            return GetIncGstForUnrounded(aAmount, aGSTRate).Round(RoundingFor.Total);
        }

        /// <summary>
        /// Convenience function to return an amount with tax added
        /// This method uses the GST rate to round without extended rounding of the amount
        /// </summary>
        /// <param name="aRoundingFor"> default total </param>
        public static double AddGstToAmount(this double aAmount, double aGSTRate, RoundingFor aRoundingFor = RoundingFor.Total)
        {
            var amount = (decimal)aAmount.Round(aRoundingFor);
            // With Total rounding, the tax is rounded to cents before it is added. Otherwise the
            // unrounded tax is added and the sum is rounded once. For example, 100 at 15% gives
            // 115.00.
            var taxAmount = (aRoundingFor == RoundingFor.Total) ? amount.GetGstFor(aGSTRate) : amount.GetGstForUnrounded(aGSTRate);
            return (double)(amount + taxAmount).Round(aRoundingFor);
        }

        /// <summary>
        /// Convenience function to return an amount with tax added
        /// This method uses the GST rate to round without extended rounding of the amount
        /// </summary>
        /// <param name="aRoundingFor"> default total </param>
        public static decimal AddGstToAmount(this decimal aAmount, double aGSTRate, RoundingFor aRoundingFor = RoundingFor.Total)
        {
            var amount = aAmount.Round(aRoundingFor);
            decimal taxAmount = (aRoundingFor == RoundingFor.Total) ? amount.GetGstFor(aGSTRate) : amount.GetGstForUnrounded(aGSTRate);
            return (amount + taxAmount).Round(aRoundingFor);
        }

        /// <summary>
        /// Convenience function to return an amount with tax removed for a given rounding method
        /// </summary>
        public static double RemoveGstFromAmount(this double aAmount, double aGSTRate, RoundingFor aRoundingFor = RoundingFor.Total)
        {
            // Subtracts the tax contained in the amount: 115.00 at 15% gives 100.00.
            return (double)((decimal)aAmount.Round(aRoundingFor) - ((decimal)aAmount).GetIncGstFor(aGSTRate)).Round(aRoundingFor);
        }

        public static double GetGstForUnrounded(this double aAmount, double aGSTRate)
        {
            return (double)GetGstForUnrounded((decimal)aAmount, aGSTRate);
        }

        public static double GetIncGstForUnrounded(this double aAmount, double aGSTRate)
        {
            return (double)GetIncGstForUnrounded((decimal)aAmount, aGSTRate);
        }

        public static decimal GetGstForUnrounded(this decimal aAmount, double aGSTRate)
        {
            // For example, 15% of 100.00 gives 15.
            return (decimal)aGSTRate / 100 * aAmount.Round(RoundingFor.Price);
        }

        public static decimal GetIncGstForUnrounded(this decimal aAmount, double aGSTRate)
        {
            // A zero or negative rate means no tax is contained.
            if (aGSTRate <= 0)
                return 0;
            // For example, 115.00 / ((100 + 15) / 15) gives 15.
            return aAmount.Round(RoundingFor.Price) / GetGstDivider(aGSTRate);
        }

        /// <summary>
        /// Ratio of an inclusive amount to the tax it contains. Returns 1 for non-positive rates.
        /// </summary>
        private static decimal GetGstDivider(double aGSTRate)
        {
            if (aGSTRate > 0)
                return (100 + (decimal)aGSTRate) / (decimal)aGSTRate;
            return 1;
        }

        /// <summary>
        /// Updates the data fields on the billing to keep all the sale prices in sync
        /// In most cases you can pass in the actual previously set fields
        /// as the calculations keep track of the data fields
        /// to keep them consistent
        /// Caclulates the PurchaseSalePriceInclusive and the PurchaseSalePriceExclusive
        /// And the amounts to which tax is added for Inclusive or Exclusive
        /// </summary>
        public static void UpdateSalePrice(this Billing aBilling, double aGSTRate, bool aIsTaxInclusive)
        {
            var previousAmount = aIsTaxInclusive ? aBilling.PurchaseSalePriceInclusive : aBilling.PurchaseSalePriceExclusive;
            UpdateSalePrice(aBilling, previousAmount, aGSTRate, aIsTaxInclusive);
        }

        public static void UpdateSalePrice(this Billing aBilling, double aAmount, double aGSTRate, bool aAmountIsTaxInclusive)
        {          
            // Line total from the entered amount, on whichever tax basis it was given.
            var lineTotal = (double)CalculateLine(aBilling.PurchaseQuantity, aAmount, aBilling.Discount);

            //Update the fields whether inclusive or exclusive
            //The tax amount will be calculated unrounded for the line 
            //and should be rounded for the line total ie 
            //(X1 * ((X2 * (X3/100)).Round(Price)).Round(Total).Round(Total)
            //Where X1 is the quantity, X2 is the sales amount X3 is the GST rate or 15
            //(for quantity round first 4 then .Round(Price)

            if (aBilling.TaxExempt)
            {
                //The client or supplier is tax exempt so 
                //set everything to zero and amounts to the entered amount
                aBilling.PurchaseSaleLineTaxInclusive = 0;
                aBilling.PurchaseSaleLineTaxExclusive = 0;
                // When exempt, both prices equal the entered amount and there is no line tax.
                aBilling.PurchaseSalePriceInclusive = aAmount.Round(RoundingFor.Price);
                aBilling.PurchaseSalePriceExclusive = aAmount.Round(RoundingFor.Price);
            }
            else if (aAmountIsTaxInclusive)
            {
                // From an inclusive price: 11.50 at 15% gives an exclusive 10.00. The exclusive
                // line tax is recalculated from that derived price, with the same quantity and
                // discount.
                aBilling.PurchaseSalePriceInclusive = aAmount.Round(RoundingFor.Price);
                aBilling.PurchaseSaleLineTaxInclusive = lineTotal.GetIncGstFor(aGSTRate);
                aBilling.PurchaseSalePriceExclusive = (aBilling.PurchaseSalePriceInclusive - aBilling.PurchaseSalePriceInclusive.GetIncGstForUnrounded(aGSTRate).Round(RoundingFor.Price)).Round(RoundingFor.Price);
                aBilling.PurchaseSaleLineTaxExclusive = (double)CalculateLine(aBilling.PurchaseQuantity, aBilling.PurchaseSalePriceExclusive, aBilling.Discount).GetGstForUnrounded(aGSTRate);
            }
            else //is tax exclusive
            {
                // From an exclusive price: 10.00 at 15% gives an inclusive 11.50.
                aBilling.PurchaseSalePriceExclusive = aAmount.Round(RoundingFor.Price);
                aBilling.PurchaseSaleLineTaxExclusive = lineTotal.GetGstForUnrounded(aGSTRate);
                aBilling.PurchaseSalePriceInclusive = (aAmount.Round(RoundingFor.Price) + aBilling.PurchaseSalePriceExclusive.GetGstForUnrounded(aGSTRate).Round(RoundingFor.Price)).Round(RoundingFor.Price);
                aBilling.PurchaseSaleLineTaxInclusive = (double)CalculateLine(aBilling.PurchaseQuantity, aBilling.PurchaseSalePriceInclusive, aBilling.Discount).GetIncGstFor(aGSTRate);
            }
        }

        /// <summary>
        /// Updates the data fields on the billing to keep all the charge rates in sync
        /// In most cases you can pass in the actual previously set fields
        /// as the calculations keep track of the data fields
        /// to keep them consistent
        /// Caclulates the ChargeRateInclusive and the ChargeRateExclusive
        /// </summary>
        public static void UpdateChargeRate(this Billing aBilling, double aGSTRate, bool aIsTaxInclusive)
        {
            var previousAmount = aIsTaxInclusive ? aBilling.ChargeRateInclusive : aBilling.ChargeRateExclusive;
            UpdateChargeRate(aBilling, previousAmount, aGSTRate, aIsTaxInclusive);
        }

        public static void UpdateChargeRate(this Billing aBilling, double aAmount, double aGSTRate, bool aIsTaxInclusive)
        {
            // Hours come from billable minutes, so 90 minutes at 80.00 gives a line of 120.00
            // before discount.
            var lineTotal = CalculateLine(aBilling.BillableTime.ConvertMinutesToHours(), aAmount, aBilling.Discount);

            //Update the fields whether inclusive or exclusive
            //The tax amount will be calculated unrounded for the line 
            //and should be rounded for the line total ie 
            //(X1 * ((X2 * (X3/100)).Round(RoundingFor.Price)).Round(RoundingFor.Total).Round(RoundingFor.Total)
            //Where X1 is the quantity, X2 is the sales amount X3 is the GST rate or 15
            //(for quantity round first 4 then .Round(RoundingFor.Price)

            if (aBilling.TaxExempt)
            {
                //The client or supplier is tax exempt so 
                //set everything to zero and amounts to the entered amount
                aBilling.ChargeRateLineTaxExclusive = 0;
                aBilling.ChargeRateLineTaxInclusive = 0;
                aBilling.ChargeRateInclusive = aAmount.Round(RoundingFor.Price);
                aBilling.ChargeRateExclusive = aAmount.Round(RoundingFor.Price);
            }
            else if (aIsTaxInclusive)
            {
                // Same steps as the sale price: 11.50 inclusive at 15% gives an exclusive 10.00.
                aBilling.ChargeRateInclusive = aAmount.Round(RoundingFor.Price);
                aBilling.ChargeRateLineTaxInclusive = (double)lineTotal.GetIncGstFor(aGSTRate);
                aBilling.ChargeRateExclusive = (aBilling.ChargeRateInclusive - aBilling.ChargeRateInclusive.GetIncGstForUnrounded(aGSTRate).Round(RoundingFor.Price)).Round(RoundingFor.Price);
                aBilling.ChargeRateLineTaxExclusive = (double)CalculateLine(aBilling.BillableTime.ConvertMinutesToHours(), aBilling.ChargeRateExclusive, aBilling.Discount).GetGstForUnrounded(aGSTRate);
            }
            else
            {
                aBilling.ChargeRateExclusive = aAmount.Round(RoundingFor.Price);
                aBilling.ChargeRateLineTaxExclusive = (double)lineTotal.GetGstForUnrounded(aGSTRate);
                aBilling.ChargeRateInclusive = (aAmount.Round(RoundingFor.Price) + aBilling.ChargeRateExclusive.GetGstForUnrounded(aGSTRate).Round(RoundingFor.Price)).Round(RoundingFor.Price);
                aBilling.ChargeRateLineTaxInclusive = (double)CalculateLine(aBilling.BillableTime.ConvertMinutesToHours(), aBilling.ChargeRateInclusive, aBilling.Discount).GetIncGstFor(aGSTRate);
            }
        }

        /// <summary>
        /// Convenience function for getting the sale price
        /// </summary>
        /// <param name="aIsTaxInclusive">Whether the stored input amounts are tax inclusive</param>
        /// <param name="aIncludeTax">Whether the returned price should include tax</param>
        public static double GetSalePriceOrChargeRate(this Billing aBilling, bool aIsTaxInclusive, bool aIncludeTax, double aGSTRate)
        {
            // Picks the stored price on the input basis, then converts it to the requested basis
            // if they differ.
            if (aBilling.Category.Equals("Purchase"))
            {
                if (aIsTaxInclusive)
                {
                    return NormalizePrice(aBilling.PurchaseSalePriceInclusive, aIsTaxInclusive, aBilling.TaxExempt, aIncludeTax, aGSTRate);
                }
                return NormalizePrice(aBilling.PurchaseSalePriceExclusive, aIsTaxInclusive, aBilling.TaxExempt, aIncludeTax, aGSTRate);
            }

            //This is a service
            if (aIsTaxInclusive)
            {
                return NormalizePrice(aBilling.ChargeRateInclusive, aIsTaxInclusive, aBilling.TaxExempt, aIncludeTax, aGSTRate);
            }
            return NormalizePrice(aBilling.ChargeRateExclusive, aIsTaxInclusive, aBilling.TaxExempt, aIncludeTax, aGSTRate);
        }


        /// <summary>
        /// Return the quantity for a purchase and the converted billable hours for the service
        /// </summary>
        public static double GetQuantityOrBillableHrs(this Billing aBilling)
        {
            if (aBilling.Category == "Purchase")
            {
                return aBilling.PurchaseQuantity;
            }
            return aBilling.BillableTime.ConvertMinutesToHours();
        }

        /// <summary>
        /// Convenience function that returns the line total with or without tax,
        /// optionally rounded, keeping the calculations inside of the math class for non UI calculations
        /// </summary>
        public static double GetLineTotal(this Billing aBilling, bool aIsTaxInclusive, bool aIncludeTax, double aGSTRate, bool aRoundTotal)
        {
            double total = 0;

            // For inclusive inputs without tax, the stored line tax is subtracted. For exclusive
            // inputs with tax, it is added.
            if (aIsTaxInclusive)//show or display as if input amounts are tax inclusive
            {
                if (aIncludeTax)//should tax be included
                {

                    total = aBilling.GetLineTotal(true);//for user setting of tax inclusive inputs
                }
                else
                {
                    total = aBilling.GetLineTotal(true) - aBilling.GetLineTotalTax(true); //tax exclusive user forced is converted by excluding tax
                }
            }
            else //tax inputs are tax exclusive
            {
                if (!aIncludeTax)//user setting to return the total value is tax exlcusive
                {
                    total = aBilling.GetLineTotal(false);
                }
                else
                {
                    total = aBilling.GetLineTotal(false) + aBilling.GetLineTotalTax(false); //return the total value tax inclusive
                }
            }

            if (aRoundTotal)
            {
                return total.Round(RoundingFor.Total);
            }
            return total;
        }

        /// <summary>
        /// Calculate total tax for a list of billing lines
        /// </summary>
        public static double CalculateTotalTax(this List<Billing> aBilling, bool aIsTaxInclusive)
        {
            decimal total = 0;
            foreach (var billing in aBilling)
            {
                // Skips exempt lines and lines not charged to the client.
                if (!billing.TaxExempt && billing.ChargeClient)
                {
                    if (billing.Category != "Purchase")
                    {
                        total += aIsTaxInclusive ? (decimal)billing.ChargeRateLineTaxInclusive : (decimal)billing.ChargeRateLineTaxExclusive;
                    }
                    else
                    {
                        total += aIsTaxInclusive ? (decimal)billing.PurchaseSaleLineTaxInclusive : (decimal)billing.PurchaseSaleLineTaxExclusive;
                    }
                }
            }

            return (double)total;
        }

        /// <summary>
        /// Calculate total for a list of billing lines
        /// </summary>
        public static double CalculateTotal(this List<Billing> aBilling, bool aIsTaxInclusive)
        {
            decimal total = 0;
            foreach (var billing in aBilling)
            {
                // Only lines charged to the client count. Tax-exempt lines still add their amount.
                if (billing.ChargeClient)
                {
                    if (billing.Category != "Purchase")
                    {
                        // Each line is rounded to cents before it is summed.
                        total += CalculateLine(billing.BillableTime.ConvertMinutesToHours(), aIsTaxInclusive ? billing.ChargeRateInclusive : billing.ChargeRateExclusive, billing.Discount);
                    }
                    else
                    {
                        total += CalculateLine(billing.PurchaseQuantity, aIsTaxInclusive ? billing.PurchaseSalePriceInclusive : billing.PurchaseSalePriceExclusive, billing.Discount);
                    }
                }
            }
            return (double)total;
        }

        /// <summary>
        /// Normalize or calculate input to output price based on inclusive or exclusive, 
        /// and taxExempt
        /// </summary>
        public static double NormalizePrice(this double aInputAmount, bool aInputTaxInclusive, bool aInputTaxExempt, bool aOutputTaxInclusive, double aGstRate)
        {
            // Exempt input, or the same basis in and out, returns the amount unchanged and
            // unrounded.
            if (!aInputTaxExempt && aInputTaxInclusive != aOutputTaxInclusive)
            {
                if (aInputTaxInclusive) //i.e we are going to output tax exlusive
                {
                    // For example, 11.50 inclusive at 15% gives 10.00.
                    return (aInputAmount - aInputAmount.GetIncGstForUnrounded(aGstRate)).Round(RoundingFor.Price);
                }
                else //input tax exclusive output amount inclusive
                {
                    // For example, 10.00 exclusive at 15% gives 11.50.
                    return (aInputAmount + aInputAmount.GetGstForUnrounded(aGstRate)).Round(RoundingFor.Price);
                }
            }
            return aInputAmount;
        }

        /// <summary>
        /// Calculate the discount amount on a line
        /// </summary>
        public static double CalculateLineDiscount(this Billing aBilling, bool aIsTaxInclusive, double aGSTRate, bool aIncludeTax)
        {
            // Difference between the undiscounted and discounted line totals, each rounded to
            // cents; for example, 2 × 50.00 at 10% gives 10.00.
            var lineTotalWithoutDiscount = CalculateLine(aBilling.GetQuantityOrBillableHrs(), aBilling.GetSalePriceOrChargeRate(aIsTaxInclusive, aIncludeTax, aGSTRate), 0);
            var discountedLineTotal = CalculateLine(aBilling.GetQuantityOrBillableHrs(), aBilling.GetSalePriceOrChargeRate(aIsTaxInclusive, aIncludeTax, aGSTRate), aBilling.Discount);
            return (double)(lineTotalWithoutDiscount - discountedLineTotal);
        }
    }
}
