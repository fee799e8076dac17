/*
 * Reverses a posted deposit, withdrawal or credit on an account inside one database transaction,
 * and builds the PDF documents for closing an account. StornoEinAuszahlung first checks feature,
 * setting and permission gates. It refuses when the booking's MT940 data were already exported or
 * the account is closed. It then takes a new transaction ID and, under one DbTransaction, adjusts
 * the balance, reassigns or deletes the rows that belong to the old booking, and recomputes the
 * supplement balances before committing. CreateReports runs the customer report and then the
 * booking report; each builds a CU_PdfDoc and hands it to Report_SaveShow_PDF together with the
 * transaction ID. Errors are logged and rethrown as plain Exception objects whose message carries
 * a prefix.
 */
using System;
using System.Data.Common;
using System.Data;
using System.IO;

using SCUser;
using ZenmeVio;
using SBUL_BusinessLogic;
using System.Windows.Forms;
using iTextSharp.text;
using iTextSharp.text.pdf;


namespace TelraRa
{
    public partial class CCtrlKonto : CCtrlReport
    {

        /// <summary>
        /// Stornieren Ein-/Auszahlung
        /// </summary>
        /// <returns>true: OK</returns>
        public bool StornoEinAuszahlung(long appopt, long oldTransID, BuchungTyp btyp, CKonto cKonto, out DataRow drBuchInfo, out long newTransID)
        {
            // The connection and transaction are declared outside the try so the catch blocks can
            // roll back and the finally block can close the connection.
            DbConnection cn = null;
            DbTransaction trans = null;
            try
            {
                // Both out parameters are set before any early return, so a false result always
                // comes with newTransID 0 and drBuchInfo null.
                newTransID = 0;
                drBuchInfo = null;
                // A missing feature returns false rather than throwing, so the caller gets no
                // message and nothing is logged.
                if (!CCustomerCtrl.getInstance.HasFeature(1300))
                {
                    return false;
                }
                // Also returns false quietly when reversal is switched off in the global settings.
                if (!GVars.getInstance.Storno)
                {
                    return false;
                }
                // Missing permission throws a CU_Exception, which the first catch logs as a
                // warning and rethrows as a plain Exception with the "Storno Ein-/Auszahlung"
                // prefix.
                if (!CUser.getInstance.Allowed(appopt))
                {
                    throw new CU_Exception("keine Berechtigung");
                }
                // Four-eyes rule: when it is active, the user named in the account's ChangedBy may
                // not reverse. Both sides are lower-cased and trimmed, so "Abc " and "abc" count
                // as the same user.
                if (CUser.getInstance.Aktive
                    && GVars.getInstance.Storno4Augen            // 4-Augen - Prinzip
                    && cKonto.Konto["ChangedBy"].ToString().ToLower().Trim() == CUser.getInstance.WinLogin.ToLower().Trim())
                {
                    throw new CU_Exception("Die Stornierung einer Kontoauflösung darf nicht\r\nvom selben Benutzer ausgeführt werden.");
                }
                // This checks the in-memory account before any database access; the query further
                // down checks the stored state again.
                if (cKonto.StatusClosed)
                {
                    throw new CU_Exception("Das Konto (KtoNr. " + cKonto.KontoNr + ") ist bereits aufgelöst - kein Storno möglich");
                }

                // The connection opened here is closed in the finally block, whatever the outcome.
                cn = CU_DBAccess.getInstance.DBOpen();

                // MT940-Export?
                string sQuery = string.Format("select * from {0} where {1}={2} and {3}={4}", U_GV.T_MT940, U_GV.KONTO_ID, cKonto.Konto_ID, U_GV.TRANS_ID, oldTransID);
                // The MT940 row is looked up by both account and old transaction ID. No row means
                // there is nothing exported to block the reversal.
                DataRow drMT940 = CU_DBAccess.getInstance.DBCLookUp(sQuery, cn);
                if (drMT940 != null)
                {
                    // Reversal is refused once the export flag is set, because the MT940 row is
                    // deleted later in this method.
                    if (Convert.ToBoolean(drMT940["Exportiert"]))
                    {
                        throw new CU_Exception("Die Konto-Auflösung kann nicht storniert werden,\nda die MT940-Daten bereits exportiert wurden.");
                    }
                }

                // Konto bereits aufgelöst?
                DataTable dtKto = CU_DBAccess.getInstance.DBCRead(string.Format("select StatusClosed from T_KONTEN where KONTO_ID={0}", cKonto.Konto_ID), cn);
                if (dtKto != null && dtKto.Rows.Count > 0)
                {
                    if (Convert.ToBoolean(dtKto.Rows[0]["StatusClosed"]))
                    {
                        throw new MUI_Exception("Das Konto (KtoNr. " + cKonto.KontoNr + ") wurde zwischenzeitlich aufgelöst");
                    }
                }

                // Buchungsdaten lesen
                sQuery = string.Format("select * from {0} where {1}={2}", U_GV.T_BUCHUNGEN, U_GV.TRANS_ID, oldTransID);
                // The booking row of the old transaction supplies the Guid for the info lookup and
                // the Betrag that is reversed.
                DataRow drBuch = CU_DBAccess.getInstance.DBCLookUp(sQuery, cn);
                if (drBuch == null)
                {
                    throw new Exception("Die Buchung konnte nicht gefunden werden");
                }

                // Info zur Buchung communiziren
                string guid = drBuch["Guid"].ToString();
                // drBuchInfo receives the first info row for the booking's Guid and stays null
                // when there is none.
                DataTable dtGuidInfo = GetBuchungsInfo(guid);
                if (dtGuidInfo != null && dtGuidInfo.Rows.Count > 0)
                {
                    drBuchInfo = dtGuidInfo.Rows[0];
                }

                // TransaktionsID bilden
                TRANS_ID = 0;
                DBC_Trans dbTrans = new DBC_Trans("S", cKonto.Konto_ID);
                // An ID of zero or less aborts before any write in the transaction.
                if ((TRANS_ID = dbTrans.Add()) <= 0) // writes TransID
                {
                    throw new Exception("Es konnte keine Transaktions-ID vergeben werden");
                }
                // newTransID is handed back to the caller and marks every history entry written
                // below.
                newTransID = TRANS_ID;

                // From here on, each write goes through trans and becomes visible only at the
                // Commit further down.
                trans = cn.BeginTransaction();

                // Konto (ValidSince, ChangedBy) - in T_TRANS
                CU_DBAccess.getInstance.DBCTWriteHistory(newTransID, U_GV.T_KONTEN, cKonto.Konto_ID, CUser.getInstance.USER_ID, "Storno Auflösung", cn, trans);

                // Kontosaldo ändern
                decimal nBetrag = Convert.ToDecimal(drBuch["Betrag"]);
                // Deposits and credits are undone by subtracting the absolute amount, withdrawals
                // by adding it back. Other booking types keep the stored sign. Example: an
                // Einzahlung stored as 250 or as -250 both yield -250.
                switch (btyp)
                {
                    case BuchungTyp.Einzahlung:
                    case BuchungTyp.Gutschrift:
                        nBetrag = Math.Abs(nBetrag) * (-1.0m);
                        break;
                    case BuchungTyp.Auszahlung:
                        nBetrag = Math.Abs(nBetrag);
                        break;
                }
                // The new balance comes from a fresh read of the stored balance inside the
                // transaction. Example: SALDO 1000.00 and a reversed deposit of 250.00 give
                // 750.00.
                decimal nSaldo = getKontoSaldo(NewCommand("", cn, trans), cKonto.Konto_ID);
                nSaldo += nBetrag;
                // The column names from U_GV also serve as the parameter names, so each
                // placeholder "@x" matches the parameter added under the same name.
                sQuery = string.Format("UPDATE {0} SET {1}=@{1}, {2}=@{2}, {3}=@{3} WHERE {4}=@{4}", U_GV.T_KONTEN, U_GV.SALDO, U_GV.CHANGEDBY, U_GV.VALID_SINCE, U_GV.KONTO_ID);

                DbCommand cmdK = NewCommand(sQuery, cn, trans);
                CU_DBAccess.getInstance.CmdAddParameter(cmdK, U_GV.SALDO, DbType.Decimal, nSaldo);
                CU_DBAccess.getInstance.CmdAddParameter(cmdK, U_GV.CHANGEDBY, DbType.String, CUser.getInstance.WinLogin);
                // ValidSince is stamped with U_GV.Now in the form produced by OleDbTime.
                CU_DBAccess.getInstance.CmdAddParameter(cmdK, U_GV.VALID_SINCE, DbType.DateTime, CU_DBAccess.OleDbTime(U_GV.Now));
                CU_DBAccess.getInstance.CmdAddParameter(cmdK, U_GV.KONTO_ID, DbType.Int64, cKonto.Konto_ID);

                // cmdK is kept after this write because its Connection and Transaction are passed
                // to the supplement recalculation at the end.
                CU_DBAccess.getInstance.DBCWrite(CU_Savemode.SM_Update, cmdK, U_GV.T_KONTEN, 0);

                // Nachtraege
                foreach (DataRow dr in cKonto.Nachtraege.Rows)
                {
                      // Rows without a NACHTRAGS_ID cannot be deleted by key and are skipped.
                      if (dr[U_GV.NACHTRAGS_ID] == DBNull.Value)
                    {
                        continue;
                    }

                    long nachtragsId = Convert.ToInt64(dr[U_GV.NACHTRAGS_ID]);

                    // Only the first supplement row whose TRANS_ID equals oldTransID is recorded
                    // in history and deleted; the break ends the loop after it.
                    if (dr[U_GV.TRANS_ID] != DBNull.Value)
                    {
                        if (Convert.ToInt64(dr[U_GV.TRANS_ID]) == oldTransID)
                        {
                            // Nachtrag in Transaktion speichern
                            CU_DBAccess.getInstance.DBCTWriteHistory(newTransID, U_GV.T_NACHTRAEGE, nachtragsId, CUser.getInstance.USER_ID, "Storno Ein-/Auszahlung", cn, trans);

                            // Nachtraege loeschen
                            string strDel = string.Format("delete from {0} where {1}={2}",
                                                U_GV.T_NACHTRAEGE, U_GV.NACHTRAGS_ID, nachtragsId);
                            // The delete runs inside trans, so a later failure restores the row.
                            // The in-memory row in cKonto.Nachtraege is not removed here.
                            DbCommand cmdDel1 = NewCommand(strDel, cn, trans);
                            cmdDel1.ExecuteNonQuery();
                            break;
                        }
                    }
                }

                // Reports - ZÄHLER !!! TYP
                sQuery = string.Format("select * from {0} where {1}={2}", U_GV.T_REPORTS, U_GV.TRANS_ID, oldTransID);
                // origTransID1 is either oldTransID, because the query filters on it, or 0 when no
                // report row exists.
                long origTransID1 = 0;
                DataTable dt = CU_DBAccess.getInstance.DBCTRead(sQuery, cn, trans);
                if (dt != null && dt.Rows.Count > 0)
                {
                    // origTransID1 feeds the report-file query below.
                    origTransID1 = Convert.ToInt64(dt.Rows[0]["TRANS_ID"]);
                    foreach (DataRow dr in dt.Rows)
                    {
                        // Each report row is recorded in history first and then moved to the new
                        // transaction instead of being deleted.
                        long reportID = Convert.ToInt64(dr[U_GV.REPORT_ID]);
                        string type = dr[U_GV.TYP].ToString();

                        // Report in Transaktion speichern
                        CU_DBAccess.getInstance.DBCTWriteHistory(newTransID, U_GV.T_REPORTS, reportID, CUser.getInstance.USER_ID, "Storno Ein-/Auszahlung", cn, trans);

                        string reportType = "";
                        // Type "C" becomes "F" and "D" becomes "H". Any other type is written back
                        // as an empty string.
                        switch (type)
                        {
                            case "C":   // z.B. Geldeingang
                                reportType = "F";
                                break;
                            case "D":   // z.B. Geldausgang
                                reportType = "H";
                                break;
                        }
                        string sQ = string.Format("UPDATE {0} SET {1}=@{1},{2}=@{2},{3}=@{3},{4}=@{4} WHERE {5}=@{5}",
                                U_GV.T_REPORTS, U_GV.TYP, U_GV.VALID_SINCE, U_GV.CHANGEDBY, U_GV.TRANS_ID, U_GV.REPORT_ID);
                        // A fresh command is built for each report row, and its parameters are
                        // cleared before the five values are added.
                        DbCommand cmdR = NewCommand(sQ, cn, trans);
                        cmdR.Parameters.Clear();
                        CU_DBAccess.getInstance.CmdAddParameter(cmdR, U_GV.TYP, DbType.String, reportType);
                        CU_DBAccess.getInstance.CmdAddParameter(cmdR, "ValidSince", DbType.DateTime, CU_DBAccess.OleDbTime(U_GV.Now));
                        CU_DBAccess.getInstance.CmdAddParameter(cmdR, U_GV.CHANGEDBY, DbType.String, CUser.getInstance.WinLogin);
                        CU_DBAccess.getInstance.CmdAddParameter(cmdR, "TRANS_ID", DbType.Int64, newTransID);
                        CU_DBAccess.getInstance.CmdAddParameter(cmdR, "REPORT_ID", DbType.Int64, reportID);
                        // After this update the report row carries newTransID, together with the
                        // new type, timestamp and user.
                        cmdR.ExecuteNonQuery();
                    }
                }

                // Reports - löschen
                sQuery = string.Format("select * from {0} where {1} like '{2}%' AND {3}={4}",
                            U_GV.T_REPORTFILES, U_GV.DATEI, (cKonto.KontoNr ?? string.Empty).Replace("'", "''"), U_GV.TRANS_ID, origTransID1);
                dt = CU_DBAccess.getInstance.DBCTRead(sQuery, cn, trans);
                if (dt != null && dt.Rows.Count > 0)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        // Each file's R_ID is used to record it in history and then to delete it.
                        long id = Convert.ToInt64(dr[U_GV.R_ID]);

                        // Report in Transaktion speichern
                        CU_DBAccess.getInstance.DBCTWriteHistoryReportFile(id, CUser.getInstance.USER_ID, "Storno Ein-/Auszahlung", cn, trans);

                        // löschen
                        string strDel = string.Format("delete from {0} where {1}={2}",
                                            U_GV.T_REPORTFILES, U_GV.R_ID, id);
                        // Each report file is deleted inside trans, after its history entry was
                        // written.
                        DbCommand cmdDel = NewCommand(strDel, cn, trans);
                        cmdDel.ExecuteNonQuery();
                    }
                }

