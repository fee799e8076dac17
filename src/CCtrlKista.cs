using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Common;
using System.Xml;
using System.IO;
using System.Timers;

using ZenmeVio;
using SCUser;
using SBUL_BusinessLogic;

namespace TelraRa
{
    /// <summary>
    /// Datenexport/import für die KiStA-Abfrage
    /// an das Bundeszentralamt für Steuern
    /// </summary>

    public class CCtrlKista : CCtrlReport
    {
        private const string csCSVVersion = "#v2.0\n#ve2.3.0\n";

        #region Singleton Implementation

        private static volatile CCtrlKista instance;
        private static readonly object padlock = new Object();

        public static CCtrlKista getInstance
        {
            get
            {
                if (instance == null)
                {
                    lock (padlock)
                    {
                        if (instance == null)
                        {
                            instance = new CCtrlKista();
                        }
                    }
                }
                return instance;
            }
        }

        private CCtrlKista()
        {
            // Properties
            m_sPathExportKista = PathDataOut;
            m_sPathImportKista = PathDataIn;
            m_bOptKistaTestserver = false;

            // Error-DataTable
            m_dtErrors = new DataTable();
            m_dtErrors.Columns.Add("Pers.Nr");
            m_dtErrors.Columns.Add("Name");
            m_dtErrors.Columns.Add("Vorname");
            m_dtErrors.Columns.Add("Fehler");
            LoadSettingsKista();
        }

        #endregion
        #region SaveLoad
        public bool LoadSettingsKista()
        {
            DbConnection db = null;
            try
            {
                db = CU_DBAccess.getInstance.DBOpen();

                if (!CU_Property.DBCReadStringProperty(db, "E_PathExportKista", ref m_sPathExportKista))
                {
                    CU_Property.DBCWriteProperty(db, "E_PathExportKista", m_sPathExportKista, 0);
                }

                if (!CU_Property.DBCReadStringProperty(db, "E_PathImportKista", ref m_sPathImportKista))
                {
                    CU_Property.DBCWriteProperty(db, "E_PathImportKista", m_sPathImportKista, 0);
                }

                if (!CU_Property.DBCReadBoolProperty(db, "E_OptKistaTestserver", ref m_bOptKistaTestserver))
                {
                    CU_Property.DBCWriteProperty(db, "E_OptKistaTestserver", "", 0, m_bOptKistaTestserver);
                }

                return true;
            }
            catch (Exception e)
            {
                string msg = "Daten-Export:\r\nFehler beim Laden der Settings";
                CU_Logging.Log(U_LogType.Fehler, msg, e.Message, e.Source);
                throw (new Exception(msg + "\r\n" + e.Message));
            }
            finally
            {
                if (db != null)
                    CU_DBAccess.getInstance.DBClose(db);
            }
        }
        public bool SaveSettingsKista()
        {
            DbConnection db = null;
            try
            {
                db = CU_DBAccess.getInstance.DBOpen();

                CU_Property.DBCWriteProperty(db, "E_PathExportKista", m_sPathExportKista, 0);
                CU_Property.DBCWriteProperty(db, "E_PathImportKista", m_sPathImportKista, 0);
                CU_Property.DBCWriteProperty(db, "E_OptKistaTestserver", "", 0, m_bOptKistaTestserver);

                return true;
            }
            catch (Exception e)
            {
                string msg = "Daten-Export:\r\nFehler beim Speichern der Settings";
                CU_Logging.Log(U_LogType.Fehler, msg, e.Message, e.Source);
                throw (new Exception(msg + "\r\n" + e.Message));
            }
            finally
            {
                if (db != null)
                    CU_DBAccess.getInstance.DBClose(db);
            }
        }
        public bool Check_Export_Path()
        {
            try
            {
                if (Directory.Exists(m_sPathExportKista))
                    return true;
                else
                    throw new Exception("Pfad für Export existiert nicht");
            }
            catch (Exception e)
            {
                CU_Logging.Log(U_LogType.Fehler, "Check_Export_Path", e.Message, e.Source);
                throw (new Exception("Pfad für Export existiert nicht\r\n "+ e.Message));
            }
        }

        public bool Check_Import_Path()
        {
            try
            {
                if (Directory.Exists(m_sPathImportKista))
                    return true;
                else
                    throw new Exception("Pfad für Import existiert nicht");
            }
            catch (Exception e)
            {
                CU_Logging.Log(U_LogType.Fehler, "Check_Import_Path", e.Message, e.Source);
                throw (new Exception("Pfad für Import existiert nicht\r\n " + e.Message));
            }
        }
        #endregion

        #region Properties
        public string PathExportKista
        {
            get { return m_sPathExportKista; }
            set { m_sPathExportKista = value; }
        }

        public string PathImportKista
        {
            get { return m_sPathImportKista; }
            set { m_sPathImportKista = value; }
        }

        public bool OptKistaTestserver
        {
            get { return m_bOptKistaTestserver; }
            set { m_bOptKistaTestserver = value; }
        }

        public DataTable dtErrors
        {
            get { return m_dtErrors; }
        }
        #endregion

        #region KiStA_Export

        /// <summary>
        ///  Es erfolgt die Übertragung der Anfragedaten an das BZSt.
        ///  Das BZSt überträgt sodann die gefundenen IDNr an den Dienstleister/die Freie Bank.
        /// </summary>
        /// Ablauf für Anfragen nach IDNr
        #region Methoden für Regelanfragen

        #region Method Export_KiStAM_Regel

