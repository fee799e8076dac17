/*
 * Opens stored tax certificates, reads account flags, deletes accounts, looks up church-tax
 * (KiStAM) data and computes the taxes withheld on account interest. All database work goes
 * through the CU_DBAccess singleton, and most methods log an error and rethrow it as a new
 * Exception prefixed with the method's name. In the tax chain, Steuerrechnung calls
 * AgSt_Berechnung first and then KiSt_Berechnung on the AGST it produced, adds the Soli, and books
 * everything into the C_Factors passed by ref. The church-tax rate comes from T_KISTAM_INFO when
 * GVars UseKistam is set; otherwise it comes from the confession table and the account factor
 * KIST. Zinsrechnung produces the interest data, either through the KKV methods or through
 * Zinslauf, and then sets the new balance.
 */
using SBUL_BusinessLogic;
using ZenmeVio;
using SCUser;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using static ZenmeVio.CU_Pdf_Overlay;

namespace TelraRa
{
    public partial class CCtrlKonto : CCtrlReport
    {
        //STE Bescheinigung erstellen
        public Boolean STBErstellen(CKonto konto, Int64 stbid)
        {
            DbDataReader DBReader = null;
            DbConnection cn = null;

            try
            {
                // Mark the konto as having an individual Steuerbescheinigung.
                DbCommand updatecmd = CU_DBAccess.getInstance.Provider.CreateCommand();
                // CreateUpdateCmdtxt is given the table, the column to set and the key column, and
                // the two parameters below are added under those same names.
                String updatecmdstr = CU_DBAccess.getInstance.CreateUpdateCmdtxt("T_KONTEN", "IndivSteuerBesch", "KONTO_ID");
                updatecmd.CommandText = updatecmdstr;
                CU_DBAccess.getInstance.CmdAddParameter(updatecmd, "IndivSteuerBesch", DbType.Boolean, true);
                CU_DBAccess.getInstance.CmdAddParameter(updatecmd, "KONTO_ID", DbType.Int64, konto.Konto_ID);
                // Nothing in this method resets the flag, so it stays set even when a later step
                // throws.
                CU_DBAccess.getInstance.DBWrite(CU_Savemode.UPDATE, updatecmd, "T_KONTEN", konto.Konto_ID);

                // Look up the Steuerbescheinigung.
                String stbsql = String.Format(@"SELECT * from {0} WHERE {1}={2}", "T_STEUERBESCH", "STEUERBESCH_ID", stbid);
                // DBLookUp yields one row or null. If no certificate row exists, isersatz stays
                // false and the later read of stb["Zeitraum_bis"] throws, which the catch turns
                // into an "STB erstellen:" exception.
                DataRow stb = CU_DBAccess.getInstance.DBLookUp(stbsql);
                Boolean isersatz = false;
                if (stb != null)
                {
                    // Check whether Original report available. If not we create the report.
                    if (stb["Original_Doc"] == System.DBNull.Value)
                        AddReports_Steuerbesch(stbid);

                    // Ersatz selects the output path. When it is true the stored PDF is stamped as
                    // a replacement. When it is false the plain PDF is written out and Ersatz is
                    // then set to true, so the next call for the same stbid produces a stamped
                    // replacement.
                    isersatz = Convert.ToBoolean(stb["Ersatz"]);
                }

                // Open connection.
                cn = CU_DBAccess.getInstance.DBOpen();

                // Read the report from T_STEUERBESCH.
                if (cn != null && cn.State == ConnectionState.Open)
                {
                    String sqltxt = String.Format("SELECT {0} FROM {1}", "Original_Doc", "T_STEUERBESCH");
                    // GenPara builds the condition for the STEUERBESCH_ID parameter, which is
                    // added under the same name just below.
                    sqltxt = sqltxt + String.Format(" WHERE {0}", DBGet.GenPara("STEUERBESCH_ID", "=",null));
                    DbCommand readcmd = CU_DBAccess.getInstance.Provider.CreateCommand();
                    readcmd.Connection = cn;
                    readcmd.CommandText = sqltxt;
                    CU_DBAccess.getInstance.CmdAddParameter(readcmd, "STEUERBESCH_ID", DbType.Int64, stbid);
                    // ExecuteScalar returns null when no row matches, and a DBNull Original_Doc
                    // makes the byte[] cast throw InvalidCastException.
                    byte[] result = (byte[])readcmd.ExecuteScalar();

                    if (isersatz)
                    {
                        // Add Overlay
                        CU_Pdf_Overlay overlay = new CU_Pdf_Overlay(result);
                        // The overlay text uses the overlay's base font at 20 points, bold and
                        // gray.
                        iTextSharp.text.Font FontOverlay = new iTextSharp.text.Font(overlay.BFont, 20, iTextSharp.text.Font.BOLD, iTextSharp.text.Color.GRAY);
                        iTextSharp.text.pdf.PdfContentByte content = overlay.GetPageContent(1);
                        // GetPageContent(1) puts the stamp on the first page only.
                        overlay.PDoc.TextBox(content, "Ersatzbescheinigung", 100, 50, 180, 80, 20, FontOverlay, iTextSharp.text.Element.ALIGN_LEFT);

                        //Close
                        overlay.Close();

                        // Replace result with overlay result
                        result = overlay.NewStream.ToArray();
                    }
                    else
                    {
                        // set Flag over-written to true
                        readcmd.Parameters.Clear();
                        String updatesqltxt = CU_DBAccess.getInstance.CreateUpdateCmdtxt("T_STEUERBESCH", "Ersatz", "STEUERBESCH_ID");
                        readcmd.CommandText = updatesqltxt;
                        CU_DBAccess.getInstance.CmdAddParameter(readcmd, "Ersatz", DbType.Boolean, true);
                        CU_DBAccess.getInstance.CmdAddParameter(readcmd, "STEUERBESCH_ID", DbType.Int64, stbid);
                        CU_DBAccess.getInstance.DBWrite(CU_Savemode.UPDATE, readcmd, "T_STEUERBESCH", konto.Konto_ID);
                    }

                    // Save data to disc and show the file.
                    DateTime bis = Convert.ToDateTime(stb["Zeitraum_bis"]);
                    String DirOutputPath = CCtrlStatistik.getInstance.PathReportsAufloesung;
                    // KontoNr 4711, stbid 12 and a period ending in year Y give
                    // "4711_STB12_YE.pdf" for a replacement, or "4711_STB12_Y.pdf" for the first
                    // output. FileMode.Create overwrites an existing file with the same name, so
                    // repeated replacement outputs replace one another on disk.
                    String filename = String.Format("{0}_STB{1}_{2}{3}.pdf", konto.KontoNr, stbid,bis.Year, isersatz?"E":"");
                    String filepath = Path.Combine(DirOutputPath, filename);
                    FileStream file = new FileStream(filepath, FileMode.Create, FileAccess.Write);
                    file.Write(result, 0, result.Length);
                    file.Flush();
                    file.Close();

                    // Show Document
                    ProcessStartInfo processstartinfo = new ProcessStartInfo(filepath);
                    processstartinfo.WindowStyle = ProcessWindowStyle.Normal;
                    Process.Start(processstartinfo);
                }
                return true;
            }
            catch (Exception ex)
            {
                ZenmeVio.CU_Logging.Log(U_LogType.DBCmd, "STB erstellen: ", ex.Message, ex.StackTrace);
                // The new exception keeps only the message; the stack trace survives only in the
                // log entry above.
                throw new Exception("STB erstellen:" + ex.Message);
            }
            finally
            {
                if (DBReader != null)
                {
                    DBReader.Close();
                }
                // The connection is closed and disposed on every path, including after the rethrow
                // from the catch block.
                if (cn != null && cn.State != ConnectionState.Closed)
                {
                    cn.Close();
                    cn.Dispose();
                }
            }
        }

