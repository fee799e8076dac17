using System;
using System.Collections.Generic;
using System.Data;

namespace SBUL_BusinessLogic
{
    /// <summary>
    /// The selections the statistics and closing reports read: T_REPORTS rows per report type
    /// (Z Zinslauf, E EK-Wandlung, I Import/Erfassung, A Auflösung, S stornierte Auflösung,
    /// V Vereinnahmung, C Einzahlung, D Auszahlung, L Löschung, 0 Abgang nach GPV, 9 Zugang aus GPV),
    /// the supplements (T_NACHTRAEGE) of a period and the MKK deposit tables.
    /// Periods are whole days: von 00:00 up to the end of the day bis. gpv_id &lt;= 0 means all GPVs.
    /// </summary>
    public static class CBuLoStatistik
    {
        private const string NichtStorniert = " AND (R.Storniert IS NULL OR R.Storniert=0)";

        #region T_REPORTS per year

        public static DataTable GetRepZinslaeufe(int jahr, long gpv_id) { return GetRepInJahr("Z", jahr, gpv_id); }
        public static DataTable GetRepEKWandlungen(int jahr, long gpv_id) { return GetRepInJahr("E", jahr, gpv_id); }
        public static DataTable GetRepImporte(int jahr, long gpv_id) { return GetRepInJahr("I", jahr, gpv_id); }
        public static DataTable GetRepAufloesungen(int jahr, long gpv_id) { return GetRepInJahr("A", jahr, gpv_id); }
        public static DataTable GetRepVereinnahmungen(int jahr, long gpv_id) { return GetRepInJahr("V", jahr, gpv_id); }
        public static DataTable GetRepEinzahlungen(int jahr, long gpv_id) { return GetRepInJahr("C", jahr, gpv_id); }
        public static DataTable GetRepAuszahlungen(int jahr, long gpv_id) { return GetRepInJahr("D", jahr, gpv_id); }
        public static DataTable GetRepLoeschungen(int jahr, long gpv_id) { return GetRepInJahr("L", jahr, gpv_id); }
        public static DataTable GetRepPVAbgang(int jahr, long gpv_id) { return GetRepInJahr("0", jahr, gpv_id); }
        public static DataTable GetRepPVZugang(int jahr, long gpv_id) { return GetRepInJahr("9", jahr, gpv_id); }

        /// <summary>
        /// MKK closings of the year in which a part was kept back for the landlord (RZA_WU).
        /// </summary>
        public static DataTable GetRepAufloesungenWU(int jahr, long gpv_id)
        {
            return GetRep("A", new DateTime(jahr, 1, 1), new DateTime(jahr, 12, 31), gpv_id, -1, null, " AND R.RZA_WU<>0");
        }

        /// <summary>
        /// Report rows of one type in the year; eigenkapital 0 = verzinslich, 1 = Eigenkapital,
        /// other = both; userlogin empty = every user.
        /// </summary>
        public static DataTable GetRepReportsInJahr(string typ, long gpv_id, int jahr, int eigenkapital, string userlogin)
        {
            return GetRep(typ, new DateTime(jahr, 1, 1), new DateTime(jahr, 12, 31), gpv_id, eigenkapital, userlogin, null);
        }

        private static DataTable GetRepInJahr(string typ, int jahr, long gpv_id)
        {
            return GetRep(typ, new DateTime(jahr, 1, 1), new DateTime(jahr, 12, 31), gpv_id, -1, null, null);
        }

        #endregion

        #region T_REPORTS per period

        /// <summary>
        /// Report rows of one type from 1 January of datum's year to the end of the day datum.
        /// </summary>
        public static DataTable GetRepTypInJahrBisTag(DateTime datum, long gpv_id, string typ)
        {
            return GetRep(typ, new DateTime(datum.Year, 1, 1), datum, gpv_id, -1, null, null);
        }

        public static DataTable GetRepAufloesungenInMonat(int jahr, int monat, long gpv_id)
        {
            DateTime von = new DateTime(jahr, monat, 1);
            return GetRep("A", von, von.AddMonths(1).AddDays(-1), gpv_id, -1, null, null);
        }

        public static DataTable GetRepReportsInZeitraum(string typ, long gpv_id, DateTime von, DateTime bis, string userlogin)
        {
            return GetRep(typ, von, bis, gpv_id, -1, userlogin, null);
        }

        /// <summary>
        /// Import rows (Typ I) of the period: with manuell those of the manual capture (TypS M),
        /// otherwise those of the file imports.
        /// </summary>
        public static DataTable GetRepImportReportsInZeitraum(long gpv_id, DateTime von, DateTime bis, string userlogin, bool manuell)
        {
            return GetRep("I", von, bis, gpv_id, -1, userlogin, manuell ? " AND R.TypS='M'" : " AND (R.TypS IS NULL OR R.TypS<>'M')");
        }

        /// <summary>
        /// The distinct TRANS_IDs of report rows, in the order of the rows.
        /// </summary>
        public static List<string> GetTransIDs(DataTable dt)
        {
            List<string> ids = new List<string>();
            if (dt == null)
                return ids;
            foreach (DataRow dr in dt.Rows)
            {
                if (dr["TRANS_ID"] == DBNull.Value)
                    continue;
                string id = dr["TRANS_ID"].ToString();
                if (!ids.Contains(id))
                    ids.Add(id);
            }
            return ids;
        }

