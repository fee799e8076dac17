using System;
using System.Data;
using Xunit;
using SBUL_BusinessLogic;

namespace TelraRa.Tests
{
    public class KontoJobTests
    {
        [Fact]
        public void EinAuszahlung_BooksDepositAndWithdrawal()
        {
            long kid = TestDb.Konto(500m);
            CCtrlKonto ctrl = CCtrlKonto.getInstance;
            ctrl.OpenPDF = false;

            CKonto konto = ctrl.MU_LoadKonto(kid);
            Assert.True(ctrl.EinAuszahlung(konto, 200m, false));
            konto = ctrl.MU_LoadKonto(kid);
            Assert.True(ctrl.EinAuszahlung(konto, -50m, true));

            Assert.Equal(650m, Convert.ToDecimal(TestDb.Scalar("SELECT SALDO FROM T_KONTEN WHERE KONTO_ID=" + kid)));
            DataTable reports = TestDb.Read("SELECT Typ, Saldo_neu FROM T_REPORTS WHERE KONTO_ID=" + kid + " ORDER BY REPORT_ID");
            Assert.Equal(2, reports.Rows.Count);
            Assert.Equal("C", reports.Rows[0]["Typ"].ToString().Trim());
            Assert.Equal("D", reports.Rows[1]["Typ"].ToString().Trim());
            Assert.Equal(-50m, Convert.ToDecimal(reports.Rows[1]["Saldo_neu"]));
        }
    }
}
