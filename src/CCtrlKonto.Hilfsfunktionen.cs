using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

using ZenmeVio;
using SBUL_BusinessLogic;

namespace TelraRa
{
    public partial class CCtrlKonto : CCtrlReport
    {
        /// <summary>
        /// Template part of the report file names (…_KID&lt;id&gt;_&lt;template&gt;Kunde.pdf).
        /// </summary>
        private string m_sTemplate = "";

        /// <summary>
        /// The dates that cut the period into spans of constant interest: start, every change of
        /// the GPV's interest rate after start up to ende, and ende.
        /// </summary>
        public List<DateTime> GetTimeTable(DateTime start, DateTime ende, long gpv_id)
        {
            List<DateTime> timetable = new List<DateTime> { start };
            foreach (DataRow dr in CBuLoStD.GetZinssaetzeZuGPV(gpv_id).Rows)
            {
                DateTime ab = Convert.ToDateTime(dr["GueltigVon"]).Date;
                if (ab > start && ab < ende && !timetable.Contains(ab))
                    timetable.Add(ab);
            }
            timetable.Add(ende);
            timetable.Sort();
            return timetable;
        }

        /// <summary>
        /// Writes the MKK tax certificate's PDF into its T_STEUERBESCH row.
        /// </summary>
        public bool MKK_AddReports_Steuerbesch(long stbID)
        {
            DBC_Steuerbesch stb = new DBC_Steuerbesch(stbID);
            return CU_DBAccess.getInstance.DBUpdateSteuerBesch(MKK_CreateReport_Steuerbesch_PDFDoc(stb).MemStream.ToArray(), stbID);
        }

        /// <summary>
        /// Books a payment into the account within the caller's transaction: the account as it was
        /// goes into T_KONTENHISTORY under the transaction, the balance rises by the amount, a
        /// posting (T_NACHTRAEGE "MEIN") and a report row (T_REPORTS "C") of the transaction are
        /// added, which a later Umbuchung deletes or marks cancelled. The payer's name, IBAN and
        /// BIC, where given, go into the posting's additional text.
        /// </summary>
        public bool B_Einzahlung(DbCommand sqlCmd, BuchungTyp btyp, long kontoID, long transID, decimal betrag, DateTime bDatum, string inhaber, string iban, string bic)
        {
            string zusatz = string.Join(" ", new[] { inhaber, iban, bic }).Trim();
            return B_Buchen(sqlCmd, kontoID, transID, betrag, bDatum, false, zusatz);
        }

        /// <summary>
        /// Books a payment out of the account within the caller's transaction (posting "MAUS",
        /// report row "D"); more than a positive balance is refused.
        /// </summary>
        public bool B_Auszahlung(DbCommand sqlCmd, BuchungTyp btyp, long kontoID, long transID, decimal betrag, DateTime bDatum)
        {
            return B_Buchen(sqlCmd, kontoID, transID, betrag, bDatum, true, "");
        }

        private static bool B_Buchen(DbCommand sqlCmd, long kontoID, long transID, decimal betrag, DateTime bDatum, bool auszahlung, string zusatz)
        {
            DataTable tKonto = CU_DBAccess.getInstance.DBCTRead(string.Format("SELECT * from {0} WHERE {1}={2}", DBDefKonto.T_KONTEN, DBDefKonto.KONTO_ID, kontoID), sqlCmd.Connection, sqlCmd.Transaction);
            if (tKonto == null || tKonto.Rows.Count == 0)
                throw new Exception("Konto nicht gefunden");
            DataRow kto = tKonto.Rows[0];
            CU_DBAccess.getInstance.DBCTWriteHistory(transID, DBDefKonto.T_KONTEN, kontoID, SCUser.CUser.getInstance.USER_ID, auszahlung ? "Auszahlung" : "Einzahlung", sqlCmd.Connection, sqlCmd.Transaction);
            TeilStorno_KontoSaldo(sqlCmd, kto, betrag, auszahlung);
            decimal wert = auszahlung ? -Math.Abs(betrag) : Math.Abs(betrag);
            CBuloKonto.Nachtrag_Insert(sqlCmd, kto, transID, bDatum, CBuLoStD.GetNTTEXTZByTechName(auszahlung ? "MAUS" : "MEIN"), wert, getKontoSaldo(sqlCmd, kontoID), 'B', zusatz);
            TeilStorno_NTBerechnen(sqlCmd, kto);

            // As in EinAuszahlung: both report balances hold the booked amount.
            new DBC_Report(auszahlung ? "D" : "C")
            {
                TRANS_ID = transID, Datum = bDatum, Jahr = bDatum.Year, KONTO_ID = kontoID, KONTONR = kto["KONTONR"].ToString(),
                GPV_ID = kto["GPV_ID"] == DBNull.Value ? 0 : Convert.ToInt64(kto["GPV_ID"]), Eigenkapital = Convert.ToBoolean(kto["Eigenkapital"]), Anzahl = 1, Saldo_alt = wert, Saldo_neu = wert
            }.DBCTWrite(CU_Savemode.IU_INSERT, sqlCmd.Connection, sqlCmd.Transaction);
            return true;
        }

        /// <summary>
        /// A command of the database's provider on the caller's connection and transaction.
        /// </summary>
        private static DbCommand NewCommand(string sql, DbConnection cn, DbTransaction trans)
        {
            DbCommand cmd = CU_DBAccess.getInstance.Provider.CreateCommand();
            cmd.CommandText = sql;
            cmd.Connection = cn;
            cmd.Transaction = trans;
            return cmd;
        }

        public DataSet GetDataSetPerson(long person_id, out DbDataAdapter da)
        {
            return GetDataSetTable("T_PERSONEN", "PERSON_ID", person_id, out da);
        }

        public DataSet GetDataSetKonto(long konto_id, out DbDataAdapter da)
        {
            return GetDataSetTable("T_KONTEN", "KONTO_ID", konto_id, out da);
        }

        public DataSet GetDataSetNachtraege(long konto_id, out DbDataAdapter da)
        {
            return GetDataSetTable("T_NACHTRAEGE", "KONTO_ID", konto_id, out da);
        }

        /// <summary>
        /// The rows of table whose column keycol holds id, with the adapter that writes them back.
        /// </summary>
        private static DataSet GetDataSetTable(string table, string keycol, long id, out DbDataAdapter da)
        {
            DbCommand readcmd = CU_DBAccess.getInstance.Provider.CreateCommand();
            readcmd.CommandText = string.Format("SELECT * FROM {0} WHERE {1}", table, DBGet.GenPara(keycol, "=", "id"));
            CU_DBAccess.getInstance.CmdAddParameter(readcmd, "id", DbType.Int64, id);
            return CU_DBAccess.getInstance.DBDataSet_Read(readcmd, out da);
        }
    }
}