        public int Export_KiStAM_RegelAnfrage(ZenmeVio.C_ElmaBase.DateiTyp dateityp, C_ElmaBase.DateiZiel dateiziel, String outpath, int maxdata, C_KiStA.Anfrageart anfrageart, bool bCSVmitAZ, bool bTest)
        {
            DbConnection dbc = null;
            DbCommand sqlcmd = null;
            DbTransaction dba = null;
            C_KiStA elmakista = null;
            string zeile = "";
            string fullcontent = "";
            XmlDocument envelope = null; //Umschlag
            XmlNode anFragenListe = null; //Anfragenliste
            long fid = 0;
            int iErrCounter = 0; // Anzahl fehlerhafter Datensätze
            try
            {
                m_dtErrors.Rows.Clear();

                DataTable dbdat = ReadKistamRegelAnfrage(anfrageart);
                if (dbdat == null || dbdat.Rows.Count == 0)
                    throw new Exception("keine Datensätze");

                // TransaktionID erfragen
                TRANS_ID = 0;
                DBC_Trans clstrans = new DBC_Trans("1");
                TRANS_ID = clstrans.Add();
                if (TRANS_ID <= 0)
                    throw new Exception("Es konnte keine Transaktions-ID vergeben werden");

                if (CU_DBAccess.getInstance.DBTAStart(out dbc, out sqlcmd, out dba))
                {
                    elmakista = new C_KiStA();
                    elmakista.bAZ = bCSVmitAZ;
                    elmakista.Dateityp = dateityp;
                    elmakista.OutPath = outpath;
                    elmakista.AuthSteuerNr = CU_GV.KundenBZStNr;
                    elmakista.AccountID = CU_GV.KundenBZStAccID;
                    int outNo = C_ElmaBase.MaxAbfrageNr("T_KISTAM_FIL") + 1;
                    if (outNo > 999999999)
                        outNo = 1;
                    elmakista.DateiID = outNo.ToString("000000000");
                    elmakista.IsProduktionslauf = true;
                    elmakista.KundeneigeneID = "Sparbuch UL";
                    elmakista.OrdBegriff = "TransId_" + TRANS_ID;
                    elmakista.Institut = CU_GV.KundenName;
                    elmakista.ZulassungsNr = CU_GV.KundenBAKNr;
                    elmakista.Dienstleister = CU_GV.KundenName_DL;
                    elmakista.ZulassungsNr_DL = CU_GV.KundenBAKNr_DL;

                    elmakista.CheckBasics();

                    switch (elmakista.Dateityp)
                    {
                        case C_ElmaBase.DateiTyp.CSV:
                            fullcontent = elmakista.CreateEnvelope(dateiziel, anfrageart, out zeile);
                            break;
                        case C_ElmaBase.DateiTyp.XML:
                            envelope = elmakista.CreateEnvelope(anfrageart, out anFragenListe, out zeile, bTest);
                            break;
                    }

                    fid = Write_KiStAM_Regel_File(sqlcmd, TRANS_ID, zeile, elmakista.DateiID, elmakista.Filename);

                    int i = 0;
                    int recCount = dbdat.Rows.Count;
                    int ProgressStep = recCount / 100;
                    if (ProgressStep < 1) ProgressStep = 1;
                    int currentRec = 0;

                    foreach (DataRow dr in dbdat.Rows)
                    {
                        try
                        {
                            if (i >= maxdata - 5)
                            {
                                i = 0;
                                switch (elmakista.Dateityp)
                                {
                                    case C_ElmaBase.DateiTyp.CSV:
                                        elmakista.SaveDocument(fullcontent);
                                        break;
                                    case C_ElmaBase.DateiTyp.XML:
                                        elmakista.SaveDocument(envelope);
                                        break;
                                }

                                outNo++;
                                if (outNo > 999999999) outNo = 1;
                                elmakista.DateiID = outNo.ToString("000000000");

                                switch (elmakista.Dateityp)
                                {
                                    case C_ElmaBase.DateiTyp.CSV:
                                        fullcontent = elmakista.CreateEnvelope(dateiziel, anfrageart, out zeile);
                                        break;
                                    case C_ElmaBase.DateiTyp.XML:
                                        envelope = elmakista.CreateEnvelope(anfrageart, out anFragenListe, out zeile, bTest);
                                        break;
                                }

                                fid = Write_KiStAM_Regel_File(sqlcmd, TRANS_ID, zeile, elmakista.DateiID, elmakista.Filename);
                            }

                            currentRec++;
                            if ((currentRec % ProgressStep) == 0)
                            {
                                int proz = (int)((currentRec * 100.00) / recCount);
                                UpdateProgress(proz);
                            }

                            if (elmakista.Dateityp == C_ElmaBase.DateiTyp.XML)
                            {
                                // es kann XML verwendet werden
                                XmlNode xNode = null;
                                XmlNode anFrageListe = null;
                                string uuid = null;
                                C_KiStA.Anfrageart kistaArt;
                                if (string.IsNullOrEmpty(dr["Steuer_IdNr"].ToString()))
                                {
                                    kistaArt = C_KiStA.Anfrageart.Status2;
                                    xNode = envelope.CreateComment("Regelanfrage Art 3");
                                }
                                else
                                {
                                    kistaArt = C_KiStA.Anfrageart.Status1;
                                    xNode = envelope.CreateComment("Regelanfrage Art 2");
                                }

                                switch (kistaArt)
                                {
                                    case C_KiStA.Anfrageart.Status1:
                                        anFrageListe = elmakista.Create_Anfrageart_2(envelope, dr, out uuid, default(C_KiStA.Anlassgrund));
                                        break;
                                    case C_KiStA.Anfrageart.Status2:
                                        anFrageListe = elmakista.Create_Anfrageart_3(envelope, dr, out uuid, default(C_KiStA.Anlassgrund));
                                        break;
                                }

                                if (xNode != null)
                                {
                                    anFragenListe.AppendChild(xNode);
                                }

                                if (anFrageListe != null)
                                {
                                    anFragenListe.AppendChild(anFrageListe);

                                    i++;
                                    Write_KiStAM_Regel_Data(sqlcmd, fid, Convert.ToInt64(dr["PERSON_ID"]), uuid, kistaArt, default(C_KiStA.Anlassgrund));
                                }
                            }
                            else if (elmakista.Dateityp == C_ElmaBase.DateiTyp.CSV)
                            {
                                string testcsv = "";
                                string uuid = null;

                                bool steuerIdFound = false;
                                // prüfen ob SteuerID
                                if (dr["Steuer_IdNr"] != null) if (dr["Steuer_IdNr"].ToString().Length == 11) steuerIdFound = true;

                                switch (anfrageart)
                                {
                                    case C_KiStA.Anfrageart.Status1:
                                        if (steuerIdFound)
                                        {
                                            if (i == 0) testcsv = csCSVVersion + "Ordnungskriterium;Anfragedatum;Grund der Anfrage;Identifikationsnummer;Geburtsdatum";
                                            testcsv += elmakista.Create_Anfrageart_2(dateiziel, dr, out uuid, default(C_KiStA.Anlassgrund));
                                        }
                                        break;
                                    case C_KiStA.Anfrageart.Status2:
                                        if (!steuerIdFound)
                                        {
                                            if (i == 0) testcsv = csCSVVersion + "Ordnungskriterium;Anfragedatum *;Grund der Anfrage;Titel;Name *;Vorname;Namensvorsatz;Namenszusatz;Geburtsdatum *;Adressart *;Auslandsadressergaenzung;Strasse;Hausnummer;Zusatz;Postleitzahl;Ort *;Staat";
                                            testcsv += elmakista.Create_Anfrageart_3(dateiziel, dr, out uuid, default(C_KiStA.Anlassgrund));
                                        }
                                        break;
                                }

                                if (testcsv != null && testcsv.Length > 0)
                                {
                                    fullcontent += testcsv;

                                    i++;
                                    Write_KiStAM_Regel_Data(sqlcmd, fid, Convert.ToInt64(dr["PERSON_ID"]), uuid, anfrageart, default(C_KiStA.Anlassgrund));
                                }
                            }
                        }

                        catch (Exception e)
                        {
                            iErrCounter++;
                            m_dtErrors.Rows.Add(new object[] {
                                dr["PERSONEN_NR"].ToString(),
                                dr["NAME"].ToString(), dr["VORNAME"].ToString(),
                                e.Message});
                        }

                    }

                    switch (elmakista.Dateityp)
                    {
                        case C_ElmaBase.DateiTyp.CSV:
                            elmakista.SaveDocument(fullcontent);
                            break;
                        case C_ElmaBase.DateiTyp.XML:
                            elmakista.SaveDocument(envelope);
                            break;
                    }

                    if (dba != null)
                        dba.Commit();

                    string fullpath = Path.Combine(elmakista.OutPath, elmakista.Filename);
                    DBWriteFile(fullpath, TRANS_ID, CU_Savemode.SM_Export, ReportMode.RM_Export, 0);

                    if (m_dtErrors.Rows.Count > 0)
                    {
                        elmakista.SaveErrors(m_dtErrors);
                    }
                }
                return iErrCounter;
            }
            catch (Exception e)
            {
                if (dba != null) dba.Rollback();
                CU_Logging.Log(U_LogType.Fehler, "Export_KiStAM_Regel", e.Message, e.Source);
                throw new Exception("Export_KiStAM_Regel: " + e.Message, e.InnerException);
            }
            finally
            {
                if (dbc != null && dbc.State != ConnectionState.Closed)
                    CU_DBAccess.getInstance.DBClose(dbc);

                CU_Logging.Log(U_LogType.Info, "Export KiStAM-Regel: " + iErrCounter.ToString() + " Fehler", "", "");
            }
        }
        #endregion

        #region Methoden für KiStAM_Regelanfrage

        /// <summary>
        /// Datenzeilen zählen
        /// </summary>
        /// <returns>Anzahl aller Personen für Regelanfrage</returns>
        public static int ReadKistamRegelAnfrageAnzahl()
        {
            try
            {
                DbCommand sqlcmd = CU_DBAccess.getInstance.Provider.CreateCommand();
                string sql = "SELECT COUNT(DISTINCT T_PERSONEN.PERSON_ID) AS Anzahl FROM T_KONTEN INNER JOIN ";
                sql += "T_PERSONEN ON T_KONTEN.PERSON_ID = T_PERSONEN.PERSON_ID";
                sql += " WHERE T_KONTEN.StatusClosed=0";
                sqlcmd.CommandText = sql;

                DataTable dbdat = CU_DBAccess.getInstance.DBRead(sqlcmd);
                if (dbdat != null && dbdat.Rows.Count > 0)
                {
                    return Convert.ToInt32(dbdat.Rows[0][0]);
                }
                return 0;
            }
            catch (Exception e)
            {
                CU_Logging.Log(U_LogType.Fehler, "ReadKistamRegelAnfrageAnzahl: Fehler", e.Message, e.StackTrace);
                throw (new Exception("ReadKistamRegelAnfrageAnzahl: " + e.Message, e.InnerException));
            }
        }

        /// <summary>
        ///  Alle Mandanten
        /// </summary>
        /// <returns></returns>
        public static DataTable ReadKistamRegelAnfrage(C_KiStA.Anfrageart anfrageart)
        {
            try
            {
                DbCommand sqlcmd = CU_DBAccess.getInstance.Provider.CreateCommand();
                string sql = "SELECT DISTINCT T_PERSONEN.PERSON_ID AS PID, T_PERSONEN.* FROM T_KONTEN INNER JOIN ";
                sql += "T_PERSONEN ON T_KONTEN.PERSON_ID = T_PERSONEN.PERSON_ID";
                sql += " WHERE T_KONTEN.StatusClosed=0";

                switch (anfrageart)
                {
                    case C_KiStA.Anfrageart.Status1:
                        sql += " AND (NOT T_PERSONEN.Steuer_IdNr IS NULL) AND LEN(T_PERSONEN.Steuer_IdNr)=11";
                        break;
                    case C_KiStA.Anfrageart.Status2:
                        sql += " AND (T_PERSONEN.Steuer_IdNr IS NULL OR LEN(T_PERSONEN.Steuer_IdNr)<>11)";
                        break;
                }

                sqlcmd.CommandText = sql;
                DataTable dbdat = CU_DBAccess.getInstance.DBRead(sqlcmd);
                if (dbdat != null && dbdat.Rows.Count > 0)
                {
                    return dbdat;
                }
                return null;
            }
            catch (Exception e)
            {
                CU_Logging.Log(U_LogType.Fehler, "ReadKistamRegelAnfrage: Fehler", e.Message, e.StackTrace);
                throw (new Exception("ReadKistamRegelAnfrage: " + e.Message, e.InnerException));
            }
        }
        #endregion
        #endregion