        public Boolean IsClosed(Int64 kontoid)
        {
            // A missing row, a null table and any exception all give false, including the
            // exception from Convert.ToBoolean on a DBNull StatusClosed. A false result therefore
            // does not separate "open" from "could not be read".
            try
            {
                DataTable dt = DBGet.getColumnsFromTableWhereValeqVal("StatusClosed", "T_KONTEN", "KONTO_ID", kontoid);
                if (dt != null && dt.Rows.Count > 0)
                    return Convert.ToBoolean(dt.Rows[0]["StatusClosed"]);

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public Boolean IsAuffangKonto(Int64 kontoid)
        {
            // This follows the same pattern as IsClosed for the IsAuffang column: errors and
            // missing rows yield false.
            try
            {
                DataTable dt = DBGet.getColumnsFromTableWhereValeqVal("IsAuffang", "T_KONTEN", "KONTO_ID", kontoid);
                if (dt != null && dt.Rows.Count > 0)
                    return Convert.ToBoolean(dt.Rows[0]["IsAuffang"]);
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public Boolean KontoLoeschen(Int64 kontoID, ref Int32 anz_kts, ref Int32 anz_nts, ref Int32 anz_pers)
        {
            DbConnection cn = null;
            DbCommand readcmd;
            DbTransaction ta = null;

            // The steps run in a fixed order: check that the account exists, obtain a transaction
            // number, open the database transaction, delete, then commit. The counters passed by
            // ref are filled by CBuloKonto.Konto_Loeschen.
            try
            {
                // Check whether we have valid Konto:
                String sql = String.Format(@"SELECT * from {0} WHERE {1}={2}", "T_KONTEN", "KONTO_ID", kontoID);
                DataRow rowKonto = CU_DBAccess.getInstance.DBLookUp(sql);
                // An unknown id throws before any transaction number or database transaction is
                // created.
                if (rowKonto == null)
                    throw new Exception("KontoID nicht gefunden");

                // Write log DBC_Trans
                TRANS_ID = 0;

                // Get a new unique number TRANS_ID
                DBC_Trans TA = new DBC_Trans("L", kontoID);
                // Add returns the new number, and zero or below counts as failure. Because Add
                // runs before DBTAStart, its entry is not part of ta and is not undone by the
                // rollback below.
                if ((TRANS_ID = TA.Add()) <= 0)
                    throw new Exception("Es konnte keine Transaktions-ID vergeben werden");

                // DBTAStart hands back the connection, the command and the transaction through out
                // parameters. Konto_Loeschen works through that command, and ta then commits or
                // rolls back.
                CU_DBAccess.getInstance.DBTAStart(out cn, out readcmd, out ta);

                //Loeschen durchfuehren
                CBuloKonto.Konto_Loeschen(readcmd, kontoID, ref anz_kts, ref anz_nts, ref anz_pers, TRANS_ID);
                ta.Commit();
                CU_Logging.Log(U_LogType.Info, "Konto ID=" + kontoID + "gelöscht.", "", "");

                return true;
            }
            catch (Exception ex)
            {
                CU_Logging.Log(U_LogType.DBCmd, "Fehler Konto ID=" + kontoID + " löschen", ex.Message, ex.StackTrace);
                // ta is null when the failure happened before DBTAStart, so in that case there is
                // nothing to roll back.
                if (ta != null)
                    ta.Rollback();
                throw new Exception("Konto Löschen: " + ex.Message);
            }
            finally
            {
                // Close DB connection
                if (cn != null) CU_DBAccess.getInstance.DBClose(cn);
            }
        }

        public Int64 GetReligionID(Int64 pid, DateTime datum)
        {
            // Joins T_KISTAM_INFO.KiStAM to T_RELIGIONEN.Nummer for one person and keeps rows
            // whose GueltigVon..GueltigBis range contains datum. It returns RELIGION_ID of the row
            // with the highest KISTAM_ID, or 0 when no row matches.
            try
            {
                string sql = String.Format(@"SELECT * FROM {0} INNER JOIN {1} ON {0}.{2}={1}.{3} WHERE {4}={5}",
                    "T_KISTAM_INFO", "T_RELIGIONEN",
                    "KiStAM", "Nummer",
                    "PERSON_ID", pid);
                // Both bounds are compared with the same datum, which is added below as two
                // parameters named after the columns.
                sql += String.Format(" AND {0} AND {1}",
                    DBGet.GenPara("GueltigVon", "<="),
                    DBGet.GenPara("GueltigBis", ">="));
                // With overlapping valid ranges, the descending order makes Rows[0] the record
                // with the highest KISTAM_ID.
                sql += String.Format(" ORDER BY {0} DESC", "KISTAM_ID");

                DbCommand readcmd = CU_DBAccess.getInstance.Provider.CreateCommand();
                readcmd.CommandText = sql;
                CU_DBAccess.getInstance.CmdAddParameter(readcmd, "GueltigVon", DbType.DateTime, datum);
                CU_DBAccess.getInstance.CmdAddParameter(readcmd, "GueltigBis", DbType.DateTime, datum);

                DataTable dt = CU_DBAccess.getInstance.DBRead(readcmd);
                if (dt != null && dt.Rows.Count > 0)
                {
                    return Convert.ToInt64(dt.Rows[0]["RELIGION_ID"]);
                }
                return 0;
            }
            catch (Exception ex)
            {
                throw new Exception("GetKISTAM_Info\n" + ex.Message);
            }
        }

        public DataRow GetKISTAM_Info(Int64 pid, DateTime datum)
        {
            // Uses the same person and validity filter as GetReligionID without the join and
            // returns the whole row with the highest KISTAM_ID, or null.
            try
            {
                string sql = String.Format(@"SELECT * FROM {0} WHERE {1}={2}", 
                    "T_KISTAM_INFO", "PERSON_ID", pid);
                sql += String.Format(" AND {0} AND {1}",
                    DBGet.GenPara("GueltigVon", "<="),
                    DBGet.GenPara("GueltigBis", ">="));
                sql += String.Format(" ORDER BY {0} DESC", "KISTAM_ID");

                DbCommand readcmd = CU_DBAccess.getInstance.Provider.CreateCommand();
                readcmd.CommandText = sql;
                CU_DBAccess.getInstance.CmdAddParameter(readcmd, "GueltigVon", DbType.DateTime, datum);
                CU_DBAccess.getInstance.CmdAddParameter(readcmd, "GueltigBis", DbType.DateTime, datum);

                DataTable dt = CU_DBAccess.getInstance.DBRead(readcmd);
                if (dt != null && dt.Rows.Count > 0)
                {
                    return dt.Rows[0];
                }
                return null;
            }
            catch (Exception ex)
            {
                throw new Exception("GetKISTAM_Info\n" + ex.Message);
            }
        }

        public string GetKiStAM(Int64 pid, DateTime datum)
        {
            try
            {
                // No valid row gives "". A DBNull KiStAM also gives "", because DBNull.ToString
                // returns an empty string.
                string kistam = "";
                DataRow row = GetKISTAM_Info(pid, datum);
                if(row != null)
                {
                    kistam = row["KiStAM"].ToString();
                }
                return kistam;
            }
            catch (Exception ex)
            {
                throw new Exception("GetKiStAM\n" + ex.Message);
            }
        }

        public decimal GetKISTAM_Info(Int64 pid, DateTime datum, out string kistam)
        {
            try
            {
                // kistam is set at the start, so a person without a valid row gets an empty code
                // and a rate of 0.
                kistam = "";
                decimal kistsatz = 0.0M;

                string sql = String.Format(@"SELECT * FROM {0} WHERE {1}={2}",
                    "T_KISTAM_INFO", "PERSON_ID", pid);
                sql += String.Format(" AND {0} AND {1}",
                    DBGet.GenPara("GueltigVon", "<="),
                    DBGet.GenPara("GueltigBis", ">="));
                sql += String.Format(" ORDER BY {0} DESC", "KISTAM_ID");

                DbCommand readcmd = CU_DBAccess.getInstance.Provider.CreateCommand();
                readcmd.CommandText = sql;
                CU_DBAccess.getInstance.CmdAddParameter(readcmd, "GueltigVon", DbType.DateTime, datum);
                CU_DBAccess.getInstance.CmdAddParameter(readcmd, "GueltigBis", DbType.DateTime, datum);

                DataTable dt = CU_DBAccess.getInstance.DBRead(readcmd);
                if (dt != null && dt.Rows.Count > 0)
                {
                    if (dt.Rows[0]["KiStAM"] != DBNull.Value)
                        kistam = dt.Rows[0]["KiStAM"].ToString();
                    if (dt.Rows[0]["KiStSatz"] != DBNull.Value)
                        decimal.TryParse(dt.Rows[0]["KiStSatz"].ToString(), out kistsatz);
                }
                return kistsatz;
            }
            catch (Exception ex)
            {
                throw new Exception("GetKISTAM_Info\n" + ex.Message);
            }
        }

        public DataRow GetKISTAM_Exp(Int64 pid, DateTime datum)
        {
            try
            {
                // Matches the calendar year of datum rather than a validity range and keeps only
                // rows with ReturnCode 0. There is no ORDER BY, so with several matches Rows[0] is
                // whichever row the database returns first.
                string sql = String.Format(@"SELECT * FROM {0} WHERE {1}={2} AND {3}={4} AND {5}=0",
                    "T_KISTAM_EXP", "PERSON_ID", pid, 
                    "Jahr", datum.Year, "ReturnCode");
                DataTable dt = CU_DBAccess.getInstance.DBRead(sql);
                if (dt != null && dt.Rows.Count > 0)
                {
                    return dt.Rows[0];
                }
                return null;
            }
            catch (Exception ex)
            {
                throw new Exception("GetKISTAM_Exp\n" + ex.Message);
            }
        }

        public decimal GetKISTAM_KistSatz(Int64 pid, DateTime datum)
        {
            try
            {
                // Returns only the rate; the KiStAM code from the same lookup is discarded.
                string kistam;
                return GetKISTAM_Info(pid, datum, out kistam);
            }
            catch (Exception ex)
            {
                throw new Exception("GetKISTAM_KistSatz\n" + ex.Message);
            }
        }

        public decimal GetKISTAM_Ehegatten(CKonto konto, DateTime datum, bool isgatte, out string kistam)
        {
            try
            {
                // With isgatte the person is PERSON_ID2 of the account. If that column is empty,
                // pid becomes 0 and no query runs, so the rate is 0 and kistam is "".
                Int64 pid = konto.Person_ID;
                if (isgatte)
                {
                    if (konto.Konto["PERSON_ID2"] != DBNull.Value)
                        pid = Convert.ToInt64(konto.Konto["PERSON_ID2"]);
                    else
                        pid = 0;
                }
                kistam = "";
                decimal kistsatz = 0.0M;
                if (pid > 0)
                    kistsatz = GetKISTAM_Info(pid, datum,  out kistam);
                return kistsatz;
            }
            catch (Exception ex)
            {
                throw new Exception("GetKISTAM_Ehegatten\n" + ex.Message);
            }
        }

        public DataRow GetKISTAM_Religion(Int64 pid, DateTime datum)
        {
            try
            {
                // Joins T_RELIGIONEN.Nummer to T_KISTAM_EXP.KiStAM for the person and the year of
                // datum. Unlike GetKISTAM_Exp it does not filter on ReturnCode and has no ORDER
                // BY.
                string sql = String.Format(@"SELECT * FROM {0} INNER JOIN {1} ON {0}.{2}={1}.{3} WHERE {1}.{4}={5} AND {1}.{6}={7}",
                    "T_RELIGIONEN", "T_KISTAM_EXP",
                    "Nummer", "KiStAM",
                    "PERSON_ID", pid, "Jahr", datum.Year);

                DataTable dt = CU_DBAccess.getInstance.DBRead(sql);
                if (dt != null && dt.Rows.Count > 0)
                {
                    return dt.Rows[0];
                }
                return null;
            }
            catch (Exception ex)
            {
                throw new Exception("GetKISTAM_Ehegatten\n" + ex.Message);
            }
        }

        public System.Data.DataSet GetDataSetKistam_Info(Int64 pid, DateTime datum, out DbDataAdapter da)
        {
            // get the data and write it to datatable 
            string sql = String.Format(@"SELECT * FROM {0} WHERE {1}={2}",
                "T_KISTAM_INFO", "PERSON_ID", pid);
            // Uses the same validity filter and ordering as GetKISTAM_Info. There is no try/catch,
            // so database errors reach the caller unwrapped, and the adapter from DBDataSet_Read
            // is passed out together with the DataSet.
            sql += String.Format(" AND {0} AND {1}",
                DBGet.GenPara("GueltigVon", "<="),
                DBGet.GenPara("GueltigBis", ">="));
            sql += String.Format(" ORDER BY {0} DESC", "KISTAM_ID");

            DbCommand readcmd = CU_DBAccess.getInstance.Provider.CreateCommand();
            readcmd.CommandText = sql;
            CU_DBAccess.getInstance.CmdAddParameter(readcmd, "GueltigVon", DbType.DateTime, datum);
            CU_DBAccess.getInstance.CmdAddParameter(readcmd, "GueltigBis", DbType.DateTime, datum);

            return CU_DBAccess.getInstance.DBDataSet_Read(readcmd, out da);
        }

        //Berechnet KiSt
        public Boolean KiSt_Berechnung(CKonto konto, C_Factors factors, ref C_Factors data, Boolean gatte)
        {
            try
            {
                decimal kistsatz = 0.0M;
                // KIST is reset first, so it ends as 0 when feature 3000 is off or no rate is
                // found. KIST_1 and KIST_2 are not touched here.
                data.KIST = 0.0M;
                if (CCustomerCtrl.getInstance.HasFeature(3000))
                {
                    if (GVars.getInstance.UseKistam)
                    {
                        Int64 pid = konto.Person_ID;
                        if (gatte) // wenn ehegatte requesdted then use this
                        {
                            // If the second person is missing, pid is 0, the lookup is skipped and
                            // the rate stays 0.
                            if (konto.Konto["PERSON_ID2"] != DBNull.Value)
                                pid = Convert.ToInt64(konto.Konto["PERSON_ID2"]);
                            else
                                pid = 0;
                        }
                        if(pid > 0)
                        {
                            string kistam = "";
                            // GetKISTAM_Info returns the rate as a percentage, so dividing by 100
                            // turns 9 into 0.09. The lookup uses factors.Ende, the same date
                            // at which AgSt_Berechnung looks up the rate.
                            kistsatz = GetKISTAM_Info(pid, factors.Ende, out kistam) / 100;
                        }
                    }
                    else // wenn Konfession nicht befreit und Kist Steuer einbehalten dann KiSt Satz von Kontofaktor nehmen
                    {
                        // Without KiStAM the account factor KIST applies only when the confession
                        // is liable and the person's Einbehalt_KIST is true. A DBNull
                        // Einbehalt_KIST counts as false.
                        if (IstKISTPflichtig(konto, gatte) && konto.Person["Einbehalt_KIST"] != DBNull.Value && Convert.ToBoolean(konto.Person["Einbehalt_KIST"]))
                            kistsatz = factors.KIST / 100;
                    }

                    if (kistsatz != 0.0M)
                    {
                        // AGST arrives negative from AgSt_Berechnung, so KIST is negative as well:
                        // with AGST -24.45 and a rate of 0.09 the product is -2.2005.
                        data.KIST = data.AGST * kistsatz;
                        // Truncation toward zero keeps three decimals: -2.2005 * 1000 = -2200.5,
                        // which truncates to -2200 and gives -2.200. Steuerrechnung later rounds
                        // this with K_Runde.
                        data.KIST = (Math.Truncate(data.KIST * 1000) / 1000);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                CU_Logging.Log(U_LogType.DBCmd, "KiSt_Berechnung", ex.Message, ex.StackTrace);
                throw new Exception("KiSt_Berechnung\n" + ex.Message);
            }
        }

        private Boolean IstKISTPflichtig(CKonto konto, Boolean gatte)
        {
            // In KiStAM mode liability means a rate above 0 in the record valid at CU_GV.Today,
            // for the holder or the second person.
            if (GVars.getInstance.UseKistam)
            {
                Int64 pid = konto.Person_ID;
                if (gatte) // wenn ehegatte requesdted then use this
                {
                    if (konto.Konto["PERSON_ID2"] != DBNull.Value)
                        pid = Convert.ToInt64(konto.Konto["PERSON_ID2"]);
                    else
                        pid = 0;
                }
                string kistam;
                decimal kistsatz = 0.0M;
                if (pid > 0)
                    kistsatz = GetKISTAM_Info(pid, CU_GV.Today, out kistam);
                return (kistsatz > 0);
            }
            else
            {
                // Otherwise the confession comes from fkKONFESSION_ID_1 or fkKONFESSION_ID_2 of
                // the person row. A missing id stays 0 and returns false without a query.
                Int64 konfession_id = 0;
                if (gatte)
                {
                    if (konto.Person["fkKONFESSION_ID_2"] != DBNull.Value)
                        konfession_id = Convert.ToInt64(konto.Person["fkKONFESSION_ID_2"]);
                }
                else
                {
                    if (konto.Person["fkKONFESSION_ID_1"] != DBNull.Value)
                        konfession_id = Convert.ToInt64(konto.Person["fkKONFESSION_ID_1"]);
                }
                if (konfession_id > 0)
                {
                    String sql = String.Format("SELECT * from {0} WHERE {1}={2}", "T_KONFESSIONEN", "KONFESSION_ID", konfession_id);
                    DataRow row = CU_DBAccess.getInstance.DBLookUp(sql);
                    // The confession counts as liable only when its KISTPflicht column is non-null
                    // and true.
                    if (row != null && row["KISTPflicht"] != DBNull.Value && Convert.ToBoolean(row["KISTPflicht"]))
                        return true;
                }
            }
            return false;
        }

        //Berechnet AbgSt
        public Boolean AgSt_Berechnung(CKonto konto, C_Factors factors, ref C_Factors data, Boolean gatte)
        {
            try
            {
                // Calculate AgSt first
                decimal steuersatz = factors.AGST / 100;
                // A zero rate skips the formula, which would divide by zero in 1 / steuersatz, and
                // sets AGST to 0.
                if (steuersatz != 0.0M)
                {
                    decimal kistsatz = 0.0M;
                    if (CCustomerCtrl.getInstance.HasFeature(3000))
                    {
                        if (GVars.getInstance.UseKistam)
                        {
                            string kistam = "";
                            // In KiStAM mode the rate is read at factors.Ende, for the holder or
                            // for PERSON_ID2 depending on gatte.
                            kistsatz = GetKISTAM_Ehegatten(konto, factors.Ende, gatte, out kistam) / 100;
                        }
                        else // wenn Konfession nicht befreit und Kist Steuer einbehalten dann KiSt Satz von Kontofaktor nehmen
                        {
                            if (IstKISTPflichtig(konto, gatte) && konto.Person["Einbehalt_KIST"] != DBNull.Value && Convert.ToBoolean(konto.Person["Einbehalt_KIST"]))
                                kistsatz = factors.KIST / 100;
                        }
                    }

                    // With zvZinsaufwand 100, a rate of 25 (0.25) and church tax 9 (0.09): 1 /
                    // 0.25 + 0.09 = 4.09, and 100 / 4.09 ≈ 24.4499. Without church tax the result
                    // is 100 / 4 = 25.
                    data.AGST = data.zvZinsaufwand / ((1 / steuersatz) + kistsatz);
                    // Taxes are stored as negative amounts so that Steuerrechnung can add them to
                    // the interest credit.
                    data.AGST = Math.Abs(data.AGST) * -1; // !negativ mache
                }
                else
                    data.AGST = 0.0M;

                return true;
            }
            catch (Exception ex)
            {
                CU_Logging.Log(U_LogType.DBCmd, "AgSt_Berechnung", ex.Message, ex.StackTrace);
                throw new Exception("AgSt_Berechnung\n" + ex.Message);
            }
        }

        public Boolean Steuerrechnung(CKonto konto, C_Factors factors, ref C_Factors data)
        {
            try
            {
                if (GVars.getInstance.Steuerrechnung)  // !Steuern aktiv machen
                {
                    // Wenn Zins gutgeschrieben wird auch Steuer davon
                    if (data.zvZinsaufwand > 0)
                    {
                        // Einzelkonto
                        if (!Convert.ToBoolean(konto.Konto["EheKto"]))
                        {
                            AgSt_Berechnung(konto, factors, ref data, false);
                            // AGST is rounded before KIST is derived from it, so the church tax is
                            // based on the rounded amount.
                            data.AGST = CU_DCF.K_Runde(data.AGST, GVars.getInstance.Precision);

                            // Kist wenn dann vom AgSt
                            if (data.AGST != 0M)
                            {
                                KiSt_Berechnung(konto, factors, ref data, false);
                                data.KIST = CU_DCF.K_Runde(data.KIST, GVars.getInstance.Precision);
                                data.KIST_1 = CU_DCF.K_Runde(data.KIST_1, GVars.getInstance.Precision);
                                data.KIST_2 = CU_DCF.K_Runde(data.KIST_2, GVars.getInstance.Precision);
                            }
                            else
                            {
                                data.KIST = 0.0M;
                                data.KIST_1 = 0.0M;
                                data.KIST_2 = 0.0M;
                            }
                        }
                        else
                        {
                            // Ehegatte 1
                            C_Factors data1 = new C_Factors(data);
                            // KapitalAnteil is a percentage share for the first person: with 60
                            // and zvZinsaufwand 200, data1 gets 120.
                            Decimal kap2bu = Convert.ToDecimal(konto.Konto["KapitalAnteil"]) / 100;
                            data1.zvZinsaufwand = data.zvZinsaufwand * kap2bu;

                            AgSt_Berechnung(konto, factors, ref data1, false);
                            data1.AGST = CU_DCF.K_Runde(data1.AGST, GVars.getInstance.Precision);

                            // Kist wenn dann vom AgSt
                            if (data1.AGST != 0M)
                            {
                                // KIST is computed from data1's rounded AGST at the first person's
                                // rate. The result is rounded only after the two parts are summed.
                                KiSt_Berechnung(konto, factors, ref data1, false);
                            }

                            // Ehegatte 2
                            C_Factors data2 = new C_Factors(data);
                            // The second share is the rest, so both shares add up to the full
                            // amount: here 200 * 0.4 = 80.
                            Decimal kap1bu = 1 - kap2bu;
                            data2.zvZinsaufwand = data.zvZinsaufwand * kap1bu;

                            // Passing true makes both the tax and the church-tax rate use
                            // PERSON_ID2.
                            AgSt_Berechnung(konto, factors, ref data2, true);
                            data2.AGST = CU_DCF.K_Runde(data2.AGST, GVars.getInstance.Precision);

                            // Kist wenn dann vom AgSt
                            if (data2.AGST != 0M)
                            {
                                KiSt_Berechnung(konto, factors, ref data2, true);
                            }

                            // Summe
                            data.AGST = data1.AGST + data2.AGST;
                            if (data.AGST != 0M)
                            {
                                data.KIST = data1.KIST + data2.KIST;
                                // KIST_1 and KIST_2 keep each person's church tax separately next
                                // to the total.
                                data.KIST_1 = data1.KIST;
                                data.KIST_2 = data2.KIST;

                                data.AGST = CU_DCF.K_Runde(data.AGST, GVars.getInstance.Precision);
                                data.KIST = CU_DCF.K_Runde(data.KIST, GVars.getInstance.Precision);
                                data.KIST_1 = CU_DCF.K_Runde(data.KIST_1, GVars.getInstance.Precision);
                                data.KIST_2 = CU_DCF.K_Runde(data.KIST_2, GVars.getInstance.Precision);
                            }
                            else
                            {
                                data.KIST = 0.0M;
                                data.KIST_1 = 0.0M;
                                data.KIST_2 = 0.0M;
                            }
                        }
                        if (data.AGST != 0M)
                        {
                            // SOLI is a percentage of the already negative AGST: with AGST -24.45
                            // and SOLI 5.5 the product is -1.34475, which truncates toward zero to
                            // -1.344. Unlike AGST and KIST, it is not passed through K_Runde here.
                            Decimal sz = factors.SOLI / 100;
                            data.SOLI = data.AGST * sz;
                            data.SOLI = (Math.Truncate(data.SOLI * 1000) / 1000);
                        }
                        else
                        {
                            data.SOLI = 0.0M;
                        }
                    }
                    else
                    {
                        // Zinsertrag <= 0 -> Kapitalertrag gleich 0
                        data.zvZinsaufwand = 0.0M;
                    }

                    // Zinsgutschrift auf 2 Stellen runden
                    data.Zinsgutschrift = CU_DCF.K_Runde(data.Zinsaufwand + data.AGST + data.SOLI + data.KIST, GVars.getInstance.Precision);

                    // Neuer Kontostand
                    data.Kontosaldo_neu = CU_DCF.K_Runde(data.Kontosaldo_alt + data.Zinsgutschrift);
                }
                else // keine Steuerrechnung aktiv
                {
                    // With tax calculation off, the credit equals the rounded interest and the tax
                    // fields of data are not touched.
                    data.zvZinsaufwand = 0.0M;
                    data.Zinsgutschrift = CU_DCF.K_Runde(data.Zinsaufwand, GVars.getInstance.Precision);

                    // Neuer Kontostand
                    data.Kontosaldo_neu = CU_DCF.K_Runde(data.Kontosaldo_alt + data.Zinsgutschrift);
                }
                return true;
            }
            catch (Exception ex)
            {
                CU_Logging.Log(U_LogType.DBCmd, "Steuerrechnung", ex.Message, ex.StackTrace);
                throw new Exception("Steuerrechnung\n" + ex.Message);
            }
        }

        /// <summary>
        /// Zinsberechnung
        /// Rückgabe:   gibt den letzten C_Factors zurück
        ///             aosummen gibt die Summen aus für die AO Darstellung Anlage KAP. Diese sind bereits im letzen Datensatz von factors enthalten.
        ///             aoaufwaende ist die Liste der KAP-Aufwandszeilen
        ///             factors gibt die einzelnen factore für den Zinsberecnungsausdruck zurück
        ///             results gibt das Ergebnis zu factors zurück. Summiert wird über results[letzter] und AGST[erster], continuous ist die Zeile, für die der Continuous Wert zu summieren ist.
        /// </summary>
        public C_Factors Zinsrechnung(DateTime start, DateTime ende, ref CKonto konto, ref C_Factors aosummen, out List<C_Factors> aoaufwaende, out List<C_Factors> factors, out List<C_Factors> results)
        {
            try
            {
                aoaufwaende = new List<C_Factors>();
                C_Factors data;
                // With the Eigenkapital flag and AOAufwandVerzinsung, interest is computed for
                // earlier years first and then for the current year, and factors and results list
                // the earlier-year rows first. Otherwise Zinslauf covers start to ende.
                if (konto.Konto["Eigenkapital"] != DBNull.Value && Convert.ToBoolean(konto.Konto["Eigenkapital"]) && GVars.getInstance.AOAufwandVerzinsung)
                {
                    if (konto.Person["FFSB"] != DBNull.Value) { Convert.ToDecimal(konto.Person["FFSB"]); }
                    factors = new List<C_Factors>();
                    results = new List<C_Factors>();
                    // Beginn erstmal von Vorjahren erledigen
                    DateTime steuerbeststart;
                    // This call replaces both the caller's aosummen and the aoaufwaende list
                    // created above.
                    aosummen = KKV_VorjahreVerzinsen(ende, ref konto, out aoaufwaende, out List<C_Factors> factors1, out List<C_Factors> results1, out steuerbeststart);
                    factors.AddRange(factors1);
                    results.AddRange(results1);

                    // Ggf. Verzinsen für aktuelles Jahr
                    C_Factors aosummen2 = new C_Factors(aosummen);
                    // aoaufwaende is passed by ref, so the current-year call works on the list
                    // produced for the earlier years.
                    data = KKV_AktuellesJahrZinsKap(ende, ref konto, ref aoaufwaende, ref aosummen2, out factors1, out results1, true, true);
                    factors.AddRange(factors1);
                    results.AddRange(results1);
                }
                else
                {
                    data = Zinslauf(konto, start, ende, out factors, out results, true, false, null, true, true);
                }

                //Steuerliche Aufteilung der Gesamtzinskompoente durchfuehren
                if (data != null)
                {
                    if (CCustomerCtrl.getInstance.HasFeature(3100) && GVars.getInstance.Gutschriften)
                    {
                        // GutschriftenEvaluieren changes data by ref before the balance is
                        // computed, and the separate AGST_G, SOLI_G and KIST_G amounts are added
                        // on top of the credit.
                        GutschriftenEvaluieren(konto, ref data);

                        data.Kontosaldo_neu = CU_DCF.K_Runde(data.Kontosaldo_alt + data.Zinsgutschrift + data.AGST_G + data.SOLI_G + data.KIST_G, GVars.getInstance.Precision);
                    }
                    else
                    {
                        // Nur Zinsgutschrift
                        data.Kontosaldo_neu = CU_DCF.K_Runde(data.Kontosaldo_alt + data.Zinsgutschrift, GVars.getInstance.Precision);
                    }
                }
                return data;
            }
            catch (Exception ex)
            {
                String log = "Zinsrechnung";
                CU_Logging.Log(U_LogType.DBCmd, log, ex.Message, ex.StackTrace);
                // The rethrown exception keeps only the message; the stack trace is in the log
                // entry.
                throw new Exception(log + "\r\n" + ex.Message);
            }
        }
    }
}
