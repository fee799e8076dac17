/*
 * Keeps the statistics settings for reporting, adds up report and split totals, and builds the
 * account-stock PDF reports. One lazily created instance loads its two report folders, last
 * interest-capitalisation year, last monthly posting, balance tier string and euro conversion date
 * from the property store when it is built. Any key not yet stored is seeded with the in-memory
 * default, and SaveStatSettings writes the editable values back. The Add... methods walk
 * DataTables row by row and fold each row into totals the caller passes by ref, either from
 * prepared columns or by resolving account, person and confession or religion per row. Each report
 * runs from a public Create method to its _PdfDoc builder, which opens a landscape document, adds
 * a header, a totals block and a row table, and closes it before the caller saves or shows it.
 */
using iTextSharp.text.pdf;
using SBUL_BusinessLogic;
using ZenmeVio;
using SCUser;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;

namespace TelraRa
{

#region CCtrlStatistik
    public partial class CCtrlStatistik : CCtrlReport
    {
        #region Singleton
        /// <summary>
        /// Sole shared instance; volatile so that the unlocked null check in getInstance reads the
        /// published reference rather than a stale one.
        /// </summary>
        private static volatile CCtrlStatistik instance;
        /// <summary>
        /// Euro conversion date; LoadStatSettings replaces it when R_Datum_Euroumstellung holds a
        /// parseable text, otherwise this default stays and is written to the store as a short date
        /// string.
        /// </summary>
        private DateTime m_dtDM2Euro = new DateTime(2002, 1, 1);
        /// <summary>
        /// Comma-separated balance tier boundaries, kept and persisted as one string under
        /// R_StaffelSaldo; nothing in this class splits or parses it.
        /// </summary>
        private string m_sStaffelSaldo = "0,10,50,100,500,1000";

        // default values
        private string m_sPathReportsA;
        /// <summary>
        /// The two report folders are exposed as PathReportsAufloesung and PathReportsBuchhaltung
        /// and stored under R_PathAuf and R_PathStat; both start as PathDataOut in the constructor.
        /// </summary>
        private string m_sPathReportsB;
        #region propertis default values
        /// <summary>
        /// Plain year number; the constructor starts it at the previous calendar year.
        /// </summary>
        private int m_iLetztesZinsKapJahr;
        /// <summary>
        /// Month key in the form year*100+month; the constructor default for current year Y is
        /// (Y-1)*100+12, December of the previous year.
        /// </summary>
        private int m_iLetzteMonatsBuchung;
        #endregion propertis default values

