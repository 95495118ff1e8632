using System.Globalization;
using Central.Mobile.Main.Model;
using Central.Mobile.Main.Utilities;
using Xunit;
using static Central.Mobile.Main.Utilities.CentralMath;

namespace Central.Mobile.Main.Tests
{
    /// <summary>
    /// The expected values below are computed by hand so that rounding, tax and discount rules each
    /// show up as a different number if they change.
    /// </summary>
    public class CentralMathTests
    {
        // Each value sits exactly on a midpoint: away-from-zero rounding goes up where
        // banker's rounding would go down, and the digit count differs per RoundingFor.
        [Theory]
        [InlineData(2.345, RoundingFor.Total, 2.35)]
        [InlineData(1.23445, RoundingFor.Price, 1.2345)]
        [InlineData(2.00005, RoundingFor.Quantity, 2.0001)]
        public void Round_UsesDecimalsForPurposeAndRoundsMidpointAwayFromZero(double value, RoundingFor purpose, double expected)
        {
            Assert.Equal(expected, CentralMath.Round(value, purpose));
        }

        [Theory]
        [InlineData(0, 15, 15)]   // under one increment, even nothing: a whole increment is charged
        [InlineData(31, 15, 45)]  // anything over rounds up to the next increment
        public void RoundUpMinutes_RoundsUpToTheIncrement(double minutes, int increment, int expected)
        {
            Assert.Equal(expected, CentralMath.RoundUpMinutes(minutes, increment));
        }

        // 15% of 10.01 is 1.5015: a total comes out in cents, a price keeps 4 decimals.
        [Theory]
        [InlineData(RoundingFor.Total, 11.51)]
        [InlineData(RoundingFor.Price, 11.5115)]
        public void AddGstToAmount_AddsTaxRoundedForPurpose(RoundingFor purpose, double expected)
        {
            Assert.Equal(expected, CentralMath.AddGstToAmount(10.01, 15, purpose));
        }

        [Fact]
        public void RemoveGstFromAmount_SubtractsTaxContainedInInclusiveAmount()
        {
            // tax in 11.51 at 15% = 11.51 / (115 / 15) = 1.5013... -> 1.50
            Assert.Equal(10.01, CentralMath.RemoveGstFromAmount(11.51, 15));
        }

        // At a rate of nothing an inclusive amount holds no tax: removing it leaves the whole amount.
        [Fact]
        public void ZeroGstRate_LeavesTheWholeInclusiveAmountAsPrice()
        {
            // A zero rate is checked at each level: the tax figure, the subtraction and the price
            // normalisation must all treat the whole amount as price.
            Assert.Equal(0, CentralMath.GetIncGstFor(11.50, 0));
            Assert.Equal(11.50, CentralMath.RemoveGstFromAmount(11.50, 0));
            Assert.Equal(11.50, CentralMath.NormalizePrice(11.50, true, false, false, 0));
        }

        // A device whose culture writes a decimal comma (and its currency symbol after the number).
        [Fact]
        public void ToString_PriceAndQuantity_UseTheCulturesDecimalSeparator()
        {
            // CurrentCulture belongs to the thread running the test, so it is saved and restored
            // in finally. Otherwise a failed assertion would leave de-DE in place for the next
            // test.
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // The expected text is built with "C2" under the same culture, so the test does
                // not depend on where this runtime's culture data puts the symbol or its spacing.
                Assert.Equal(12.5.ToString("C2"), 12.5.ToString(RoundingFor.Price));
                // With the flag set, the symbol is dropped but the comma and two decimals stay.
                Assert.Equal("12,50", 12.5.ToString(RoundingFor.Price, true));
                // A whole quantity prints with no decimals.
                Assert.Equal("2", 2.0.ToString(RoundingFor.Quantity));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// 3 x 10.00 = 30.00 and 3 x 11.50 = 34.50; less 10% these give 27.00 and 31.05.
        /// </summary>
        [Theory]
        [InlineData(false, 27.00)]  // 3 x 10.00 less 10%
        [InlineData(true, 31.05)]   // 3 x 11.50 less 10%
        public void GetLineTotal_Purchase_UsesQuantityTimesSalePriceLessDiscount(bool taxInclusive, double expected)
        {
            Assert.Equal(expected, DiscountedPurchase().GetLineTotal(taxInclusive));
        }

        // 20 minutes is 0.3333 hours (quantity rounded to 4 decimals before multiplying):
        // 0.3333 x 300 = 99.99 and 0.3333 x 345 = 114.9885 -> 114.99 (unrounded hours would give 100.00 / 115.00).
        [Theory]
        [InlineData(false, 99.99)]
        [InlineData(true, 114.99)]
        public void GetLineTotal_Time_UsesBillableHoursRoundedToFourDecimalsTimesChargeRate(bool taxInclusive, double expected)
        {
            // The purchase fields are set so that a time line reading them would give 7 x 1
            // instead.
            var billing = new Billing
            {
                Category = "Time",
                BillableTime = 20,
                ChargeRateExclusive = 300,
                ChargeRateInclusive = 345,
                PurchaseQuantity = 7,
                PurchaseSalePriceExclusive = 1,
                PurchaseSalePriceInclusive = 1.15
            };

            Assert.Equal(expected, billing.GetLineTotal(taxInclusive));
        }

        /// <summary>
        /// 4.05 is 15% of 27.00, and 27.00 + 4.05 = 31.05. Both line tax fields hold 4.05, so the
        /// same amount moves whichever one is read.
        /// </summary>
        [Theory]
        [InlineData(true, true, 31.05)]    // inclusive inputs shown with tax: line total as is
        [InlineData(true, false, 27.00)]   // inclusive inputs shown without tax: 31.05 - 4.05
        [InlineData(false, false, 27.00)]  // exclusive inputs shown without tax: line total as is
        [InlineData(false, true, 31.05)]   // exclusive inputs shown with tax: 27.00 + 4.05
        public void GetLineTotal_AddsOrRemovesLineTaxToMatchRequestedDisplay(bool inputsTaxInclusive, bool includeTax, double expected)
        {
            Assert.Equal(expected, DiscountedPurchase().GetLineTotal(inputsTaxInclusive, includeTax, 15, true));
        }

        private static Billing DiscountedPurchase()
        {
            // The inclusive price is exactly 15% over the exclusive one, and the time fields are
            // large so that any leak into a purchase total is obvious.
            return new Billing
            {
                Category = "Purchase",
                PurchaseQuantity = 3,
                PurchaseSalePriceExclusive = 10.00,
                PurchaseSalePriceInclusive = 11.50,
                PurchaseSaleLineTaxExclusive = 4.05,
                PurchaseSaleLineTaxInclusive = 4.05,
                Discount = 10,
                // time fields that must be ignored for a purchase
                BillableTime = 60,
                ChargeRateExclusive = 999,
                ChargeRateInclusive = 999,
                ChargeRateLineTaxExclusive = 99,
                ChargeRateLineTaxInclusive = 99
            };
        }
    }
}