        #region Methoden für Anlassanfragen

        #region Method Export_KiStAM_AnlassAnfrage
        public int Export_KiStAM_AnlassAnfrage(DataTable dtPersonen, C_ElmaBase.DateiTyp dateityp, C_ElmaBase.DateiZiel dateiziel, String outpath, int maxdata, C_KiStA.Anfrageart anfrageart, bool bCSVmitAZ, bool bTest)
        {
            DbConnection dbc = null;
            DbCommand sqlcmd = null;
            DbTransaction dba = null;
            C_KiStA elmakista = null;
            string zeile = "";
            string fullcontent = "";
            XmlDocument envelope = null; //Umschlag
            XmlNode anFragenListe = null; //Anfragenliste
            long fid = 0;
            int iErrCounter = 0; // Anzahl fehlerhafter Datensätze
            try
            {
                m_dtErrors.Rows.Clear();


                // TransaktionID erfragen
                TRANS_ID = 0;
                DBC_Trans clstrans = new DBC_Trans("1");
                TRANS_ID = clstrans.Add();
                if (TRANS_ID <= 0)
                    throw new Exception("Es konnte keine Transaktions-ID vergeben werden");

                if (CU_DBAccess.getInstance.DBTAStart(out dbc, out sqlcmd, out dba))
                {
                    elmakista = new C_KiStA();
                    elmakista.bAZ = bCSVmitAZ;
                    elmakista.Dateityp = dateityp;
                    elmakista.OutPath = outpath;
                    elmakista.AuthSteuerNr = CU_GV.KundenBZStNr;
                    elmakista.AccountID = CU_GV.KundenBZStAccID;
                    int outNo = C_ElmaBase.MaxAbfrageNr("T_KISTAM_FIL") + 1;
                    if (outNo > 999999999)
                        outNo = 1;
                    elmakista.DateiID = outNo.ToString("000000000");
                    elmakista.IsProduktionslauf = true;
                    elmakista.KundeneigeneID = "Sparbuch UL";
                    elmakista.OrdBegriff = "TransId_" + TRANS_ID;
                    elmakista.Institut = CU_GV.KundenName;
                    elmakista.ZulassungsNr = CU_GV.KundenBAKNr;
                    elmakista.Dienstleister = CU_GV.KundenName_DL;
                    elmakista.ZulassungsNr_DL = CU_GV.KundenBAKNr_DL;

                    elmakista.CheckBasics();

                    switch (elmakista.Dateityp)
                    {
                        case C_ElmaBase.DateiTyp.CSV:
                            fullcontent = elmakista.CreateEnvelope(dateiziel, anfrageart, out zeile);
                            break;
                        case C_ElmaBase.DateiTyp.XML:
                            envelope = elmakista.CreateEnvelope(anfrageart, out anFragenListe, out zeile, bTest);
                            break;
                    }

                    fid = Write_KiStAM_Regel_File(sqlcmd, TRANS_ID, zeile, elmakista.DateiID, elmakista.Filename);

                    int i = 0;
                    int recCount = dtPersonen.Rows.Count;
                    int ProgressStep = recCount / 100;
                    if (ProgressStep < 1) ProgressStep = 1;
                    int currentRec = 0;

                    foreach (DataRow dr in dtPersonen.Rows)
                    {
                        try
                        {
                            if (i >= maxdata - 5)
                            {
                                i = 0;
                                switch (elmakista.Dateityp)
                                {
                                    case C_ElmaBase.DateiTyp.CSV:
                                        elmakista.SaveDocument(fullcontent);
                                        break;
                                    case C_ElmaBase.DateiTyp.XML:
                                        elmakista.SaveDocument(envelope);
                                        break;
                                }

                                outNo++;
                                if (outNo > 999999999) outNo = 1;
                                elmakista.DateiID = outNo.ToString("000000000");

                                switch (elmakista.Dateityp)
                                {
                                    case C_ElmaBase.DateiTyp.CSV:
                                        fullcontent = elmakista.CreateEnvelope(dateiziel, anfrageart, out zeile);
                                        break;
                                    case C_ElmaBase.DateiTyp.XML:
                                        envelope = elmakista.CreateEnvelope(anfrageart, out anFragenListe, out zeile, bTest);
                                        break;
                                }

                                fid = Write_KiStAM_Regel_File(sqlcmd, TRANS_ID, zeile, elmakista.DateiID, elmakista.Filename);
                            }

                            currentRec++;
                            if ((currentRec % ProgressStep) == 0)
                            {
                                int proz = (int)((currentRec * 100.00) / recCount);
                                UpdateProgress(proz);
                            }

                            C_KiStA.Anlassgrund anlassgrund = (C_KiStA.Anlassgrund)Convert.ToInt32(dr["AnfrageGrund"].ToString());

                            if (elmakista.Dateityp == C_ElmaBase.DateiTyp.XML)
                            {
                                // es kann XML verwendet werden
                                XmlNode xNode = null;
                                XmlNode anFrageListe = null;
                                string uuid = null;
                                C_KiStA.Anfrageart kistaArt;
                                if (string.IsNullOrEmpty(dr["Steuer_IdNr"].ToString()))
                                {
                                    kistaArt = C_KiStA.Anfrageart.Status2;
                                    xNode = envelope.CreateComment("Anlassanfrage Art 3");
                                }
                                else
                                {
                                    kistaArt = C_KiStA.Anfrageart.Status1;
                                    xNode = envelope.CreateComment("Anlassanfrage Art 2");
                                }

                                switch (kistaArt)
                                {
                                    case C_KiStA.Anfrageart.Status1:
                                        anFrageListe = elmakista.Create_Anfrageart_2(envelope, dr, out uuid, anlassgrund);
                                        break;
                                    case C_KiStA.Anfrageart.Status2:
                                        anFrageListe = elmakista.Create_Anfrageart_3(envelope, dr, out uuid, anlassgrund);
                                        break;
                                }

                                if (xNode != null)
                                {
                                    anFragenListe.AppendChild(xNode);
                                }

                                if (anFrageListe != null)
                                {
                                    anFragenListe.AppendChild(anFrageListe);

                                    i++;
                                    Write_KiStAM_Regel_Data(sqlcmd, fid, Convert.ToInt64(dr["PERSON_ID"]), uuid, kistaArt, anlassgrund);
                                }
                            }
                            else if (elmakista.Dateityp == C_ElmaBase.DateiTyp.CSV)
                            {
                                string testcsv = "";
                                string uuid = null;
                                switch (anfrageart)
                                {
                                    case C_KiStA.Anfrageart.Status1:
                                        if (i == 0) testcsv = csCSVVersion + "Ordnungskriterium;Anfragedatum *;Grund der Anfrage;Identifikationsnummer;Geburtsdatum";
                                        testcsv += elmakista.Create_Anfrageart_2(dateiziel, dr, out uuid, anlassgrund);
                                        break;
                                    case C_KiStA.Anfrageart.Status2:
                                        if (i == 0) testcsv = csCSVVersion + "Ordnungskriterium;Anfragedatum *;Grund der Anfrage;Titel;Name *;Vorname;Namensvorsatz;Namenszusatz;Geburtsdatum *;Adressart *;Auslandsadressergaenzung;Strasse;Hausnummer;Zusatz;Postleitzahl;Ort *;Staat";
                                        testcsv += elmakista.Create_Anfrageart_3(dateiziel, dr, out uuid, anlassgrund);
                                        break;
                                }

                                if (testcsv != null && testcsv.Length > 0)
                                {
                                    fullcontent += testcsv;

                                    i++;
                                    Write_KiStAM_Regel_Data(sqlcmd, fid, Convert.ToInt64(dr["PERSON_ID"]), uuid, anfrageart, anlassgrund);
                                }
                            }
                        }

                        catch (Exception e)
                        {
                            iErrCounter++;
                            m_dtErrors.Rows.Add(new object[] {
                                dr["PERSONEN_NR"].ToString(),
                                dr["NAME"].ToString(), dr["VORNAME"].ToString(),
                                e.Message});
                        }

                    }

                    switch (elmakista.Dateityp)
                    {
                        case C_ElmaBase.DateiTyp.CSV:
                            elmakista.SaveDocument(fullcontent);
                            break;
                        case C_ElmaBase.DateiTyp.XML:
                            elmakista.SaveDocument(envelope);
                            break;
                    }

                    if (dba != null)
                        dba.Commit();

                    string fullpath = Path.Combine(elmakista.OutPath, elmakista.Filename);
                    DBWriteFile(fullpath, TRANS_ID, CU_Savemode.SM_Export, ReportMode.RM_Export, 0);

                    if (m_dtErrors.Rows.Count > 0)
                    {
                        elmakista.SaveErrors(m_dtErrors);
                    }
                }
                return iErrCounter;
            }
            catch (Exception e)
            {
                if (dba != null) dba.Rollback();
                CU_Logging.Log(U_LogType.Fehler, "Export_KiStAM_Anlass", e.Message, e.Source);
                throw new Exception("Export_KiStAM_Anlass: " + e.Message, e.InnerException);
            }
            finally
            {
                if (dbc != null && dbc.State != ConnectionState.Closed)
                    CU_DBAccess.getInstance.DBClose(dbc);
                CU_Logging.Log(U_LogType.Info, "Export KiStAM-Anlass: " + iErrCounter.ToString() + " Fehler", "", "");
            }
        }
        #endregion
        #endregion

#if !NOREPORTS
        #region Method CreateReport_KiStAM_Export
        public int CreateReport_KiStAM_Export(DataTable fehler)
        {
            if (DisableReports) return 0;

            try
            {
                CU_PdfDoc _PdfDoc = this.CreateReport_KiStAM_Export_PDFDoc(fehler);
                if (_PdfDoc != null)
                {
                    Report_SaveShow_PDF(_PdfDoc, true, TRANS_ID);
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
            catch (Exception e)
            {
                throw (new Exception(e.Message));
            }
        }
        #endregion
        #region Method CreateReport_KiStAM_Export_PDFDoc
        public CU_PdfDoc CreateReport_KiStAM_Export_PDFDoc(DataTable fehler)
        {
            if (DisableReports) return null;
            try
            {
                if (fehler == null) return null;

                CU_Logging.Log(U_LogType.Info, "Report 'KiStAM-Export' erstellen", string.Empty, string.Empty);
                this.myReportMode = ReportMode.RM_KistamExport;

                CCtrlStatistik ms = CCtrlStatistik.getInstance;
                DateTime Dummy = CU_GV.Now;
                string sPath = string.Format("{0}\\KISTAMExp_TID{1}_{2}.pdf", ms.PathReportsBuchhaltung, TRANS_ID, CU_GV.DateForFilename(Dummy));

                string sHeader = CU_GV.KundenName + " - Fehlerreport KiStAM-Export";
                string sLogo = "";
                if (ms.PrintKundenLogo)
                    if (ms.KundenLogo.Length > 0 && File.Exists(ms.KundenLogo))
                        sLogo = ms.KundenLogo;

                string sOrt = CU_GV.KundenOrt;
                CU_PdfDoc _PdfDoc = new CU_PdfDoc(sPath, sHeader, sLogo, 80, sOrt, CUser.getInstance.WinLogin);
                _PdfDoc.Open();


                iTextSharp.text.pdf.BaseFont bf = iTextSharp.text.pdf.BaseFont.CreateFont(_PdfDoc.BFName, "Cp1252", false);
                iTextSharp.text.Font N = new iTextSharp.text.Font(bf, 11, iTextSharp.text.Font.BOLD);
                iTextSharp.text.Font NB = new iTextSharp.text.Font(bf, 11, iTextSharp.text.Font.BOLD | iTextSharp.text.Font.UNDERLINE);
                iTextSharp.text.Font NK = new iTextSharp.text.Font(bf, 11, iTextSharp.text.Font.NORMAL);
                iTextSharp.text.Font ZK = new iTextSharp.text.Font(bf, 10, iTextSharp.text.Font.NORMAL);
                _PdfDoc.Doc.Add(new iTextSharp.text.Paragraph(20, "Bericht zur Erstellung der KiStAM - Abfragedatei", NB));

                _PdfDoc.FontSize = 11;
                _PdfDoc.FontAttr = iTextSharp.text.Font.NORMAL;
                _PdfDoc.PadTop = 5;
                _PdfDoc.PadBottom = 0;
                _PdfDoc.PadLeft = 0;
                _PdfDoc.PadRight = 5;
                _PdfDoc.Border = 0;

                CU_Pdf_Table infoTable = new CU_Pdf_Table(100, 0, 10);
                infoTable.SetPadding(0, 5, 5, 5);
                infoTable.AddColumn(1, 0, 10, 0, 0);
                infoTable.AddColumn(2, 0, 10, 0, 0);

                infoTable.AddRow(new string[] { "Ausgeführt von", CUser.getInstance.WinLogin });

                _PdfDoc.Doc.Add(infoTable.Table);

                if (fehler.Rows.Count == 0)
                {
                    string msgErrCnt = "Es sind keine Fehler beim Erstellen der Datei aufgetreten.";
                    _PdfDoc.Doc.Add(new iTextSharp.text.Paragraph(20, msgErrCnt));
                }
                else
                {
                    string msgErrCnt = string.Format("Es wurde{0} {1} Fehler beim Erstellen der Datei erkannt.", (fehler.Rows.Count > 1 ? "n" : ""), fehler.Rows.Count);
                    _PdfDoc.Doc.Add(new iTextSharp.text.Paragraph(20, msgErrCnt));

                    CU_Pdf_Table fehlTable = new CU_Pdf_Table(100, 1, 20);
                    fehlTable.AddColumn(1, 0, 10);
                    fehlTable.AddColumn(3, 0, 10);
                    fehlTable.AddColumn(4, 0, 10);

                    fehlTable.SetPadding(5, 2, 5, 5);

                    fehlTable.Background = iTextSharp.text.Color.LIGHT_GRAY;
                    fehlTable.AddRow(new string[] { "Pers.Nr", "Name, Vorname", "Fehlertext" }, 10, 1);
                    fehlTable.Background = iTextSharp.text.Color.WHITE;

                    foreach (DataRow dr in fehler.Rows)
                    {
                        string pid = dr["Pers.Nr"].ToString();
                        string nam = dr["Name"].ToString() + ", " + dr["Vorname"].ToString();
                        string err = dr["Fehler"].ToString();
                        fehlTable.AddRow(new string[] { pid, nam, err }, 10, 0);

                    }
                    _PdfDoc.Doc.Add(fehlTable.Table);
                }

                _PdfDoc.Close();

                return _PdfDoc;
            }
            catch (Exception e)
            {
                CU_Logging.Log(U_LogType.Fehler, "Report KiStAM-Export", e.Message, e.StackTrace);
                throw (new Exception(e.Message));
            }
        }
        #endregion

        #region Method CreateReport_KiStAM_Import
        public int CreateReport_KiStAM_Import(DataTable dtErrors, string sDatei, bool bIsAntwort)
        {
            if (DisableReports) return 0;

            try
            {
                CU_PdfDoc _PdfDoc = this.CreateReport_KiStAM_Import_PDFDoc(dtErrors, sDatei, bIsAntwort);
                if (_PdfDoc != null)
                {
                    Report_SaveShow_PDF(_PdfDoc, true, TRANS_ID);
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
            catch (Exception e)
            {
                throw (new Exception(e.Message));
            }
        }
        #endregion
        #region Method CreateReport_KiStAM_Import_PDFDoc
        public CU_PdfDoc CreateReport_KiStAM_Import_PDFDoc(DataTable dtErrors, string sDatei, bool bIsAntwort)
        {
            if (DisableReports) return null;
            try
            {
                if (dtErrors == null) return null;

                CU_Logging.Log(U_LogType.Info, "Report 'KiStAM-Import' erstellen", string.Empty, string.Empty);
                this.myReportMode = ReportMode.RM_KistamExport;

                CCtrlStatistik ms = CCtrlStatistik.getInstance;
                DateTime Dummy = CU_GV.Now;
                string sPath = string.Format("{0}\\KISTAMImp_TID{1}_{2}.pdf", ms.PathReportsBuchhaltung, TRANS_ID, CU_GV.DateForFilename(Dummy));

                string sHeader = CU_GV.KundenName + " - Fehlerreport KiStAM-Import";
                string sLogo = "";
                if (ms.PrintKundenLogo)
                    if (ms.KundenLogo.Length > 0 && File.Exists(ms.KundenLogo))
                        sLogo = ms.KundenLogo;

                string sOrt = CU_GV.KundenOrt;
                CU_PdfDoc _PdfDoc = new CU_PdfDoc(sPath, sHeader, sLogo, 80, sOrt, CUser.getInstance.WinLogin);
                _PdfDoc.Rotate(true);
                _PdfDoc.Open();

                iTextSharp.text.pdf.BaseFont bf = iTextSharp.text.pdf.BaseFont.CreateFont(_PdfDoc.BFName, "Cp1252", false);
                iTextSharp.text.Font N = new iTextSharp.text.Font(bf, 11, iTextSharp.text.Font.BOLD);
                iTextSharp.text.Font NB = new iTextSharp.text.Font(bf, 11, iTextSharp.text.Font.BOLD | iTextSharp.text.Font.UNDERLINE);
                iTextSharp.text.Font NK = new iTextSharp.text.Font(bf, 11, iTextSharp.text.Font.NORMAL);
                iTextSharp.text.Font ZK = new iTextSharp.text.Font(bf, 10, iTextSharp.text.Font.NORMAL);
                _PdfDoc.Doc.Add(new iTextSharp.text.Paragraph(20, "Bericht zum Einlesen der KiStAM - Antwortdatei", NB));

                _PdfDoc.FontSize = 11;
                _PdfDoc.FontAttr = iTextSharp.text.Font.NORMAL;
                _PdfDoc.PadTop = 5;
                _PdfDoc.PadBottom = 0;
                _PdfDoc.PadLeft = 0;
                _PdfDoc.PadRight = 5;
                _PdfDoc.Border = 0;

                CU_Pdf_Table infoTable = new CU_Pdf_Table(100, 0, 10);
                infoTable.SetPadding(0, 5, 5, 5);
                infoTable.AddColumn(1, 0, 10, 0, 0);
                infoTable.AddColumn(9, 0, 10, 0, 0);

                infoTable.AddRow(new string[] { "Ausgeführt von", CUser.getInstance.WinLogin });
                infoTable.AddRow(new string[] { "Antwortdatei",  sDatei});

                _PdfDoc.Doc.Add(infoTable.Table);

                if (dtErrors.Rows.Count == 0)
                {
                    string msgErrCnt = "Es sind keine Fehler beim Erstellen der Datei aufgetreten.";
                    _PdfDoc.Doc.Add(new iTextSharp.text.Paragraph(20, msgErrCnt));
                }
                else
                {
                    string msgErrCnt = string.Format("Es wurde{0} {1} Fehler beim Einlesen der Datei erkannt.", (dtErrors.Rows.Count > 1 ? "n" : ""), dtErrors.Rows.Count);
                    _PdfDoc.Doc.Add(new iTextSharp.text.Paragraph(20, msgErrCnt));

                    CU_Pdf_Table fehlTable = new CU_Pdf_Table(100, 1, 20);
                    if (bIsAntwort)
                    {
                        fehlTable.AddColumn(1.5f, 0, 10);
                        fehlTable.AddColumn(1, 0, 10);
                    }
                    else
                        fehlTable.AddColumn(2.5f, 0, 10);
                    fehlTable.AddColumn(8, 0, 10);

                    fehlTable.SetPadding(5, 2, 5, 5);

                    fehlTable.Background = iTextSharp.text.Color.LIGHT_GRAY;
                    if (bIsAntwort)
                        fehlTable.AddRow(new string[] { "PersonenNr", "ReturnCode", "Fehlertext" }, 10, 1);
                    else
                        fehlTable.AddRow(new string[] { "PersonenNr", "Nachricht" }, 10, 1);
                    fehlTable.Background = iTextSharp.text.Color.WHITE;

                    foreach (DataRow dr in dtErrors.Rows)
                    {
                        if (bIsAntwort)
                        {
                            string pid = dr[0].ToString();
                            string err = dr[1].ToString();
                            string returntext = C_KiStA.ARetCode[err];
                            fehlTable.AddRow(new string[] { pid, err, returntext }, 10, 0);
                        }
                        else
                        {
                            string pid = dr[0].ToString();
                            string err = dr[1].ToString();
                            fehlTable.AddRow(new string[] { pid, err }, 10, 0);
                        }
                    }
                    _PdfDoc.Doc.Add(fehlTable.Table);
                }

                _PdfDoc.Close();

                return _PdfDoc;
            }
            catch (Exception e)
            {
                CU_Logging.Log(U_LogType.Fehler, "Report KiStAM-Import", e.Message, e.StackTrace);
                throw (new Exception(e.Message));
            }
        }
        #endregion
#endif
        #endregion

        #region XML_Creation_Methods
        public long Write_KiStAM_Regel_File(DbCommand sqlcmd, long transid, string uuid, string lfdnr, string filename)
        {
            try
            {
                string[] iFdl = new string[] { "TRANS_ID", "UUID", "LfdNr", "Dateiname" };

                string strINSERT = CU_DBAccess.CreateInsertCmdtxt("T_KISTAM_FIL", iFdl);
                sqlcmd.CommandText = strINSERT;

                sqlcmd.Parameters.Clear();

                CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, "TRANS_ID", DbType.Int64, transid);
                CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, "UUID", DbType.String, uuid);
                CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, "LfdNr", DbType.String, lfdnr);
                CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, "Dateiname", DbType.String, filename);

                sqlcmd.ExecuteNonQuery();

                return CU_DBAccess.getInstance.DBCLastInsertId(sqlcmd.Connection, sqlcmd.Transaction);
            }
            catch (Exception e)
            {
                CU_Logging.Log(U_LogType.Fehler, "Write_KiStAM_Regel_File", e.Message, e.Source);
                throw new Exception("Write_KiStAM_Regel_File: " + e.Message, e.InnerException);
            }
        }