        /// <summary>
        /// Double-checked locking: the outer check avoids taking padlock once the instance exists,
        /// and the inner check stops two threads that both saw null from building two instances. If
        /// the constructor throws, because LoadStatSettings rethrows database errors, instance
        /// stays null and the next access tries again.
        /// </summary>
        public static CCtrlStatistik getInstance
        {
            get
            {
                if (instance == null)
                {
                    lock (padlock)
                    {
                        if (instance == null)
                        {
                            instance = new CCtrlStatistik();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// The defaults must be set before LoadStatSettings runs, because any key missing in the
        /// database is seeded with exactly these field values.
        /// </summary>
        protected CCtrlStatistik()
        {
            m_sPathReportsA = this.PathDataOut;
            m_sPathReportsB = this.PathDataOut;
            m_iLetztesZinsKapJahr = CU_GV.Now.Year - 1;
            m_iLetzteMonatsBuchung = (CU_GV.Now.Year - 1) * 100 + 12;

            this.LoadStatSettings();
        }
        #endregion Singleton

        #region From Statistik GUI
        /// <summary>
        /// True only if the folder exists at the moment of the call; Directory.Exists returns false
        /// for null, empty or unreachable paths instead of throwing.
        /// </summary>
        public bool Check_PathReportsAufloesungen()
        {
            if (Directory.Exists(this.m_sPathReportsA))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Same check for the folder stored under R_PathStat.
        /// </summary>
        public bool Check_PathReportsBuchhaltung()
        {
            if (Directory.Exists(this.m_sPathReportsB))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        #region Properties
        /// <summary>
        /// The setters in this region only change memory; the values reach the database only
        /// through SaveStatSettings.
        /// </summary>
        public string PathReportsAufloesung
        {
            get
            {
                return this.m_sPathReportsA;
            }
            set
            {
                this.m_sPathReportsA = value;
            }
        }

        public string PathReportsBuchhaltung
        {
            get
            {
                return this.m_sPathReportsB;
            }
            set
            {
                this.m_sPathReportsB = value;
            }
        }

        /// <summary>
        /// Unlike the other properties, this getter rereads R_LetztesZinsKapJahr from the store on
        /// each access, so a value set but not yet saved may be replaced by the stored one when
        /// that read finds it.
        /// </summary>
        public Int32 LetztesZinsKapJahr
        {
            get
            {
                CU_Property.DBReadIntProperty("R_LetztesZinsKapJahr", ref m_iLetztesZinsKapJahr);
                return m_iLetztesZinsKapJahr;
            }
            set
            {
                this.m_iLetztesZinsKapJahr = value;
            }
        }

        public Int32 LetzteMonatsBuchung
        {
            get
            {
                return this.m_iLetzteMonatsBuchung;
            }
            set
            {
                this.m_iLetzteMonatsBuchung = value;
            }
        }
        /// <summary>
        /// Only LoadStatSettings touches R_Datum_Euroumstellung, and it writes the key only to seed
        /// it when missing.
        /// </summary>
        public DateTime Datum_DM2Euro
        {
            get
            {
                return this.m_dtDM2Euro;
            }
            set
            {
                this.m_dtDM2Euro = value;
            }
        }
        public String StaffelSaldo
        {
            get
            { return this.m_sStaffelSaldo; }
            set
            { this.m_sStaffelSaldo = value; }
        }
        #endregion Properties

        /// <summary>
        /// Each read fills its field through ref when the key exists. When a read reports false,
        /// the current field value, which is the constructor default, is written instead, so the
        /// first run seeds all six keys. Any failure is logged and rethrown as a new Exception that
        /// carries only the message. The connection is closed in finally in every case, and the
        /// method returns true whenever no exception escapes.
        /// </summary>
        public bool LoadStatSettings()
        {
            //Es werden bei Bedarf wichtige Konfigurationsdaten aus der Datenbank geladen.
            DbConnection cnn = null;

            try {
                cnn = CU_DBAccess.getInstance.DBOpen();

                #region Setting Properties

                // A missing path key is seeded with PathDataOut, the value the constructor gave
                // both folder fields.
                if (!CU_Property.DBCReadStringProperty(cnn, "R_PathAuf", ref this.m_sPathReportsA))
                    CU_Property.DBCWriteProperty(cnn, "R_PathAuf", this.m_sPathReportsA);

                if (!CU_Property.DBCReadStringProperty(cnn, "R_PathStat", ref this.m_sPathReportsB))
                    CU_Property.DBCWriteProperty(cnn, "R_PathStat", this.m_sPathReportsB);

                if (!CU_Property.DBCReadIntProperty(cnn, "R_LetztesZinsKapJahr", ref m_iLetztesZinsKapJahr))
                    CU_Property.DBCWriteProperty(cnn, "R_LetztesZinsKapJahr", String.Empty, this.m_iLetztesZinsKapJahr);

                if (!CU_Property.DBCReadIntProperty(cnn, "R_LetzteMonatsBuchung", ref m_iLetzteMonatsBuchung))
                    CU_Property.DBCWriteProperty(cnn, "R_LetzteMonatsBuchung", String.Empty, this.m_iLetzteMonatsBuchung);

                if (!CU_Property.DBCReadStringProperty(cnn, "R_StaffelSaldo", ref this.m_sStaffelSaldo))
                    CU_Property.DBCWriteProperty(cnn, "R_StaffelSaldo", this.m_sStaffelSaldo);

                // The date is read into a local text rather than the field; when the key is
                // missing, the default date is stored via ToShortDateString, which formats it in
                // the current culture.
                string o_value = String.Empty;
                if (!CU_Property.DBCReadStringProperty(cnn, "R_Datum_Euroumstellung", ref o_value))
                    CU_Property.DBCWriteProperty(cnn, "R_Datum_Euroumstellung", this.m_dtDM2Euro.ToShortDateString());
                // A text that Convert.ToDateTime cannot parse in the current culture is swallowed
                // and the default date is kept; an empty text skips parsing altogether.
                try
                {
                    if (o_value.Length > 0)
                        this.m_dtDM2Euro = Convert.ToDateTime(o_value);
                }
                catch (Exception)
                {
                }
                #endregion Setting Properties
            }
            catch (Exception exc) {
                CU_Logging.Log(U_LogType.LT_Error, "Statistik.\r\nFehler beim Laden der Settings", exc.Message, exc.Source);
                throw new Exception("Statistik.\r\nFehler beim Laden der Settings\r\n" + exc.Message);

            } finally {
                if (cnn != null) {
                    CU_DBAccess.getInstance.DBClose(cnn);
                }
            }

            return true;
        }
        /// <summary>
        /// Writes the five editable values unconditionally over one connection, as they stand in
        /// memory, including folder paths that the Check methods would report as missing. Errors
        /// are logged and rethrown with the same message prefix, and the connection is always
        /// closed.
        /// </summary>
        public bool SaveStatSettings()
        {

            DbConnection cnn = null;

            try
            {
                cnn = CU_DBAccess.getInstance.DBOpen();

                #region Saving Properties

                CU_Property.DBCWriteProperty(cnn, "R_PathAuf", this.m_sPathReportsA);
                CU_Property.DBCWriteProperty(cnn, "R_PathStat", this.m_sPathReportsB);
                CU_Property.DBCWriteProperty(cnn, "R_LetztesZinsKapJahr", String.Empty, this.m_iLetztesZinsKapJahr);
                CU_Property.DBCWriteProperty(cnn, "R_LetzteMonatsBuchung", String.Empty, this.m_iLetzteMonatsBuchung);
                CU_Property.DBCWriteProperty(cnn, "R_StaffelSaldo", this.m_sStaffelSaldo);

                #endregion Saving Properties

            } catch (Exception exc)
            {
                string strTxt = "Statistik.\r\nFehler beim Speichern der Settings"; ;
                CU_Logging.Log(U_LogType.LT_Error, strTxt, exc.Message, exc.Source);
                throw new Exception(strTxt + "\r\n" + exc.Message);

            } finally
            {
                if (cnn != null)
                    CU_DBAccess.getInstance.DBClose(cnn);
            }
            return true;
        }

        #region Verarbeiten von Datentabellen
        /// <summary>
        /// Addiert DBC_Reports je nach Eigenkapital-Kennzeichen zu summe_vz oder summe_ek
        /// Input	: table		- 	DatenTabelle mit DBC_Reports-Zeilen zu denen Salden summiert werden sollen
        /// Output	: summe	-	 Ergebnis (summe_vz; summe_ek)
        /// </summary>
        /// <returns></returns>
        public bool AddCReports(DataTable table, ref DBC_Report summe_vz, ref DBC_Report summe_ek)
        {
            try
            {
                // An empty table leaves both totals unchanged and still returns true.
                foreach (DataRow dr in table.Rows)
                {
                    // Each row becomes a DBC_Report, and that type's + operator produces the new
                    // total; because summe_vz and summe_ek are ref parameters, the caller's
                    // variables hold that result afterwards.
                    DBC_Report sum = new DBC_Report(dr);

                    // A false Eigenkapital flag adds the row to summe_vz and true adds it to
                    // summe_ek. A DBNull flag makes Convert.ToBoolean throw, which stops the loop
                    // and is rethrown with the AddCReports prefix; totals from rows already
                    // processed remain in the caller's variables.
                    if (!Convert.ToBoolean(dr["Eigenkapital"]))
                        summe_vz = summe_vz + sum;
                    else
                        summe_ek = summe_ek + sum;

                } //foreach

                return true;
            } catch (Exception ex)
            {
                throw new Exception("AddCReports::\n" + ex.Message);
            }
        }
        /// <summary>
        /// Addiert DBC_Report zu dictionary SBLAND_ID->DBC_Report; erwartet eine Datenbanktabelle die einen Inhalt hat und die gewünschten Felder.
        /// </summary>
        /// <param name="table">Daten für Reportsummierung - pro Bundesland</param>
        /// <param name="summe">Dictionary zur aktualisierung hinzugefügter Reports</param>
        /// <returns></returns>
        public bool AddBLANDSplits(DataTable table, ref C_SplitBLand summe)
        {
            try
            {
                foreach (DataRow dr in table.Rows)
                {
                    // Each row becomes a C_SplitBLand and is added with that type's + operator,
                    // and ref hands the new sum back to the caller. Errors are logged with their
                    // stack trace before being rethrown.
                    C_SplitBLand split = new C_SplitBLand(dr);
                    summe = summe + split;

                } //foreach
            } catch (Exception ex)
            {
                CU_Logging.Log(U_LogType.LT_Error, "Add LänderSplits", ex.Message, ex.StackTrace);
                throw new Exception("Add LänderSplits\n" + ex.Message);
            }
            return true;
        }

        /// <summary>
        /// Addiert DBC_Report zu dictionary KONFESS_ID->DBC_Report; erwartet eine Datenbanktabelle die einen Inhalt hat und die gewünschten Felder.
        /// </summary>
        /// <param name="table">Daten für Reportsummierung - pro Konfession</param>
        /// <param name="summe">Dictionary zur aktualisierung hinzugefügter Reports</param>
        /// <returns></returns>
        private bool AddKONFSplits(DataTable table, ref C_SplitKonf summe)
        {
            try
            {
                foreach (DataRow dr in table.Rows)
                {
                    // Same row-by-row folding as for the states, using the C_SplitKonf + operator.
                    C_SplitKonf split = new C_SplitKonf(dr);
                    summe = summe + split;

                }   //foreach
            } catch (Exception ex)
            {
                CU_Logging.Log(U_LogType.LT_Error, "Add KonfessionsSplits", ex.Message, ex.StackTrace);
                throw new Exception("Add KonfessionsSplits\n" + ex.Message);
            }
            return true;
        }


        /// <summary>
        /// Addiert DBC_Report zu dictionary RELIGION_ID->DBC_Report; erwartet eine Datenbanktabelle die einen Inhalt hat und die gewünschten Felder.
        /// </summary>
        /// <param name="table">Daten für Reportsummierung - pro Religion</param>
        /// <param name="summe">Dictionary zur aktualisierung hinzugefügter Reports</param>
        /// <returns></returns>
        private bool AddRELISplits(DataTable table, ref C_SplitReligion summe)
        {
            try
            {
                foreach (DataRow dr in table.Rows)
                {
                    // Same row-by-row folding, using the C_SplitReligion + operator.
                    C_SplitReligion split = new C_SplitReligion(dr);
                    summe = summe + split;

                }   //foreach
            } catch (Exception ex)
            {
                CU_Logging.Log(U_LogType.LT_Error, "Add ReligionsSplits", ex.Message, ex.StackTrace);
                throw new Exception("Add ReligionsSplits\n" + ex.Message);
            }
            return true;
        }

        #endregion

        /// <summary>
        /// Addiert Summen von automatischen Buchungen für Bundesländer
        /// basierend auf den KONTON.
        /// 
        /// KST-Personen sind Alt-Sparbuch-Struktur; Neu: P-Konto->Person de BLAND_ID
        /// </summary>
        /// <param name="table">Konto-Daten</param>
        /// <param name="summe"></param>
        /// <returns></returns>
        public bool AddBLandSplitsAuf(DataTable table, ref C_SplitBLand summe)
        {
            try
            {
                foreach (DataRow dr in table.Rows)
                {
                    // Amounts are taken as absolute values, so a posting of -12.50 adds 12.50 to
                    // the split.
                    long konto_id = Convert.ToInt64(dr["KONTO_ID"]);
                    string shbLAND_ID;
                    decimal agst = Math.Abs(Convert.ToDecimal(dr["AGST"]));
                    decimal agst_g = Math.Abs(Convert.ToDecimal(dr["AGST_G"]));
                    bool bGeklappt = false;
                    // Rows where both AGST and AGST_G are zero are skipped entirely, so they cause
                    // no database lookups.
                    if (agst > 0.0M || agst_g > 0.0M)
                    {
                        // Person raussuchen
                        DataTable konto = CBuloKonto.ReadKonto(konto_id);   // person_id in Tabelle
                        // Resolution runs from account to PERSON_ID to person to BLAND_ID, with
                        // two database reads per row. If any step yields no row, if PERSON_ID is
                        // not above zero, or if BLAND_ID is not exactly two characters long,
                        // bGeklappt stays false.
                        if (konto != null && konto.Rows.Count > 0)
                        {
                            long personid = Convert.ToInt64(konto.Rows[0]["PERSON_ID"]);
                            if (personid > 0)
                            {
                                // From here on, the konto variable holds the person table.
                                konto = CBuloKonto.ReadPerson(personid, "");            // bundesland_id
                                if (konto != null && konto.Rows.Count > 0)
                                {
                                    shbLAND_ID = konto.Rows[0]["BLAND_ID"].ToString();
                                    // Only a two-character state code is used as the key; for
                                    // example, BLAND_ID "BY" with AGST 12.50 and AGST_G 3.00 adds
                                    // 12.50 to Split["BY"] and 3.00 to Split_G["BY"].
                                    if (shbLAND_ID.Length == 2)
                                    {
                                        summe.Split[shbLAND_ID] += agst;
                                        summe.Split_G[shbLAND_ID] += agst_g;
                                        bGeklappt = true;
                                    }
                                }
                            }
                        }
                        // Rows that cannot be resolved book their AGST amount under key XX, so it
                        // still appears in the Split total.
                        if (!bGeklappt)
                        {
                            summe.Split["XX"] += agst; // nicht verteilbar; Scherben
                        }
                    }
                } //foreach
            } catch (Exception ex)
            {
                CU_Logging.Log(U_LogType.LT_Error, "Add LänderSplits Auflösung", ex.Message, ex.StackTrace);
                throw new Exception("Add LänderSplits Auflösung\n" + ex.Message);
            }
            return true;
        } //

        /// <summary>
        /// Addiert Summen von automatischen Buchungen für Konfessionszugehörigkeiten
        /// basierend auf den KONTON.
        /// 
        /// Die Ehepartner der KST-Personen kommen hier beim Auffinden ihrer Buchungen prinzipiell durch, 
        /// da die Kontonbewegungen-Abfrage immer auf der (Haupt-)KST-Person basiert
        /// 
        /// </summary>
        /// <returns></returns>
        private bool AddKonfSplitsAuf(DataTable table, ref C_SplitKonf summe)
        {
            try
            {
                foreach (DataRow dr in table.Rows)
                {
                    long konto_id = Convert.ToInt64(dr["KONTO_ID"]);
                    long fkKONFID_1 = 0;
                    long fkKONFID_2 = 0;
                    // KIST, KIST_1, KIST_2 and KIST_G are all taken as absolute values, and a row
                    // counts only if KIST or KIST_G is non-zero.
                    decimal hkist = Math.Abs(Convert.ToDecimal(dr["KIST"]));
                    decimal hkist_1 = Math.Abs(Convert.ToDecimal(dr["KIST_1"]));
                    decimal hkist_2 = Math.Abs(Convert.ToDecimal(dr["KIST_2"]));
                    decimal hkist_g = Math.Abs(Convert.ToDecimal(dr["KIST_G"]));
                    if (hkist > 0.0M || hkist_g > 0.0M)
                    {
                        // Person raussuchen
                        DataTable konto = CBuloKonto.ReadKonto(konto_id);   // person_id in Tabelle
                        // Unlike the state split, rows whose account or person cannot be resolved
                        // are dropped without any fallback key.
                        if (konto != null && konto.Rows.Count > 0)
                        {
                            long personid = Convert.ToInt64(konto.Rows[0]["PERSON_ID"]);
                            if (personid > 0)
                            {
                                DataTable person = CBuloKonto.ReadPerson(personid, "");            // konfession_ids
                                if (person != null && person.Rows.Count > 0)
                                {
                                    // EheKto on the account row chooses between a single-person
                                    // account and a married couple's account; a DBNull value here
                                    // throws and ends the whole loop.
                                    bool ehe = Convert.ToBoolean(konto.Rows[0]["EheKto"]);

                                    if (person.Rows[0]["fkKONFESSION_ID_1"] != DBNull.Value)
                                        fkKONFID_1 = Convert.ToInt64(person.Rows[0]["fkKONFESSION_ID_1"]);

                                    // For a single account, the full KIST and KIST_G go to the
                                    // first confession; a missing or zero confession ID books
                                    // nothing.
                                    if (!ehe) // KST, gültige Konfession vorausgesetzt; 
                                    {
                                        if (fkKONFID_1 > 0)
                                        {
                                            // The ContainsKey guards mean that an ID with no
                                            // bucket in the split is skipped silently rather than
                                            // added.
                                            if (summe.Split.ContainsKey(fkKONFID_1))
                                                summe.Split[fkKONFID_1] += hkist;
                                            if (summe.Split_G.ContainsKey(fkKONFID_1))
                                                summe.Split_G[fkKONFID_1] += hkist_g;
                                        }
                                    }
                                    else // Ehegatte
                                    {
                                        decimal hKist_1 = (decimal)0.0;
                                        decimal hKist_2 = (decimal)0.0;
                                        // For a couple, KonfSplit divides KIST_G into two shares
                                        // by the account's KapitalAnteil. The Split buckets then
                                        // take the row's KIST_1 and KIST_2, while the Split_G
                                        // buckets take these computed shares.
                                        KonfSplit(konto.Rows[0], hkist_g, ref hKist_1, ref hKist_2); // gestückelte Beträge holen
                                        if (fkKONFID_1 > 0)
                                        {
                                            if (summe.Split.ContainsKey(fkKONFID_1)) summe.Split[fkKONFID_1] += hkist_1;
                                            if (summe.Split_G.ContainsKey(fkKONFID_1)) summe.Split_G[fkKONFID_1] += hKist_1;
                                        }

                                        // The second confession is read only for couple accounts.
                                        // Each partner's amount goes to that partner's confession,
                                        // and when both share one ID, that bucket receives both
                                        // amounts.
                                        if (person.Rows[0]["fkKONFESSION_ID_2"] != DBNull.Value)
                                            fkKONFID_2 = Convert.ToInt64(person.Rows[0]["fkKONFESSION_ID_2"]);

                                        if (fkKONFID_2 > 0)
                                        {
                                            if (summe.Split.ContainsKey(fkKONFID_2)) summe.Split[fkKONFID_2] += hkist_2;
                                            if (summe.Split_G.ContainsKey(fkKONFID_2)) summe.Split_G[fkKONFID_2] += hKist_2;
                                        }
                                    } // Ehegatte
                                }
                            }
                        }
                    }
                } //foreach
            } catch (Exception ex)
            {
                CU_Logging.Log(U_LogType.LT_Error, "Add KonfSplits Auflösung", ex.Message, ex.StackTrace);
                throw new Exception("Add KonfessionsSplits Auflösung\n" + ex.Message);
            }
            return true;
        } //

        /// <summary>
        /// Splits kist into kist_1 and kist_2 using the account row's KapitalAnteil divided by 100
        /// as the factor. A zero kist or a null row sets both outputs to zero and returns at once.
        /// A factor of exactly 10 gives kist_1 the whole amount. Otherwise kist_1 is kist times the
        /// factor, rounded by K_Runde. When the factor is below 10, kist_2 is kist times (10 minus
        /// the factor), rounded; with a factor above 10, kist_2 keeps the caller's value. Errors
        /// are logged and rethrown.
        /// </summary>
        public bool KonfSplit(DataRow konto, decimal kist, ref Decimal kist_1, ref Decimal kist_2)
        {
            try
            {
                if (kist == (Decimal)0.0 || konto == null)
                {
                    kist_1 = (Decimal)0.0;
                    kist_2 = (Decimal)0.0;
                    return true; // gar nicht erst anfangen
                }

                Decimal kapanteil = Convert.ToDecimal(konto["KapitalAnteil"]) / (Decimal)100;
                if (kapanteil == (Decimal)10.0)
                {
                    kist_1 = kist;
                    kist_2 = (Decimal)0;
                }
                else
                {
                    kist_1 = CU_DCF.K_Runde(kist * kapanteil);
                    if (kapanteil < (Decimal)10.0)
                    {
                        Decimal tempkp = (Decimal)10.0 - kapanteil;
                        kist_2 = CU_DCF.K_Runde(kist * tempkp);
                        // Shares rounded separately may not add up to kist; in that case kist_2
                        // becomes the rounded remainder kist - kist_1, so the first share is kept
                        // as computed.
                        if (kist_1 + kist_2 != kist)
                            kist_2 = CU_DCF.K_Runde(kist - kist_1);
                    }
                }
            } catch (Exception ex)
            {
                CU_Logging.Log(U_LogType.LT_Error, "KonfSplit", ex.Message, ex.StackTrace);
                throw new Exception("KonfessionsSplit\n" + ex.Message);
            }
            return true;
        }

        private bool AddRelSplitsAuf(DataTable table, ref C_SplitReligion summe)
        {
            try
            {
                foreach (DataRow dr in table.Rows)
                {
                    // Religion
                    long konto_id = Convert.ToInt64(dr["KONTO_ID"]);

                    decimal hkist = Math.Abs(Convert.ToDecimal(dr["KIST"]));
                    decimal hkist_1 = Math.Abs(Convert.ToDecimal(dr["KIST_1"]));
                    decimal hkist_2 = Math.Abs(Convert.ToDecimal(dr["KIST_2"]));
                    decimal hkist_g = Math.Abs(Convert.ToDecimal(dr["KIST_G"]));
                    // Rows with neither KIST nor KIST_G are skipped before any lookup.
                    if (hkist > 0.0M || hkist_g > 0.0M)
                    {
                        // Person raussuchen
                        DataTable konto = CBuloKonto.ReadKonto(konto_id);   // person_id in Tabelle
                        if (konto != null && konto.Rows.Count > 0)
                        {
                            long personid = Convert.ToInt64(konto.Rows[0]["PERSON_ID"]);
                            if (personid > 0)
                            {

                                // GetKISTAM_Info is asked with today's date, so the religion found
                                // depends on the day the report runs rather than on the posting
                                // itself.
                                DateTime aktuell = CU_GV.Today;

                                DataRow kistam = CCtrlKonto.getInstance.GetKISTAM_Info(personid, aktuell);

                                if (kistam != null)
                                {
                                    string strKISTAM = kistam["KiStAM"].ToString();
                                    // The KiStAM text is matched against Nummer in T_RELIGIONEN,
                                    // and only the first matching row's RELIGION_ID is used. IDs
                                    // not above zero, or IDs without a bucket in the split, are
                                    // ignored.
                                    DataTable itable = DBGet.getAllfromTableWhereTxteqTxt("T_RELIGIONEN", "Nummer", strKISTAM);
                                    if (itable != null && itable.Rows.Count > 0)
                                    {
                                        long religion = Convert.ToInt64(itable.Rows[0]["RELIGION_ID"]);
                                        if (religion > 0)
                                        {
                                            // The full KIST and KIST_G go to this one religion; no
                                            // partner split is made here.
                                            if (summe.Split.ContainsKey(religion)) summe.Split[religion] += hkist;
                                            if (summe.Split_G.ContainsKey(religion)) summe.Split_G[religion] += hkist_g;
                                        }
                                    }
                                }
                            }
                        }
                    }
                } //foreach
            } catch (Exception ex)
            {
                CU_Logging.Log(U_LogType.LT_Error, "Add RelfSplits Auflösung", ex.Message, ex.StackTrace);
                throw new Exception("Add ReligionsSplits Auflösung\n" + ex.Message);
            }
            return true;
        } //
        #endregion From Statistik GUI

        #region From Report GUI
        /// <summary>
        /// Die Methode erstellt den Report 'Kontenbestand'
        /// der Parameter gpv_id dient als Art der Konten
        /// </summary>
        /// <param name="gpv_id"></param>
        /// <param name="eigenkapital"></param>
        /// <param name="status"></param>
        /// <param name="openfile"></param>
        /// <returns></returns>
        public Int32 MKK_CreateReport_Kontenbestand(
            Int64 gpv_id,
            Int32 eigenkapital,
            Int32 status,
            Int32 sorter,
            bool openfile,
            bool nur_rueckstand,
            bool sort_desc,
            bool OhneAFK)
        {
            // Returns 0 when reports are disabled or after the document has been saved, and -1
            // when the builder yields no document.
            if (DisableReports)
                return 0;

            try
            {
                CU_PdfDoc doc = MKK_CreateReport_Kontenbestand_PdfDoc(gpv_id, eigenkapital, status, sorter, openfile, sort_desc, OhneAFK);
                if (doc != null)
                {
                    //saving the GUI Input for filename and printer selection
                    bool bOpenPDFruntime = OpenPDF;
                    // OpenPDF is switched to the caller's openfile choice only around the
                    // save-and-show call and restored afterwards, so the shared setting is
                    // unchanged for later reports.
                    OpenPDF = openfile;
                    Report_SaveShow_PDF(doc, true, TRANS_ID);
                    OpenPDF = bOpenPDFruntime;
                    return 0;
                }
                else
                    return -1;
            } catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Die Methode erstellt den Report 'Kontenbestand'
        /// der Parameter gpv_id dient als Art der Konten
        /// </summary>
        /// <param name="gpv_id"></param>
        /// <param name="eigenkapital"></param>
        /// <param name="status"></param>
        /// <param name="openfile"></param>
        /// <returns></returns>
        public CU_PdfDoc MKK_CreateReport_Kontenbestand_PdfDoc(
            Int64 gpv_id,
            Int32 eigenkapital,
            Int32 status,
            Int32 sorter,
            bool openfile,
            bool sort_desc,
            bool OhneAFK)
        {
            // The builder checks the same DisableReports switch as the wrapper, so calling it
            // directly also yields null when reports are off.
            if (DisableReports) return null;
            CU_Logging.Log(U_LogType.LT_Startup, string.Format(@"Report 'Kontenbestand' ({0}) erstellen", CU_GV.Now.ToString()), string.Empty, string.Empty);

            // Dokument
            CU_PdfDoc doc = null;
            try
            {
                myReportMode = ReportMode.RM_KontenBestand;
                string fileName = "KBestand";
                string fileNameGPV =  "";
                string GPVTxt = "";

                // Both lookups use gpv_id; when no GPV row is found, the file name part becomes
                // Alle_GPV.
                DataRow drGPV = CCtrlStD.GetGPVRow(gpv_id);
                DataTable tabWU = CBuLoStatistik.GetWUzuGPVID(gpv_id);

                if (drGPV == null)
                    fileNameGPV = "Alle_GPV";
                else
                    fileNameGPV = drGPV["TechName"].ToString();

                // The header text uses the first WU row's Name, falling back to Bezeichnung when
                // Name is empty; a gpv_id of 0 or below, or no WU rows, gives "Alle Kontoarten".
                if (gpv_id > 0 && tabWU != null && tabWU.Rows.Count > 0)
                {
                    GPVTxt = tabWU.Rows[0]["Name"].ToString();
                    if (GPVTxt.Length == 0)
                        GPVTxt = tabWU.Rows[0]["Bezeichnung"].ToString();
                }
                else
                    GPVTxt = "Alle Kontoarten";

                //Pfad-Name-Dateneingabe
                string outputFileName = fileName + "_" + fileNameGPV +
                    "_" + CU_GV.DateForFilename(CU_GV.Now) + ".pdf";
                // File name example: a GPV with TechName MIETE gives KBestand_MIETE_ followed by
                // the date part from CU_GV.DateForFilename and .pdf.
                string title = "Sparbuch MKK - Kontenbestand am " + CU_GV.Now.ToShortDateString();
                string KLogo = "";
                // The customer logo is used only when logo printing is on and the configured file
                // exists; otherwise an empty path is passed to the document.
                if (PrintKundenLogo && this.KundenLogo.Length > 0 && File.Exists(this.KundenLogo))
                {
                    KLogo = this.KundenLogo;
                }
                string kundOrt = CU_GV.KundenOrt;

                //Dokument erstellen - A4 quer
                doc = new CU_PdfDoc(outputFileName, title, KLogo, 80.0f, kundOrt, SCUser.CUser.getInstance.WinLogin);
                // Rotation is requested before Open, and tables are added only between Open and
                // Close.
                doc.Rotate(true);
                doc.Open();
                // hier kommen die Tabellen-Inhalte hin...
                DataTable dt = CBuloKonto.MKK_KontenBestand(gpv_id, eigenkapital, status, sorter, sort_desc, OhneAFK);

                doc.Doc.Add(MKK_PdfTable_Kontenbestand_Kopf(GPVTxt, status, sorter, sort_desc, OhneAFK).Table);
                // Saldo and Kaution totals cover all returned rows and are added before the detail
                // table, so the summary block appears above the rows.
                decimal saldo = SpaltenSumme(dt, "Saldo");
                decimal kaution = SpaltenSumme(dt, "Kaution");
                doc.Doc.Add(MKK_PdfTable_Kontenbestand_Summen(dt.Rows.Count, saldo, kaution).Table);

                // Mandant DSGF_HGP gets the six-column layout without Kaution and Differenz; every
                // other client gets the ten-column layout.
                if (CU_GV.Mandant == "DSGF_HGP")
                {
                    doc.Doc.Add(MKK_PdfTable_Kontenbestand_2(dt).Table);
                }
                else
                {
                    doc.Doc.Add(MKK_PdfTable_Kontenbestand(dt).Table);
                }

                // The document is closed before it is returned, so the caller's
                // Report_SaveShow_PDF receives a finished document.
                doc.Close();
                return doc;
            } catch (Exception ex)
            {
                // On failure, the document is closed if it was created, the error is logged, and a
                // new exception is thrown whose inner exception is ex's own inner exception.
                if (doc != null)
                {
                    doc.Close();
                }
                CU_Logging.Log(U_LogType.LT_Error, "Kontenbestand", ex.Message, ex.StackTrace);
                throw new Exception("Kontenbestand\n" + ex.Message, ex.InnerException);
            }
        }


        /// <summary>
        /// Builds the two-column header block: an empty spacer row, then account type, status, an
        /// optional ohne Auffangkonten line, and the sort description. Status 0 means active
        /// accounts, 1 means dissolved accounts, and any other value means all accounts. Sorter
        /// values 1 to 5 select MieterNr, Name, opening date, Saldo or Kaution, and 0 or any other
        /// value shows Kontoart. For example, sorter 4 with sort_desc true prints "Saldo
        /// (absteigend)".
        /// </summary>
        private CU_Pdf_Table MKK_PdfTable_Kontenbestand_Kopf(string gpvtxt, int status, int sorter, bool sort_desc, bool OhneAFK)
        {
            string stmp = string.Empty;

            CU_Pdf_Table tab = new CU_Pdf_Table(100.0f, 1, 10.0f);
            tab.AddColumn(0.5f, PdfContentByte.ALIGN_LEFT);
            tab.AddColumn(2.0f, PdfContentByte.ALIGN_LEFT);
            tab.SetPadding(5, 2, 5, 5);

            tab.AddRow(new string[] { "" });
            tab.AddRow(new string[] { "Konto-Art:", gpvtxt }, 10, 1);
            //
            switch (status)
            {
                case 0: stmp = "aktive Konten"; break;
                case 1: stmp = "aufgelöste Konten"; break;
                default: stmp = "alle Konten"; break;
            }
            tab.AddRow(new string[] { "Konto-Status:", stmp }, 10, 1);

            if (OhneAFK)
                tab.AddRow(new string[] { "", "ohne Auffangkonten" }, 10, 1);

            //
            switch (sorter)
            {
                case 1: stmp = "MieterNr"; break;
                case 2: stmp = "Name"; break;
                case 3: stmp = "Eröffnungsdatum"; break;
                case 4: stmp = "Saldo"; break;
                case 5: stmp = "Kaution"; break;
                case 0:
                default: stmp = "Kontoart"; break;
            }
            if (sort_desc)
                stmp += " (absteigend)";
            else
                stmp += (" (aufsteigend)");

            tab.AddRow(new string[] { "Sortiert nach:", stmp }, 10, 1);

            return tab;

        }
        /// <summary>
        /// Three columns: label, right-aligned amount, and a wide column for the currency sign. The
        /// Kautionen line is left out for DSGF_HGP, matching its detail table without a deposit
        /// column, and an empty row ends the block as spacing.
        /// </summary>
        private CU_Pdf_Table MKK_PdfTable_Kontenbestand_Summen(int anzahl, decimal saldo, decimal kaution)
        {
            CU_Pdf_Table tab = new CU_Pdf_Table(100.0f, 1, 0);
            tab.AddColumn(0.5f, PdfContentByte.ALIGN_LEFT);
            tab.AddColumn(0.5f, PdfContentByte.ALIGN_RIGHT);
            tab.AddColumn(2.0f, PdfContentByte.ALIGN_LEFT);
            tab.SetPadding(5, 2, 5, 5);

            tab.AddRow(new string[] { "Anzahl:", anzahl.ToString() }, 10, 1);
            tab.AddRow(new string[] { "Salden:", CU_GV.ToCurrency(saldo), "€" }, 10, 1);
            if (CU_GV.Mandant != "DSGF_HGP")
                tab.AddRow(new string[] { "Kautionen:", CU_GV.ToCurrency(kaution), "€" }, 10, 1);
            tab.AddRow(new string[] { });

            return tab;

        }

        /// <summary>
        /// Ten columns: four text columns, then Kaution, Saldo and Differenz, each followed by a
        /// narrow € column, so every data row passes ten cells.
        /// </summary>
        private CU_Pdf_Table MKK_PdfTable_Kontenbestand(DataTable dt)
        {
            bool bNZ;
            if (CCustomerCtrl.getInstance.HasFeature(3200))
                bNZ = GVars.getInstance.NummernZusatz;
            else
                bNZ = false;

            CU_Pdf_Table tab = new CU_Pdf_Table(100.0f, 1, 0);
            tab.AddColumn(10.0f, PdfContentByte.ALIGN_LEFT);
            tab.AddColumn(9.0f, PdfContentByte.ALIGN_LEFT);
            tab.AddColumn(20.0f, PdfContentByte.ALIGN_LEFT);
            tab.AddColumn(15.0f, PdfContentByte.ALIGN_LEFT);
            tab.AddColumn(10.0f, PdfContentByte.ALIGN_RIGHT);
            tab.AddColumn(2.5f, PdfContentByte.ALIGN_LEFT);
            tab.AddColumn(10.0f, PdfContentByte.ALIGN_RIGHT);
            tab.AddColumn(2.5f, PdfContentByte.ALIGN_LEFT);
            tab.AddColumn(10.0f, PdfContentByte.ALIGN_RIGHT);
            tab.AddColumn(2.5f, PdfContentByte.ALIGN_LEFT);
            tab.SetPadding(5, 2, 5, 5);

            // Background is a state of the table: gray applies to the header row, then white to
            // all data rows after it.
            tab.Background = iTextSharp.text.Color.LIGHT_GRAY;
            tab.AddRow(new string[] { "MieterNr", "Eröffnung", "Name", "Vorname", "Kaution (soll)", "", "Saldo (ist)", "", "Differenz", "" }, 10, 1, 4);
            tab.Background = iTextSharp.text.Color.WHITE;
            // A null or empty table yields a single keine Daten row.
            if (dt == null || dt.Rows.Count == 0)
            {
                tab.AddRow(new string[] { "keine Daten" });
            }
            else
            {
                foreach (DataRow dr in dt.Rows)
                {
                    // Saldo and Kaution that are DBNull or blank count as 0.
                    decimal saldo = 0.0M;
                    if (dr["Saldo"] != DBNull.Value && dr["Saldo"].ToString().Trim().Length > 0)
                        saldo = Convert.ToDecimal(dr["Saldo"]);
                    decimal kaution = 0.0M;
                    if (dr["Kaution"] != DBNull.Value && dr["Kaution"].ToString().Trim().Length > 0)
                        kaution = Convert.ToDecimal(dr["Kaution"]);

                    // An opening date that cannot be converted leaves the cell empty instead of
                    // failing the report.
                    string sERD = "";
                    if (dr["EROEFFNUNGSDATUM"] != DBNull.Value && dr["EROEFFNUNGSDATUM"].ToString().Length > 0)
                    {
                        try
                        {
                            sERD = Convert.ToDateTime(dr["EROEFFNUNGSDATUM"]).ToShortDateString();
                        }
                        catch (Exception)
                        { }
                    }


                    // Differenz is saldo minus kaution; for example, Saldo 450.00 and Kaution
                    // 500.00 give a difference of -50.00, formatted by CU_GV.ToCurrency.
                    tab.AddRow(new string[] {
                        dr["MieterNr"].ToString(), sERD, dr["Name"].ToString(), dr["Vorname"].ToString(),
                        CU_GV.ToCurrency(kaution), "€", CU_GV.ToCurrency(saldo), "€",
                        CU_GV.ToCurrency(saldo-kaution), "€"
                    }, 10);
                }
            }

            return tab;
        }

        /// <summary>
        /// Six-column variant used for DSGF_HGP, with the same rules for blanks and dates but only
        /// Saldo and its € column as amounts.
        /// </summary>
        private CU_Pdf_Table MKK_PdfTable_Kontenbestand_2(DataTable dt)
        {
            bool bNZ;
            if (CCustomerCtrl.getInstance.HasFeature(3200))
                bNZ = GVars.getInstance.NummernZusatz;
            else
                bNZ = false;

            CU_Pdf_Table tab = new CU_Pdf_Table(100.0f, 1, 0);
            tab.AddColumn(10.0f, PdfContentByte.ALIGN_LEFT);
            tab.AddColumn(9.0f, PdfContentByte.ALIGN_LEFT);
            tab.AddColumn(20.0f, PdfContentByte.ALIGN_LEFT);
            tab.AddColumn(15.0f, PdfContentByte.ALIGN_LEFT);
            tab.AddColumn(10.0f, PdfContentByte.ALIGN_RIGHT);
            tab.AddColumn(2.5f, PdfContentByte.ALIGN_LEFT);
            tab.SetPadding(5, 2, 5, 5);

            tab.Background = iTextSharp.text.Color.LIGHT_GRAY;
            tab.AddRow(new string[] { "MieterNr", "Eröffnung", "Name", "Vorname", "Saldo (ist)", "" }, 10, 1, 4);
            tab.Background = iTextSharp.text.Color.WHITE;
            if (dt == null || dt.Rows.Count == 0)
            {
                tab.AddRow(new string[] { "keine Daten" });
            }
            else
            {
                foreach (DataRow dr in dt.Rows)
                {
                    decimal saldo = 0.0M;
                    if (dr["Saldo"] != DBNull.Value && dr["Saldo"].ToString().Trim().Length > 0)
                        saldo = Convert.ToDecimal(dr["Saldo"]);

                    string sERD = "";
                    if (dr["EROEFFNUNGSDATUM"] != DBNull.Value && dr["EROEFFNUNGSDATUM"].ToString().Length > 0)
                    {
                        try
                        {
                            sERD = Convert.ToDateTime(dr["EROEFFNUNGSDATUM"]).ToShortDateString();
                        }
                        catch (Exception)
                        { }
                    }


                    tab.AddRow(new string[] {
                        dr["MieterNr"].ToString(), sERD, dr["Name"].ToString(), dr["Vorname"].ToString(),
                        CU_GV.ToCurrency(saldo), "€"
                    }, 10);
                }
            }

            return tab;
        }

        /// <summary>
        /// Wrapper for the second stock report, with the same return codes and the same temporary
        /// OpenPDF override as MKK_CreateReport_Kontenbestand.
        /// </summary>
        public Int32 MKK_CreateReport_Kontenbestand2(
            Int64 gpv_id,
            Int32 eigenkapital,
            Int32 status,
            Int32 sorter,
            bool openfile,
            bool nur_rueckstand,
            bool sort_desc)
        {
            if (DisableReports)
                return 0;

            try
            {
                CU_PdfDoc doc = MKK_CreateReport_Kontenbestand2_PdfDoc(gpv_id, eigenkapital, status, sorter, openfile, sort_desc);
                if (doc != null)
                {
                    //saving the GUI Input for filename and printer selection
                    bool bOpenPDFruntime = OpenPDF;
                    OpenPDF = openfile;
                    Report_SaveShow_PDF(doc, true, TRANS_ID);
                    OpenPDF = bOpenPDFruntime;
                    return 0;
                }
                else
                    return -1;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Follows the same open-add-close sequence as the first builder, but uses the file prefix
        /// KBestandWB, has no Mandant switch and no OhneAFK filter. The header receives the WU
        /// table itself, the rows come from MKK_KontenBestand2, and the detail table also gets
        /// gpv_id and status.
        /// </summary>
        public CU_PdfDoc MKK_CreateReport_Kontenbestand2_PdfDoc(
            Int64 gpv_id,
            Int32 eigenkapital,
            Int32 status,
            Int32 sorter,
            bool openfile,
            bool sort_desc)
        {
            if (DisableReports) return null;
            CU_Logging.Log(U_LogType.LT_Startup, string.Format(@"Report 'Kontenbestand' ({0}) erstellen", CU_GV.Now.ToString()), string.Empty, string.Empty);

            // Dokument
            CU_PdfDoc doc = null;
            try
            {
                myReportMode = ReportMode.RM_KontenBestand;
                string fileName = "KBestandWB";
                string fileNameGPV;

                DataRow drGPV = CCtrlStD.GetGPVRow(gpv_id);
                DataTable tabWU = CBuLoStatistik.GetWUzuGPVID(gpv_id);

                if (drGPV == null)
                    fileNameGPV = "Alle_GPV";
                else
                    fileNameGPV = drGPV["TechName"].ToString();

                //Pfad-Name-Dateneingabe
                string outputFileName = fileName + "_" + fileNameGPV +
                    "_" + CU_GV.DateForFilename(CU_GV.Now) + ".pdf";
                string title = "Sparbuch MKK - Kontenbestand am " + CU_GV.Now.ToShortDateString();
                string KLogo = "";
                if (PrintKundenLogo && this.KundenLogo.Length > 0 && File.Exists(this.KundenLogo))
                {
                    KLogo = this.KundenLogo;
                }
                string kundOrt = CU_GV.KundenOrt;

                //Dokument erstellen - A4 quer
                doc = new CU_PdfDoc(outputFileName, title, KLogo, 80.0f, kundOrt, SCUser.CUser.getInstance.WinLogin);
                doc.Rotate(true);
                doc.Open();
                // hier kommen die Tabellen-Inhalte hin...
                DataTable dt = CBuloKonto.MKK_KontenBestand2(gpv_id, eigenkapital, status, sorter, sort_desc);

                doc.Doc.Add(MKK_PdfTable_Kontenbestand2_Kopf(tabWU, status, sorter, sort_desc).Table);
                decimal saldo = SpaltenSumme(dt, "Saldo");
                decimal kaution = SpaltenSumme(dt, "Kaution");
                doc.Doc.Add(MKK_PdfTable_Kontenbestand2_Summen(dt.Rows.Count, saldo, kaution).Table);
                doc.Doc.Add(MKK_PdfTable_Kontenbestand2(gpv_id, status, dt).Table);

                doc.Close();
                return doc;
            }
            catch (Exception ex)
            {
                // Same cleanup as the first builder: the document is closed if it was created, the
                // error is logged, and the exception is rethrown with ex's inner exception.
                if (doc != null)
                {
                    doc.Close();
                }
                CU_Logging.Log(U_LogType.LT_Error, "Kontenbestand", ex.Message, ex.StackTrace);
                throw new Exception("Kontenbestand\n" + ex.Message, ex.InnerException);
            }

        }
        #endregion From Report GUI
    }
    #endregion CCtrlStatistik
}
