/*
 * Abstract base for report controllers that write report output as files, as database records, or
 * both. The constructor derives folder paths from the working directory and fills the map from
 * report mode to display text. It then adds any missing rows to T_REPORTTYP, loads the settings
 * stored as database properties, and decides whether report files go into T_REPORTFILES. PDF
 * documents, CSV text built from queries or tables, and files on disk are stored through
 * CU_DBAccess.DBWriteReportFile, tagged with a report mode, the user's WinLogin and a transaction
 * ID. m_ReportMode and m_bReportInDB are shared by the writers. Stored reports are read back by
 * R_ID or file name, and PDF table-row helpers and a column sum support derived report classes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Text;

using ZenmeVio;
using SCUser;
using SBUL_BusinessLogic;

namespace TelraRa
{
	/// <summary>
	/// Summary description for CCtrlReport.
	/// </summary>
	public abstract class CCtrlReport
	{
		/// <summary>
		/// Transaction ID that CreateTransID sets from DBC_Trans; the value is also open to callers
		/// through TRANS_ID.
		/// </summary>
		private long m_TRANS_ID = 0;

		/// <summary>
		/// Optional progress callback; UpdateProgress calls it only when one is set.
		/// </summary>
		private ViewUpdateProgress		fpDoUpdateProgress = null;

		/// <summary>
		/// Working directory at construction time; the template folder sits below it and the data
		/// folders sit beside it.
		/// </summary>
		private string	m_sPathRoot;
		private string	m_sPathTemplates;
		private string	m_sPathDataIn;
		private string	m_sPathDataOut;

		// Report-Modes
		private readonly Dictionary<ReportMode, string> m_ReportModes = new Dictionary<ReportMode, string>();
		private bool	m_bDisableReports;
		private bool	m_bPDFOnly = true;
		private bool	m_bPDF = true;
		private bool	m_bSaveAsPDF = true;
		private bool	m_bOpenPDF = true;
		private bool	m_bOpenKundenPDF = true;
		/// <summary>
		/// Signature bit flags: 1 = Mit_U_Erstellt, 2 = Mit_U_Geprueft, 4 = Mit_U_Gebucht; the
		/// default 7 turns all three on.
		/// </summary>
		private int		m_iUnterschrift = 7;
		private bool	m_bPrintKundenLogo;
		private string	m_sKundenLogo;
		private ReportMode m_ReportMode = ReportMode.RM_None;

		/// <summary>
		/// The controller instance that CCtrlKonto.getInstance hands out while one is stored.
		/// </summary>
		protected static CCtrlReport _singleton = null;

        /// <summary>
        /// The constructor sets this flag; the DB write and read methods return 0 or an empty array
        /// while it is false.
        /// </summary>
        private readonly bool m_bReportInDB = true;

		#region Constructor
		/// <summary>
		/// Construction touches the database in three ways: it syncs report types, loads settings,
		/// and checks that T_REPORTFILES exists. A failure in the first two is rethrown, so no
		/// instance is created without a working connection.
		/// </summary>
		protected CCtrlReport()
		{
			// Example: with working directory C:\App\Bin, templates resolve to C:\App\Bin\Vorlagen
			// and data input to C:\App\Daten\DataInput. At a drive root GetParent returns null,
			// which leaves just "\Daten\DataInput".
			this.m_sPathRoot = Directory.GetCurrentDirectory();
			this.m_sPathTemplates = m_sPathRoot + "\\Vorlagen";
			this.m_sPathDataIn = Directory.GetParent(m_sPathRoot)?.ToString() + "\\Daten\\DataInput";
			this.m_sPathDataOut = Directory.GetParent(m_sPathRoot)?.ToString() + "\\Daten\\DataOutput";
	
			// Default logo path; LoadSettings replaces it when R_PrintLogo holds a non-empty
			// string.
			this.m_sKundenLogo	= Path.Combine(this.m_sPathTemplates, "kundenlogo.gif");


			// 'Hardcoded' Properties
			this.m_bDisableReports	= false;
			this.m_bPDFOnly			= true;
			this.m_bPDF				= true;
			this.m_bSaveAsPDF		= true;
			this.m_bOpenPDF			= true;
			this.m_bOpenKundenPDF	= true;
			// Written as a sum of the three signature bits so each flag stays visible; the result
			// is 7.
			this.m_iUnterschrift	= 1+2+4;

            // Reports-Modes befüllen
            m_ReportModes.Add(ReportMode.RM_None, "-.-");
			m_ReportModes.Add(ReportMode.RM_Import, "Daten-Import");
			m_ReportModes.Add(ReportMode.RM_AufKunde, "Kunde Kontoauflsg");
			m_ReportModes.Add(ReportMode.RM_AufBuchung, "Buchung Kontoauflg");
			m_ReportModes.Add(ReportMode.RM_InvAktuell, "Inventar aktuell");
			m_ReportModes.Add(ReportMode.RM_InvJahr, "Inventar Jahr");
			m_ReportModes.Add(ReportMode.RM_BuchMonat, "Buchung Monat");
			m_ReportModes.Add(ReportMode.RM_BuchJahr, "Buchung Jahr");
			m_ReportModes.Add(ReportMode.RM_Lizenz, "Lizenz");
			m_ReportModes.Add(ReportMode.RM_AufStorno, "Storno Kontoauflsg");
			m_ReportModes.Add(ReportMode.RM_KontenListe, "Liste Kontoänderung");
			m_ReportModes.Add(ReportMode.RM_ZinsListe, "Liste Zinsänderung");
			m_ReportModes.Add(ReportMode.RM_Erfassung, "Manuelle Erfassung");
			m_ReportModes.Add(ReportMode.RM_ULStats, "UL-Statistik");
			m_ReportModes.Add(ReportMode.RM_ULStatsJahr, "UL-Statistik Jahr");
			m_ReportModes.Add(ReportMode.RM_Loeschen, "Löschen");
			m_ReportModes.Add(ReportMode.RM_KontenBestand, "Liste Kontenbestand");
			m_ReportModes.Add(ReportMode.RM_Zwischensaldo, "Zwischensaldo");
			m_ReportModes.Add(ReportMode.RM_Mahnung, "Mahnung");
			m_ReportModes.Add(ReportMode.RM_Rueckstand, "Rückstand");
			m_ReportModes.Add(ReportMode.RM_SteuerBesch, "Steuerbescheid");
			m_ReportModes.Add(ReportMode.RM_MahnAktivLst, "Aktive Mahnungen");
			m_ReportModes.Add(ReportMode.RM_Export, "Daten-Export");
			m_ReportModes.Add(ReportMode.RM_Buchung, "Buchungen");
			m_ReportModes.Add(ReportMode.RM_GpvBestand, "Kontenbestand GPV");
			m_ReportModes.Add(ReportMode.RM_Userrechte, "Benutzer-Rechte");
			m_ReportModes.Add(ReportMode.RM_KistamExport, "KiStAM-Export");
			m_ReportModes.Add(ReportMode.RM_Kontoauszug, "Konto-Auszug");
			m_ReportModes.Add(ReportMode.RM_Zinsabgrenzung, "Zins-Abgrenzung");
			m_ReportModes.Add(ReportMode.RM_UEKWandlung, "UEK-Wandlung");
			m_ReportModes.Add(ReportMode.RM_MassA, "Massen-Auflösung");
			m_ReportModes.Add(ReportMode.RM_FSAExport, "FSA-Export");
			m_ReportModes.Add(ReportMode.RM_ImportEinzahlung, "Import Einzahlungen");
			m_ReportModes.Add(ReportMode.RM_StornoEinzahlung, "Storno Einzahlung");
			m_ReportModes.Add(ReportMode.RM_StornoAuszahlung, "Storno Auszahlung");
			m_ReportModes.Add(ReportMode.RM_SteuerErstattung, "Steuer-Erstattung");
			m_ReportModes.Add(ReportMode.RM_MT940Export, "MT940-Export");
			m_ReportModes.Add(ReportMode.RM_P24cExport, "P24c-Export");
			m_ReportModes.Add(ReportMode.RM_ZinsenUndSteuern, "Zinsen u.Steuern");
			m_ReportModes.Add(ReportMode.RM_GPVUebertragung, "GPV Übertragung");
			m_ReportModes.Add(ReportMode.RM_AeoiExport, "Aeoi-Export");
			m_ReportModes.Add(ReportMode.RM_FatcaExport, "Fatca-Export");


			// The mode map must be filled before AddReportModes runs, because that method compares
			// its count against T_REPORTTYP. LoadSettings then overwrites the hard-coded defaults
			// set above.
			AddReportModes();
			LoadSettings();

			// LoadSettings does not read m_bPDF, so it is still true here. That resets any loaded
			// R_PDFOnly and R_SaveAsPDF values to true.
			if (m_bPDF)
			{
				m_bPDFOnly = true;
				m_bSaveAsPDF = true;
                m_bReportInDB = true;
			}

            // prüfen ob Tabelle vorhanden
            bool bT_REPORTFILES = false;

            // This check runs last, so a missing T_REPORTFILES table turns DB storage off even
            // though it was just set to true.
            foreach	(DataRow dr in CU_DBAccess.getInstance.GetTableNames().Rows)
            {
                if	(dr[0].ToString() == "T_REPORTFILES")
                {
                    bT_REPORTFILES = true;
                    break;
                }
            }

			if	(!bT_REPORTFILES)
			{
				m_bReportInDB = false;
			}
		}
		#endregion// Constructor

		/// <summary>
		/// Adds T_REPORTTYP rows for report modes the table lacks. The per-mode lookups only run
		/// when the table holds fewer rows than the mode map has entries, so a table that is
		/// already complete costs a single COUNT query.
		/// </summary>
		private void AddReportModes()
		{
			DbConnection dbConn = null;
			try
			{
				dbConn = CU_DBAccess.getInstance.DBOpen();
				if	(dbConn != null && (dbConn.State == ConnectionState.Open))
				{
					// Counts existing type rows; the result column is read back below as "Anzahl".
					string query = string.Format("SELECT COUNT({0}) AS ANZAHL FROM {1}", "RTYP_ID", "T_REPORTTYP");

					DataTable	dt = CU_DBAccess.getInstance.DBCRead(query, dbConn);

					// Example: with 40 rows and a larger map, each mode is looked up by its enum
					// value, and only modes without a row are inserted.
					if	(dt != null && dt.Rows.Count > 0 && Convert.ToInt32(dt.Rows[0]["Anzahl"]) < this.m_ReportModes.Count)
					{
						foreach	(KeyValuePair<ReportMode, string> kvp in m_ReportModes)
						{
							query = string.Format("SELECT * FROM {0} WHERE {1}={2}", "T_REPORTTYP", "ReportTyp", (int)kvp.Key);

							if	(CU_DBAccess.getInstance.DBCLookUp(query, dbConn) == null)
							{
								// The mode's display text goes into both Kurztext and Langtext,
								// and the enum's integer value becomes ReportTyp.
								query = string.Format("INSERT INTO {0} ({1},{2},{3}) VALUES({4},'{5}','{5}')", "T_REPORTTYP", "ReportTyp", "Kurztext", "Langtext", (int)kvp.Key, kvp.Value);
								
								DbCommand cmd = CU_DBAccess.getInstance.Provider.CreateCommand();

								cmd.Connection = dbConn;
								cmd.CommandText = query;

								cmd.ExecuteNonQuery();
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Only the message of the original exception is kept; its type and stack trace are
				// dropped.
				throw new Exception("Fehler bei ReportModes/-Typen\r\n" + ex.Message);
			}
			finally
			{
				dbConn?.Close();
				dbConn?.Dispose();
			}
		}


		/// <summary>
		/// Does nothing when no callback has been assigned, so reports can run without a progress
		/// view.
		/// </summary>
		public void UpdateProgress(int percent, string title = "")
		{
			if	(this.fpDoUpdateProgress != null)
				this.fpDoUpdateProgress(percent, title);
		}

		/// <summary>
		/// Checks the current path value, so it reflects any change made through the PathTemplates
		/// setter.
		/// </summary>
		public bool Check_PathTemplates()
		{
			return Directory.Exists(m_sPathTemplates);
		}

		public bool Check_PathDataIn()
		{
			return Directory.Exists(m_sPathDataIn);
		}

        public bool Check_PathDataOut()
        {
            return Directory.Exists(m_sPathDataOut);
        }

		#region	vPublic Property

		// TRANS_ID
		public long TRANS_ID
		{
			get	{ return m_TRANS_ID; }
			set	{ m_TRANS_ID = value; }
		}

		public ViewUpdateProgress fDoUpdateProgress
		{
			get	{ return fpDoUpdateProgress; }
			set	{ fpDoUpdateProgress = value; }
		}

		public ReportMode myReportMode
		{
			get	{ return m_ReportMode; }
			set	{ m_ReportMode = value; }
		}

		public string myReportModeText
		{
			// Throws KeyNotFoundException for a mode that was not added in the constructor.
			get	{ return m_ReportModes[m_ReportMode]; }
		}

		// PathRoot
		public string PathRoot
		{
			get	{return this.m_sPathRoot;}
			set	{this.m_sPathRoot = value;}
		}

		// PathTemplates
		public string PathTemplates
		{
			get	{return this.m_sPathTemplates;}
			set	{this.m_sPathTemplates = value;}
		}

		// PathData
		public string PathDataIn
		{
			get	{return this.m_sPathDataIn;}
			set	{this.m_sPathDataIn = value;}
		}

		// PathDataOut
		public string PathDataOut
		{
			get	{return this.m_sPathDataOut;}
			set	{this.m_sPathDataOut = value;}
		}

		public bool DisableReports
		{
			get { return m_bDisableReports; }
			set { m_bDisableReports = value; }
		}

		public bool SaveAsPDF
		{
			get	{ return m_bSaveAsPDF; }
			set	{ m_bSaveAsPDF = value; }
		}

		public bool OpenPDF
		{
			get	{ return m_bOpenPDF; }
			set	{ m_bOpenPDF = value; }
		}

		public bool OpenKundenPDF
		{
			get	{ return m_bOpenKundenPDF; }
			set	{ m_bOpenKundenPDF = value; }
		}

		public int Unterschrift
		{
			get	{ return m_iUnterschrift; }
			set	{ m_iUnterschrift = value; }
		}

		public bool Mit_U_Erstellt
		{
			// Example: Unterschrift 5 (binary 101) makes Mit_U_Erstellt and Mit_U_Gebucht true and
			// Mit_U_Geprueft false.
			get	{ return ((m_iUnterschrift & 1) > 0); }
		}

		public bool Mit_U_Geprueft
		{
			get	{ return ((m_iUnterschrift & 2) > 0); }
		}

		public bool Mit_U_Gebucht
		{
			get	{ return ((m_iUnterschrift & 4) > 0); }
		}

		public bool PDF
		{
			get	{ return m_bPDF; }
			set	{ m_bPDF = value; }
		}

		public bool PDFOnly
		{
			get	{ return m_bPDFOnly; }
			set	{ m_bPDFOnly = value; }
		}

		public bool PrintKundenLogo
		{
			get
			{
				return m_bPrintKundenLogo;
			}
			set
			{
				m_bPrintKundenLogo = value;
			}
		}


		public string KundenLogo
		{
			get
			{
				return m_sKundenLogo;
			}
			set
			{
				m_sKundenLogo = value;
			}
		}

        /// <summary>
        /// Read-only, because the constructor decides it from the PDF flag and the T_REPORTFILES
        /// check.
        /// </summary>
        public bool ReportInDB
        {
            get { return m_bReportInDB; }
        }






		/// <summary>
		/// Same lookup as myReportModeText, but for any mode rather than the current one.
		/// </summary>
		public string GetReportModeText(ReportMode mode)
		{
			return m_ReportModes[mode];
		}

        #endregion// Public Property

        /// <summary>
        /// TransID erstellen
        /// </summary>
        public long CreateTransID(string typ)
        {
            // Resets the ID first, so a failed Add never leaves the previous transaction's ID in
            // place. A result of 0 or below stays in TRANS_ID and throws.
            TRANS_ID = 0;

            DBC_Trans ectrl = new DBC_Trans(typ);

            if ((TRANS_ID = ectrl.Add()) <= 0)
            {
                throw new Exception("Es konnte keine Transaktions-ID vergeben werden");
            }

            return TRANS_ID;
        }

		/// <summary>
		/// For each setting, a failed read writes a default into the property store, so the next
		/// run finds the key. DBCWriteProperty takes a string, an int and a bool slot; each key
		/// uses the slot that matches its type.
		/// </summary>
		public bool LoadSettings()
		{
			DbConnection	dbConn = null;

			try
			{
				dbConn = CU_DBAccess.getInstance.DBOpen();

				// R_PrintLogo stores two values: the print flag in its bool slot and the logo path
				// in its string slot.
				if (!CU_Property.DBCReadBoolProperty(dbConn, "R_PrintLogo", ref m_bPrintKundenLogo))
				{
					CU_Property.DBCWriteProperty(dbConn, "R_PrintLogo", m_sKundenLogo, 0, false);
				}
				else
				{
					// Reads the logo path only when the bool read succeeded; an empty string keeps
					// the default path from the constructor.
					string txt = "";

					CU_Property.DBCReadStringProperty(dbConn, "R_PrintLogo", ref txt);
					if	(txt.Length > 0)
						m_sKundenLogo = txt;
				}

				if (!CU_Property.DBCReadBoolProperty(dbConn, "R_DisableReports", ref m_bDisableReports))
					CU_Property.DBCWriteProperty(dbConn, "R_DisableReports", string.Empty, 0, false);

				if (!CU_Property.DBCReadBoolProperty(dbConn, "R_PDFOnly", ref m_bPDFOnly))
					CU_Property.DBCWriteProperty(dbConn, "R_PDFOnly", string.Empty, 0, true);

				if (!CU_Property.DBCReadBoolProperty(dbConn, "R_SaveAsPDF", ref m_bSaveAsPDF))
					CU_Property.DBCWriteProperty(dbConn, "R_SaveAsPDF", string.Empty, 0, true);

				if (!CU_Property.DBCReadBoolProperty(dbConn, "R_OpenPDF", ref m_bOpenPDF))
					CU_Property.DBCWriteProperty(dbConn, "R_OpenPDF", string.Empty, 0, true);

				if (!CU_Property.DBCReadBoolProperty(dbConn, "R_OpenKundenPDF", ref m_bOpenKundenPDF))
					CU_Property.DBCWriteProperty(dbConn, "R_OpenKundenPDF", string.Empty, 0, true);

				// The signature bits are stored in the int slot; the default written is the
				// current field value.
				if (!CU_Property.DBCReadIntProperty(dbConn, "R_Unterschriften", ref m_iUnterschrift))
					CU_Property.DBCWriteProperty(dbConn, "R_Unterschriften", string.Empty, m_iUnterschrift, false);

				return true;
			}
			catch (Exception ex)
			{
				CU_Logging.Log(U_LogType.LOG_ERROR, "Fehler beim Laden der Report-Settings", ex.Message, ex.Source);
				throw new Exception("Fehler beim Laden der Report-Settings\r\n" + ex.Message);
			}
			finally
			{
				if	(dbConn != null)
					CU_DBAccess.getInstance.DBClose(dbConn);
			}
		}

		/// <summary>
		/// Uses the same key and slot layout as LoadSettings, so every saved value is read back on
		/// the next construction.
		/// </summary>
		public bool SaveSettings()
		{
			DbConnection	dbConn = null;

			try
			{
				dbConn = CU_DBAccess.getInstance.DBOpen();

				// Writes both the logo path and the print flag into the single R_PrintLogo
				// property.
				CU_Property.DBCWriteProperty(dbConn, "R_PrintLogo", this.m_sKundenLogo, 0, this.m_bPrintKundenLogo);

				CU_Property.DBCWriteProperty(dbConn, "R_DisableReports", string.Empty, 0, this.m_bDisableReports);
				CU_Property.DBCWriteProperty(dbConn, "R_PDFOnly", string.Empty, 0, this.m_bPDFOnly);
				CU_Property.DBCWriteProperty(dbConn, "R_SaveAsPDF", string.Empty, 0, this.m_bSaveAsPDF);
				CU_Property.DBCWriteProperty(dbConn, "R_OpenPDF", string.Empty, 0, this.m_bOpenPDF);
				CU_Property.DBCWriteProperty(dbConn, "R_OpenKundenPDF", string.Empty, 0, this.m_bOpenKundenPDF);
				CU_Property.DBCWriteProperty(dbConn, "R_Unterschriften", string.Empty, this.m_iUnterschrift, false);


				return true;
			}
			catch (Exception ex)
			{
				CU_Logging.Log(U_LogType.LOG_ERROR, "Fehler beim Speichern der Report-Settings", ex.Message, ex.Source);
				throw new Exception("Fehler beim Speichern der Report-Settings\r\n" + ex.Message);
			}
			finally
			{
				if	(dbConn != null)
					CU_DBAccess.getInstance.DBClose(dbConn);
			}
		}

		#region	vDB-Methoden

		public long DBWriteFile(string fullpath, long trans_id)
		{
			// Convenience overload: stores under the current report mode with SM_Both.
			return DBWriteFile(fullpath, trans_id, CU_Savemode.SM_Both, myReportMode, 0);
		}


		/// <summary>
		/// Returns 0 when DB storage is off, -1 when the file is empty, and otherwise the result of
		/// DBWriteReportFile. A missing file throws before anything is read.
		/// </summary>
		public long DBWriteFile(string fullpath, long trans_id, CU_Savemode savemode, ReportMode reportmode, long r_id = 0)
		{
			if	(!m_bReportInDB)
				return 0;

			byte[] content;
			string filename;

			if (!File.Exists(fullpath))
				throw new Exception(string.Format("Die Datei:\r\n{0}\r\nkonnte nicht gefunden werden", fullpath));

			// Datei lesen
			try
			{
				FileInfo fi = new FileInfo(fullpath);
				filename = fi.Name;

				// A file larger than Int32.MaxValue bytes fails in Convert.ToInt32 and is reported
				// as a read error.
				long fs = fi.Length;

			    using (FileStream fileStream = new FileStream(fullpath, FileMode.Open, FileAccess.Read, FileShare.Read))
			    {
			        content = new byte[Convert.ToInt32(fs)];
			        fileStream.Read(content, 0, Convert.ToInt32(fs));
			    }
			}
			catch (Exception ex)
			{
				throw new Exception(string.Format("Fehler beim Lesen der Datei:\r\n{0}\r\n{1}", fullpath, ex.Message));
			}

			// und in DB schreiben
			try
			{
				// Only the file name without its directory is stored, together with the caller's
				// transaction ID and the user's WinLogin.
				if	(content.Length > 0)
				{
				    return CU_DBAccess.getInstance.DBWriteReportFile(savemode, (int)reportmode, filename, content, CUser.getInstance.WinLogin, trans_id, 0);
				}
				return -1;
			}
			catch (Exception ex)
			{
				CU_Logging.Log(U_LogType.LOG_ERROR, "DBWriteFile", ex.Message, ex.StackTrace);
				throw new Exception(ex.Message);
			}
		}

		/// <summary>
		/// Matches on the file name part only, so two reports with the same name in different
		/// folders count as the same file.
		/// </summary>
		public bool ReportFileExists(string filename)
		{
			FileInfo	fi = new FileInfo(filename);
			string		filename2 = fi.Name;

			DbConnection dbConn = null;

			try
			{
				dbConn = CU_DBAccess.getInstance.DBOpen();

				DbCommand	cmd = CU_DBAccess.getInstance.Provider.CreateCommand();

				cmd.Connection = dbConn;
				string QS = string.Format("SELECT {0} FROM {1} WHERE {2}", "R_ID", "T_REPORTFILES", DBGet.GenPara("Datei", "=", null));
				cmd.CommandText = QS;

				CU_DBAccess.getInstance.CmdAddParameter(cmd, "Datei", DbType.String, filename2, 0);

				// ExecuteScalar returns the first R_ID of the matching rows; null or DBNull means
				// there is no match. Database exceptions are not caught here and reach the caller
				// unchanged.
				object result = cmd.ExecuteScalar();

				if (result != null && result != DBNull.Value)
					return true;

				return false;
			}
			finally
			{
				if	(dbConn != null)
					CU_DBAccess.getInstance.DBClose(dbConn);
			}
		}

		#endregion// DB-Methoden


		#region File-Methoden

		/// <summary>
		/// Stores the PDF's in-memory stream under the current report mode. It returns 0 both when
		/// storage is off and when the stream is empty.
		/// </summary>
		public long WriteReportFile_DB(CU_PdfDoc pdfdoc, long trans_id)
		{
			if	(!m_bReportInDB)
				return 0;

			try
			{
				FileInfo fi = new FileInfo(pdfdoc.Filename);
				string filename = fi.Name;
                // ToArray copies the whole stream regardless of its current position.
                byte[] dta = pdfdoc.MemStream.ToArray();

                if (dta.Length != 0)
                {
                    return CU_DBAccess.getInstance.DBWriteReportFile(CU_Savemode.SM_Both, (int)m_ReportMode, filename, dta, CUser.getInstance.WinLogin, trans_id, 0);
                }

                return 0;
			}
            catch (Exception ex)
			{
				CU_Logging.Log(U_LogType.LOG_ERROR, "WriteReportFile_DB", ex.Message, ex.StackTrace);
				throw new Exception(ex.Message);
			}
		}


		/// <summary>
		/// Like the PDF variant, but the caller supplies the bytes directly; the directory part of
		/// filename is stripped.
		/// </summary>
		public long WriteByteArray_DB(long trans_id, byte[] content, string filename)
		{
			if	(!m_bReportInDB)
				return 0;

			try
			{
				FileInfo fi = new FileInfo(filename);
				string fn = fi.Name;

                if (content.Length != 0)
                {
                    return CU_DBAccess.getInstance.DBWriteReportFile(CU_Savemode.SM_Both, (int)m_ReportMode, fn, content, CUser.getInstance.WinLogin, trans_id, 0);
                }

                return 0;
			}
            catch (Exception ex)
			{
				CU_Logging.Log(U_LogType.LOG_ERROR, "WriteByteArray_DB", ex.Message, ex.StackTrace);
				throw new Exception(ex.Message);
			}
		}


		/// <summary>
		/// Stores CSV text under filename as given, without stripping any directory.
		/// </summary>
		public long WriteReportFile_DB(string csv, string filename, long trans_id)
		{
            if (!m_bReportInDB)
                return 0;

            DbConnection dbConn = null;

			try
			{
                // The text is encoded with the runtime's default encoding, so the stored bytes
                // depend on the platform.
                byte[] content = Encoding.Default.GetBytes(csv);

                if	(content.Length > 0)
                {
                    return CU_DBAccess.getInstance.DBWriteReportFile(CU_Savemode.SM_Both, (int)m_ReportMode, filename, content, CUser.getInstance.WinLogin, trans_id, 0);
				}

                return 0;
            }
            catch (Exception ex)
			{
				CU_Logging.Log(U_LogType.LOG_ERROR, "WriteReportFile_DB", ex.Message, ex.StackTrace);
				throw new Exception(ex.Message);
			}
			finally
			{
				CU_DBAccess.getInstance.DBClose(dbConn);
			}
		}

		/// <summary>
		/// An empty stream throws. Any existing file at the path is overwritten.
		/// </summary>
		public long WriteReportFile(CU_PdfDoc pdfdoc)
		{
			// Returns 0 after writing the file; every failure is logged and rethrown as a plain
			// Exception with the same message.
			try
			{
				byte[] dta = pdfdoc.MemStream.ToArray();
				if	(dta.Length > 0)
				{
					// Dokument-Stream an Datei senden
				    FileStream fsOut = File.Create(pdfdoc.Filename);

				    fsOut.Write(dta, 0, dta.Length);
				    fsOut.Close();

				    return 0;
				}

				throw new Exception("Stream ist leer");
			}
			catch (Exception ex)
			{
				CU_Logging.Log(U_LogType.LOG_ERROR, "WriteReportFile", ex.Message, ex.StackTrace);
				throw new Exception(ex.Message);
			}
		}

		#endregion


		/// <summary>
		/// Returns null when the query yields no rows.
		/// </summary>
		public string Query2CSV(string query)
		{
			try
			{
				DataTable	dt = CU_DBAccess.getInstance.DBRead(query);

				if	(dt != null && dt.Rows.Count > 0)
				{
					// Both the xXZwischensaldoXx and KONTO_ID columns must be present before any
					// column is dropped. KontoNr must then exist as well, because removing a
					// missing column throws.
					if	(dt.Columns.Contains("KONTO_ID") && dt.Columns.Contains("xXZwischensaldoXx"))
					{
						dt.Columns.Remove("xXZwischensaldoXx");
						dt.Columns.Remove("KONTO_ID");
						dt.Columns.Remove("KontoNr");
					}

					// DataTable nach CSV wandeln
					CU_DB2CSV	db2csv = new CU_DB2CSV();
					return db2csv.WriteDataTable2CSV(dt);
				}
				return null;
			}
			catch (Exception ex)
			{
				throw new Exception(ex.Message);
			}
		}


		/// <summary>
		/// Unlike Query2CSV, this keeps the KontoNr column. It returns 0 for an empty result
		/// without writing anything.
		/// </summary>
		public long WriteQueryCSV2DB(long transID, string query, string filename)
		{
			try
			{
				DataTable	dt = CU_DBAccess.getInstance.DBRead(query);

				if	(dt != null && dt.Rows.Count > 0)
				{
					// Removes the two columns only when both are present.
					if	(dt.Columns.Contains("KONTO_ID") && dt.Columns.Contains("xXZwischensaldoXx"))
					{
						dt.Columns.Remove("xXZwischensaldoXx");
						dt.Columns.Remove("KONTO_ID");
					}

					// DataTable nach CSV wandeln
					CU_DB2CSV	db2csv = new CU_DB2CSV();
					string csv = db2csv.WriteDataTable2CSV(dt);

					// CSV in Datenbank stellen
					return this.WriteReportFile_DB(csv, filename, transID);
				}
				return 0;
			}
			catch (Exception ex)
			{
				throw new Exception(ex.Message);
			}
		}

		/// <summary>
		/// Works on the caller's DataTable, so the removed columns are gone from that table
		/// afterwards.
		/// </summary>
		public long WriteDataTableCSV2DB(long transID, DataTable dt, string filename)
		{
			try
			{
				if	(dt != null && dt.Rows.Count > 0)
				{
					// Same column rule as WriteQueryCSV2DB.
					if	(dt.Columns.Contains("KONTO_ID") && dt.Columns.Contains("xXZwischensaldoXx"))
					{
						dt.Columns.Remove("xXZwischensaldoXx");
						dt.Columns.Remove("KONTO_ID");
					}

					// DataTable nach CSV wandeln
					CU_DB2CSV	db2csv = new CU_DB2CSV();
					string csv = db2csv.WriteDataTable2CSV(dt);

					// CSV in Datenbank stellen
					return this.WriteReportFile_DB(csv, filename, transID);
				}
				return 0;
			}
			catch (Exception ex)
			{
				throw new Exception(ex.Message);
			}
		}


		/// <summary>
		/// The table name is inserted into the SQL text as given, while R_ID is passed as a
		/// parameter. When DB storage is off, an empty array is returned.
		/// </summary>
		public byte[] DBReadReportFile(long r_id, string tabelle)
		{
            if (!m_bReportInDB)
                return new byte[0];

            DbConnection dbConn = null;

			try
			{
				dbConn = CU_DBAccess.getInstance.DBOpen();

				DbCommand	cmd = CU_DBAccess.getInstance.Provider.CreateCommand();

				cmd.Connection = dbConn;
				string sSQL = string.Format("SELECT {0} FROM {1}", "Data", tabelle);
				sSQL += string.Format(" WHERE {0}", DBGet.GenPara("R_ID", "=", null));
				cmd.CommandText = sSQL;

				CU_DBAccess.getInstance.CmdAddParameter(cmd, "R_ID", DbType.Int64, r_id, 0);

				// With no matching row ExecuteScalar returns null and so does this method. A
				// DBNull value fails the cast and is rethrown as a plain Exception.
				byte[] data = (byte[])cmd.ExecuteScalar();

				return data;
			}
			catch (Exception ex)
			{
				throw new Exception(ex.Message);
			}
			finally
			{
				if	(dbConn != null)
					CU_DBAccess.getInstance.DBClose(dbConn);
			}
		}



		/// <summary>
		/// Reads a stored report into fullpath and can open it; returns 0 on success or when DB
		/// storage is off.
		/// </summary>
		public long DBReadReportFile(long iR_Id, string fullpath, string tabelle, bool show)
		{
            if (!m_bReportInDB)
                return 0;

            byte[] content;
			DbConnection	dbConn = null;
			try
			{
				string filename;
				FileInfo fi = new FileInfo(fullpath);
				filename = fi.Name;

				dbConn = CU_DBAccess.getInstance.DBOpen();

				DbCommand	cmd = CU_DBAccess.getInstance.Provider.CreateCommand();

				cmd.Connection = dbConn;
				string sSQL = string.Format("SELECT {0} FROM {1}", "Data", tabelle);

				// A positive R_ID selects by ID; otherwise the file name part of fullpath is used,
				// which matches the rule in ReportFileExists.
				if	(iR_Id > 0)
				{
					sSQL += string.Format(" WHERE {0}", DBGet.GenPara("R_ID", "=", null));
					CU_DBAccess.getInstance.CmdAddParameter(cmd, "R_ID", DbType.Int64, iR_Id, 0);
				}
				else					
				{
					sSQL += string.Format(" WHERE {0}", DBGet.GenPara("Datei", "=", null));

					CU_DBAccess.getInstance.CmdAddParameter(cmd, "Datei", DbType.String, filename, 0);
				}

				cmd.CommandText = sSQL;

				content = (byte[])cmd.ExecuteScalar();
			}
			catch (Exception ex)
			{
				throw new Exception(ex.Message);
			}
			finally
			{
				if	(dbConn != null)
					CU_DBAccess.getInstance.DBClose(dbConn);
			}

            try
            {
                if (content != null && content.Length > 0)
                {
                    try
                    {
                        FileInfo fi = new FileInfo(fullpath);

                        // History rows are written beside the target with a prefix. Example:
                        // C:\Out\Report.pdf becomes C:\Out\HIST_Report.pdf.
                        if( tabelle == "T_REPORTFILESHISTORY")
                        {
                            fullpath = Path.Combine(fi.DirectoryName, "HIST_" + fi.Name);
                        }

                        FileStream sfilestream = new FileStream(fullpath, FileMode.Create, FileAccess.Write);

                        sfilestream.Write(content, 0, content.Length);
                        sfilestream.Flush();
                        sfilestream.Close();

                        // Hands the written path to Process.Start only after the stream has been
                        // closed, so the file is complete when it opens.
                        if (show == true)
                        {
                            ProcessStartInfo ps = new ProcessStartInfo(fullpath);
                            ps.WindowStyle = ProcessWindowStyle.Normal;

                            Process.Start(ps);
                        }

                        return 0;
                    }
                    catch (IOException)
                    {
                        throw new IOException("Die Datei konnte nicht erstellt werden!\r\nSchliessen Sie bitte evtl. bereits geöffnete Report-Dateien.");
                    }
                    catch (Exception e)
                    {
                        throw new Exception("Beim Speichern ist ein Fehler aufgetreten\r\n" + e.Message);
                    }
                }

                // Thrown when the row holds no data; the catch below passes the message on
                // unchanged.
                throw new Exception("Keine Daten zum Schreiben in Datei");
            }
            catch (Exception ex)
            {
                // Every exception, including the IOException above, is rewrapped as a plain
                // Exception that carries only the message.
                throw new Exception(ex.Message);
            }
            finally
            {
                if (dbConn != null && dbConn.State != ConnectionState.Closed)
                    CU_DBAccess.getInstance.DBClose(dbConn);
            }
		}



		/// <summary>
		/// Does nothing and returns 0 when reports are disabled or m_bPDF is false. Otherwise it
		/// stores the document in the DB if requested, writes the file, and opens it when OpenPDF
		/// is set.
		/// </summary>
		public int Report_SaveShow_PDF(CU_PdfDoc pdfdoc, bool write2db, long trans_id)
		{
			try
			{
				if	(m_bDisableReports)
					return 0;

				if (m_bPDF)
				{
					// The DB write runs first, so a DB failure stops the method before any file is
					// written or opened.
					if (write2db)
					{
						try
						{
							this.WriteReportFile_DB(pdfdoc, trans_id);
						}
						catch (Exception ex)
						{
							throw new Exception("Speichern Report in DB\r\n" + ex.Message);
						}
					}

					try
					{
						this.WriteReportFile(pdfdoc);
					}
					catch (Exception ex)
					{
						throw new Exception("Speichern Report in Datei\r\n" + ex.Message);
					}

					// OpenKundenPDF is not checked here, only OpenPDF.
					if (m_bOpenPDF)
					{
						try
						{
						    ProcessStartInfo ps = new ProcessStartInfo(pdfdoc.Filename);
						    ps.WindowStyle = ProcessWindowStyle.Normal;

						    Process.Start(ps);
						}
						catch (Exception ex)
						{
							throw new Exception("Anzeigen von Report\r\n" + ex.Message);
						}
					}
				}
				return 0;
			}
			catch (Exception ex)
			{
				CU_Logging.Log(U_LogType.LOG_ERROR, "Fehler PDF-Report", ex.Message, ex.Source);
				throw new Exception("Fehler PDF-Report\r\n" + ex.Message, ex.InnerException);
			}
		}


		#region Report-Methoden

		// Helper-Methoden
		protected void Inv_FirstLine(CU_Pdf_Table t, string txt, int anz, decimal wert, string legende)
		{
			// Adds a four-column row (text, count, currency amount, "€"), then a legend row with
			// the extra arguments 8, 0, 0. An empty legend is written as a single space.
			t.SetPadding(5,0,5,0);
			t.AddRow(new string[]{txt, Convert.ToString(anz), string.Format("{0}", CU_GV.ToCurrency(wert)), "€"});
			t.SetPadding(5,0,5,0);
			t.AddRow(new string[]{legende.Length > 0 ? legende : " "}, 8, 0, 0);
		}

		/// <summary>
		/// Same two rows as Inv_FirstLine, but the first row uses 7 as its second padding value
		/// instead of 0.
		/// </summary>
		protected void Inv_NewLine(CU_Pdf_Table t, string txt, int anz, decimal wert, string legende = "")
		{
			t.SetPadding(5,7,5,0);
			t.AddRow(new string[]{txt, Convert.ToString(anz), string.Format("{0}", CU_GV.ToCurrency(wert)), "€"});
			t.SetPadding(5,0,5,0);
			t.AddRow(new string[]{legende.Length > 0 ? legende : " "}, 8, 0, 0);
		}

		protected void Inv_DavonLine(CU_Pdf_Table t, string txt, int anz, decimal wert)
		{
			t.SetPadding(5,0,5,0);
			// Column 0's left padding is raised to 35 for this one "davon:" row only, then
			// restored, so later rows keep the caller's layout.
			int padl = t.Columns[0].PadLeft;
			t.Columns[0].PadLeft = 35;
			t.AddRow(new string[]{"davon: " + txt, Convert.ToString(anz), string.Format("{0}", CU_GV.ToCurrency(wert)), "€"}, 9, 0, 0);
			t.Columns[0].PadLeft = padl;
		}

		// Spaltensumme über DataTable ermitteln
		public decimal SpaltenSumme(DataTable dt, string colname)
		{
			// Skips DBNull values and empty strings. Any conversion failure is swallowed, so the
			// method returns the sum built up to that point.
			decimal summe = 0;
			
			try
			{
				if	(dt != null && dt.Rows.Count > 0 &&	dt.Columns.Contains(colname))
				{
					foreach	(DataRow dr in dt.Rows)
					{
						// Example: the values 10, DBNull, "" and 2.5 sum to 12.5. If "abc"
						// followed the 10, the method would return 10.
						if	(dr[colname] != System.DBNull.Value && dr[colname].ToString().Length > 0 )
						{
							summe += Convert.ToDecimal(dr[colname]);
						}
					}
				}
			}
			catch (Exception)
			{
			}

			return summe;
		}

		#endregion// Report-Methoden
	}
}
