/*
 * Checks the + operator of C_Factors. Adding one account's factors twice to a running total
 * doubles every amount and tax field. The count and both balances stay those of the left operand.
 * The result takes the account's period, which here encloses the total's, and the account's
 * LastYear. The right operand keeps its values.
 */
using System;
using SBUL_BusinessLogic;
using Xunit;

namespace TelraRa.Tests
{
    public class FactorsTests
    {
        [Fact]
        public void Factors_Plus_AddsAmounts_KeepsCountAndBalancesOfTheTotal()
        {
            var total = new C_Factors(new DateTime(2024, 1, 1), new DateTime(2024, 12, 31)) { Anzahl = 3, Kontosaldo_alt = 1000m, Kontosaldo_neu = 1010m };
            var konto = new C_Factors(new DateTime(2023, 12, 1), new DateTime(2025, 1, 31))
            {
                Anzahl = 1, Kontosaldo_alt = 500m, Kontosaldo_neu = 505m,
                Zinsaufwand = 12.34m, zvZinsaufwand = 10m, Zinsgutschrift = 2.34m, IAFSB = 2.34m,
                AGST = -2.5m, SOLI = -0.13m, KIST = -0.2m, KIST_1 = -0.12m, KIST_2 = -0.08m,
                AGST_G = 1m, SOLI_G = 0.05m, KIST_G = 0.08m, DCF = 1m, LastYear = 2023
            };

            // Applied twice, so each expected field is twice the account's: 12.34 → 24.68, -0.13 →
            // -0.26, 1 → 2.
            total += konto;
            total += konto;

            Assert.Equal(new[] { 24.68m, 20m, 4.68m, 4.68m, -5m, -0.26m, -0.4m, -0.24m, -0.16m, 2m, 0.1m, 0.16m, 2m },
                new[] { total.Zinsaufwand, total.zvZinsaufwand, total.Zinsgutschrift, total.IAFSB, total.AGST, total.SOLI, total.KIST,
                    total.KIST_1, total.KIST_2, total.AGST_G, total.SOLI_G, total.KIST_G, total.DCF });
            Assert.Equal(2023, total.LastYear);
            // the callers count accounts and add the balances themselves (CCtrlKonto.JahresZinslauf)
            Assert.Equal(3, total.Anzahl);
            Assert.Equal(new[] { 1000m, 1010m }, new[] { total.Kontosaldo_alt, total.Kontosaldo_neu });
            // The expected period is the account's 2023-12-01 to 2025-01-31, not the total's 2024
            // year.
            Assert.Equal(new DateTime(2023, 12, 1), total.Start);
            Assert.Equal(new DateTime(2025, 1, 31), total.Ende);
            // the summand is not changed
            Assert.Equal(12.34m, konto.Zinsaufwand);
        }
    }
}
