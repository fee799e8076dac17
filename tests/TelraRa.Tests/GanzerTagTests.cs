/*
 * Checks that two queries taking a bis date also include rows stamped later on that same day, with
 * bis passed as midnight. One is the postings query with a posting at 10:30 on 31.12.; the other
 * is the account list with an Eigenkapital date at 15:00 on 30.06.
 */
using System;
using System.Data;
using SBUL_BusinessLogic;
using Xunit;

namespace TelraRa.Tests
{
    /// <summary>
    /// Periods end with the end of the day bis, also where the rows carry a time of day.
    /// </summary>
    public class GanzerTagTests
    {
        [Fact]
        public void EinAuszahlungen_AmLetztenTagMitUhrzeit_SindImZinszeitraum()
        {
            long kid = TestDb.Konto(500m);
            TestDb.Exec("INSERT INTO T_NACHTRAEGE (KONTO_ID, BUCHUNGS_TAG, NACHTRAGS_TEXTZ, NACHTRAGS_BETRAG, KontoSaldo) VALUES (@p0, '2023-12-31 10:30:00', 'YE', 200, 500)", kid);

            // bis is 2023-12-31 00:00, yet the 10:30 posting that day must be returned.
            DataTable dt = CBuLoStatistik.GetNTEinAusInZeitraum(kid, new DateTime(2023, 1, 1), new DateTime(2023, 12, 31));

            Assert.Equal(1, dt.Rows.Count);
        }

        [Fact]
        public void EKWandlung_AmLetztenTagMitUhrzeit_IstInDerListe()
        {
            long kid = TestDb.Konto(70m);
            TestDb.Exec("UPDATE T_KONTEN SET Eigenkapital=1, Eigenkapital_Datum='2024-06-30 15:00:00' WHERE KONTO_ID=@p0", kid);

            // The period ends 2024-06-30 00:00 and must still take in the 15:00 Eigenkapital date.
            DataTable dt = CBuloKonto.GetKontenZuGPVuEKDatum(TestDb.Gpv(kid), new DateTime(2024, 6, 1), new DateTime(2024, 6, 30));

            Assert.Equal(kid, Convert.ToInt64(dt.Rows[0]["KONTO_ID"]));
        }
    }
}