        /// <summary>
        /// T_REPORTS rows of typ with Datum from von (whole day) to bis (whole day). Cancelled rows
        /// (Storniert) count only in the storno type S itself.
        /// </summary>
        private static DataTable GetRep(string typ, DateTime von, DateTime bis, long gpv_id, int eigenkapital, string userlogin, string zusatz)
        {
            string sql = "SELECT R.* FROM T_REPORTS AS R WHERE R.Typ=@typ AND R.Datum>=@von AND R.Datum<@bis"
                + (typ != "S" ? NichtStorniert : "")
                + (gpv_id > 0 ? " AND R.GPV_ID=@gpv" : "")
                + (eigenkapital == 0 || eigenkapital == 1 ? " AND R.Eigenkapital=@ek" : "")
                + (!string.IsNullOrEmpty(userlogin) ? " AND R.ChangedBy=@user" : "");
            return DBC_Sql.Read(sql + zusatz + " ORDER BY R.Datum, R.REPORT_ID",
                "typ", typ, "von", von.Date, "bis", bis.Date.AddDays(1), "gpv", gpv_id, "ek", eigenkapital == 1, "user", userlogin ?? "");
        }

        #endregion

        #region T_REPORTS per account

        /// <summary>
        /// The closing row (Typ A) of the account, newest first; null when there is none.
        /// </summary>
        public static DataTable GetRepAufloesung(long konto_id)
        {
            return NullWennLeer(GetRepKonto("T_REPORTS", "A", konto_id, NichtStorniert + " ORDER BY R.REPORT_ID DESC"));
        }

        /// <summary>
        /// The capture row (Typ I) of the account, newest first; null when there is none.
        /// </summary>
        public static DataTable GetRepErfassung(long konto_id)
        {
            return NullWennLeer(GetRepKonto("T_REPORTS", "I", konto_id, NichtStorniert + " ORDER BY R.REPORT_ID DESC"));
        }

        /// <summary>
        /// The cancelled closings (Typ S) of the account, oldest first.
        /// </summary>
        public static DataTable GetRepStorno(long konto_id)
        {
            return GetRepKonto("T_REPORTS", "S", konto_id, " ORDER BY R.ValidSince, R.REPORT_ID");
        }

        /// <summary>
        /// The closing rows (Typ A) of the account as kept in the history before they were
        /// changed, oldest first.
        /// </summary>
        public static DataTable GetRepAufloesungenHist(long konto_id)
        {
            return GetRepKonto("T_REPORTSHISTORY", "A", konto_id, " ORDER BY R.DATUM_HISTORY, R.REPORT_ID");
        }

        private static DataTable GetRepKonto(string tabelle, string typ, long konto_id, string rest)
        {
            return DBC_Sql.Read("SELECT R.* FROM " + tabelle + " AS R WHERE R.Typ=@typ AND R.KONTO_ID=@kid" + rest, "typ", typ, "kid", konto_id);
        }

        private static DataTable NullWennLeer(DataTable dt)
        {
            return (dt != null && dt.Rows.Count > 0) ? dt : null;
        }

        #endregion

        #region T_NACHTRAEGE

        /// <summary>
        /// The deposits and withdrawals of the account after start up to the end of the day ende (MKK
        /// keys YE/YA, the supplement kinds EINZ/AUSZ of T_NTART), oldest first, each with the balance
        /// after it (KontoSaldo).
        /// </summary>
        public static DataTable GetNTEinAusInZeitraum(long konto_id, DateTime start, DateTime ende)
        {
            return DBC_Sql.Read("SELECT N.* FROM T_NACHTRAEGE AS N WHERE N.KONTO_ID=@kid AND (N.NACHTRAGS_TEXTZ IN ('YE','YA')"
                + " OR N.NACHTRAGS_TEXTZ IN (SELECT A.NACHTRAGS_TEXTZ FROM T_NTART AS A WHERE A.TechName IN ('EINZ','AUSZ')))"
                + " AND N.BUCHUNGS_TAG>@start AND N.BUCHUNGS_TAG<@bis ORDER BY N.BUCHUNGS_TAG, N.NACHTRAGS_ID",
                "kid", konto_id, "start", start, "bis", ende.Date.AddDays(1));
        }

