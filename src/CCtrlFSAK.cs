/*
 * Exports the records returned by C_FSAK.IAFSB_Read into one or more FSAK files and records each
 * file in T_FSAK_FIL inside one database transaction, then can build a PDF report of that run. The
 * single lazily created instance holds the export and import paths, the list of file names written
 * and a table of per-record errors. Export_FSAK clears and fills the file list and the error
 * table, and the report methods read them afterwards, so a report must follow an export on the
 * same instance. Paths start from the base class defaults, are replaced by stored properties when
 * loaded and are persisted by SaveSettingsFSAK.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using SBUL_BusinessLogic;
using ZenmeVio;
using SCUser;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Windows.Forms;

namespace TelraRa
{
	public class CCtrlFSAK : CCtrlReport
	{
		private string m_sPathExportFSAK;

		private string m_sPathImportFSAK;

		/// <summary>
		/// Marked volatile so that the double-checked lock in getInstance never hands out a
		/// reference before construction has finished.
		/// </summary>
		private static volatile CCtrlFSAK instance;

		private static readonly object padlock = new object();

		/// <summary>
		/// File names written by the latest Export_FSAK call, in the order they were created. The
		/// report prints the first entry on its own row and each later one on a row below it.
		/// </summary>
		private readonly List<string> m_Filenames = new List<string>();

		/// <summary>
		/// One row per record that failed during export, with the columns Name, Vorname and Fehler.
		/// CreateReport_FSAK_Export_PDFDoc reads rows by these column names.
		/// </summary>
		private readonly DataTable m_dtErrors;

		/// <summary>
		/// Double-checked locking: the second null test inside the lock stops two threads that both
		/// saw null from each creating an instance. An exception from LoadSettingsFSAK in the
		/// constructor propagates out of this getter, and instance stays null.
		/// </summary>
		public static CCtrlFSAK getInstance
		{
			get
			{
				if (instance == null)
				{
					lock (padlock)
					{
						if (instance == null)
						{
							instance = new CCtrlFSAK();
						}
					}
				}
				return instance;
			}
		}

		public string PathExportFSAK
		{
			get
			{
				return m_sPathExportFSAK;
			}
			set
			{
				m_sPathExportFSAK = value;
			}
		}

		public string PathImportFSAK
		{
			get
			{
				return m_sPathImportFSAK;
			}
			set
			{
				m_sPathImportFSAK = value;
			}
		}

		public DataTable dtErrors
		{
			get
			{
				return m_dtErrors;
			}
		}

		public List<string> Filenames
		{
			get
			{
				return m_Filenames;
			}
		}

		/// <summary>
		/// Sets the base class default paths first, so LoadSettingsFSAK has a value to store for
		/// any property that does not exist yet.
		/// </summary>
		private CCtrlFSAK()
		{
			m_sPathExportFSAK = PathDataOut;
			m_sPathImportFSAK = PathDataIn;
			m_dtErrors = new DataTable();
			m_dtErrors.Columns.Add("Name");
			m_dtErrors.Columns.Add("Vorname");
			m_dtErrors.Columns.Add("Fehler");
			LoadSettingsFSAK();
		}

		/// <summary>
		/// Each stored property, if found, overwrites the field through ref. If it is missing, the
		/// current value is written so that it exists on the next load. The method either returns
		/// true or throws; it never returns false.
		/// </summary>
		public bool LoadSettingsFSAK()
		{
			DbConnection dbconn = null;
			try
			{
				dbconn = CU_DBAccess.getInstance.DBOpen();
				if (!CU_Property.DBCReadStringProperty(dbconn, "E_PathExportFSAK", ref m_sPathExportFSAK))
				{
					CU_Property.DBCWriteProperty(dbconn, "E_PathExportFSAK", m_sPathExportFSAK, 0, false);
				}
				if (!CU_Property.DBCReadStringProperty(dbconn, "E_PathImportFSAK", ref m_sPathImportFSAK))
				{
					CU_Property.DBCWriteProperty(dbconn, "E_PathImportFSAK", m_sPathImportFSAK, 0, false);
				}
				return true;
			}
			catch (Exception e)
			{
				string msgtitle = "Daten-Export:\r\nFehler beim Laden der Settings";
				CU_Logging.Log(U_LogType.Error, msgtitle, e.Message, e.Source);
				throw new Exception(msgtitle + "\r\n" + e.Message);
			}
			finally
			{
				if (dbconn != null)
				{
					CU_DBAccess.getInstance.DBClose(dbconn);
				}
			}
		}

		/// <summary>
		/// Writes both paths unconditionally, whether or not they changed. Like the load, it
		/// returns true or throws.
		/// </summary>
		public bool SaveSettingsFSAK()
		{
			DbConnection dbconn = null;
			try
			{
				dbconn = CU_DBAccess.getInstance.DBOpen();
				CU_Property.DBCWriteProperty(dbconn, "E_PathExportFSAK", m_sPathExportFSAK, 0, false);
				CU_Property.DBCWriteProperty(dbconn, "E_PathImportFSAK", m_sPathImportFSAK, 0, false);
				return true;
			}
			catch (Exception e)
			{
				string msgtitle = "Daten-Export:\r\nFehler beim Speichern der Settings";
				CU_Logging.Log(U_LogType.Error, msgtitle, e.Message, e.Source);
				throw new Exception(msgtitle + "\r\n" + e.Message);
			}
			finally
			{
				if (dbconn != null)
				{
					CU_DBAccess.getInstance.DBClose(dbconn);
				}
			}
		}

		/// <summary>
		/// Never returns false. A missing directory throws inside the try, and the catch logs it
		/// and throws again, so the final message holds the path text twice.
		/// </summary>
		public bool Check_Export_Path()
		{
			try
			{
				if (Directory.Exists(m_sPathExportFSAK))
				{
					return true;
				}
				throw new Exception("Pfad für Export existiert nicht");
			}
			catch (Exception e)
			{
				CU_Logging.Log(U_LogType.Error, "Check_Export_Path", e.Message, e.Source);
				throw new Exception("Pfad für Export existiert nicht\r\n " + e.Message);
			}
		}

		public bool Check_Import_Path()
		{
			try
			{
				if (Directory.Exists(m_sPathImportFSAK))
				{
					return true;
				}
				throw new Exception("Pfad für Import existiert nicht");
			}
			catch (Exception e)
			{
				CU_Logging.Log(U_LogType.Error, "Check_Import_Path", e.Message, e.Source);
				throw new Exception("Pfad für Import existiert nicht\r\n " + e.Message);
			}
		}

		/// <summary>
		/// Uses the caller's command, and so its connection and transaction. Parameters are cleared
		/// first because the same command is reused for every file row. Returns the id of the
		/// inserted row.
		/// </summary>
		public long Write_FSAK_File(DbCommand sqlcmd, long transid, string uuid, string lfdnr, string filename)
		{
			try
			{
				string[] new_columnnames = new string[4] { "TRANS_ID", "UUID", "LfdNr", "Dateiname" };
				string cmdtext = CU_DBAccess.CreateInsertCmdtxt("T_FSAK_FIL", new_columnnames);
				sqlcmd.CommandText = cmdtext;
				sqlcmd.Parameters.Clear();
				CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, "TRANS_ID", DbType.Int64, transid, 0);
				CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, "UUID", DbType.String, uuid, 0);
				CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, "LfdNr", DbType.String, lfdnr, 0);
				CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, "Dateiname", DbType.String, filename, 0);
				sqlcmd.ExecuteNonQuery();
				return CU_DBAccess.getInstance.DBCLastInsertId(sqlcmd.Connection, sqlcmd.Transaction);
			}
			catch (Exception e)
			{
				CU_Logging.Log(U_LogType.Error, "Write_FSAK_File", e.Message, e.Source);
				throw new Exception("Write_FSAK_File: " + e.Message, e.InnerException);
			}
		}

		/// <summary>
		/// Returns the number of records that failed. A failure outside the per-record loop rolls
		/// back the transaction and is rethrown.
		/// </summary>
		public int Export_FSAK(int ziel, int dateityp, int maxdata, string path, bool isproduktionslauf, int meldejahr, bool filter)
		{
			DbConnection dbconn = null;
			DbCommand sqlcmd = null;
			DbTransaction tr = null;
			int errors = 0;
			try
			{
				m_Filenames.Clear();
				m_dtErrors.Rows.Clear();
				DataTable dt_ba = C_FSAK.IAFSB_Read(meldejahr, filter);
				// An empty or null source table ends the run through the catch below, before any
				// transaction id is assigned.
				if (dt_ba == null || dt_ba.Rows.Count == 0)
				{
					throw new Exception("keine Datensätze");
				}
				TRANS_ID = 0L;
				DBC_Trans dBC_Trans = new DBC_Trans("J");
				if ((TRANS_ID = dBC_Trans.Add()) <= 0)
				{
					throw new Exception("Es konnte keine Transaktions-ID vergeben werden");
				}
				// If the database transaction cannot start, the method returns 0 without exporting
				// anything.
				if (!CU_DBAccess.getInstance.DBTAStart(out dbconn, out sqlcmd, out tr))
				{
					return errors;
				}
				C_FSAK fSAK = new C_FSAK();
				fSAK.Dateityp = C_FSAK.DateiTyp.XML;
				// Only dateityp 1 selects CSV. Any other value keeps XML, which is rejected
				// further down after CheckBasics has run.
				if (dateityp == 1)
				{
					fSAK.Dateityp = C_FSAK.DateiTyp.CSV;
				}
				fSAK.OutPath = path;
				fSAK.AuthSteuerNr = CU_GV.KundenBZStNr;
				fSAK.AccountID = CU_GV.KundenBZStAccID_FSAK;
				// Numbering continues from the highest number already in T_FSAK_FIL, and wraps to
				// 1 once it exceeds 999999000. For example, a maximum of 41 gives 42, formatted as
				// "000000042".
				int filenr = C_ElmaBase.MaxAbfrageNr("T_FSAK_FIL") + 1;
				if (filenr > 999999000)
				{
					filenr = 1;
				}
				fSAK.DateiID = filenr.ToString("000000000");
				fSAK.IsProduktionslauf = isproduktionslauf;
				fSAK.KundeneigeneID = "Sparbuch UL";
				fSAK.OrdBegriff = "TransId_" + TRANS_ID;
				fSAK.Institut = CU_GV.KundenName;
				fSAK.ZulassungsNr = CU_GV.KundenBAKNr_FSAK;
				fSAK.Dienstleister = CU_GV.KundenName_DL;
				fSAK.ZulassungsNr_DL = CU_GV.KundenBAKNr_DL;
				fSAK.CheckBasics();
				string msgIdent = "";
				string filedata = "";
				if (fSAK.Dateityp == C_FSAK.DateiTyp.CSV)
				{
					filedata = fSAK.CreateEnvelope(ziel, out msgIdent);
				}
				else
				{
					throw new Exception("Nur DateiTyp CSV erlaubt.");
				}
				// The first file is registered before any record is processed, so even a run in
				// which every record fails leaves one file entry.
				long lfdnr = Write_FSAK_File(sqlcmd, TRANS_ID, msgIdent, fSAK.DateiID, fSAK.Filename);
				m_Filenames.Add(fSAK.Filename);
				int cntBA = 0;
				int numData = dt_ba.Rows.Count;
				// Progress is reported every numData / 100 records. For example, 250 rows give
				// pgFact 2, so progress is sent at rows 2, 4 and so on, with row 250 reporting
				// 100. Fewer than 100 rows report after every row.
				int pgFact = numData / 100;
				if (pgFact < 1)
				{
					pgFact = 1;
				}
				int varNr = 0;
				foreach (DataRow row in dt_ba.Rows)
				{
					try
					{
						// This check runs before the current record is added, so a file holds at
						// most maxdata records. If maxdata is 0 or less, a new file starts before
						// every row, and the first envelope is saved with no records in it.
						if (cntBA >= maxdata)
						{
							cntBA = 0;
							if (fSAK.Dateityp == C_FSAK.DateiTyp.CSV)
							{
								fSAK.SaveDocument(filedata);
							}
							filenr++;
							if (filenr > 999999000)
							{
								filenr = 1;
							}
							fSAK.DateiID = filenr.ToString("000000000");
							if (fSAK.Dateityp == C_FSAK.DateiTyp.CSV)
							{
								filedata = fSAK.CreateEnvelope(ziel, out msgIdent);
							}
							lfdnr = Write_FSAK_File(sqlcmd, TRANS_ID, msgIdent, fSAK.DateiID, fSAK.Filename);
							m_Filenames.Add(fSAK.Filename);
						}
						varNr++;
						if (varNr % pgFact == 0)
						{
							int progress = (int)(varNr * 100d / numData);
							UpdateProgress(progress, "");
						}
						if (fSAK.Dateityp == C_FSAK.DateiTyp.XML)
						{
							cntBA = (int)lfdnr;
						}
						else if (fSAK.Dateityp == C_FSAK.DateiTyp.CSV)
						{
							string txt = "";
							string errtext = null;
							// The header is added only when the current file has no records yet
							// and ziel is 1. If a record yields an empty message, the header is
							// discarded with it and cntBA stays 0, so the next record tries the
							// header again.
							if (cntBA == 0 && ziel == 1)
							{
								txt = "#v6.2";
								txt += "\nOrdnungsbegriff;Zeitpunkt der Meldung;Meldejahr;Meldeart;Storno;Betrag;IdNr.;Titel;Vorsatzwort;Nachname;Namenszusatz;Geburtsname;Geburtsort;Geburtsland;Vorname;Geburtsdatum;Adressart;Strasse;Hausnummer;Zusatz;Postleitzahl;Ort / Sitz;Adressergänzung;Staat;IdNr. Ehegatte;Titel Ehegatte;Vorsatzwort Ehegatte;Nachname Ehegatte;Namenszusatz Ehegatte;Geburtsname Ehegatte;Geburtsort Ehegatte;Geburtsland Ehegatte;Vorname Ehegatte;Geburtsdatum Ehegatte;Adressart Ehegatte;Strasse Ehegatte;Hausnummer Ehegatte;Zusatz Ehegatte;Postleitzahl Ehegatte;Ort / Sitz Ehegatte;Adressergänzung Ehegatte;Staat Ehegatte";
							}
							string meldung = fSAK.Create_Meldung(ziel, row, out errtext);
							txt += meldung;
							if (meldung != null && meldung.Length > 0)
							{
								// A row is marked as exported and counted toward maxdata only when
								// Create_Meldung produced text.
								C_FSAK.IAFSB_SetExportiert(Convert.ToInt64(row["ID"]), SetExport: true);
								filedata += txt;
								cntBA++;
							}
						}
					}
					catch (Exception e)
					{
						// A failing record is counted and logged in m_dtErrors, and the loop
						// continues with the next row. The source columns used are Nachname and
						// VornameTitel.
						errors++;
						m_dtErrors.Rows.Add(row["Nachname"].ToString(), row["VornameTitel"].ToString(), e.Message);
					}
				}
				if (fSAK.Dateityp == C_FSAK.DateiTyp.CSV)
				{
					fSAK.SaveDocument(filedata);
				}
				// Commits only after the last file is saved. The export path is then set to the
				// output path that was used and saved through the base class SaveSettings.
				tr?.Commit();
				m_sPathExportFSAK = fSAK.OutPath;
				SaveSettings();
				// fSAK.Filename now names the last file created, so only that file is passed to
				// DBWriteFile.
				string filename = Path.Combine(fSAK.OutPath, fSAK.Filename);
				DBWriteFile(filename, TRANS_ID, CU_Savemode.CompleteFile, ReportMode.RM_Export, 0L);
			}
			catch (Exception e)
			{
				tr?.Rollback();
				CU_Logging.Log(U_LogType.Error, "Export_FSAK", e.Message, e.Source);
				throw new Exception("Export_FSAK: " + e.Message, e.InnerException);
			}
			finally
			{
				// Runs on both success and failure, and logs the error count even when the run was
				// aborted.
				if (dbconn != null && dbconn.State != ConnectionState.Closed)
				{
					CU_DBAccess.getInstance.DBClose(dbconn);
				}
				CU_Logging.Log(U_LogType.Info, $"Export_FSAK: {errors} Fehler", "", "");
			}
			return errors;
		}

		/// <summary>
		/// Returns 0 when reports are disabled or the PDF was shown, and -1 when no document was
		/// built, for example when fehler is null.
		/// </summary>
		public int CreateReport_FSAK_Export(int meldejahr, int anz_checked, DataTable fehler, string path)
		{
			if (DisableReports)
			{
				return 0;
			}
			try
			{
				CU_PdfDoc cU_PdfDoc = CreateReport_FSAK_Export_PDFDoc(meldejahr, anz_checked, fehler, path);
				if (cU_PdfDoc != null)
				{
					Report_SaveShow_PDF(cU_PdfDoc, true, TRANS_ID);
					return 0;
				}
				return -1;
			}
			catch (Exception e)
			{
				throw new Exception(e.Message);
			}
		}

		public CU_PdfDoc CreateReport_FSAK_Export_PDFDoc(int meldejahr, int anz_checked, DataTable fehler, string path)
		{
			if (DisableReports)
			{
				return null;
			}
			try
			{
				if (fehler == null)
				{
					return null;
				}
				CU_Logging.Log(U_LogType.Info, "Report 'FSAK-Export' erstellen", string.Empty, string.Empty);
				myReportMode = ReportMode.RM_FSAExport;
				CCtrlStatistik instance = CCtrlStatistik.getInstance;
				DateTime now = CU_GV.Now;
				// The file name combines the TRANS_ID of the latest export with a timestamp from
				// CU_GV.Now.
				string filename = $"{instance.PathReportsBuchhaltung}\\FSAKExp_TID{TRANS_ID}_{CU_GV.DateForFilename(now)}.pdf";
				string reportTitle = CU_GV.KundenName + " - Fehlerreport FSAK-Export";
				string logo = "";
				// The logo is used only when printing it is enabled, a path is set and the file
				// exists; otherwise the empty string is passed.
				if (instance.PrintKundenLogo && instance.KundenLogo.Length > 0 && File.Exists(instance.KundenLogo))
				{
					logo = instance.KundenLogo;
				}
				string reportPlace = CU_GV.KundenOrt;
				CU_PdfDoc cU_PdfDoc = new CU_PdfDoc(filename, reportTitle, logo, 80f, reportPlace, CUser.getInstance.WinLogin);
				cU_PdfDoc.Open();
				BaseFont baseFont = BaseFont.CreateFont(cU_PdfDoc.BFName, "Cp1252", embedded: false);
				Font font = new Font(baseFont, 11f, 5);
				cU_PdfDoc.Doc.Add(new Paragraph(20f, "Bericht zur Erstellung der FSAK - Meldedatei", font));
				cU_PdfDoc.FontSize = 11;
				cU_PdfDoc.FontAttr = 0;
				cU_PdfDoc.PadTop = 5;
				cU_PdfDoc.PadBottom = 0;
				cU_PdfDoc.PadLeft = 0;
				cU_PdfDoc.PadRight = 5;
				cU_PdfDoc.Border = 0;
				CU_Pdf_Table cU_Pdf_Table = new CU_Pdf_Table(100f, 0, 10f);
				cU_Pdf_Table.SetPadding(0, 5, 5, 5);
				cU_Pdf_Table.AddColumn(1f, 0, 10);
				cU_Pdf_Table.AddColumn(2f, 0, 10);
				cU_Pdf_Table.AddRow("Ausgeführt von:", CUser.getInstance.WinLogin);
				cU_Pdf_Table.AddRow("Melde-Jahr:", meldejahr.ToString());
				cU_Pdf_Table.AddRow("Geprüfte Datensätze:", anz_checked.ToString());
				// Exported count is the checked count minus the error rows. For example, 120
				// checked with 3 errors gives 117.
				cU_Pdf_Table.AddRow("Exportierte Datensätze:", (anz_checked - fehler.Rows.Count).ToString());
				cU_Pdf_Table.AddRow("Ausgabepfad:", path);
				// Indexing entry 0 throws if no export has filled the list. The catch logs that
				// and rethrows it.
				cU_Pdf_Table.AddRow("Datei(en):", m_Filenames[0]);
				if (m_Filenames.Count > 1)
				{
					for (int i = 1; i < m_Filenames.Count; i++)
					{
						cU_Pdf_Table.AddRow("", m_Filenames[i]);
					}
				}
				cU_PdfDoc.Doc.Add(cU_Pdf_Table.Table);
				cU_PdfDoc.Doc.Add(CU_PdfDoc.Separator());
				string s;
				if (fehler.Rows.Count == 0)
				{
					s = "Es sind keine Fehler beim Erstellen der Datei aufgetreten.";
					cU_PdfDoc.Doc.Add(new Paragraph(20f, s));
				}
				else
				{
					// Adds "n" for more than one error, giving "Es wurden 3 Fehler" but "Es wurde
					// 1 Fehler".
					s = $"Es wurde{((fehler.Rows.Count > 1) ? "n" : "")} {fehler.Rows.Count} Fehler beim Erstellen der Datei erkannt.";
					cU_PdfDoc.Doc.Add(new Paragraph(20f, s));
					CU_Pdf_Table cU_Pdf_Table2 = new CU_Pdf_Table(100f, 1, 20f);
					cU_Pdf_Table2.AddColumn(1f, 0, 10);
					cU_Pdf_Table2.AddColumn(2f, 0, 10);
					cU_Pdf_Table2.SetPadding(5, 2, 5, 5);
					cU_Pdf_Table2.Background = Color.LIGHT_GRAY;
					cU_Pdf_Table2.AddRow(new string[2] { "Name, Vorname", "Fehlertext" }, 10, 1);
					cU_Pdf_Table2.Background = Color.WHITE;
					foreach (DataRow row in fehler.Rows)
					{
						string tmpName = row["Name"].ToString();
						string tmpVorname = row["Vorname"].ToString();
						string tmpError = row["Fehler"].ToString();
						cU_Pdf_Table2.AddRow(new string[2] { tmpName + ", " + tmpVorname, tmpError });
					}
					cU_PdfDoc.Doc.Add(cU_Pdf_Table2.Table);
				}
				// The document is closed before it is returned, so the caller receives a finished
				// PDF.
				cU_PdfDoc.Close();
				return cU_PdfDoc;
			}
			catch (Exception e)
			{
				CU_Logging.Log(U_LogType.Error, "Report FSAK-Export", e.Message, e.StackTrace);
				throw new Exception(e.Message);
			}
		}
	}
}