        public bool Write_KiStAM_Regel_Data(DbCommand cmd, long id_fil, long personid, string uuid, C_KiStA.Anfrageart anfrageart, C_KiStA.Anlassgrund anlassgrund)
        {
            try
            {
                string[] iFdl = new string[] { "ID_FIL", "PERSON_ID", "UUID", "AnfrageArt", "AnfrageGrund", "ReturnCode" };
                string strINSERT = CU_DBAccess.CreateInsertCmdtxt("T_KISTAM_EXP", iFdl);

                cmd.CommandText = strINSERT;

                cmd.Parameters.Clear();

                CU_DBAccess.getInstance.CmdAddParameter(cmd, "ID_FIL", DbType.Int64, id_fil);
                CU_DBAccess.getInstance.CmdAddParameter(cmd, "PERSON_ID", DbType.Int64, personid);
                CU_DBAccess.getInstance.CmdAddParameter(cmd, "UUID", DbType.String, uuid);
                CU_DBAccess.getInstance.CmdAddParameter(cmd, "AnfrageArt", DbType.Int32, (int)anfrageart);
                CU_DBAccess.getInstance.CmdAddParameter(cmd, "AnfrageGrund", DbType.Int32, anlassgrund);
                CU_DBAccess.getInstance.CmdAddParameter(cmd, "ReturnCode", DbType.Int32, -1);

                cmd.ExecuteNonQuery();

                return true;
            }
            catch (Exception e)
            {
                CU_Logging.Log(U_LogType.Fehler, "Write_KiStAM_Regel_Data", e.Message, e.Source);
                throw new Exception("Write_KiStAM_Regel_Data: " + e.Message, e.InnerException);
            }
        }
        #endregion