        /// <summary>
        /// Number and sum of the supplements with text key textz booked in the year jahr (the
        /// movements before the year-end run). The balance entry X1 moves no money; its amount
        /// is the balance it records.
        /// </summary>
        public static void GetSummeNachtraegeVorJEL(string textz, int jahr, long gpv_id, ref int anzahl, ref decimal summe)
        {
            DataRow dr = DBC_Sql.LookUp("SELECT COUNT(*) AS Anzahl, SUM(CASE WHEN N.NACHTRAGS_TEXTZ='X1' THEN N.KontoSaldo ELSE N.NACHTRAGS_BETRAG END) AS Summe"
                + " FROM T_NACHTRAEGE AS N INNER JOIN T_KONTEN AS K ON K.KONTO_ID=N.KONTO_ID"
                + " WHERE N.NACHTRAGS_TEXTZ=@textz AND N.BUCHUNGS_TAG>=@von AND N.BUCHUNGS_TAG<@bis" + (gpv_id > 0 ? " AND K.GPV_ID=@gpv" : ""),
                "textz", textz, "von", new DateTime(jahr, 1, 1), "bis", new DateTime(jahr + 1, 1, 1), "gpv", gpv_id);
            anzahl = 0;
            summe = 0.0m;
            if (dr != null)
            {
                anzahl = Convert.ToInt32(dr["Anzahl"]);
                if (dr["Summe"] != DBNull.Value)
                    summe = Convert.ToDecimal(dr["Summe"]);
            }
        }

        #endregion

        #region T_KONTEN, MKK

        /// <summary>
        /// One row: number (column 0) and balance (column 1) of the open collecting accounts.
        /// </summary>
        public static DataTable GetAktSummeAuffangkonten(long gpv_id)
        {
            return DBC_Sql.Read("SELECT COUNT(*) AS Anzahl, SUM(K.SALDO) AS Saldo FROM T_KONTEN AS K"
                + " WHERE K.IsAuffang=1 AND (K.StatusClosed IS NULL OR K.StatusClosed=0)" + (gpv_id > 0 ? " AND K.GPV_ID=@gpv" : ""), "gpv", gpv_id);
        }

        /// <summary>
        /// The property manager (T_MKK_WU row) of the account type gpv_id.
        /// </summary>
        public static DataTable GetWUzuGPVID(long gpv_id)
        {
            return DBC_Sql.Read("SELECT W.* FROM T_MKK_WU AS W INNER JOIN T_GPV_STD AS G ON G.OE_ID=W.WU_ID WHERE G.GPV_ID=@gpv", "gpv", gpv_id);
        }

        /// <summary>
        /// Deposit accounts whose balance is below the sum of the deposit instalments due up to
        /// the end of the day datum (Rueckstand = Saldo - SumSollRaten &lt; 0).
        /// eigenkapital 0/1 = only without/with Eigenkapital, other = all; status 0 = open,
        /// 1 = closed, other = all; sorter 1 KontoNr, 2 PersonenNr, 3 Name, 4 opening date,
        /// 5 Saldo, 6 Kaution, 7 Rückstand, other GPV.
        /// </summary>
        public static DataTable MKK_ReadRueckstand(DateTime datum, long gpv_id, int eigenkapital, int status, int sorter, bool sort_desc)
        {
            string sql = "SELECT K.KONTO_ID, K.KONTONR, K.MieterNr, K.GPV_ID, K.EROEFFNUNGSDATUM, P.PERSONEN_NR, P.NAME AS Name, P.VORNAME AS Vorname,"
                + " K.SALDO AS Saldo, K.Kautions_Soll AS KautionsSoll, SUM(R.SollEinzahlung) AS SumSollRaten,"
                + " K.SALDO - SUM(R.SollEinzahlung) AS Rueckstand"
                + " FROM T_KONTEN AS K INNER JOIN T_PERSONEN AS P ON P.PERSON_ID=K.PERSON_ID"
                + " INNER JOIN T_MKK_KAUTIONSRATEN AS R ON R.KONTO_ID=K.KONTO_ID"
                + " WHERE R.SollDatum<@bis" + (gpv_id > 0 ? " AND K.GPV_ID=@gpv" : "");
            if (eigenkapital == 0)
                sql += " AND (K.Eigenkapital IS NULL OR K.Eigenkapital=0)";
            else if (eigenkapital == 1)
                sql += " AND K.Eigenkapital=1";
            if (status == 0)
                sql += " AND (K.StatusClosed IS NULL OR K.StatusClosed=0)";
            else if (status == 1)
                sql += " AND K.StatusClosed=1";
            sql += " GROUP BY K.KONTO_ID, K.KONTONR, K.MieterNr, K.GPV_ID, K.EROEFFNUNGSDATUM, P.PERSONEN_NR, P.NAME, P.VORNAME, K.SALDO, K.Kautions_Soll"
                + " HAVING SUM(R.SollEinzahlung) > K.SALDO";

            string richtung = sort_desc ? " DESC" : "";
            string order;
            switch (sorter)
            {
                case 1: order = "K.KONTONR" + richtung; break;
                case 2: order = "P.PERSONEN_NR" + richtung; break;
                case 3: order = "P.NAME" + richtung + ", P.VORNAME" + richtung; break;
                case 4: order = "K.EROEFFNUNGSDATUM" + richtung; break;
                case 5: order = "Saldo" + richtung; break;
                case 6: order = "KautionsSoll" + richtung; break;
                case 7: order = "Rueckstand" + richtung; break;
                default: order = "K.GPV_ID" + richtung; break;
            }
            return DBC_Sql.Read(sql + " ORDER BY " + order + ", K.KONTONR", "bis", datum.Date.AddDays(1), "gpv", gpv_id);
        }

        #endregion
    }
}
