using System;
using System.Collections.Generic;
using System.Data;
using SBUL_BusinessLogic;
using Xunit;
using ZenmeVio;

namespace TelraRa.Tests
{
    /// <summary>
    /// Master data the interest jobs rest on: the rate valid in a period and its changes. (The factor
    /// spans at a rate change and the "no GPV factors" check are tested through the jobs in ZinsJobTests.)
    /// </summary>
    public class StDTests
    {
        /// <summary>A GPV with 2 % until 30.06.2024 and 3 % from 01.07.2024.</summary>
        private static long GpvMitZinswechsel()
        {
            string techname = TestDb.Unique("T");
            long gpv = TestDb.Exec("INSERT INTO T_GPV_STD (TechName, Name) VALUES (@p0, @p1)", techname, "Test " + techname);
            CBuLoStD.WriteZinssatz(CU_Savemode.New, 0, gpv, 2.0m, new DateTime(2020, 1, 1), new DateTime(2024, 6, 30));
            CBuLoStD.WriteZinssatz(CU_Savemode.New, 0, gpv, 3.0m, new DateTime(2024, 7, 1), new DateTime(9999, 12, 31));
            return gpv;
        }

        [Fact]
        public void Rate_lookup_takes_the_rate_valid_over_the_whole_period()
        {
            long gpv = GpvMitZinswechsel();

            Assert.Equal(2.0m, CBuLoStD.GetZinssatzZuGpvUndZeitraum(gpv, new DateTime(2024, 1, 1), new DateTime(2024, 6, 30)));
            // the inner spans of a run end one second before the next day
            Assert.Equal(2.0m, CBuLoStD.GetZinssatzZuGpvUndZeitraum(gpv, new DateTime(2024, 1, 1), new DateTime(2024, 6, 30, 23, 59, 59)));
            Assert.Equal(3.0m, CBuLoStD.GetZinssatzZuGpvUndZeitraum(gpv, new DateTime(2024, 7, 1), new DateTime(2024, 12, 31)));
            // no single rate covers a period across the change
            Exception ex = Assert.ThrowsAny<Exception>(() => CBuLoStD.GetZinssatzZuGpvUndZeitraum(gpv, new DateTime(2024, 1, 1), new DateTime(2024, 12, 31)));
            Assert.Contains("keine Zinsfaktoren", ex.Message);
        }

        [Fact]
        public void Changed_rate_applies_and_keeps_its_former_revision()
        {
            long gpv = GpvMitZinswechsel();
            DataRow neu = CBuLoStD.GetZinssaetzeZuGPV(gpv).Rows[0];
            Assert.Equal(3.0m, Convert.ToDecimal(neu["Zinssatz"]));

            CBuLoStD.WriteZinssatz(CU_Savemode.Modify, Convert.ToInt64(neu["GPV_ZINS_ID"]), gpv, 2.5m, new DateTime(2024, 7, 1), new DateTime(9999, 12, 31));

            Assert.Equal(2.5m, CBuLoStD.GetZinssatzZuGpvUndZeitraum(gpv, new DateTime(2024, 7, 1), new DateTime(2024, 12, 31)));
            Assert.Equal(2, CBuLoStD.GetZinssaetzeZuGPV(gpv).Rows.Count);
            // the change report lists both rates, the changed one with revisions 0 and 1
            DataTable aenderungen = CBuLoStD.GetZinssatzInZeitraum(gpv, DateTime.Today, DateTime.Today);
            Assert.Equal(3, aenderungen.Rows.Count);
            Assert.Contains(aenderungen.Select("RevisionsNr=1"), r => Convert.ToDecimal(r["Zinssatz"]) == 2.5m);
            Assert.Contains(aenderungen.Select("RevisionsNr=0"), r => Convert.ToDecimal(r["Zinssatz"]) == 3.0m);
        }
    }
}
