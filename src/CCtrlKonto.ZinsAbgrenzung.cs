/*
 * Computes per-product-variant interest accrual sums for savings accounts, stores them by year and
 * month, renders them as a PDF summary, and separately marks selected savings accounts as equity
 * accounts. ZinsAbgrenzung checks time-span factors for each variant holding savings accounts and
 * runs an interest calculation for every active account. It sums the results by variant name and
 * then replaces the stored rows for the end date's month using ZinsAbgrenzung_Check,
 * ZinsAbgrenzung_DeleteJahrMonat and ZinsAbgrenzung_Save. UEKWandlung2 counts and totals the
 * selected accounts per variant, updates them and writes one report row per variant inside a
 * single database transaction. The PDF methods turn rows in the T_ZINSAG column layout into a
 * table with a totals line, and the last two helpers are small lookups on T_KONTEN and
 * T_BUCHUNGEN.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using ZenmeVio;
using SCUser;
using SBUL_BusinessLogic;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace TelraRa
{
    public partial class CCtrlKonto : CCtrlReport
    {
        //===============================================================================
        /// <summary>
        /// Umwandlung von Sparkonten in Konten mit EKW
        /// </summary>
        /// <param name="ekw_jahr"></param>
        /// <param name="dtKonten"></param>
        /// <param name="sKonten"></param>
        /// <param name="salden"></param>
        /// <param name="trans_id"></param>
        /// <returns></returns>
        public int UEKWandlung2(int ekw_jahr, DataTable dtKonten,string sKonten, ref decimal salden, ref long trans_id)
        {
            // Connection and transaction are declared outside the try so that the catch can roll
            // back and the finally can close whatever was opened.
            DbConnection con = null;
            DbTransaction trans = null;

            try
            {
                #region TEST Transaction table
                // The transaction id is drawn before any database transaction starts and lands in
                // the caller's ref variable at once, so the caller holds it even if a later step
                // throws; a result of 0 or less aborts the method.
                DBC_Trans dtrans = new DBC_Trans("E");
                if ((trans_id = dtrans.Add()) <= 0)
                {
                    throw new Exception("Es konnte keine Transaktions-ID vergeben werden");
                }
                #endregion

                // Running totals over all variants: s_ekw collects balances for the ref parameter
                // salden, and konten_yearend counts accounts for the return value.
                decimal s_ekw = 0.0m;
                int konten_yearend = 0;
                //----------------------------------------------------------
                //Daten für die Berechnung holen
                DataTable dtReport = new DataTable();
                // Per-variant results are buffered here so the report rows can be written after
                // the update, with the same command and transaction.
                dtReport.Columns.Add("GPV_ID", typeof(long));
                dtReport.Columns.Add("TechName", typeof(string));
                dtReport.Columns.Add("Anzahl", typeof(int));
                dtReport.Columns.Add("Saldo", typeof(decimal));

                //alle GPV_IDs lesen die Sparkonten beinhalten
                DataTable dtGPV = CBuLoStD.GetdtGPV(ReadMode.OnlySparkonten);

                //--------------------

                DbCommand cmd;
                // Every later database step (the counting reads, the update and the report
                // inserts) goes through this cmd and therefore runs inside this one transaction.
                CU_DBAccess.getInstance.DBTAStart(out con, out cmd, out trans); //Beginn der Transaktion
                foreach (DataRow dr in dtGPV.Rows)
                {
                    // GPV_ID and TechName must be present in each row that GetdtGPV returns.
                    long gpv_id = Convert.ToInt64(dr["GPV_ID"]);
                    int anzahl = 0;
                    decimal saldo = 0.0m;

                    //alle Konten pro GPV_ID
                    anzahl = CBuloKonto.AnzahlKontenEKW2(cmd, gpv_id, dtKonten, sKonten, ref saldo);

                    // Example: two variants returning (3 accounts, 1200.00) and (0, 0.00) give
                    // konten_yearend 3 and s_ekw 1200.00, and only the first variant gets a report
                    // row.
                    konten_yearend += anzahl;
                    s_ekw += saldo;

                    // Only variants with at least one matching account are added to dtReport.
                    if (anzahl > 0)
                    {
                        //Report for GPV_ID
                        DataRow dr_rep = dtReport.NewRow();
                        dr_rep["GPV_ID"] = gpv_id;
                        dr_rep["TechName"] = dr["TechName"].ToString();
                        dr_rep["Anzahl"] = anzahl;
                        dr_rep["Saldo"] = saldo;
                        dtReport.Rows.Add(dr_rep);
                    }
                }

                // salden is assigned before the update runs, so it already holds the total when a
                // later step throws.
                salden = s_ekw;
                //----------------------------------------------------------
                //Eigenkapital-Wandlung aller Konten in einer Transaktion durchführen

                cmd.Parameters.Clear(); //wichtig da nachfolgend wieder DB-Commands!

                // sKonten is pasted into the SQL text as an IN list, so only digits, whitespace
                // and commas are accepted; a null or empty string passes this check unchanged.
                if (!string.IsNullOrEmpty(sKonten) && !Regex.IsMatch(sKonten, @"^[\d\s,]*$"))
                {
                    throw new ArgumentException("Ungültige Konto-IDs");
                }

                // The five columns are set from the parameters added below; the WHERE clause
                // limits the update to the listed KONTO_IDs that are not closed and not yet
                // equity.
                string[] cols = new string[] { "Eigenkapital", "Eigenkapital_Typ", "Eigenkapital_Jahr", "Eigenkapital_Datum", "LetzteVerzinsung" };
                // The statement deliberately ends in "GPV_ID=" so that each loop pass below
                // appends one variant id, e.g. gpv_id 7 yields "... AND GPV_ID=7".
                string cmdtxt_update = CU_DBAccess.getInstance.CreateUpdateCmdtxt("T_KONTEN", cols, null)
                    + string.Format(" WHERE {0} IN ({1})", "KONTO_ID", sKonten)
                    + string.Format(" AND {0}=0 AND {1}=0 AND {2}=", "StatusClosed", "Eigenkapital", "GPV_ID");

                // The parameters are added once and reused unchanged for every variant's
                // execution.
                CU_DBAccess.getInstance.CmdAddParameter(cmd, "Eigenkapital", DbType.Boolean, true);
                CU_DBAccess.getInstance.CmdAddParameter(cmd, "Eigenkapital_Typ", DbType.StringFixedLength, "U");
                CU_DBAccess.getInstance.CmdAddParameter(cmd, "Eigenkapital_Jahr", DbType.Int32, ekw_jahr);
                CU_DBAccess.getInstance.CmdAddParameter(cmd, "Eigenkapital_Datum", DbType.DateTime, CU_GV.Today);
                // LetzteVerzinsung is set to the year before the current date, e.g. year N of
                // CU_GV.Today is stored as N-1.
                CU_DBAccess.getInstance.CmdAddParameter(cmd, "LetzteVerzinsung", DbType.Int32, CU_GV.Today.Year-1);

                // Sums the rows changed by all executions of the update.
                int anzahl_trans = 0;

                // The update runs once per variant in dtGPV, including variants that got no report
                // row in the counting pass.
                foreach (DataRow dr_gpv in dtGPV.Rows)
                {
                    long gpv_id = Convert.ToInt64(dr_gpv["GPV_ID"]);

                    cmd.CommandText = cmdtxt_update + gpv_id.ToString();
                    anzahl_trans += cmd.ExecuteNonQuery();
                }

                // alle Parameter entfernen
                cmd.Parameters.Clear();
                //----------------------------------------------------------

                //----------------------------------------------------------
                //Report
                foreach (DataRow dr_rep in dtReport.Rows)
                {
                    // A row is written when the account count is positive or when SaveNullRecs is
                    // set.
                    if (Convert.ToInt32(dr_rep["Anzahl"]) > 0 || GVars.getInstance.SaveNullRecs)
                    {
                        // Saldo_neu mirrors Saldo_alt and the interest and tax fields are zero, so
                        // each row records only the count and the balance of the converted
                        // accounts under this trans_id.
                        DBC_Report rep = new DBC_Report("V");

                        rep.TRANS_ID = trans_id;
                        rep.GPV_ID = Convert.ToInt64(dr_rep["GPV_ID"]);

                        rep.Jahr = CU_GV.Today.Year;
                        rep.Datum = CU_GV.Now;

                        rep.Eigenkapital = true;
                        rep.Anzahl = Convert.ToInt32(dr_rep["Anzahl"]);
                        rep.Saldo_alt = Convert.ToDecimal(dr_rep["Saldo"]);
                        rep.Saldo_neu = rep.Saldo_alt;
                        rep.Zinsaufwand = 0.0m;
                        rep.zvZinsaufwand = 0.0m;
                        rep.AGST = 0.0m;
                        rep.SOLI = 0.0m;
                        rep.KIST = 0.0m;

                        // Passing cmd's connection and transaction ties these inserts to the
                        // update, so both commit or roll back together.
                        rep.DBCTWrite(CU_Savemode.Insert, cmd.Connection, cmd.Transaction);
                    }
                }
                //----------------------------------------------------------

                trans.Commit();

                // The result is the count from the counting pass, not the ExecuteNonQuery total in
                // anzahl_trans.
                return konten_yearend;
            }
            catch (Exception ex)
            {
                // trans is still null when the failure happens before DBTAStart (e.g. no
                // transaction id could be drawn), hence the null-conditional call; the rethrow
                // keeps the message and the original inner exception.
                trans?.Rollback();
                throw new Exception(ex.Message, ex.InnerException);
            }
            finally
            {
                if (con != null)
                {
                    // Closes the connection after commit and after rollback alike.
                    CU_DBAccess.getInstance.DBClose(con);
                }
            }
        }

        /// <summary>
        /// Zinsabgrenzungsreports - gesamt
        /// </summary>
        /// <param name="appopt"></param>
        /// <param name="start"></param>
        /// <param name="ende"></param>
        /// <param name="gesamt_vz"></param>
        /// <param name="mit_salden"></param>
        /// <returns></returns>
        public int ZinsAbgrenzung(long appopt, DateTime start, DateTime ende, out Dictionary<string, C_Factors> gesamt_vz, bool mit_salden)
        {
            DataTable konten = null;
            // Resets the access counters so that the reads and writes logged in the finally block
            // cover only this run.
            CU_DBAccess.getInstance.ResetCounters();
            // Times the whole run for the summary log entry written in finally.
            Stopwatch st = new Stopwatch();
            st.Reset();
            st.Start(); ;
            long konten_anzahl = 0;

            // dtGPV is also handed to MU_LoadKonto for every account.
            DataTable dtGPV = null; //wird auch innerhalb von Funktionen gebraucht
            DataTable dtAGST = null;
            DataTable dtSOLI = null;
            DataTable dtKIST = null;
            C_SWDebug swdebug = null;

            try
            {
                //----------------------------------------------------
                if (!CUser.getInstance.Allowed(appopt))
                {
                    // The permission check comes before any reads or calculations.
                    throw new Exception("keine Berechtigung");
                }
                //----------------------------------------------------

                dtGPV = CBuLoStD.GetdtGPV(ReadMode.OnlySparkonten);

                // For each variant, the date list from GetTimeTable is split into consecutive
                // spans and each span's factors are checked.
                foreach (DataRow dr in dtGPV.Rows)
                {
                    long gpv_id = Convert.ToInt64(dr["GPV_ID"]);

                    //----------------------------------------------------
                    //Bestandsberechnung der Produktvarianten - ggf. erzwungen!
                    List<DateTime> ageList = GetTimeTable(start, ende, gpv_id);
                    // With fewer than two dates no span exists and nothing is checked for this
                    // variant.
                    if (ageList.Count >= 2)
                    {
                        int i;
                        // Every span except the last ends one day before the next start; the loop
                        // stops at Count-2, so afterwards i points to the last pair. Example with
                        // dates A, B, C: A..B-1 day is checked in the loop, then B..C including C.
                        // With exactly two dates the loop does not run and A..B is checked.
                        for (i = 0; i < ageList.Count - 2; i++)
                        {
                            DateTime cur = ageList[i];
                            DateTime next = ageList[i + 1];
                            CBuLoStD.TestTimespanFactors(cur, next.AddDays(-1), gpv_id);
                        }
                        CBuLoStD.TestTimespanFactors(ageList[i], ageList[i + 1], gpv_id);
                    }
                    //----------------------------------------------------
                }

                //----------------------------------------------------------
                gesamt_vz = CreateGPVStorage(start, ende);
                //----------------------------------------------------------

                konten_anzahl = CBuloKonto.GetAnzahlAktiveKontenFuerZinslauf();

                // The progress range is the active account count, taken before the account list
                // itself is read.
                CU_ProgressParam pp = new CU_ProgressParam(0, (int)konten_anzahl, 0);
                // Only the year of the end date appears in the log text.
                CU_Logging.Log(U_LogType.Info, $"ZinsAbgrenzung für {ende.Year} durchführen", string.Empty, string.Empty);

                // Only the first row of each tax table is passed to MU_LoadKonto, so each table
                // must contain at least one row or the indexing there throws.
                dtAGST = DBGet.getAllfromTableWhereTxteqTxt("T_STEUERN", "TechName", "AGST");
                dtSOLI = DBGet.getAllfromTableWhereTxteqTxt("T_STEUERN", "TechName", "SOLI");
                dtKIST = DBGet.getAllfromTableWhereTxteqTxt("T_STEUERN", "TechName", "KIST");

                //-------------------------------------------------------------
                //alle Konten im Zeitraum lesen (mit mind. 1 Buchung)
                if (konten_anzahl > 0)
                {
                    // The account count decides whether this branch runs at all; the list itself
                    // comes from a separate query.
                    konten = CBuloKonto.ReadKontoIDsZinslauf();

                    if (konten != null)
                    {
                        // Progress is reported about 200 times per run: with 10000 accounts modpp
                        // is 50, so updates come at 0, 50, 100 and so on; below 200 accounts the
                        // integer division gives 0, which is raised to 1 so the modulo never
                        // divides by zero.
                        int modpp = pp.MaxVal / 200;
                        modpp = Math.Max(modpp, 1);

                        foreach (DataRow dr in konten.Rows)
                        {
                            try
                            {
                                if (pp.Current % modpp == 0)
                                {
                                    // Percent is integer arithmetic, e.g. Current 50 of 10000
                                    // gives 0, Current 5000 gives 50.
                                    UpdateProgress(pp.Current * 100 / pp.MaxVal, string.Empty);
                                }

                                pp.Current++;

                                //Eck-/Kontodaten lesen
                                long k_id = Convert.ToInt64(dr["KONTO_ID"]);
                                // Each account is loaded together with the first AGST, SOLI and
                                // KIST rows and the variant table; a null result aborts the run
                                // below.
                                var konto = MU_LoadKonto(k_id, dtAGST.Rows[0], dtSOLI.Rows[0], dtKIST.Rows[0], dtGPV);

                                if (konto != null)
                                {
                                    //----------------------------------------------------------
                                    C_Factors v;
                                    List<C_Factors> vergDispo;
                                    List<C_Factors> vergUeblich;
                                    // mit_salden selects the calculation: Zinslauf when balances
                                    // are wanted, otherwise Zinslauf_EinAus.
                                    if (mit_salden)
                                        v = Zinslauf(konto, start, ende, out vergDispo, out vergUeblich, false, false, swdebug, true, true);
                                    else
                                        v = Zinslauf_EinAus(konto, start, ende, out vergDispo, out vergUeblich, false, false, swdebug, mit_salden);
                                    //----------------------------------------------------------
                                    if (v != null)
                                    {
                                        //Die Summierung erfolgt über den Produktvariantennamen der im Storing zur Anlage hinterlegt ist
                                        string key = konto.GPVtxt.Trim();

                                        // The dictionary indexer throws when the trimmed GPVtxt
                                        // has no entry from CreateGPVStorage; that case is
                                        // rethrown with the "Report-Summen:" prefix.
                                        try //wichtig wg. Ekw-Konten (Index-Probleme)
                                        {
                                            // Equity accounts are still calculated, but their
                                            // results are kept out of the sums.
                                            if (!Convert.ToBoolean(konto.Konto["Eigenkapital"]))
                                            {
                                                //----------------------------------------------------------
                                                //kumilierte Werte zuordnen
                                                gesamt_vz[key] += v;    //uses the overridden operator
                                                // After the combined addition through C_Factors'
                                                // operator, Anzahl and both balances are added
                                                // explicitly on the stored entry.
                                                gesamt_vz[key].Anzahl++;
                                                gesamt_vz[key].Kontosaldo_alt += v.Kontosaldo_alt;
                                                gesamt_vz[key].Kontosaldo_neu += v.Kontosaldo_neu;
                                                //----------------------------------------------------------
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            throw new Exception("Report-Summen: " + ex.Message, ex.InnerException);
                                        }
                                    }
                                    else
                                    {
                                        // A missing calculation result for any single account
                                        // stops the whole run.
                                        throw new Exception("Zinslauf keine Summen");
                                    }
                                }
                                else
                                {
                                    // The same applies when an account cannot be loaded.
                                    throw new Exception("Konto konnte nicht gelesen werden");
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any error for a single account ends the loop; only the prefixed
                                // message and the original inner exception are passed on.
                                throw new Exception("Loop Konten: " + ex.Message, ex.InnerException);
                            }
                        } //eof datatable-foreach

                        //wird nun extern für jede einzelne PDF-Datei erstellt

                        if (ZinsAbgrenzung_Check(ende.Year, ende.Month))
                        {
                            // Existing rows for the end month are removed first, so running a
                            // month again replaces its figures instead of adding to them; delete
                            // and save use separate connections and are not one transaction.
                            ZinsAbgrenzung_DeleteJahrMonat(ende.Year, ende.Month);
                        }

                        // Only entries with a positive Anzahl are written by the save.
                        ZinsAbgrenzung_Save(gesamt_vz, ende);

                        st.Stop();

                        // 1 is the only value returned; every failure path throws.
                        return 1;
                    }
                    else
                    {
                        throw new Exception("DataTable mit KontoNrn ist null");
                    }
                }
                else
                {
                    // Reached when the active account count is zero.
                    throw new Exception($"\nFür den angegebenen Zeitraum sind keine Konten verfügbar\n");
                }

            }
            catch (Exception ex)
            {
                // The full stack trace goes only to the log; the rethrown exception carries just
                // the prefixed message.
                CU_Logging.Log(U_LogType.Err, "ZinsAbgrenzung", ex.Message, ex.StackTrace);
                throw new Exception("ZinsAbgrenzung\n" + ex.Message);
            }
            finally
            {
                st.Stop();
                // The counters reset at the start give this run's database traffic, logged
                // together with the account count and the elapsed time.
                int reads = CU_DBAccess.getInstance.Reads;
                int writes = CU_DBAccess.getInstance.Writes;
                CU_Logging.Log(U_LogType.Info, "ZinsAbgrenzung gesamt", $"Konten: {konten_anzahl} | Reads: {reads} | Writes:{writes} | Dauer: {st.Elapsed}", string.Empty);

                // Releases the rows of the account list on every exit path.
                if (konten != null && konten.Rows.Count > 0) { konten.Clear(); }
            }
        }
        //===============================================================================
        public bool ZinsAbgrenzung_Save(Dictionary<string, C_Factors> summen, DateTime ultimo)
        {
            DbConnection con = null;
            DbTransaction trans = null; ;

            try
            {
                // If DBOpen returns null, the method returns false without writing anything.
                con = CU_DBAccess.getInstance.DBOpen();

                if (con != null)
                {
                    string[] cols = new string[]
                    {
                        "GPV_ID",
                        "Jahr",
                        "Monat",
                        "Stichtag",
                        "Anzahl",
                        "Saldo_alt",
                        "Saldo_neu",
                        "Zinsaufwand",
                        "zvZinsaufwand",
                        "Zinsgutschrift",
                        "AGST",
                        "SOLI",
                        "KIST",
                        "ValidSince",
                        "ChangedBy"
                    };

                    // One insert statement serves every row; only the parameter values change
                    // between executions.
                    string cmdtxt_insert = CU_DBAccess.CreateInsertCmdtxt("T_ZINSAG", cols);

                    // All inserts share this transaction, so the month's rows are stored all
                    // together or not at all.
                    trans = con.BeginTransaction();
                    DbCommand cmd = CU_DBAccess.getInstance.Provider.CreateCommand();
                    cmd.Connection = con;
                    cmd.Transaction = trans;

                    cmd.CommandText = cmdtxt_insert;

                    int jahr = ultimo.Year;
                    int monat = ultimo.Month;

                    // The parameters are created once with placeholder values; Jahr, Monat,
                    // Stichtag, ValidSince and ChangedBy stay fixed for every row, and the rest
                    // are overwritten per entry below.
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "GPV_ID", DbType.Int64, 0);
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "Jahr", DbType.Int32, jahr);
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "Monat", DbType.Int32, monat);
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "Stichtag", DbType.DateTime, ultimo);
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "Anzahl", DbType.Int32, 0);
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "Saldo_alt", DbType.Decimal, 0);
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "Saldo_neu", DbType.Decimal, 0);
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "Zinsaufwand", DbType.Decimal, 0);
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "zvZinsaufwand", DbType.Decimal, 0);
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "Zinsgutschrift", DbType.Decimal, 0);
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "AGST", DbType.Decimal, 0);
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "SOLI", DbType.Decimal, 0);
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "KIST", DbType.Decimal, 0);
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "ValidSince", DbType.DateTime, CU_GV.Now);
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "ChangedBy", DbType.String, CUser.getInstance.WinLogin);

                    foreach (KeyValuePair<string, C_Factors> summe in summen)
                    {
                        //anhand TechName die GPV_ID lesen
                        if (summe.Value.Anzahl > 0)
                        {
                            // Dictionary keys are variant tech names and are mapped back to a
                            // GPV_ID here; entries with Anzahl 0 are skipped entirely.
                            CU_DBAccess.getInstance.CmdSetParameter(cmd, "GPV_ID", CBuLoStD.GetGPVIDfromTechName(summe.Key));
                            CU_DBAccess.getInstance.CmdSetParameter(cmd, "Anzahl", summe.Value.Anzahl);
                            CU_DBAccess.getInstance.CmdSetParameter(cmd, "Saldo_alt", summe.Value.Kontosaldo_alt);
                            CU_DBAccess.getInstance.CmdSetParameter(cmd, "Saldo_neu", summe.Value.Kontosaldo_neu);
                            CU_DBAccess.getInstance.CmdSetParameter(cmd, "Zinsaufwand", summe.Value.Zinsaufwand);
                            CU_DBAccess.getInstance.CmdSetParameter(cmd, "zvZinsaufwand", summe.Value.zvZinsaufwand);
                            CU_DBAccess.getInstance.CmdSetParameter(cmd, "Zinsgutschrift", summe.Value.Zinsgutschrift);
                            // Taxes are stored as absolute values, e.g. an AGST sum of -12.50 is
                            // written as 12.50.
                            CU_DBAccess.getInstance.CmdSetParameter(cmd, "AGST", Math.Abs(summe.Value.AGST));
                            CU_DBAccess.getInstance.CmdSetParameter(cmd, "SOLI", Math.Abs(summe.Value.SOLI));
                            CU_DBAccess.getInstance.CmdSetParameter(cmd, "KIST", Math.Abs(summe.Value.KIST));

                            cmd.ExecuteNonQuery();
                        }
                    }

                    trans.Commit();
                    // The flag is cleared only after a successful commit.
                    CU_GV.ZinsAbgrenzung_BestandFix = false;
                    return true;
                }
                else
                {
                    // No connection means nothing was written; callers see false instead of an
                    // exception.
                    return false;
                }
            }
            catch (Exception ex)
            {
                // trans is null when the failure happens before BeginTransaction, hence the
                // null-conditional rollback.
                trans?.Rollback();
                throw new Exception(ex.Message, ex.InnerException);
            }
            finally
            {
                // The connection is closed only while it is still open.
                if (con != null && con.State == ConnectionState.Open)
                {
                    CU_DBAccess.getInstance.DBClose(con);
                }
            }
        }
        //===============================================================================
        public DataTable ZinsAbgrenzung_ReadJahrMonat(int jahr, int monat)
        {
            try
            {
                // Year and month are integers formatted straight into the statement; every column
                // of the matching T_ZINSAG rows is returned.
                string sql = string.Format("SELECT * FROM {0} WHERE {1}={2} AND {3}={4}",
                    "T_ZINSAG", "Jahr", jahr, "Monat", monat);

                return CU_DBAccess.getInstance.DBRead(sql);
            }
            catch(Exception ex)
            {
                throw new Exception("Read ZinsAbgrenzung_JahrMonat: " + ex.Message, ex.InnerException);
            }
        }
        //===============================================================================
        public void ZinsAbgrenzung_DeleteJahrMonat(int jahr, int monat)
        {
            DbConnection con = null;

            try
            {
                con = CU_DBAccess.getInstance.DBOpen();

                if (con != null)
                {
                    // Deletes every row of the given year and month, whatever its variant.
                    string sql = string.Format("delete from {0} where {1}={2} and {3}={4}",
                        "T_ZINSAG", "Jahr", jahr, "Monat", monat);

                    DbCommand cmd = CU_DBAccess.getInstance.Provider.CreateCommand();
                    cmd.Connection = con;
                    cmd.CommandText = sql;

                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Löschen ZinsAbgrenzung_JahrMonat: " + ex.Message, ex.InnerException);
            }
            finally
            {
                if (con != null && con.State == ConnectionState.Open)
                {
                    CU_DBAccess.getInstance.DBClose(con);
                }
            }
        }
        //===============================================================================
        public void ZinsAbgrenzung_DeleteGPVJahrMonat(Dictionary<string, C_Factors> summen, int jahr, int monat)
        {
            DbConnection con = null;

            try
            {
                // Builds the id list with a leading comma per entry, e.g. ids 3 and 8 give ",3,8",
                // which the Substring below trims to "3,8".
                string sIds = string.Empty;
                foreach (KeyValuePair<string, C_Factors> summe in summen)
                {
                    //anhand TechName die GPV_ID lesen
                    if (summe.Value.Anzahl > 0)
                    {
                        // Only entries with a positive Anzahl contribute an id, matching what
                        // ZinsAbgrenzung_Save writes.
                        sIds += string.Format(",{0}", CBuLoStD.GetGPVIDfromTechName(summe.Key));
                    }
                }

                // With no qualifying entries no connection is opened and nothing is deleted.
                if (sIds.Length > 0)
                {
                    sIds = sIds.Substring(1);

                    con = CU_DBAccess.getInstance.DBOpen();

                    if (con != null)
                    {
                        // Unlike ZinsAbgrenzung_DeleteJahrMonat, this removes only the listed
                        // variants' rows for the given year and month.
                        string sql = string.Format("delete from {0} where {1}={2} and {3}={4} and {5} in ({6})",
                            "T_ZINSAG", "Jahr", jahr, "Monat", monat,
                            "GPV_ID", sIds);

                        DbCommand cmd = CU_DBAccess.getInstance.Provider.CreateCommand();
                        cmd.Connection = con;
                        cmd.CommandText = sql;

                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Löschen ZinsAbgrenzung_JahrMonat: " + ex.Message, ex.InnerException);
            }
            finally
            {
                if (con != null && con.State == ConnectionState.Open)
                {
                    CU_DBAccess.getInstance.DBClose(con);
                }
            }
        }
        //===============================================================================
        public bool ZinsAbgrenzung_Check(int jahr, int monat)
        {
            bool ret = false;

            try
            {
                // Counts the stored rows for the given year and month; ZinsAbgrenzung uses a
                // positive count to trigger the delete before saving.
                string sql = string.Format("SELECT COUNT({0}) FROM {1} WHERE {2}={3} AND {4}={5}",
                    "ZINSAG_ID", "T_ZINSAG", "Jahr", jahr, "Monat", monat);

                DataTable result = CU_DBAccess.getInstance.DBRead(sql);

                // An empty result or a NULL count yields false.
                if (result != null && result.Rows.Count > 0 && result.Rows[0][0] != DBNull.Value)
                {
                    ret = (Convert.ToInt32(result.Rows[0][0]) > 0);
                }

                return ret;
            }
            catch (Exception ex)
            {
                throw new Exception("ZinsAbgrenzung_Check:" + ex.Message, ex.InnerException);
            }
        }
        //===============================================================================
        public int CreateReport_ZinsAbgrenzung(long transID, DateTime stichtag, DataTable data)
        {
            // With reports disabled the result is 0, the same value as a successful run.
            if (DisableReports) { return 0; }

            try
            {
                CU_PdfDoc pdfDoc = CreateReport_ZinsAbgrenzung_PDFDoc(transID, stichtag, data);

                if (pdfDoc != null)
                {
                    // The built document is passed on together with the transaction id to be saved
                    // and shown.
                    Report_SaveShow_PDF(pdfDoc, true, transID);
                    return 0;
                }
                else
                {
                    // -1 signals that no document could be built.
                    return -1;
                }
            }
            catch (Exception ex)
            {
                // Only the message is passed on; the inner exception and stack trace are not.
                throw new Exception(ex.Message);
            }
        }
        //===============================================================================
        public CU_PdfDoc CreateReport_ZinsAbgrenzung_PDFDoc(long transID, DateTime stichtag, DataTable data)
        {
            if (DisableReports) { return null; }

            try
            {
                // mon is the year, an underscore and the two-digit month, used in the log text and
                // in the file name.
                string mon = string.Format("{0}_{1}", stichtag.Year, stichtag.ToString("MM"));
                CU_Logging.Log(U_LogType.Info, "Report 'Zinsabgrenzung' erstellen für " + mon, string.Empty, string.Empty);

                // The report mode must be set before output, since the output function depends on
                // it.
                myReportMode = ReportMode.RM_Zinsabgrenzung;  //wichtig für die Ausgabefunktion!

                CCtrlStatistik ctrl = CCtrlStatistik.getInstance;
                // The file goes to the accounting reports folder; its name combines mon with a
                // timestamp from DateForFilename.
                string outputPDF = string.Format("{0}\\ZAG_{1}_{2}.pdf", ctrl.PathReportsBuchhaltung, mon, CU_GV.DateForFilename(CU_GV.Now));
                string titreport = CU_GV.KundenName + " - Zinsabgrenzung per " + stichtag.ToShortDateString();
                string ortderausgabe = CU_GV.KundenOrt;
                string logo = string.Empty;

                // The logo is used only when printing is enabled, the path is not empty and the
                // file exists; otherwise logo stays empty.
                if (PrintKundenLogo && (KundenLogo.Length > 0) && File.Exists(KundenLogo))
                {
                    logo = KundenLogo;
                }

                try
                {
                    CU_PdfDoc pdfDoc = new CU_PdfDoc(outputPDF, titreport, logo, 80.0f, ortderausgabe, CUser.getInstance.WinLogin);

                    // The page is rotated before Open is called.
                    pdfDoc.Rotate(true);
                    pdfDoc.Open();
                    //---------------------------
                    BaseFont bf = BaseFont.CreateFont(pdfDoc.BFName, BaseFont.CP1252, BaseFont.NOT_EMBEDDED);
                    Font ft_th = new Font(bf, 10.0f, Font.BOLD | Font.UNDERLINE);
                    Font ft_data = new Font(bf, 10.0f, Font.NORMAL);
                    //---------------------------
                    pdfDoc.FontSize = 11;
                    pdfDoc.FontAttr = iTextSharp.text.Font.BOLD;
                    pdfDoc.PadTop = 5;
                    pdfDoc.PadBottom = 5;
                    pdfDoc.PadLeft = 0;
                    pdfDoc.PadRight = 5;

                    pdfDoc.Border = 0;

                    //---------------------------
                    pdfDoc.Doc.Add(new Paragraph(20, "Zinsabgrenzung aktiver Sparkonten in Sparbuch UL", ft_th));
                    //---------------------------
                    {
                        //Zeitraum-tab
                        CU_Pdf_Table zr = new CU_Pdf_Table(90, 0, 10);
                        zr.SetPadding(0,0,5,5);
                        zr.AddColumn(1, 0, 10);
                        zr.AddColumn(2, 0, 10);

                        // The period shown always starts on January 1 of the cutoff date's year
                        // and ends on the cutoff date itself.
                        DateTime von = new DateTime(stichtag.Year, 1, 1);
                        DateTime bis = stichtag;

                        zr.AddRow(new string[] { "Zeitraum:" });
                        zr.AddRow(new string[] { "Von:", von.ToShortDateString() });
                        zr.AddRow(new string[] { "Bis (Stichtag):", bis.ToShortDateString() });
                        // Creation date and author are taken from the first data row, so data must
                        // contain at least one row.
                        zr.AddRow(new string[] { "Erstellt am:", Convert.ToDateTime(data.Rows[0]["ValidSince"]).ToShortDateString() });
                        zr.AddRow(new string[] { "Erstellt von", data.Rows[0]["ChangedBy"].ToString() });

                        pdfDoc.Doc.Add(zr.Table);
                    }
                    //---------------------------
                    {
                        pdfDoc.Doc.Add(new Paragraph(15, "Hinweise:", ft_th));

                        string hinw = "Die Berechnung der Zinsabgrenzung erfolgt für alle aktiven und verzinslichen Konten.\n" +
                            "Vereinnahmte Konten werden als nicht verzinsliche Konten nicht berücksichtigt.\n" +
                            "Zinserfolg nach Steuern = Zinsansprüche - Steuerabzüge";

                        // The extra note appears only when CU_GV.ZinsAbgrenzung_Forced is set.
                        if (CU_GV.ZinsAbgrenzung_Forced) { hinw += "\nOhne Zinsabgrenzung des Vormonats sind keine Bestandsänderungen möglich."; }

                        pdfDoc.Doc.Add(new Paragraph(15, hinw, ft_data));
                    }
                    //---------------------------
                    int fsize = 13; //Schriftgröße Header

                    // Nine columns: the variant name gets weight 2 and the eight figure columns
                    // share the remaining widths, matching the nine header cells below.
                    CU_Pdf_Table stamm = new CU_Pdf_Table(100, 0, 20);
                    stamm.AddColumn(2, 0, 10, 0, fsize);
                    stamm.AddColumn(0.6f, 2, 10, 0, fsize);
                    stamm.AddColumn(1.2f, 2, 10, 0, fsize);
                    stamm.AddColumn(0.9f, 2, 10, 0, fsize);
                    stamm.AddColumn(0.9f, 2, 10, 0, fsize);
                    stamm.AddColumn(0.9f, 2, 10, 0, fsize);
                    stamm.AddColumn(0.9f, 2, 10, 0, fsize);
                    stamm.AddColumn(0.9f, 2, 10, 0, fsize);
                    stamm.AddColumn(0.9f, 2, 10, 0, fsize);

                    stamm.SetPadding(5, 2, 5, 5);
                    stamm.Background = Color.LIGHT_GRAY;
                    // The header row is drawn on a gray background; the background is switched to
                    // white afterwards for the data rows.
                    stamm.AddRow(
                        new string[] { "Produktvariante", "Anzahl\nKonten", "Saldo\nzum Stichtag", "Zins-\nAnsprüche",
                        "AGST", "SOLI", "KIST", "Summe\nSteuerabzüge", "Zinserfolg\nnach Steuern" }, 10, 1, fsize);

                    stamm.Background = Color.WHITE;
                    fsize = 12; //Schriftgröße Header

                    int anzahl_sum = 0;
                    decimal saldo_sum = 0.0m;
                    decimal zinsaufwand_sum = 0.0m;
                    decimal agst_sum = 0.0m;
                    decimal soli_sum = 0.0m;
                    decimal kist_sum = 0.0m;
                    decimal ster_sum = 0.0m;
                    decimal zinserfolg_sum = 0.0m;

                    for (int ix = 0; ix < data.Rows.Count; ix++)
                    {
                        DataRow dr = data.Rows[ix];

                        // The variant name is looked up from the stored GPV_ID.
                        string gpv = CBuLoStD.GetNamefromGPVID(Convert.ToInt64(dr["GPV_ID"]));

                        int anzahl = Convert.ToInt32(dr["Anzahl"]);
                        // The "Saldo zum Stichtag" column shows the stored Saldo_alt.
                        decimal saldo = Convert.ToDecimal(dr["Saldo_alt"]);
                        decimal zinsaufwand = Convert.ToDecimal(dr["Zinsaufwand"]);
                        decimal agst = Convert.ToDecimal(dr["AGST"]);
                        decimal soli = Convert.ToDecimal(dr["SOLI"]);
                        decimal kist = Convert.ToDecimal(dr["KIST"]);
                        // Total tax per row is the sum of the three stored taxes, e.g. AGST 25.00
                        // + SOLI 1.37 + KIST 0.00 = 26.37.
                        decimal ster = agst + soli + kist;
                        // The last column is read from Zinsgutschrift as stored and is not
                        // computed from the other columns.
                        decimal zinserfolg = Convert.ToDecimal(dr["Zinsgutschrift"]);

                        stamm.AddRow(new string[] { gpv, anzahl.ToString(), $"{CU_GV.ToCurrency(saldo)}",
                        $"{CU_GV.ToCurrency(zinsaufwand)}", $"{CU_GV.ToCurrency(agst)}", $"{CU_GV.ToCurrency(soli)}",
                        $"{CU_GV.ToCurrency(kist)}", $"{CU_GV.ToCurrency(ster)}", $"{CU_GV.ToCurrency(zinserfolg)}" }, 10, 0, fsize);

                        // Running totals for the footer row, one per displayed column.
                        anzahl_sum += anzahl;
                        saldo_sum += saldo;
                        zinsaufwand_sum += zinsaufwand;
                        agst_sum += agst;
                        soli_sum += soli;
                        kist_sum += kist;
                        ster_sum += ster;
                        zinserfolg_sum += zinserfolg;
                    }

                    // The footer "Gesamt" row uses the running totals in the same column order as
                    // the data rows.
                    fsize = 15; //Schriftgröße Header

                    //Fußzeile
                    stamm.AddRow(new string[] { "Gesamt", anzahl_sum.ToString(), $"{CU_GV.ToCurrency(saldo_sum)}",
                        $"{CU_GV.ToCurrency(zinsaufwand_sum)}", $"{CU_GV.ToCurrency(agst_sum)}",
                        $"{CU_GV.ToCurrency(soli_sum)}", $"{CU_GV.ToCurrency(kist_sum)}",
                        $"{CU_GV.ToCurrency(ster_sum)}", $"{CU_GV.ToCurrency(zinserfolg_sum)}" }, 10, 0, fsize);

                    pdfDoc.Doc.Add(stamm.Table);

                    // The document is closed before it is returned; CreateReport_ZinsAbgrenzung
                    // then hands it to Report_SaveShow_PDF.
                    pdfDoc.Close();

                    return pdfDoc;
                }
                catch (Exception ex)
                {
                    // The inner handler passes on only the message, which the outer handler logs
                    // with its stack trace before rethrowing.
                    throw new Exception(ex.Message);
                }
            }
            catch (Exception ex)
            {
                CU_Logging.Log(U_LogType.Err, "Report ZinsAbgrenzung", ex.Message, ex.StackTrace);
                throw new Exception(ex.Message);
            }
        }
        //===============================================================================
        static bool KontoAllowed(long kid)
        {
            DbCommand cmd;
            DataTable dt;
            string strSQL;

            try
            {
                // A kid of 0 or less returns true without querying the database.
                if (kid > 0)
                {
                    // An account counts as allowed only when a row exists with this KONTO_ID,
                    // StatusClosed false and Status true; GenPara builds the two parameter
                    // conditions.
                    strSQL = string.Format("SELECT * FROM {0}", "T_KONTEN");
                    strSQL += string.Format(" Where {0} AND {1} AND KONTO_ID={2}",
                        DBGet.GenPara("StatusClosed", "="),
                        DBGet.GenPara("Status", "="), kid);

                    cmd = CU_DBAccess.getInstance.Provider.CreateCommand();
                    cmd.CommandText = strSQL;
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "StatusClosed", DbType.Boolean, false);
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "Status", DbType.Boolean, true);
                    dt = CU_DBAccess.getInstance.DBRead(cmd);

                    if (dt != null && dt.Rows.Count > 0)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else { return true; }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex.InnerException);
            }
        }
        //===============================================================================
        public static long Max_BUCH_ID()
        {
            try
            {
                // Column and table names are interpolated constants, so the statement is fixed
                // text.
                string strSQL = $"SELECT MAX({"BUCH_ID"}) FROM {"T_BUCHUNGEN"}";

                DataTable dt = CU_DBAccess.getInstance.DBRead(strSQL);
                // An empty table or a NULL maximum (no bookings at all) yields 0.
                if (dt != null && dt.Rows.Count > 0 && dt.Rows[0][0] != DBNull.Value)
                {
                    return Convert.ToInt64(dt.Rows[0][0]);
                }
                else
                {
                    return 0;
                }
            }
            catch (Exception ex)
            {
                // The error is logged with its stack trace, and only the message is rethrown.
                CU_Logging.Log(U_LogType.Err, "Max_BUCH_ID: ", ex.Message, ex.StackTrace);
                throw new Exception(ex.Message);
            }
        }
    }
}