        #region Regelabrufe

        /// <summary>
        /// KiStA-Regel-Abfrage
        /// 
        /// Einige Prüfungen
        /// </summary>
        /// <param name="sqlcmd"></param>
        /// <param name="kstatus"></param>
        /// <param name="kart"></param>
        /// <param name="gpvid"></param>
        /// <param name="mitSteuerId"></param>
        /// <param name="mitWiderspruch"></param>
        /// <returns></returns>
        private static string getRegel_Where(DbCommand sqlcmd, int kstatus, int kart, long gpvid, bool mitSteuerId, bool mitWiderspruch)
        {
            try
            {
                string where = "";

                // auffangkonten werden ausgeschlossen
                where = string.Format(" WHERE ((T_KONTEN.{0} IS NULL) OR (T_KONTEN.{1}))", "IsAuffang", DBGet.GenPara("IsAuffang"));
                CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, "IsAuffang", DbType.Boolean, false);

                if (kstatus > 0)
                {
                    where += string.Format(" {0} T_KONTEN.{1}",
                            where.Contains("WHERE") ? "AND" : "WHERE",
                            DBGet.GenPara("StatusClosed"));
                    CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, "StatusClosed", DbType.Boolean, (kstatus - 1) > 0);
                }

                if (kart > 0)
                {
                    where += string.Format(" {0} T_KONTEN.{1}",
                        where.Contains("WHERE") ? "AND" : "WHERE",
                        DBGet.GenPara("Eigenkapital"));
                    CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, "Eigenkapital", DbType.Boolean, (kart - 1) > 0);
                }