                // Transaktion
                if (oldTransID > 0)
                {
                    string sDel2 = string.Format("update {0} set {1}=0 where {2}={3}",
                                        U_GV.T_TRANS, U_GV.TRANS_ID_appr, U_GV.TRANS_ID, oldTransID);
                    DbCommand cmdDel2 = NewCommand(sDel2, cn, trans);
                    cmdDel2.ExecuteNonQuery();
                }
                if (oldTransID > 0)
                {
                    // Deletes the booking row that was read at the start of this method.
                    string strDel = string.Format("delete from {0} where {1}={2}",
                                        U_GV.T_BUCHUNGEN, U_GV.TRANS_ID, oldTransID);
                    DbCommand cmdDel = NewCommand(strDel, cn, trans);
                    cmdDel.ExecuteNonQuery();
                }

                // Storno ToDo-Flag in Synfü
                if (btyp == BuchungTyp.Auszahlung)
                {
                    // Any exception in this block is swallowed, including a missing IsAuffang
                    // column or a failed update, so the reversal goes on to commit without setting
                    // the flag.
                    try
                    {
                        if (Convert.ToBoolean(cKonto.Konto["IsAuffang"]))
                        {
                            sQuery = string.Format("select * from {0} where {1}={2}",
                                        U_GV.T_TRANS, U_GV.TRANS_ID, oldTransID);
                            dt = CU_DBAccess.getInstance.DBCTRead(sQuery, cn, trans);
                            if (dt != null && dt.Rows.Count > 0)
                            {
                                DataRow drT = dt.Rows[0];
                                // A null Prev_TRANS_ID, a missing previous booking or a null
                                // BUCH_ID leaves everything unchanged.
                                if (drT["Prev_TRANS_ID"] != DBNull.Value)
                                {
                                    long prevTransID = Convert.ToInt64(drT["Prev_TRANS_ID"]);
                                    sQuery = string.Format("select * from {0} where {1}={2}",
                                                U_GV.T_BUCHUNGEN, U_GV.TRANS_ID, prevTransID);
                                    dt = CU_DBAccess.getInstance.DBCTRead(sQuery, cn, trans);
                                    if (dt != null && dt.Rows.Count > 0)
                                    {
                                        DataRow drB = dt.Rows[0];
                                        if (drB[U_GV.BUCH_ID] != DBNull.Value)
                                        {
                                            long buchId = Convert.ToInt64(drB[U_GV.BUCH_ID]);
                                            string strDelj = string.Format("update {0} set {1}=1 where {2}={3}",
                                                                U_GV.T_BUCHUNGEN, U_GV.Todo, U_GV.BUCH_ID, buchId);
                                            DbCommand cmdDelj = NewCommand(strDelj, cn, trans);
                                            cmdDelj.ExecuteNonQuery();
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }


                // löschen MT940-Datensatz
                if (oldTransID > 0)
                {
                    // The MT940 row can be deleted because the check near the start refused
                    // exported rows.
                    string strDel1 = string.Format("delete from {0} where {1}={2}",
                                        U_GV.T_MT940, U_GV.TRANS_ID, oldTransID);
                    DbCommand cmdDel1 = NewCommand(strDel1, cn, trans);
                    cmdDel1.ExecuteNonQuery();
                }

                // Nachträge neu berechnen
                CCtrlImport.getInstance.NachtragsSalden_Berechnen(cmdK.Connection, cmdK.Transaction, cKonto.Konto, true);

                // Commit
                trans.Commit();

                // Protokoll
                string protoInfo1 = string.Format("Storno Ein-/Auszahlung (KtoNr. {0})", cKonto.KontoNr);
                // The user log entry is written only after a successful commit.
                CU_Logging.Log(U_LogType.LOG_USER, protoInfo1, string.Empty, string.Empty);

                return true; // OK
            }
            catch (CU_Exception ex)
            {
                // Rollback runs only once BeginTransaction has been reached; earlier failures,
                // such as the permission check, have nothing to undo.
                if (trans != null)
                    trans.Rollback();

                string protoInfo1 = "Storno Ein-/Auszahlung";
                string infoMsg = protoInfo1 + ":\n" + ex.Message;
                CU_Logging.Log(U_LogType.LOG_WARNING, protoInfo1, ex.Message, ex.StackTrace);
                // The caller receives a new plain Exception that holds only the prefixed message,
                // not the original exception.
                throw new Exception(infoMsg);
            }
            catch (Exception ex)
            {
                // Every other exception, including the ones thrown with plain Exception above, is
                // logged as an error and rethrown the same way.
                if (trans != null)
                    trans.Rollback();

                string protoInfo1 = "Storno Ein-/Auszahlung";
                string infoMsg = protoInfo1 + ":\n" + ex.Message;
                CU_Logging.Log(U_LogType.LOG_ERROR, protoInfo1, ex.Message, ex.StackTrace);
                throw new Exception(infoMsg);
            }
            finally
            {
                // The connection is closed only while it is still open.
                if (cn != null && cn.State != ConnectionState.Closed)
                {
                    CU_DBAccess.getInstance.DBClose(cn);
                }

            }
        }

        #region CreateReports
        /// <summary>
        /// Returns 0 when reports are disabled, when PDF saving is off and after both reports are
        /// built. The -1 results of the two report calls are ignored. A failure is logged once here
        /// and rethrown with the "Reports Kontoauflösung" prefix.
        /// </summary>
        public int CreateReports(long transID, CKonto konto, C_Factors summen)
        {
            if (DisableReports)
            {
                return 0;
            }

            // SaveAsPDF is checked only here; calling CreateReport_Kunde or CreateReport_Buchung
            // directly skips this check.
            if (!SaveAsPDF)
            {
                return 0;
            }

            try
            {
                // The customer report is created before the booking report, so a failure in the
                // first one prevents the second.
                CreateReport_Kunde(transID, konto, summen);

                CreateReport_Buchung(transID, konto);

                return 0;
            }
            catch (Exception ex)
            {
                CU_Logging.Log(U_LogType.LOG_ERROR, "Reports Kontoauflösung", ex.Message, ex.StackTrace);
                throw new Exception( "Reports Kontoauflösung\n" + ex.Message);
            }
        }
        //---------------------------------------------------------------------------
        public int CreateReport_Kunde(long transID, CKonto konto, C_Factors summen)
        {
            // Returns 0 when disabled or after saving, and -1 when no document was built. The
            // document is passed to Report_SaveShow_PDF with true and the transaction ID.
            if (DisableReports)
            {
                return 0;
            }

            try
            {
                CU_PdfDoc pdfDoc = CreateReport_Kunde_PDFDoc(konto, summen);
                if (pdfDoc != null)
                {
                    Report_SaveShow_PDF(pdfDoc, true, transID);
                    return 0;
                }
                return -1;
            }
            catch (Exception ex)
            {
                // Only the message is carried into the rethrown exception.
                throw new Exception($"{ex.Message}");
            }
        }
        //---------------------------------------------------------------------------
        public CU_PdfDoc CreateReport_Kunde_PDFDoc(CKonto konto, C_Factors summen)
        {
            // A null result here makes CreateReport_Kunde return -1.
            if (DisableReports)
            {
                return null;
            }

            try
            {
                CU_Logging.Log(U_LogType.LOG_USER, "Report 'Kunde' erstellen", string.Empty, string.Empty);

                // The shared report mode field is set before the document is built.
                myReportMode = ReportMode.RM_AufKunde;
                CCtrlStatistik sctrl = CCtrlStatistik.getInstance;

                string strKonto = konto.KontoNr;
                // Example: reports folder "Reports", account number "123", Konto_ID 7 and an empty
                // m_sTemplate give "Reports\123_KID7_Kunde.pdf".
                string pdfName = string.Format("{0}\\{1}_KID{2}_{3}Kunde.pdf",
                        sctrl.PathReportsAufloesung, strKonto, konto.Konto_ID, m_sTemplate);

                string _header = U_GV.KundenName + " - Kontoauflösung";
                string _address = U_GV.KundenOrt;

                string logo = string.Empty;
                // A logo is used only when it is enabled, the path is not empty and the file
                // exists; otherwise an empty string is passed.
                if (PrintKundenLogo)
                {
                    if (KundenLogo.Length > 0 && File.Exists(KundenLogo))
                        logo = KundenLogo;
                }

                // Nachträge dieses Kontos lesen
                konto.Nachtraege = CBuloKonto.ReadNachtraege(0, konto.Konto_ID);

                // The inner catch adds the "Report Kunde" prefix. The outer catch then logs the
                // error and rethrows the message unchanged, so the prefix is logged once.
                try
                {
                    CU_PdfDoc pd = new CU_PdfDoc(pdfName, _header, logo, 80, _address, CUser.getInstance.WinLogin);
                    pd.Open();
                    // All five fonts come from a single base font built with the CP1252 encoding;
                    // they differ only in size and style.
                    BaseFont bfBold = BaseFont.CreateFont(pd.BFName, BaseFont.CP1252, false);
                    iTextSharp.text.Font fontBold = new iTextSharp.text.Font(bfBold, 11, iTextSharp.text.Font.BOLD);
                    iTextSharp.text.Font font = new iTextSharp.text.Font(bfBold, 11, iTextSharp.text.Font.BOLD | iTextSharp.text.Font.UNDERLINE);
                    iTextSharp.text.Font font10 = new iTextSharp.text.Font(bfBold, 10, iTextSharp.text.Font.BOLD | iTextSharp.text.Font.UNDERLINE);
                    iTextSharp.text.Font font10norm = new iTextSharp.text.Font(bfBold, 10, iTextSharp.text.Font.NORMAL);
                    iTextSharp.text.Font fontHinweis = new iTextSharp.text.Font(bfBold, 8, iTextSharp.text.Font.NORMAL);

                    pd.FontSize = 11;
                    pd.FontAttr = 1;
                    pd.PadTop = 5;
                    pd.PadBottom = 5;
                    pd.PadLeft = 0;
                    pd.PadRight = 5;
                    pd.Border = 0;

                    pd.Doc.Add(new Paragraph(40, "Sparkontoabrechnung", font));

                    CU_Pdf_Table tab0 = new CU_Pdf_Table(90, 0, 10);
                    tab0.SetPadding(0, 5, 5, 5);
                    tab0.AddColumn(1, 0);
                    tab0.AddColumn(2, 0);

                    string sCell = string.Empty;
                    string sAltKonto;
                    sAltKonto = konto.Konto["ALTEKONTONR"].ToString().Trim();
                    // The old account number is shown only when it is neither empty nor "0".
                    // Example: "123" with old number "99" gives "123     (alt:99)".
                    if (sAltKonto.Length == 0 || sAltKonto == "0")
                        sCell = konto.KontoNr.Trim();
                    else
                        sCell = string.Format("{0}     (alt:{1})", konto.KontoNr.Trim(), sAltKonto);
                    tab0.AddRow(new string[] { "Kontonummer", sCell });

                    sCell = konto.PersonenNr.Trim();
                    tab0.AddRow(new string[] { "Personennummer", sCell });

                    sCell = string.Format("{0} {1}", konto.Vorname.Trim(), konto.Name.Trim());
                    tab0.AddRow(new string[] { "Name", sCell });

                    sCell = konto.Person["NAMENSERW"].ToString().Trim();
                    // A name extension, when present, gets its own row with an empty label.
                    if (sCell.Length > 0)
                        tab0.AddRow(new string[] { "", sCell });

                    pd.Doc.Add(tab0.Table);

                    pd.Doc.Add(new Paragraph(30, "Dokumentation der Nachträge", font10));

                    // Columns: booking day, text, amount, currency and balance, matching the
                    // header row below.
                    CU_Pdf_Table tab1 = new CU_Pdf_Table(100, 0, 20);
                    tab1.AddColumn(1.5f, 0);
                    tab1.AddColumn(3.5f, 0);
                    tab1.AddColumn(1.5f, 2);
                    tab1.AddColumn(1f, 1);
                    tab1.AddColumn(1.5f, 2);
                    tab1.SetPadding(5, 2, 5, 5);

                    tab1.Background = iTextSharp.text.Color.LIGHT_GRAY;
                    // Only the header row is gray; the background is set back to white before the
                    // data rows are added.
                    tab1.AddRow(new string[] { "Buchungstag", "Text", "Umsatz", "Währung", "Guthaben" }, 10, 1, 0);
                    tab1.Background = iTextSharp.text.Color.WHITE;

                    // Finds the first and last rows coded "X8" or "X9". With no such row both stay
                    // -1 and no data row is flagged. The indexes count all rows, including any
                    // that are skipped further down.
                    int firstHighlight = -1;
                    int lastHighlight = -1;
                    for (int i = 0; i < konto.Nachtraege.Rows.Count; i++)
                    {
                        DataRow dr = konto.Nachtraege.Rows[i];
                        if (dr[U_GV.NACHTRAGS_TEXTZ] != DBNull.Value)
                        {
                            if (dr[U_GV.NACHTRAGS_TEXTZ].ToString() == "X8"
                                || dr[U_GV.NACHTRAGS_TEXTZ].ToString() == "X9")
                            {
                                if (firstHighlight < 0)
                                    firstHighlight = i;
                                lastHighlight = i;

                            }
                        }
                    }

                    string agst = "";
                    string soli = "";
                    string kist = "";
                    // The three tax codes are looked up only under the same feature and setting
                    // that gate the row skip further down; otherwise they stay empty.
                    if (CCustomerCtrl.getInstance.HasFeature(3950)
                        && GVars.getInstance.SteuernZahltInst)
                    {
                        agst = CBuLoStD.GetNTTEXTZByTechName("AGST");
                        soli = CBuLoStD.GetNTTEXTZByTechName("SOLI");
                        kist = CBuLoStD.GetNTTEXTZByTechName("KIST");
                    }

                    for (int i = 0; i < konto.Nachtraege.Rows.Count; i++)
                    {
                        DataRow dr = konto.Nachtraege.Rows[i];
                        // Rows with a balance below 0.01 show "0,00". The last row shows its real
                        // balance unless that value is empty.
                        if (dr[U_GV.KONTOSALDO] != DBNull.Value
                            && dr[U_GV.KONTOSALDO].ToString().Length > 0 && (Convert.ToDecimal(dr[U_GV.KONTOSALDO]) >= 0.01m
                            || (i == konto.Nachtraege.Rows.Count - 1)))
                            sCell = string.Format("{0}", U_GV.ToCurrency(Convert.ToDecimal(dr[U_GV.KONTOSALDO])));
                        else
                            sCell = "0,00";

                        // HighlightFlags
                        //      Bit 0: 0 - normal
                        //          1 - first hightlight
                        //      Bit 1: 0 - normal
                        //          2 - last hightlight
                        int hlFlags = 0;
                        // A single flagged row gets hlFlags 3, because it is both the first and
                        // the last flagged row.
                        if (i == firstHighlight)
                            hlFlags |= 1;
                        if (i == lastHighlight)
                            hlFlags |= 2;


                        // The text comes from the code lookup, with a non-empty additional text
                        // appended after " - ".
                        string text = dr[U_GV.NACHTRAGS_TEXTZ] == DBNull.Value ? "" : CBuLoStD.GetNTTextByTEXTZ(dr[U_GV.NACHTRAGS_TEXTZ].ToString());
                        if (dr[U_GV.ZUSATZTXT] != DBNull.Value && dr[U_GV.ZUSATZTXT].ToString().Trim().Length > 0)
                        {
                            text += (" - " + dr[U_GV.ZUSATZTXT].ToString());
                        }

                        // Steuern müssen nicht ausgewiesen werden, da sie von der Bank an das Finanzamt abgeführt werden
                        if (Convert.ToBoolean(konto.Konto[U_GV.EIGENKAPITAL])
                            && CCustomerCtrl.getInstance.HasFeature(3950)
                            && GVars.getInstance.SteuernZahltInst)
                        {
                            // Only rows booked on today's date are skipped: the AGST, SOLI and
                            // KIST codes and "SG". This happens only for accounts flagged
                            // EIGENKAPITAL.
                            DateTime dt = Convert.ToDateTime(dr[U_GV.BUCHUNGS_TAG]);
                            dt = dt.Date;
                            if (dt == U_GV.Today)
                            {
                                string nt_textz = dr[U_GV.NACHTRAGS_TEXTZ].ToString();
                                if (nt_textz == agst || nt_textz == soli || nt_textz == kist
                                 || nt_textz == "SG")
                                {
                                    continue;
                                }
                            }
                        }

                        // Null date, amount or currency columns become empty cells.
                        tab1.AddRow(new string[] { 
                            dr[U_GV.BUCHUNGS_TAG] == DBNull.Value ? "" : Convert.ToDateTime(dr[U_GV.BUCHUNGS_TAG]).ToShortDateString(), 
                            text, 
                            dr[U_GV.NACHTRAGS_BETRAG] == DBNull.Value ? "" : string.Format("{0}", U_GV.ToCurrency(Convert.ToDecimal(dr[U_GV.NACHTRAGS_BETRAG]))),
                            dr[U_GV.WAEHRUNGS_SCHL] == DBNull.Value ? "" : dr[U_GV.WAEHRUNGS_SCHL].ToString(),
                            sCell }, 10, 0,
                            hlFlags);
                    }

                    pd.Doc.Add(tab1.Table);


                    string sAuszahlung;
                    // The payout line reads the amount of the last supplement row, so at least one
                    // row must exist. This branch prints the absolute value, so -50 shows as 50;
                    // the other branch keeps the sign.
                    if (CCustomerCtrl.getInstance.HasFeature(3950)
                        && GVars.getInstance.SteuernZahltInst)
                    {
                        sAuszahlung = "Auszahlungsbetrag ohne Abzug v. Steuern";
                        sCell = string.Format("{0}: {1} {2}",
                            sAuszahlung, U_GV.WKZ_EUR,
                            konto.Nachtraege.Rows[konto.Nachtraege.Rows.Count - 1][U_GV.NACHTRAGS_BETRAG] == DBNull.Value ? "" :
                            U_GV.ToCurrency((decimal)Math.Abs(Convert.ToDecimal(konto.Nachtraege.Rows[konto.Nachtraege.Rows.Count - 1][U_GV.NACHTRAGS_BETRAG]))));
                        pd.Doc.Add(new Paragraph(20, sCell, fontBold));

                        string strHinweis = string.Format("Kapitalerträge sind bis einschließlich 2008 einkommensteuerpflichtig! " +
                            "Die fällige Abgeltungssteuer und der Solidaritätsbeitrag auf die ausgewiesenen Zinsen seit 01.01.2009 werden von der {0} übernommen und abgeführt. " +
                            "Dies gilt jedoch nicht für eventuell durch den Kunden zu leistende Kirchensteuer.",
                            U_GV.KundenName);
                        // The tax notice is smaller (8pt) and spaced 10 units above.
                        Paragraph pTax = new Paragraph(12, strHinweis, fontHinweis);
                        pTax.SpacingBefore = 10;
                        pd.Doc.Add(pTax);



                    }
                    else
                    {
                        sAuszahlung = "Auszahlungsbetrag";
                        sCell = string.Format("{0}: {1} {2}",
                        sAuszahlung, U_GV.WKZ_EUR,
                        konto.Nachtraege.Rows[konto.Nachtraege.Rows.Count - 1][U_GV.NACHTRAGS_BETRAG] == DBNull.Value ? "" :
                        U_GV.ToCurrency(Convert.ToDecimal(konto.Nachtraege.Rows[konto.Nachtraege.Rows.Count - 1][U_GV.NACHTRAGS_BETRAG])));
                        pd.Doc.Add(new Paragraph(20, sCell, fontBold));
                    }

                    // At most one sentence is printed, checked in this order: limited tax
                    // liability (which also needs feature 2100), then a non-assessment
                    // certificate, then an exemption order.
                    if (CCustomerCtrl.getInstance.HasFeature(2000))
                    {
                        sCell = "";
                        if (CCustomerCtrl.getInstance.HasFeature(2100)
                            && konto.Person[U_GV.NSP] != DBNull.Value && Convert.ToBoolean(konto.Person[U_GV.NSP]))
                        {
                            sCell = "Der Kontoinhaber ist als allgemein beschränkt steuerpflichtige Person gekennzeichnet.";
                        }
                        else if (konto.Person[U_GV.NVB] != DBNull.Value && Convert.ToBoolean(konto.Person[U_GV.NVB]))
                        {
                            sCell = "Eine Nicht-Veranlagungsbescheinigung liegt vor.";
                        }
                        else if (konto.Person[U_GV.FSA] != DBNull.Value && Convert.ToBoolean(konto.Person[U_GV.FSA]))
                        {
                            // A tax ID or a last interest-run year before 2015 clears
                            // formsreqired. The "&&" binds tighter than the "||", so the year test
                            // alone is enough.
                            int zlJahr = GetLetztesZinslaufJahr();
                            bool formsreqired = true;
                            if (konto.Person[U_GV.STEUER_IDNR] != DBNull.Value && konto.Person[U_GV.STEUER_IDNR].ToString().Length > 0
                                || zlJahr < 2015)
                            {
                                formsreqired = false;
                            }
                            if (!formsreqired)
                            {
                                // Example: FFSB_alt 800 and FFSB_neu 550 give 250 €. This is
                                // printed only when the amount is positive and an exemption date
                                // is stored.
                                decimal m = Math.Abs(summen.FFSB_alt - summen.FFSB_neu);
                                if (m > 0.0m && konto.Person[U_GV.FSA_DATUM] != DBNull.Value)
                                {
                                    sCell = string.Format("Ein Freistellungs-Auftrag (vom {0}) in Höhe von {1} € wurde berücksichtigt.",
                                        Convert.ToDateTime(konto.Person[U_GV.FSA_DATUM]).ToShortDateString(), U_GV.ToCurrency(m));
                                }
                            }
                            else
                            {
                                sCell = "Ein Freistellungs-Auftrag konnte nicht berücksichtigt werden, da keine Steuernummer vorliegt.";
                            }

                        }

                        if (sCell.Length > 0)
                        {
                            pd.Doc.Add(new Paragraph(20, sCell, font10norm));
                        }
                    }

                    if (CCustomerCtrl.getInstance.HasFeature(3100))
                    {
                        // The sentence appears when any of the three tax credit sums is positive
                        // and names summen.LastYear as the last year computed.
                        if (summen.AGST_G > 0 || summen.SOLI_G > 0 || summen.KIST_G > 0)  
                        { 
                            sCell = string.Format("Gutschriften zu Steuerabzügen wurden bis einschließlich {0} berechnet.", summen.LastYear);
                            pd.Doc.Add(new Paragraph(20, sCell, font10norm));
                        }
                    }

                    if (CCustomerCtrl.getInstance.HasFeature(3000)
                    && !GVars.getInstance.UseKistam)
                    {
                        sCell = "";
                        // The church-tax sentence needs all three person flags to be non-null,
                        // with NVB and NSP both false. A false EINBEH_KIST inserts "nicht ".
                        if (konto.Person[U_GV.NVB] != DBNull.Value && konto.Person[U_GV.NSP] != DBNull.Value 
                            && konto.Person[U_GV.EINBEH_KIST] != DBNull.Value
                            && !Convert.ToBoolean(konto.Person[U_GV.NVB]) && !Convert.ToBoolean(konto.Person[U_GV.NSP]))
                        {
                            sCell = string.Format("Ein Antrag auf Einbehalt von Kirchensteuer liegt {0}vor.",
                                Convert.ToBoolean(konto.Person[U_GV.EINBEH_KIST]) ? "" : "nicht ");
                        }
                        if (sCell.Length > 0)
                        {
                            pd.Doc.Add(new Paragraph(20, sCell, font10norm));
                        }

                    }

                    // This footer line is added to every customer report.
                    sCell = "Dieser Ausdruck wurde maschinell erstellt und muss nicht unterschrieben werden.";
                    pd.Doc.Add(new Paragraph(20, sCell, font10norm));


                    // The document is closed before it is returned, and the caller then saves or
                    // shows it.
                    pd.Close();

                    return pd;
                }
                catch (Exception ex)
                {
                    // Errors while building the document get the "Report Kunde" prefix before the
                    // outer catch logs them.
                    throw new Exception("Report Kunde\n" + ex.Message);
                }
            }
            catch (Exception ex)
            {
                // The outer catch logs the error and rethrows only its message.
                CU_Logging.Log(U_LogType.LOG_ERROR, "Report Kunde", ex.Message, ex.StackTrace);
                throw new Exception(ex.Message);
            }
        }
        //---------------------------------------------------------------------------
        public int CreateReport_Buchung(long transID, CKonto konto)
        {
            // Works like CreateReport_Kunde for the booking document: 0 when disabled or saved, -1
            // when CreateReport_Buchung_PDFDoc returns null.
            if (DisableReports)
            {
                return 0;
            }

            try
            {
                CU_PdfDoc pdfDoc = CreateReport_Buchung_PDFDoc(konto);
                if (pdfDoc != null)
                {
                    Report_SaveShow_PDF(pdfDoc, true, transID);
                    return 0;
                }
                return -1;
            }
            catch (Exception ex)
            {
                throw new Exception($"{ex.Message}");
            }
        }
        #endregion
    }// class
}// namespace
