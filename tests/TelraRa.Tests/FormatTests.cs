using System;
using Xunit;
using ZenmeVio;

namespace TelraRa.Tests
{
    /// <summary>The rounding, day count and money format the interest and report jobs rest on.</summary>
    public class FormatTests
    {
        [Theory]
        [InlineData("1.125", "1.13")]
        [InlineData("-1.125", "-1.13")]
        public void K_Runde_rounds_half_cents_away_from_zero(string betrag, string erwartet)
        {
            Assert.Equal(decimal.Parse(erwartet, System.Globalization.CultureInfo.InvariantCulture),
                CU_DCF.K_Runde(decimal.Parse(betrag, System.Globalization.CultureInfo.InvariantCulture)));
        }

        [Fact]
        public void K_Runde_takes_the_number_of_digits()
        {
            Assert.Equal(12.3457m, CU_DCF.K_Runde(12.34565m, 4));
            Assert.Equal(13m, CU_DCF.K_Runde(12.5m, 0));
        }

        [Fact]
        public void DayCount_30E360_whole_year_and_months()
        {
            // 01.01.–31.12. with the end day counted: a whole year
            Assert.Equal(1m, CU_DCF.get30E_360(new DateTime(2021, 1, 1), new DateTime(2021, 12, 31), true, false));
            // a leap year counts the same
            Assert.Equal(1m, CU_DCF.get30E_360(new DateTime(2020, 1, 1), new DateTime(2020, 12, 31), true, false));
            // February to its last day counts as a whole month (30 days), in both kinds of year
            Assert.Equal(30m / 360m, CU_DCF.get30E_360(new DateTime(2021, 2, 1), new DateTime(2021, 2, 28), true, false));
            Assert.Equal(30m / 360m, CU_DCF.get30E_360(new DateTime(2020, 2, 1), new DateTime(2020, 2, 29), true, false));
        }

        [Fact]
        public void DayCount_30E360_the_31st_counts_as_30th()
        {
            // start on the 31st = start on the 30th: 31.01. → 01.03. (end 28.02. counted) = 31 days
            Assert.Equal(31m / 360m, CU_DCF.get30E_360(new DateTime(2021, 1, 31), new DateTime(2021, 2, 28), true, false));
            // end on the 31st, end day not counted: 15.03. → 31.03. = 15 days, as to the 30th
            Assert.Equal(15m / 360m, CU_DCF.get30E_360(new DateTime(2021, 3, 15), new DateTime(2021, 3, 31), false, false));
            Assert.Equal(15m / 360m, CU_DCF.get30E_360(new DateTime(2021, 3, 15), new DateTime(2021, 3, 30), false, false));
            // February's end is not moved: 28.02. → 31.03. = 32 days
            Assert.Equal(32m / 360m, CU_DCF.get30E_360(new DateTime(2021, 2, 28), new DateTime(2021, 3, 31), false, false));
        }

        [Fact]
        public void DayCount_inner_period_runs_to_the_next_periods_start()
        {
            // an inner period ends one second before the next one starts; with dodcf it reaches that start
            DateTime start = new DateTime(2021, 1, 1);
            DateTime ende = new DateTime(2021, 7, 1).AddSeconds(-1);
            decimal erste = CU_DCF.get30E_360(start, ende, false, true);
            decimal zweite = CU_DCF.get30E_360(new DateTime(2021, 7, 1), new DateTime(2021, 12, 31), true, false);
            Assert.Equal(0.5m, erste);
            Assert.Equal(1m, erste + zweite);
        }

        [Theory]
        [InlineData("1234567.5", "1.234.567,50")]
        [InlineData("0.005", "0,01")]
        public void ToCurrency_is_german_with_two_decimals(string betrag, string erwartet)
        {
            Assert.Equal(erwartet, CU_GV.ToCurrency(decimal.Parse(betrag, System.Globalization.CultureInfo.InvariantCulture)));
        }
    }
}