                if (gpvid > 0)
                {
                    where += string.Format(" {0} T_KONTEN.GPV_ID={1}",
                        where.Contains("WHERE") ? "AND" : "WHERE", gpvid);
                }

                if (mitSteuerId)
                {
                    where += string.Format(" {0} (NOT T_PERSONEN.Steuer_IdNr IS NULL and T_PERSONEN.Steuer_IdNr<>'')",
                        where.Contains("WHERE") ? "AND" : "WHERE");
                }

                if (mitWiderspruch)
                {
                    where += string.Format(" {0} (T_PERSONEN.{1})",
                            where.Contains("WHERE") ? "AND " : "WHERE ",
                            DBGet.GenPara("KISTAM_Widerspruch"));
                    CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, "KISTAM_Widerspruch", DbType.Boolean, true);
                }

                return where;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message, e.InnerException);
            }
        }

        public static int ReadKistamRegelAnzahl(int kstatus, int kart, long gpvid, bool mitSteuerId, bool mitWiderspruch)
        {
            try
            {
                DbCommand sqlcmd = CU_DBAccess.getInstance.Provider.CreateCommand();
                string sql = "SELECT COUNT(DISTINCT T_PERSONEN.PERSON_ID) AS Anzahl FROM T_KONTEN INNER JOIN ";
                sql += "T_PERSONEN ON T_KONTEN.PERSON_ID = T_PERSONEN.PERSON_ID";
                sql += getRegel_Where(sqlcmd, kstatus, kart, gpvid, mitSteuerId, mitWiderspruch);
                sqlcmd.CommandText = sql;

                DataTable dbdat = CU_DBAccess.getInstance.DBRead(sqlcmd);
                if (dbdat != null && dbdat.Rows.Count > 0)
                {
                    return Convert.ToInt32(dbdat.Rows[0][0]);
                }
                return 0;
            }
            catch (Exception e)
            {
                CU_Logging.Log(U_LogType.Fehler, "ReadKistamRegelAnzahl: Fehler", e.Message, e.StackTrace);
                throw (new Exception("ReadKistamRegelAnzahl: " + e.Message, e.InnerException));
            }
        }
        public static DataTable ReadKistamRegel(int kstatus, int kart, long gpvid, bool mitSteuerId, bool mitWiderspruch)
        {
            try
            {
                DbCommand sqlcmd = CU_DBAccess.getInstance.Provider.CreateCommand();
                string sql = "SELECT DISTINCT T_PERSONEN.PERSON_ID AS PID, T_PERSONEN.* FROM T_KONTEN INNER JOIN ";
                sql += "T_PERSONEN ON T_KONTEN.PERSON_ID = T_PERSONEN.PERSON_ID";
                sql += getRegel_Where(sqlcmd, kstatus, kart, gpvid, mitSteuerId, mitWiderspruch);

                sqlcmd.CommandText = sql;

                DataTable dbdat = CU_DBAccess.getInstance.DBRead(sqlcmd);
                if (dbdat != null && dbdat.Rows.Count > 0)
                {
                    return dbdat;
                }
                return null;
            }
            catch (Exception e)
            {
                CU_Logging.Log(U_LogType.Fehler, "ReadKistamRegelAnzahl: Fehler", e.Message, e.StackTrace);
                throw (new Exception("ReadKistamRegelAnzahl: " + e.Message, e.InnerException));
            }
        }

        #endregion

        #region Adressen

        // Hole die Daten der Personen, zu denen Kontendaten
        // (ohne Steuer_IdNr) und ihre KISTAM-Daten gespeichert werden sollen
        private static string getAdressen_Where(DbCommand sqlcmd, int kstatus, int kart, long gpvid, bool keineSteuerID, bool keineKistamInfo)
        {
            try
            {
                string where = "";

                // auffangkonten werden ausgeschlossen
                where = " WHERE ((T_KONTEN.IsAuffang IS NULL) OR (T_KONTEN.IsAuffang=0))";

                if (kstatus > 0)
                {
                    where += string.Format(" {0} T_KONTEN.{1}",
                            where.Contains("WHERE") ? "AND" : "WHERE",
                            DBGet.GenPara("StatusClosed"));
                    CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, "StatusClosed", DbType.Boolean, (kstatus - 1) > 0);
                }

                if (kart > 0)
                {
                    where += string.Format(" {0} T_KONTEN.{1}",
                        where.Contains("WHERE") ? "AND" : "WHERE",
                        DBGet.GenPara("Eigenkapital"));
                    CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, "Eigenkapital", DbType.Boolean, (kart - 1) > 0);
                }

                if (gpvid > 0)
                {
                    where += string.Format(" {0} T_KONTEN.GPV_ID={1}",
                        where.Contains("WHERE") ? "AND" : "WHERE", gpvid);
                }

                if (keineSteuerID)
                    where += string.Format(" {0} (T_PERSONEN.Steuer_IdNr IS NULL OR T_PERSONEN.Steuer_IdNr='')",
                        where.Contains("WHERE") ? "AND" : "WHERE");

                return where;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message, e.InnerException);
            }
        }
        public static int ReadAdressenAnzahl(int kstatus, int kart, long gpvid, bool keineSteuerID, bool keineKistamInfo)
        {
            try
            {
                DbCommand sqlcmd = CU_DBAccess.getInstance.Provider.CreateCommand();
                string sql = "SELECT COUNT(distinct T_PERSONEN.PERSON_ID) AS Anzahl FROM T_KONTEN INNER JOIN ";
                sql += "T_PERSONEN ON T_KONTEN.PERSON_ID = T_PERSONEN.PERSON_ID";

                sql += getAdressen_Where(sqlcmd, kstatus, kart, gpvid, keineSteuerID, keineKistamInfo);
                sqlcmd.CommandText = sql;

                DataTable dbdat = CU_DBAccess.getInstance.DBRead(sqlcmd);
                if (dbdat != null && dbdat.Rows.Count > 0)
                {
                    return Convert.ToInt32(dbdat.Rows[0][0]);
                }
                return 0;
            }
            catch (Exception e)
            {
                CU_Logging.Log(U_LogType.Fehler, "ReadAdressenAnzahl: Fehler", e.Message, e.StackTrace);
                throw (new Exception("ReadAdressenAnzahl: " + e.Message, e.InnerException));
            }
        }
        public static DataTable ReadAdressen(int kstatus, int kart, long gpvid, bool keineSteuerID, bool keineKistamInfo)
        {
            try
            {
                DbCommand sqlcmd = CU_DBAccess.getInstance.Provider.CreateCommand();
                string sql = @"
SELECT distinct 
T_PERSONEN.PERSON_ID,
T_PERSONEN.PERSONEN_NR,
T_PERSONEN.NAME,
T_PERSONEN.VORNAME,
T_PERSONEN.NAMENSERW,
T_PERSONEN.STRASSE_NR,
T_PERSONEN.POSTLEITZAHL,
T_PERSONEN.ORT,
T_PERSONEN.Strasse,
T_PERSONEN.HausNr,
T_PERSONEN.HausNr_Zusatz
FROM T_KONTEN INNER JOIN ";
                sql += "T_PERSONEN ON T_KONTEN.PERSON_ID = T_PERSONEN.PERSON_ID";

                sql += getAdressen_Where(sqlcmd, kstatus, kart, gpvid, keineSteuerID, keineKistamInfo);

                sqlcmd.CommandText = sql;

                DataTable dbdat = CU_DBAccess.getInstance.DBRead(sqlcmd);
                if (dbdat != null && dbdat.Rows.Count > 0)
                {
                    return dbdat;
                }
                return null;
            }
            catch (Exception e)
            {
                CU_Logging.Log(U_LogType.Fehler, "ReadAdressen: Fehler", e.Message, e.StackTrace);
                throw (new Exception("ReadAdressen: " + e.Message, e.InnerException));
            }
        }
        public bool Export_Adressen(int kstatus, int kart, long gpvid, bool keineSteuerID, bool keineKistamInfo, string path, bool isWiderspruch)
        {
            DbConnection dbc = null;
            try
            {
                TRANS_ID = 0;
                DBC_Trans clstrans = new DBC_Trans("1");
                if ((TRANS_ID = clstrans.Add()) <= 0)
                {
                    throw new Exception("Es konnte keine Transaktions-ID vergeben werden");
                }

                string filename = string.Format("AdrLst_{0}.csv", DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"));
                string fullpath = Path.Combine(path, filename);

                DataTable dbdat = ReadAdressen(kstatus, kart, gpvid, keineSteuerID, keineKistamInfo);
                if (dbdat == null || dbdat.Rows.Count == 0)
                    throw new Exception("keine Datensätze");

                CU_DB2CSV cdb2csv = new CU_DB2CSV();
                cdb2csv.WriteDataTable2Csv(fullpath, dbdat, true);

                // DB-Eintrag
                DBWriteFile(fullpath, TRANS_ID, CU_Savemode.SM_Export, ReportMode.RM_Export, 0);

                dbc = CU_DBAccess.getInstance.DBOpen();
                if (dbc != null)
                {
                    DbCommand dbcmd = CU_DBAccess.getInstance.Provider.CreateCommand();
                    dbcmd.Connection = dbc;

                    string sqltext = CU_DBAccess.getInstance.CreateUpdateCmdtxt("T_PERSONEN", "KISTAM_Widerspruch", "PERSON_ID");
                    dbcmd.CommandText = sqltext;

                    CU_DBAccess.getInstance.CmdAddParameter(dbcmd, "KISTAM_Widerspruch", DbType.Boolean, true);
                    CU_DBAccess.getInstance.CmdAddParameter(dbcmd, "PERSON_ID", DbType.Int64, 0);

                    foreach (DataRow dr in dbdat.Rows)
                    {
                        Int64 pid = Convert.ToInt64(dr["PERSON_ID"]);
                        if (pid > 0)
                        {
                            CU_DBAccess.getInstance.CmdSetParameter(dbcmd, "KISTAM_Widerspruch", true);
                            CU_DBAccess.getInstance.CmdSetParameter(dbcmd, "PERSON_ID", pid);

                            dbcmd.ExecuteNonQuery();
                        }
                    }
                }

                CU_Logging.Log(U_LogType.Info, "Adressen-Liste exportiert", "", "");

                return true;
            }
            catch (Exception e)
            {
                CU_Logging.Log(U_LogType.Fehler, "Export_Adressen", e.Message, e.Source);
                throw new Exception("Export_Adressen: " + e.Message, e.InnerException);
            }
            finally
            {
                if (dbc != null)
                {
                    if (dbc.State != ConnectionState.Closed)
                        dbc.Close();
                    dbc.Dispose();
                }
            }
        }


        #endregion

        #region KiStA_Import

        public DataTable Import_KiStAM(C_ElmaBase.DateiTyp dateityp, string fullpath)
        {
            DbConnection dbc = null;
            DbCommand sqlcmd = null;
            DbCommand sqlcmd2 = null;
            DbCommand sqlcmd3 = null;
            DbTransaction dba = null;
            try
            {
                CU_Logging.Log(U_LogType.Info, "Import KiStAM-Abfrage Start", "", "");

                if (!File.Exists(fullpath))
                    throw new Exception("Die Datei " + fullpath + " existiert nicht!");

                C_KiStA kiSta = new C_KiStA();

                DataTable dbdat = null;

                switch (dateityp)
                {
                    case C_ElmaBase.DateiTyp.CSV:
                        break;
                    case C_ElmaBase.DateiTyp.XML:
                        dbdat = kiSta.Import_XML(fullpath);
                        break;
                }

                if (dbdat == null || dbdat.Rows.Count == 0)
                    throw new Exception("Keine Datensätze");

                // TransaktionID erfragen
                TRANS_ID = 0;
                DBC_Trans clstrans = new DBC_Trans("2");
                if ((TRANS_ID = clstrans.Add()) <= 0)
                    throw new Exception("Es konnte keine Transaktions-ID vergeben werden");

                if (dbdat.Columns.Count > 2 && !dbdat.Columns.Contains("DatensatzUUID"))
                {
                    if (CU_DBAccess.getInstance.DBTAStart(out dbc, out sqlcmd, out dba))
                    {
                        // Update der T_KISTAM_EXP
                        string[] iFdl = new string[] { "TRANS_ID_Import", "ReturnCode", "Jahr", "IDNr", "KiStAM", "KiStSatz", "AnlassDatum" };
                        string strUPDATE = CU_DBAccess.getInstance.CreateUpdateCmdtxt("T_KISTAM_EXP", iFdl, "UUID");
                        sqlcmd.CommandText = strUPDATE;
                        CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, "TRANS_ID_Import", DbType.Int64, null);
                        CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, "ReturnCode", DbType.Int32, null);
                        CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, "Jahr", DbType.Int32, null);
                        CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, "IDNr", DbType.String, null);
                        CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, "KiStAM", DbType.String, null);
                        CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, "KiStSatz", DbType.Decimal, null);
                        CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, "AnlassDatum", DbType.DateTime, null);
                        CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, "UUID", DbType.String, null);

                        sqlcmd2 = CU_DBAccess.getInstance.Provider.CreateCommand();
                        sqlcmd2.Connection = dbc;
                        sqlcmd2.Transaction = dba;
                        iFdl = new string[] { "PERSON_ID", "IDNr", "GueltigVon", "GueltigBis", "KiStAM", "KiStSatz", "ChangedBy" };
                        strUPDATE = CU_DBAccess.CreateInsertCmdtxt("T_KISTAM_INFO", iFdl);
                        sqlcmd2.CommandText = strUPDATE;
                        CU_DBAccess.getInstance.CmdAddParameter(sqlcmd2, "PERSON_ID", DbType.Int64, null);
                        CU_DBAccess.getInstance.CmdAddParameter(sqlcmd2, "IDNr", DbType.String, null);
                        CU_DBAccess.getInstance.CmdAddParameter(sqlcmd2, "GueltigVon", DbType.DateTime, null);
                        CU_DBAccess.getInstance.CmdAddParameter(sqlcmd2, "GueltigBis", DbType.DateTime, null);
                        CU_DBAccess.getInstance.CmdAddParameter(sqlcmd2, "KiStAM", DbType.String, null);
                        CU_DBAccess.getInstance.CmdAddParameter(sqlcmd2, "KiStSatz", DbType.Decimal, null);
                        CU_DBAccess.getInstance.CmdAddParameter(sqlcmd2, "ChangedBy", DbType.String, null);

                        sqlcmd3 = CU_DBAccess.getInstance.Provider.CreateCommand();
                        sqlcmd3.Connection = dbc;
                        sqlcmd3.Transaction = dba;
                        iFdl = new string[] { "IDNr", "GueltigVon", "GueltigBis", "KiStAM", "KiStSatz", "ValidSince", "ChangedBy" };
                        strUPDATE = CU_DBAccess.getInstance.CreateUpdateCmdtxt("T_KISTAM_INFO", iFdl, null);
                        strUPDATE = string.Format("{0} where {1}=@{1}", strUPDATE, "KISTAM_ID");
                        sqlcmd3.CommandText = strUPDATE;
                        CU_DBAccess.getInstance.CmdAddParameter(sqlcmd3, "IDNr", DbType.String, null);
                        CU_DBAccess.getInstance.CmdAddParameter(sqlcmd3, "GueltigVon", DbType.DateTime, null);
                        CU_DBAccess.getInstance.CmdAddParameter(sqlcmd3, "GueltigBis", DbType.DateTime, null);
                        CU_DBAccess.getInstance.CmdAddParameter(sqlcmd3, "KiStAM", DbType.String, null);
                        CU_DBAccess.getInstance.CmdAddParameter(sqlcmd3, "KiStSatz", DbType.Decimal, null);
                        CU_DBAccess.getInstance.CmdAddParameter(sqlcmd3, "ValidSince", DbType.DateTime, null);
                        CU_DBAccess.getInstance.CmdAddParameter(sqlcmd3, "ChangedBy", DbType.String, null);
                        CU_DBAccess.getInstance.CmdAddParameter(sqlcmd3, "KISTAM_ID", DbType.Int64, null);

                        DbCommand updcmd = CU_DBAccess.getInstance.Provider.CreateCommand();
                        updcmd.Connection = dbc;
                        updcmd.Transaction = dba;

                        foreach (DataRow dr in dbdat.Rows)
                        {

                            CU_DBAccess.getInstance.CmdSetParameter(sqlcmd, "TRANS_ID_Import", TRANS_ID);

                            int returncode = 0;
                            if (dr["ReturnCode"] != DBNull.Value)
                                int.TryParse(dr["ReturnCode"].ToString(), out returncode);

                            CU_DBAccess.getInstance.CmdSetParameter(sqlcmd, "ReturnCode", returncode);
                            CU_DBAccess.getInstance.CmdSetParameter(sqlcmd, "IDNr", dr["IDNr"]);
                            int jahr = CU_GV.Now.Year + 1;
                            if (dr["AnlassDatum"] != DBNull.Value)
                                jahr--;
                            CU_DBAccess.getInstance.CmdSetParameter(sqlcmd, "Jahr", jahr);
                            CU_DBAccess.getInstance.CmdSetParameter(sqlcmd, "KiStAM", dr["KiStAM"]);
                            decimal kistasatz = new decimal(0);

                            if (dr["KiStSatz"] != DBNull.Value)
                            {
                                string ksatz = dr["KiStSatz"].ToString();
                                if (ksatz.Contains("."))
                                    ksatz = ksatz.Replace(".", ",");
                                decimal.TryParse(ksatz, out kistasatz);
                            }

                            CU_DBAccess.getInstance.CmdSetParameter(sqlcmd, "KiStSatz", kistasatz);
                            if (dr["AnlassDatum"] != DBNull.Value)
                                CU_DBAccess.getInstance.CmdSetParameter(sqlcmd, "AnlassDatum", Convert.ToDateTime(dr["AnlassDatum"]));
                            else
                                CU_DBAccess.getInstance.CmdSetParameter(sqlcmd, "AnlassDatum", DBNull.Value);
                            CU_DBAccess.getInstance.CmdSetParameter(sqlcmd, "UUID", dr["UUID"]);

                            sqlcmd.ExecuteNonQuery();

                            if (returncode == 0)
                            {
                                long personid = 0;
                                if (long.TryParse(dr["PERSON_ID"].ToString(), out personid))
                                {
                                    string anfrageart = dr["AnfrageArt"].ToString();
                                    if (anfrageart == "1" || anfrageart == "3")
                                    {
                                        DbCommand sqlcmd4 = CU_DBAccess.getInstance.Provider.CreateCommand();
                                        sqlcmd4.Connection = dbc;
                                        sqlcmd4.Transaction = dba;
                                        sqlcmd4.CommandText = CU_DBAccess.getInstance.CreateUpdateCmdtxt("T_PERSONEN", "Steuer_IdNr", "PERSON_ID");
                                        CU_DBAccess.getInstance.CmdAddParameter(sqlcmd4, "Steuer_IdNr", DbType.String, dr["IDNr"]);
                                        CU_DBAccess.getInstance.CmdAddParameter(sqlcmd4, "PERSON_ID", DbType.Int64, personid);
                                        sqlcmd4.ExecuteNonQuery();
                                    }


                                    if (anfrageart == "2" || anfrageart == "3")
                                    {
                                        // prüfen ob KISTAM-Daten im aktuellen Jahr schon vorhanden sind
                                        long kistamid = -1;
                                        string strSelect = string.Format("select {0} from {1} where {2}={3} and YEAR({4})={5}",
                                            "KISTAM_ID", "T_KISTAM_INFO",
                                            "PERSON_ID", personid,
                                            "GueltigVon", CU_GV.Today.Year + 1);
                                        updcmd.CommandText = strSelect;
                                        DataRow r = CU_DBAccess.getInstance.DBCTLookUp(strSelect, updcmd);
                                        if (r != null)
                                        {
                                            kistamid = Convert.ToInt64(r[0]);
                                        }
                                        DateTime gvon = new DateTime(CU_GV.Now.Year + 1, 01, 01);
                                        DateTime gbis = new DateTime(CU_GV.Now.Year + 1, 12, 31, 23, 59, 59);

                                        if (dr["AnlassDatum"] != DBNull.Value)
                                            gvon = Convert.ToDateTime(dr["AnlassDatum"]);

                                        if (kistamid < 0)
                                        {

                                            CU_DBAccess.getInstance.CmdSetParameter(sqlcmd2, "PERSON_ID", personid);
                                            CU_DBAccess.getInstance.CmdSetParameter(sqlcmd2, "IDNr", dr["IDNr"]);
                                            CU_DBAccess.getInstance.CmdSetParameter(sqlcmd2, "GueltigVon", gvon);
                                            CU_DBAccess.getInstance.CmdSetParameter(sqlcmd2, "GueltigBis", gbis);
                                            CU_DBAccess.getInstance.CmdSetParameter(sqlcmd2, "KiStAM", dr["KiStAM"]);
                                            CU_DBAccess.getInstance.CmdSetParameter(sqlcmd2, "KiStSatz", kistasatz);
                                            CU_DBAccess.getInstance.CmdSetParameter(sqlcmd2, "ChangedBy", CUser.getInstance.WinLogin);

                                            sqlcmd2.ExecuteNonQuery();
                                        }
                                        else
                                        {
                                            CU_DBAccess.getInstance.CmdSetParameter(sqlcmd3, "IDNr", dr["IDNr"]);
                                            CU_DBAccess.getInstance.CmdSetParameter(sqlcmd3, "GueltigVon", gvon);
                                            CU_DBAccess.getInstance.CmdSetParameter(sqlcmd3, "GueltigBis", gbis);
                                            CU_DBAccess.getInstance.CmdSetParameter(sqlcmd3, "KiStAM", dr["KiStAM"]);
                                            CU_DBAccess.getInstance.CmdSetParameter(sqlcmd3, "KiStSatz", kistasatz);
                                            CU_DBAccess.getInstance.CmdSetParameter(sqlcmd3, "ValidSince", CU_GV.Now);
                                            CU_DBAccess.getInstance.CmdSetParameter(sqlcmd3, "ChangedBy", CUser.getInstance.WinLogin);
                                            CU_DBAccess.getInstance.CmdSetParameter(sqlcmd3, "KISTAM_ID", kistamid);
                                            sqlcmd3.ExecuteNonQuery();
                                        }
                                    }
                                }
                                else
                                {
                                    throw new Exception("Ungültige PERSON_ID!\nEntspricht der Dateityp (CSV/XML) dem des Exports?");
                                }
                            }
                        }


                        if (dba != null)
                            dba.Commit();
                    }

                    CU_Logging.Log(U_LogType.Info, "Import KiStAM-Abfrage Ende", "", "");

                    //Quellfile registrieren
                    DBWriteFile(fullpath, TRANS_ID, CU_Savemode.SM_Export, ReportMode.RM_Import, 0);

                    // Feedback im CSV-Format speichern
                    CU_DB2CSV cdb2 = new CU_DB2CSV();
                    fullpath = Path.ChangeExtension(fullpath, ".csv");
                    cdb2.WriteDataTable2Csv(fullpath, dbdat, true);

                    DBWriteFile(fullpath, TRANS_ID, CU_Savemode.SM_Export, ReportMode.RM_Import, 0);
                }
                return dbdat;
            }
            catch (Exception e)
            {
                if (dba != null) dba.Rollback();
                CU_Logging.Log(U_LogType.Fehler, "Import KiStAM-Abfrage", e.Message, e.Source);
                throw new Exception("Import KiStAM-Abfrage: " + e.Message, e.InnerException);
            }
            finally
            {
                if (dbc != null && dbc.State != ConnectionState.Closed)
                    CU_DBAccess.getInstance.DBClose(dbc);
            }
        }

        /// <summary>
        /// prüft eine Datei ob es sich um ein Feedback dh eine Bekanntgabe von KiStAM-Information handelt
        /// Dient der Automation
        /// </summary>
        /// <param name="sFullpath"></param>
        /// <returns></returns>
        public static Dictionary<string, string> PruefeAufFeedbackDatei(C_ElmaBase.DateiTyp dateityp, string sFullpath)
        {
            try
            {
                bool bAInName = false;
                Dictionary<string, string> iRet = null;

                if (!File.Exists(sFullpath))
                    throw new Exception("Die Datei " + sFullpath + " existiert nicht!");

                if (sFullpath.Contains("_KISTA."))
                    bAInName = true;

                C_KiStA kiSta = new C_KiStA();

                switch (dateityp)
                {
                    case C_ElmaBase.DateiTyp.CSV:
                        break;
                    case C_ElmaBase.DateiTyp.XML:
                        iRet = kiSta.Import_XML_CheckFeedback(sFullpath);
                        break;
                }
                return iRet;
            }
            catch (Exception e)
            {
                throw new Exception("PruefeAufFeedbackDatei: " + e.Message);
            }
        }

        public static bool PruefeAufAntwortDatei(C_ElmaBase.DateiTyp dateityp, string sFullpath)
        {
            try
            {
                bool ana = false;
                bool aner = false;

                if (!File.Exists(sFullpath))
                    throw new Exception("Die Datei " + sFullpath + " existiert nicht!");

                if (sFullpath.Contains("_KISTARM."))
                    ana = true;

                C_KiStA kiSta = new C_KiStA();

                switch (dateityp)
                {
                    case C_ElmaBase.DateiTyp.CSV:
                        break;
                    case C_ElmaBase.DateiTyp.XML:
                        aner = kiSta.Import_XML_CheckAntwort(sFullpath);
                        break;
                }
                return (ana && aner);
            }
            catch (Exception e)
            {
                throw new Exception("PruefeAufAntwortDatei: " + e.Message);
            }
        }
        #endregion

        #region Properties

        private string m_sPathExportKista;
        private string m_sPathImportKista;

        // KiStAM-Settings
        private bool m_bOptKistaTestserver;

        private DataTable m_dtErrors;

        #endregion


    }
}
