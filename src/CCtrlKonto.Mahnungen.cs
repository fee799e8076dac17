/*
 * Handles notices (Mahnungen) on accounts and account deletion for this partial class, and draws
 * table rows for PDF output. qselBezahltMahnungen builds the SQL for open notices whose account
 * balance now covers the sum due. GetBezahltMahnSummen totals that query, and ResetMahnungen
 * closes the notices it returns. WriteMahnungen writes a new level of notices and returns a
 * transaction ID; WriteMahnungenCSV reads all notices carrying that ID back and stores them as a
 * CSV report. Each writing method sets the shared TRANS_ID field and opens its own connection and
 * transaction via DBTAStart. It commits on success, rolls back and rethrows on failure, and closes
 * the connection in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Common;
using iTextSharp.text;
using iTextSharp.text.pdf;
using ZenmeVio;
using SBUL_BusinessLogic;

namespace TelraRa
{
  public partial class CCtrlKonto : CCtrlReport
  {
    /// <summary>
    /// Only builds the SQL text and runs nothing. The balance rule sits in the join condition
    /// rather than the WHERE clause, so accounts whose SALDO is below the notice's
    /// SumSollEinzahlung produce no row at all.
    /// </summary>
    public string qselBezahltMahnungen(int mahnstufe)
    {
      try
      {
        // A notice counts as paid only while it is open and the current balance is at least
        // the sum due when it was written.
        string str = @"
select T_MKK_MAHNUNGEN.MAHN_ID AS MahnID, T_MKK_MAHNUNGEN.KONTO_ID AS KontoID, T_MKK_MAHNUNGEN.Datum, T_KONTEN.SALDO AS Saldo, 
T_MKK_MAHNUNGEN.SumSollEinzahlung AS SummeSoll, T_MKK_MAHNUNGEN.Fehlbetrag, T_KONTEN.MieterNr, T_KONTEN.KONTONR AS KontoNr, 
T_PERSONEN.NAME + ', ' + T_PERSONEN.VORNAME AS Mieter, T_PERSONEN.NAME AS Nachname, T_PERSONEN.VORNAME AS Vorname, T_MKK_MAHNUNGEN.Mahnstufe 
FROM T_PERSONEN INNER JOIN 
T_KONTEN ON T_PERSONEN.PERSON_ID = T_KONTEN.PERSON_ID INNER JOIN 
T_MKK_MAHNUNGEN ON T_KONTEN.KONTO_ID = T_MKK_MAHNUNGEN.KONTO_ID AND T_KONTEN.SALDO >= T_MKK_MAHNUNGEN.SumSollEinzahlung 
WHERE (T_MKK_MAHNUNGEN.Offen = 1)";

        // A value of 0 or less adds no level filter, so open paid notices of every level are
        // returned. For example, 2 appends "AND (T_MKK_MAHNUNGEN.Mahnstufe = 2)", which combines
        // with the existing Offen = 1 condition.
        if (mahnstufe > 0)
        {
          str = string.Format("{0} AND (T_MKK_MAHNUNGEN.Mahnstufe = {1})", str, mahnstufe);
        }

        return str;
      }
      catch (Exception ex)
      {
        // The method name is prefixed to the message with no separator. The new exception gets the
        // caught exception's inner exception, not the caught exception itself.
        throw new Exception("qselBezahltMahnungen" + ex.Message, ex.InnerException);
      }
    }

    public DataTable GetBezahltMahnSummen(int mahnstufe)
    {
      try
      {
        string strSelect1 = qselBezahltMahnungen(mahnstufe);
        // Wraps the paid-notice query as the derived table iq and returns a single row with
        // Anzahl, SumSoll and SumSaldo. When nothing matches, COUNT gives 0 and both SUMs give
        // NULL, so callers reading the sums must handle DBNull.
        string sql = string.Format("select COUNT(KontoID) AS Anzahl, SUM(SummeSoll) AS SumSoll, Sum(Saldo) AS SumSaldo FROM ({0}) AS iq", strSelect1);
        DataTable table = CU_DBAccess.getInstance.DBRead(sql);
        return table;
      }
      catch (Exception ex)
      {
        throw new Exception("GetBezahltMahnSummen" + ex.Message, ex.InnerException);
      }
    }

    /// <summary>
    /// For level 1 the keys of IDsIn are account IDs; for any other nonzero level they are IDs of
    /// earlier notices. Each value is the shortfall written as Fehlbetrag. Returns the new
    /// TRANS_ID, which WriteMahnungenCSV uses to find the rows written here.
    /// </summary>
    public long WriteMahnungen(int mahnstufe, DateTime datum, Dictionary<string, decimal> IDsIn)
    {
      DbConnection conn = null;
      DbCommand cmd;
      DbTransaction transaction = null;
      try
      {
        // Only installments with a SollDatum before this cutoff date count toward the notice. The
        // date is turned into text because it is embedded directly in the installment query below.
        DateTime mahnDate = CU_GV.ToDate(GetMahnDate(mahnstufe, datum));
        string strMahnDate = mahnDate.ToString("yyyy-MM-dd");
        TRANS_ID = 0;
        DBC_Trans trans = new DBC_Trans("N", 0);
        // The ID is allocated before DBTAStart opens conn. A result of 0 or less aborts before any
        // notice is written.
        if ((TRANS_ID = trans.Add()) <= 0)
        {
          throw new Exception("Es konnte keine Transaktions-ID vergeben werden");
        }
        CU_DBAccess.getInstance.DBTAStart(out conn, out cmd, out transaction);

        Dictionary<string, decimal> IDs;
        Dictionary<string, decimal> IDs4Stat;
        // Level 0 is rejected outright. Every value other than 0 and 1, negatives included, takes
        // the default path.
        switch (mahnstufe)
        {
          case 0:
            throw new Exception("WriteMahnungen: Mahnstufe 0 nicht unterstützt");
          case 1:
            IDs = IDsIn;
            IDs4Stat = null;
            break;
          default:
            IDs4Stat = IDsIn;
            IDs = new Dictionary<string, decimal>();
            foreach (var D in IDs4Stat)
            {
              // The default path maps each earlier notice to its account, reading inside the open
              // transaction. The shortfall value is carried over unchanged.
              DataTable Dtmp = CU_DBAccess.getInstance.DBCTRead(string.Format("SELECT * from {0} WHERE {1}={2}", "T_MKK_MAHNUNGEN", "MAHN_ID", Convert.ToInt64(D.Key)), conn, transaction);
              if (Dtmp != null && Dtmp.Rows.Count > 0)
              {
                // If two earlier notices belong to the same account, Dictionary.Add throws on the
                // duplicate key, and the whole run rolls back.
                IDs.Add(Dtmp.Rows[0]["KONTO_ID"].ToString(), D.Value);
              }
            }
            // Catches notice IDs that were not found. For example, 5 notice IDs with one missing
            // yield 4 accounts, so the run throws and nothing is written.
            if (IDs4Stat.Count != IDs.Count)
            {
              throw new Exception("Anzahl Konten <> Anzahl Mahnungen");
            }
            break;
        }

        cmd.Parameters.Clear();
        string[] FieldsMahnung = new string[]
        {
          "KONTO_ID",
          "TRANS_ID",
          "Mahnstufe",
          "Saldo",
          "SumSollEinzahlung",
          "Fehlbetrag",
          "Datum",
          "ChangedBy",
          "Offen"
        };
        string cmdtxt = CU_DBAccess.CreateInsertCmdtxt("T_MKK_MAHNUNGEN", FieldsMahnung);
        cmd.CommandText = cmdtxt;
        // Parameters are added once with placeholder zeros. KONTO_ID, Saldo, SumSollEinzahlung and
        // Fehlbetrag are overwritten for each account, while TRANS_ID, level, Datum, ChangedBy and
        // Offen stay the same for every row of the run.
        CU_DBAccess.getInstance.CmdAddParameter(cmd, FieldsMahnung[0], DbType.Int64, 0);
        CU_DBAccess.getInstance.CmdAddParameter(cmd, FieldsMahnung[1], DbType.Int64, TRANS_ID);
        CU_DBAccess.getInstance.CmdAddParameter(cmd, FieldsMahnung[2], DbType.Int32, mahnstufe);
        CU_DBAccess.getInstance.CmdAddParameter(cmd, FieldsMahnung[3], DbType.Decimal, 0);
        CU_DBAccess.getInstance.CmdAddParameter(cmd, FieldsMahnung[4], DbType.Decimal, 0);
        CU_DBAccess.getInstance.CmdAddParameter(cmd, FieldsMahnung[5], DbType.Decimal, 0);
        // Datum stores the current time from CU_GV.Now, not the cutoff mahnDate. Because it is set
        // once, all notices of one run share the same Datum.
        CU_DBAccess.getInstance.CmdAddParameter(cmd, FieldsMahnung[6], DbType.DateTime, CU_GV.Now);
        CU_DBAccess.getInstance.CmdAddParameter(cmd, FieldsMahnung[7], DbType.String, SCUser.CUser.getInstance.WinLogin);
        CU_DBAccess.getInstance.CmdAddParameter(cmd, FieldsMahnung[8], DbType.Boolean, 1);

        foreach (var lKID in IDs)
        {
          long lKontoID = Convert.ToInt64(lKID.Key);
          // Returns one row per installment due before the cutoff. The self-join alias
          // T_MKK_KAUTIONSRATEN_1 sums all due installments of the account, so every row carries
          // the same total. For example, due rates of 100 and 150 give two rows, each with
          // SumSollEinzahlung 250.
          string strSelect1 = string.Format(@"select T_MKK_KAUTIONSRATEN.RATEN_ID, T_KONTEN.SALDO, T_MKK_KAUTIONSRATEN.SollEinzahlung, SUM(T_MKK_KAUTIONSRATEN_1.SollEinzahlung) AS SumSollEinzahlung FROM T_MKK_KAUTIONSRATEN INNER JOIN T_KONTEN ON T_MKK_KAUTIONSRATEN.KONTO_ID = T_KONTEN.KONTO_ID INNER JOIN T_MKK_KAUTIONSRATEN AS T_MKK_KAUTIONSRATEN_1 ON T_KONTEN.KONTO_ID = T_MKK_KAUTIONSRATEN_1.KONTO_ID WHERE (T_MKK_KAUTIONSRATEN.SollDatum < CONVERT(DATETIME, '{0}', 102)) AND (T_MKK_KAUTIONSRATEN_1.SollDatum < CONVERT(DATETIME, '{0}', 102)) AND (T_MKK_KAUTIONSRATEN.KONTO_ID = {1}) GROUP BY T_MKK_KAUTIONSRATEN.RATEN_ID, T_KONTEN.SALDO, T_MKK_KAUTIONSRATEN.SollEinzahlung", strMahnDate, lKontoID);

          DataTable table = CU_DBAccess.getInstance.DBCTRead(strSelect1, conn, transaction);
          // An account with no installment due before the cutoff gets no notice row. It still
          // stays in IDs and is flagged Ermahnt below.
          if (table != null && table.Rows.Count > 0)
          {
            CU_DBAccess.getInstance.CmdSetParameter(cmd, FieldsMahnung[0], lKontoID); // key_value
            // Saldo and the summed target are taken from the first row only, which is enough
            // because they are identical on every row for the account.
            CU_DBAccess.getInstance.CmdSetParameter(cmd, FieldsMahnung[3], Convert.ToDecimal(table.Rows[0]["SALDO"])); // saldo
            CU_DBAccess.getInstance.CmdSetParameter(cmd, FieldsMahnung[4], Convert.ToDecimal(table.Rows[0]["SumSollEinzahlung"])); // ImSoll
            CU_DBAccess.getInstance.CmdSetParameter(cmd, FieldsMahnung[5], Convert.ToDecimal(lKID.Value)); // Fehlbetrag

            cmd.ExecuteNonQuery();

            // Must run right after the insert on the same connection and transaction so that it
            // returns this notice's key.
            long MahnID = CU_DBAccess.getInstance.DBCLastInsertId(conn, transaction);
            // Writes one T_MKK_RATEN2MAHN link per due installment. Each link command is bound to
            // conn and transaction so that the links roll back together with the notice.
            foreach (DataRow AktRow in table.Rows)
            {
              long RatenID = Convert.ToInt64(AktRow["RATEN_ID"]);
              string[] FieldsR2M = new string[]
              {
                "RATEN_ID",
                "MAHN_ID",
                "KONTO_ID"
              };
              cmdtxt = CU_DBAccess.CreateInsertCmdtxt("T_MKK_RATEN2MAHN", FieldsR2M);

              DbCommand cmdR2M = CU_DBAccess.getInstance.Provider.CreateCommand();
              cmdR2M.Connection = conn;
              cmdR2M.Transaction = transaction;
              cmdR2M.CommandText = cmdtxt;
              CU_DBAccess.getInstance.CmdAddParameter(cmdR2M, FieldsR2M[0], DbType.Int64, RatenID);
              CU_DBAccess.getInstance.CmdAddParameter(cmdR2M, FieldsR2M[1], DbType.Int64, MahnID);
              CU_DBAccess.getInstance.CmdAddParameter(cmdR2M, FieldsR2M[2], DbType.Int64, lKontoID);

              cmdR2M.ExecuteNonQuery();
            }
          }
        }

        // Builds a comma-separated list of account IDs, which is placed directly into an IN
        // clause.
        string lstAccounts4stat = "";
        foreach (var lKID in IDs)
        {
          if (lstAccounts4stat.Length > 0) { lstAccounts4stat += ","; }
          lstAccounts4stat += lKID.Key;
        }
        // The update text gets no key column (null), so the WHERE clause is appended by hand.
        // Ermahnt is set true on every account in IDs.
        cmdtxt = CU_DBAccess.getInstance.CreateUpdateCmdtxt("T_KONTEN", "Ermahnt", null);
        cmdtxt += string.Format(" WHERE {0} IN ({1})", "KONTO_ID", lstAccounts4stat);
        cmd.CommandText = cmdtxt;
        cmd.Parameters.Clear();
        CU_DBAccess.getInstance.CmdAddParameter(cmd, "Ermahnt", DbType.Boolean, true);
        cmd.ExecuteNonQuery();
        // From level 2 upward, the earlier notices are closed. Once Offen is false they no longer
        // match qselBezahltMahnungen, which requires Offen = 1.
        if (mahnstufe > 1 && IDs4Stat != null && IDs4Stat.Count > 0)
        {
          string lstMahns4stat = "";
          foreach (var lKID in IDs4Stat)
          {
            if (lstMahns4stat.Length > 0) { lstMahns4stat += ","; }
            lstMahns4stat += lKID.Key;
          }
          cmdtxt = CU_DBAccess.getInstance.CreateUpdateCmdtxt("T_MKK_MAHNUNGEN", "Offen", null);
          cmdtxt += string.Format(" WHERE {0} IN ({1})", "MAHN_ID", lstMahns4stat);
          cmd.CommandText = cmdtxt;
          cmd.Parameters.Clear();
          CU_DBAccess.getInstance.CmdAddParameter(cmd, "Offen", DbType.Boolean, false);
          cmd.ExecuteNonQuery();
        }

        // Commits only after every insert and update has succeeded, so a run is written completely
        // or not at all.
        transaction.Commit();
      }
      catch (Exception ex)
      {
        // Clears TRANS_ID so a failed run returns no usable ID. The rethrown exception carries
        // only the message, prefixed with the method name.
        TRANS_ID = 0;
        if (transaction != null) { transaction.Rollback(); }
        throw new Exception("WriteMahnungen" + ex.Message);
      }
      finally
      {
        if (conn != null)
        {
          CU_DBAccess.getInstance.DBClose(conn);

        }
      }
      return TRANS_ID;
    }

    /// <summary>
    /// Selects every notice written under transID, with up to four persons per account. Because of
    /// the LEFT JOINs, missing persons give NULL names, and the address comes from the first person
    /// only. Returns the report ID, or 0 when the transaction has no notices.
    /// </summary>
    public long WriteMahnungenCSV(long transID)
    {
      try
      {
        string strSQL = string.Format("SELECT dbo.T_MKK_MAHNUNGEN.TRANS_ID, dbo.T_KONTEN.MieterNr, dbo.T_MKK_MAHNUNGEN.Mahnstufe, dbo.T_MKK_MAHNUNGEN.Datum AS Mahndatum, dbo.T_MKK_MAHNUNGEN.Saldo, dbo.T_MKK_MAHNUNGEN.SumSollEinzahlung AS Kautionssoll, dbo.T_MKK_MAHNUNGEN.Fehlbetrag, T_PERSONEN_1.NAME AS Nachname1, T_PERSONEN_1.VORNAME AS Vorname1, T_PERSONEN_2.NAME AS Nachname2, T_PERSONEN_2.VORNAME AS Vorname2, T_PERSONEN_3.NAME AS Nachname3, T_PERSONEN_3.VORNAME AS Vorname3, T_PERSONEN_4.NAME AS Nachname4, T_PERSONEN_4.VORNAME AS Vorname4, T_PERSONEN_1.STRASSE_NR AS Strasse, T_PERSONEN_1.POSTLEITZAHL AS PLZ, T_PERSONEN_1.ORT AS Ort FROM dbo.T_KONTEN INNER JOIN "
            + " dbo.T_MKK_MAHNUNGEN ON dbo.T_KONTEN.KONTO_ID = dbo.T_MKK_MAHNUNGEN.KONTO_ID LEFT OUTER JOIN "
            + " dbo.T_PERSONEN AS T_PERSONEN_4 ON dbo.T_KONTEN.PERSON_ID4 = T_PERSONEN_4.PERSON_ID LEFT OUTER JOIN "
            + " dbo.T_PERSONEN AS T_PERSONEN_3 ON dbo.T_KONTEN.PERSON_ID3 = T_PERSONEN_3.PERSON_ID LEFT OUTER JOIN "
            + " dbo.T_PERSONEN AS T_PERSONEN_2 ON dbo.T_KONTEN.PERSON_ID2 = T_PERSONEN_2.PERSON_ID LEFT OUTER JOIN "
            + " dbo.T_PERSONEN AS T_PERSONEN_1 ON dbo.T_KONTEN.PERSON_ID = T_PERSONEN_1.PERSON_ID "
            + "WHERE (dbo.T_MKK_MAHNUNGEN.TRANS_ID = {0})"
                        , transID);
        DataTable dt = CU_DBAccess.getInstance.DBRead(strSQL);
        if (dt != null && dt.Rows.Count > 0)
        {
          // Level and date are read from the first row. Within one WriteMahnungen run, both were
          // set once as command parameters and are therefore the same on all rows.
          int lMahnstufe = Convert.ToInt32(dt.Rows[0]["Mahnstufe"]);
          string lDateString = CU_GV.DateForFilename(Convert.ToDateTime(dt.Rows[0]["Mahndatum"]));

          string csv = new CU_DB2CSV().WriteDataTable2CSV(dt);
          // For example, level 2 and transID 57 give "MS2_<date>_TID57.csv", with the date part
          // produced by CU_GV.DateForFilename.
          string filename = String.Format(@"MS{0}_{1}_TID{2}.csv", lMahnstufe, lDateString, transID);
          myReportMode = ReportMode.RM_Mahnung;
          long lretID = WriteReportFile_DB(csv, filename, transID);
          return lretID;
        }
        return 0;
      }
      catch (Exception ex)
      {
        throw new Exception("WriteMahnungenCSV" + ex.Message);
      }
    }

    /// <summary>
    /// Closes the open, now-paid notices of the given level, or of all levels when the level is 0
    /// or less. It sets Offen false and stamps Aufhebung with the current time. The "O" transaction
    /// ID is allocated but not written to these rows. Returns true or throws.
    /// </summary>
    public bool ResetMahnungen(int mahnstufe)
    {
      DbConnection conn = null;
      DbCommand cmd;
      DbTransaction transaction = null;
      try
      {
        TRANS_ID = 0;
        DBC_Trans trans = new DBC_Trans("O", 0);
        if ((TRANS_ID = trans.Add()) <= 0)
        {
          throw new Exception("Es konnte keine Transaktions-ID vergeben werden");
        }
        CU_DBAccess.getInstance.DBTAStart(out conn, out cmd, out transaction);

        string strSelect1 = qselBezahltMahnungen(mahnstufe);
        // The selection runs inside the same transaction as the update that follows, so exactly
        // the rows read are the ones closed.
        DataTable table = CU_DBAccess.getInstance.DBCTRead(strSelect1, conn, transaction);
        if (table != null && table.Rows.Count > 0)
        {
          string lIDList = "";
          foreach (DataRow dr in table.Rows)
          {
            if (lIDList.Length > 0) { lIDList += ","; }
            lIDList += dr["MahnID"].ToString();
          }
          // Always true once at least one row was read, because every row appends its MahnID.
          if (lIDList.Length > 0)
          {
            string[] fieldNames;

            fieldNames = new string[] { "Offen", "Aufhebung" };
            string cmdtxt = CU_DBAccess.getInstance.CreateUpdateCmdtxt("T_MKK_MAHNUNGEN", fieldNames, null);
            cmdtxt += string.Format(" WHERE {0} IN ({1})", "MAHN_ID", lIDList);

            cmd.CommandText = cmdtxt;
            cmd.Parameters.Clear();
            CU_DBAccess.getInstance.CmdAddParameter(cmd, "@Offen", DbType.Boolean, false);
            CU_DBAccess.getInstance.CmdAddParameter(cmd, "@Aufhebung", DbType.DateTime, System.DateTime.Now);

            cmd.ExecuteNonQuery();
          }
        }

        transaction.Commit();
        return true;
      }
      catch (Exception ex)
      {
        if (transaction != null) { transaction.Rollback(); }
        throw new Exception("ResetMahnungen" + ex.Message, ex.InnerException);
      }
      finally
      {
        if (conn != null)
        {
          CU_DBAccess.getInstance.DBClose(conn);
        }
      }
    }

    /// <summary>
    /// Marks an account closed by setting StatusClosed true and Status false, without deleting the
    /// row, and writes an "L" report entry. Returns true or throws after logging.
    /// </summary>
    public bool MKK_KontoLoeschen(long kontoID)
    {
      DbConnection conn = null;
      DbCommand cmd;
      DbTransaction transaction = null;
      try
      {
        // The account is read outside the transaction, before any checks run.
        DataRow dr = CU_DBAccess.getInstance.DBLookUp(string.Format("SELECT * from {0} WHERE {1}={2}", "T_KONTEN", "KONTO_ID", kontoID));
        if (dr == null)
        {
          throw new Exception("KontoID nicht gefunden");
        }

        // The checks apply only in MKK mode. Only a positive balance blocks closing, so for
        // example -5.00 passes. The account counts as already closed only when Status is false and
        // StatusClosed is true.
        if ((GVars.getInstance.IsMKK))
        {
          if (Convert.ToDecimal(dr["SALDO"]) > 0.00m)
          {
            throw new Exception("Der Saldo des Kontos ist nicht 0,00!");
          }
          if (!Convert.ToBoolean(dr["Status"])
            && Convert.ToBoolean(dr["StatusClosed"]))
          {
            throw new Exception("Das Konto ist bereits gelöscht worden.");
          }
        }

        TRANS_ID = 0;
        DBC_Trans trans = new DBC_Trans("L", kontoID);
        trans.TRANS_ID_appr = 11;
        if ((TRANS_ID = trans.Add()) <= 0)
        {
          throw new Exception("Es konnte keine Transaktions-ID vergeben werden");
        }
        CU_DBAccess.getInstance.DBTAStart(out conn, out cmd, out transaction);

        string[] fieldNames;

        fieldNames = new string[] { "StatusClosed", "Status" };
        string cmdtxt = CU_DBAccess.getInstance.CreateUpdateCmdtxt("T_KONTEN", fieldNames, "KONTO_ID");

        cmd.CommandText = cmdtxt;
        cmd.Parameters.Clear();
        CU_DBAccess.getInstance.CmdAddParameter(cmd, "StatusClosed", DbType.Boolean, true);
        CU_DBAccess.getInstance.CmdAddParameter(cmd, "Status", DbType.Boolean, false);
        CU_DBAccess.getInstance.CmdAddParameter(cmd, "KONTO_ID", DbType.Int64, kontoID);
        cmd.ExecuteNonQuery();

        // The report row is written through the update command's connection and transaction, so it
        // commits or rolls back together with the status change.
        new DBC_Report("L")
        {
          TRANS_ID = this.TRANS_ID,
          KONTO_ID = kontoID,
          KONTONR = dr["KONTONR"].ToString(),
          GPV_ID = Convert.ToInt64(dr["GPV_ID"]),
          Anzahl = 1,
          Saldo_alt = 0.00m,
          Saldo_neu = 0.00m
        }.DBCTWrite(CU_Savemode.IU_INSERT, cmd.Connection, cmd.Transaction);

        transaction.Commit();
        // Logged only after the commit has succeeded.
        CU_Logging.Log(U_LogType.Info, "Konto ID=" + kontoID.ToString() + "gelöscht.", "", "");
        return true;
      }
      catch (Exception ex)
      {
        CU_Logging.Log(U_LogType.Error, "Fehler Konto ID=" + kontoID.ToString() + " löschen", ex.Message, ex.StackTrace);
        if (transaction != null) { transaction.Rollback(); }
        throw new Exception("Konto Löschen: " + ex.Message);
      }
      finally
      {
        if (conn != null)
        {
          CU_DBAccess.getInstance.DBClose(conn);
        }
      }
    }

    /// <summary>
    /// Closes all accounts belonging to an import transaction and reports the counts through the
    /// ref arguments. Returns the table of affected accounts, or null when there are none.
    /// </summary>
    public DataTable MKK_TransID_KontenLoeschen(long transID, ref int anz_kts, ref int anz_nts, ref int anz_pers, ref int anz_pers_ohneKonto)
    {
      DbConnection conn = null;
      DbCommand cmd;
      DbTransaction transaction = null;
      try
      {
        string lstAccIDs = "";
        // The account list is read before the database transaction is opened.
        DataTable dt = CBuloKonto.GetKontenZuTransID(transID);
        if (dt != null && dt.Rows.Count > 0)
        {
          int i = 0;
          foreach (DataRow dr in dt.Rows)
          {
            if (i > 0) { lstAccIDs += ","; }
            lstAccIDs += dr["KONTO_ID"].ToString();
            i++;
          }
        }
        else
        {
          dt = null;
        }

        TRANS_ID = 0;
        DBC_Trans trans = new DBC_Trans("L");
        trans.TRANS_ID_appr = 11;
        if ((TRANS_ID = trans.Add()) <= 0)
        {
          throw new Exception("Es konnte keine Transaktions-ID vergeben werden");
        }
        CU_DBAccess.getInstance.DBTAStart(out conn, out cmd, out transaction);
        // With no accounts, only the person cleanup runs, and it still runs inside the committed
        // transaction.
        if (dt != null && lstAccIDs.Length > 0)
          CBuloKonto.Konten_Loeschen(cmd, lstAccIDs, ref anz_kts, ref anz_nts, ref anz_pers, transID);
        anz_pers_ohneKonto = CBuloKonto.Personen_Loeschen(cmd, transID);

        transaction.Commit();
        CU_Logging.Log(U_LogType.Info, "Konten zu TID=" + transID.ToString() + "gelöscht.", "", "");
        return dt;
      }
      catch (Exception ex)
      {
        CU_Logging.Log(U_LogType.Error, "Fehler TransID=" + transID.ToString() + " löschen", ex.Message, ex.StackTrace);
        if (transaction != null) { transaction.Rollback(); }
        throw new Exception("Import Konten Löschen: " + ex.Message);
      }
      finally
      {
        if (conn != null)
        {
          CU_DBAccess.getInstance.DBClose(conn);
        }
      }
    }

    /// <summary>
    /// Same flow as MKK_TransID_KontenLoeschen, but the caller supplies the comma-separated account
    /// IDs. An empty string skips account deletion, while Personen_Loeschen still runs. A null
    /// string throws inside the try block and is wrapped like any other failure.
    /// </summary>
    public bool TransID_KontenLoeschen(string sKontoIDs, ref int anz_kts, ref int anz_nts, ref int anz_pers, ref int anz_pers_ohneKonto, 
        long transID)
    {
      DbConnection conn = null;
      DbCommand cmd;
      DbTransaction transaction = null;
      try
      {
        TRANS_ID = 0;
        DBC_Trans trans = new DBC_Trans("L");
        trans.TRANS_ID_appr = 11;
        if ((TRANS_ID = trans.Add()) <= 0)
        {
          throw new Exception("Es konnte keine Transaktions-ID vergeben werden");
        }
        CU_DBAccess.getInstance.DBTAStart(out conn, out cmd, out transaction);
        if (sKontoIDs.Length > 0)
        {
          CBuloKonto.Konten_Loeschen(cmd, sKontoIDs, ref anz_kts, ref anz_nts, ref anz_pers, transID);
        }
        anz_pers_ohneKonto = CBuloKonto.Personen_Loeschen(cmd, transID);

        transaction.Commit();
        CU_Logging.Log(U_LogType.Info, "Konten zu TID=" + transID.ToString() + " gelöscht.", "", "");
        return true;
      }
      catch (Exception ex)
      {
        CU_Logging.Log(U_LogType.Error, "Fehler TransID=" + transID.ToString() + " löschen", ex.Message, ex.StackTrace);
        if (transaction != null) { transaction.Rollback(); }
        throw new Exception("Import Konten Löschen: " + ex.Message);
      }
      finally
      {
        if (conn != null)
        {
          CU_DBAccess.getInstance.DBClose(conn);
        }
      }
    }

    /// <summary>
    /// Draws one table row at ypos with three boxes: description from x 0 to 100, explanation from
    /// 105 to 145 in the small font and set 0.8 lower, and the amount from 150 to 175. The amount
    /// is formatted as currency using the current culture and gets alignment code 2, while the text
    /// boxes get 0.
    /// </summary>
    public static void SteuerbeschBetrag(CU_PdfDoc pdf, PdfContentByte cb, string beschreibung, string erklaerung, decimal betrag,
          float ypos, Font font, Font font_small)
    {

      pdf.TextBox(cb, beschreibung, 0f, ypos, 100f, (ypos + 20f), 5f, font, 0);
      pdf.TextBox(cb, erklaerung, 105f, (ypos + 0.8f), 145f, (ypos + 20f), 5f, font_small, 0);
      pdf.TextBox(cb, string.Format("{0:c}", betrag), 150f, ypos, 175f, (ypos + 10f), 5f, font, 2);
    }

    /// <summary>
    /// Uses the same column bounds and alignment codes as SteuerbeschBetrag, so the header lines up
    /// with the rows drawn beneath it.
    /// </summary>
    public static void SteuerbeschTabellenkopf(CU_PdfDoc pdf, PdfContentByte cb, string spalte_1, string spalte_2, string spalte_3,
          float ypos, Font font)
    {
      pdf.TextBox(cb, spalte_1, 0f, ypos, 100f, (ypos + 20f), 5f, font, 0);
      pdf.TextBox(cb, spalte_2, 105f, ypos, 145f, (ypos + 20f), 5f, font, 0);
      pdf.TextBox(cb, spalte_3, 150f, ypos, 175f, (ypos + 10f), 5f, font, 2);
    }
  }
}
