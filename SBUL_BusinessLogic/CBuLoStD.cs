using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

using ZenmeVio;

namespace SBUL_BusinessLogic
{
    /// <summary>
    /// Stammdaten: Produktvarianten (T_GPV_STD), Zinssätze je GPV (T_GPV_ZINSSAETZE, Staffeln in
    /// T_GPV_STAFFELZINS), Steuerarten und -sätze (T_STEUERN, T_STEUERSAETZE), Zinsfaktoren je
    /// Zeitraum, Nachtragsarten/-texte (T_NTART, T_NTTEXTE), Bundesländer, Konfessionen, Religionen.
    ///
    /// Zinssätze sind versioniert: ein Satz (SatzNr) behält seine GPV_ZINS_ID; jede Änderung legt
    /// den bisherigen Stand als Zeile mit gleicher SatzNr und seiner RevisionsNr ab und erhöht die
    /// RevisionsNr der geänderten Zeile. Gültig ist je SatzNr die Zeile mit der höchsten RevisionsNr.
    /// Zins- und Steuersätze sind Prozentwerte (3.5 = 3,5 %).
    /// </summary>
    public static class CBuLoStD
    {
        private const string ZS_AKTUELL = "NOT EXISTS (SELECT 1 FROM T_GPV_ZINSSAETZE Z2 WHERE Z2.SatzNr = Z.SatzNr AND Z2.RevisionsNr > Z.RevisionsNr)";
        private static readonly DateTime GUELTIG_MIN = new DateTime(1900, 1, 1);
        private static readonly DateTime GUELTIG_MAX = new DateTime(9999, 12, 31);

        #region DB-Helfer

        private static string Str(DataRow row, string col)
        {
            return (row == null || row[col] == DBNull.Value) ? string.Empty : row[col].ToString();
        }

        private static string User
        {
            get { return SCUser.CUser.getInstance.WinLogin; }
        }

        private static DateTime Now
        {
            get { return CU_DBAccess.OleDbTime(CU_GV.Now); }
        }

        #endregion

        #region GPV

        public static DataTable GetdtGPV(ReadMode mode)
        {
            string where = "";
            switch (mode)
            {
                case ReadMode.active_only:
                    where = " WHERE Aktiv=1 AND Geloescht=0";
                    break;
                case ReadMode.OnlySparkonten:
                    where = " WHERE Aktiv=1 AND Geloescht=0 AND EXISTS (SELECT 1 FROM T_KONTEN K WHERE K.GPV_ID = T_GPV_STD.GPV_ID)";
                    break;
                case ReadMode.RM_AllExceptDeleted:
                    where = " WHERE Geloescht=0";
                    break;
            }
            return DBC_Sql.Read("SELECT * FROM T_GPV_STD" + where + " ORDER BY TechName");
        }

        /// <summary>GPV_ID, Name, TechName der Varianten (eine neue Tabelle, der Aufrufer ergänzt Spalten).</summary>
        public static DataTable GetdtGPVBestand(ReadMode mode)
        {
            DataTable dt = GetdtGPV(mode);
            return dt.DefaultView.ToTable(false, "GPV_ID", "Name", "TechName");
        }

        public static DataRow GetGPVRow(long gpv_id)
        {
            return DBC_Sql.LookUp("SELECT * FROM T_GPV_STD WHERE GPV_ID=@GPV_ID", "GPV_ID", gpv_id);
        }

        public static DataRow GetGPVRow(string techname)
        {
            return DBC_Sql.LookUp("SELECT * FROM T_GPV_STD WHERE TechName=@TechName", "TechName", techname);
        }

        /// <summary>0, wenn es keine Variante mit diesem TechName gibt.</summary>
        public static long GetGPVIDfromTechName(string techname)
        {
            DataRow row = GetGPVRow(techname);
            return row == null ? 0 : Convert.ToInt64(row["GPV_ID"]);
        }

        public static string GetGPVNamefromTechName(string techname)
        {
            return Str(GetGPVRow(techname), "Name");
        }

        public static string GetNamefromGPVID(long gpv_id)
        {
            return Str(GetGPVRow(gpv_id), "Name");
        }

        public static string GetTechNamefromGPVID(long gpv_id)
        {
            return Str(GetGPVRow(gpv_id), "TechName");
        }

        /// <summary>Alle Konten der Variante iGID_old gehen auf iGID_new über (Vorstand je Konto in T_KONTENHISTORY).</summary>
        public static void MoveGPV_All(long trans_id, long iGID_old, long iGID_new)
        {
            MoveGPV(trans_id, 0, iGID_old, iGID_new);
        }

        /// <summary>Das Konto iKID geht von iGID_old auf iGID_new über (Vorstand in T_KONTENHISTORY).</summary>
        public static void MoveGPV_One(long trans_id, long iKID, long iGID_old, long iGID_new)
        {
            if (MoveGPV(trans_id, iKID, iGID_old, iGID_new) == 0)
            {
                throw new Exception(string.Format("MoveGPV_One: Konto {0} gehört nicht zur Produktvariante {1}", iKID, iGID_old));
            }
        }

        private static int MoveGPV(long trans_id, long konto_id, long iGID_old, long iGID_new)
        {
            CU_DBAccess db = CU_DBAccess.getInstance;
            int anzahl = 0;
            DBC_Sql.InTransaction("MoveGPV", cmd =>
            {
                string where = " WHERE GPV_ID=@alt" + (konto_id > 0 ? " AND KONTO_ID=@KONTO_ID" : "");
                cmd.CommandText = "SELECT KONTO_ID FROM T_KONTEN" + where;
                db.CmdAddParameter(cmd, "alt", DbType.Int64, iGID_old);
                db.CmdAddParameter(cmd, "KONTO_ID", DbType.Int64, konto_id);
                DataTable konten = db.DBCTRead(cmd, cmd.Connection, cmd.Transaction);
                foreach (DataRow row in konten.Rows)
                {
                    db.DBCTWriteHistory(trans_id, "T_KONTEN", Convert.ToInt64(row["KONTO_ID"]), SCUser.CUser.getInstance.USER_ID,
                        "Produktvariante übertragen", cmd.Connection, cmd.Transaction);
                }
                cmd.CommandText = "UPDATE T_KONTEN SET GPV_ID=@neu" + where;
                db.CmdAddParameter(cmd, "neu", DbType.Int64, iGID_new);
                cmd.ExecuteNonQuery();
                anzahl = konten.Rows.Count;
            });
            return anzahl;
        }

        #endregion

        #region Zinssätze

        /// <summary>Die gültigen Zinssätze der Variante, der jüngste (GueltigVon) zuerst.</summary>
        public static DataTable GetZinssaetzeZuGPV(long gpv_id)
        {
            return DBC_Sql.Read("SELECT * FROM T_GPV_ZINSSAETZE Z WHERE GPV_ID=@GPV_ID AND " + ZS_AKTUELL + " ORDER BY GueltigVon DESC",
                "GPV_ID", gpv_id);
        }

        public static DataSet MU_GetZinssaetzeZuGPV(long gpv_id, out DbDataAdapter adapter)
        {
            DbCommand cmd = DBC_Sql.Cmd("SELECT * FROM T_GPV_ZINSSAETZE Z WHERE GPV_ID=@GPV_ID AND " + ZS_AKTUELL + " ORDER BY GueltigVon DESC",
                "GPV_ID", gpv_id);
            return CU_DBAccess.getInstance.DBDataSet_Read(cmd, out adapter);
        }

        /// <summary>Alle Zinssatz-Stände (mit den Vorständen), die im Zeitraum geändert wurden; gpv_id &lt;= 0: aller Varianten.</summary>
        public static DataTable GetZinssatzInZeitraum(long gpv_id, DateTime von, DateTime bis)
        {
            string sql = "SELECT * FROM T_GPV_ZINSSAETZE WHERE ValidSince>=@von AND ValidSince<@bis";
            if (gpv_id > 0)
            {
                sql += " AND GPV_ID=@GPV_ID";
            }
            return DBC_Sql.Read(sql + " ORDER BY GPV_ID, ValidSince, SatzNr",
                "von", von.Date, "bis", bis.Date.AddDays(1), "GPV_ID", gpv_id);
        }

        /// <summary>Der größte Wert der Spalte SatzNr, StaffelNr oder RevisionsNr (0 ohne Zeilen).</summary>
        public static int GetZinssaetze_MaxNr(string spalte)
        {
            if (spalte != "SatzNr" && spalte != "StaffelNr" && spalte != "RevisionsNr")
            {
                throw new Exception("GetZinssaetze_MaxNr: unbekannte Spalte " + spalte);
            }
            DataRow row = DBC_Sql.LookUp(string.Format("SELECT MAX({0}) AS MaxNr FROM T_GPV_ZINSSAETZE", spalte));
            return (row == null || row["MaxNr"] == DBNull.Value) ? 0 : Convert.ToInt32(row["MaxNr"]);
        }

        public static void UpdateZinssaetze_StaffelNr(long id, int staffelnr)
        {
            DBC_Sql.Execute("UPDATE T_GPV_ZINSSAETZE SET StaffelNr=@StaffelNr WHERE GPV_ZINS_ID=@GPV_ZINS_ID",
                "StaffelNr", staffelnr, "GPV_ZINS_ID", id);
        }

        /// <summary>Ein neuer Zinssatz der Variante, gültig über den ganzen Zeitraum (1900 bis 9999).</summary>
        public static void InsertDefaultZinssatz(long gpv_id, long staffel_id, decimal zinssatz)
        {
            InsertZinssatz(gpv_id, zinssatz, GUELTIG_MIN, GUELTIG_MAX, staffel_id);
        }

        private static void InsertZinssatz(long gpv_id, decimal satz, DateTime von, DateTime bis, long staffelnr)
        {
            DBC_Sql.Execute("INSERT INTO T_GPV_ZINSSAETZE (GPV_ID, SatzNr, RevisionsNr, StaffelNr, Zinssatz, GueltigVon, GueltigBis, ValidSince, ChangedBy) " +
                    "SELECT @GPV_ID, IFNULL(MAX(SatzNr),0)+1, 0, @StaffelNr, @Zinssatz, @GueltigVon, @GueltigBis, @ValidSince, @ChangedBy FROM T_GPV_ZINSSAETZE",
                "GPV_ID", gpv_id, "StaffelNr", staffelnr, "Zinssatz", satz, "GueltigVon", von.Date, "GueltigBis", bis.Date,
                "ValidSince", Now, "ChangedBy", User);
        }

        /// <summary>
        /// New: ein neuer Satz. Modify: der Stand der Zeile gpv_zins_id bleibt als Revision erhalten,
        /// die Zeile erhält die neuen Werte und die nächste RevisionsNr.
        /// </summary>
        public static void WriteZinssatz(CU_Savemode savemode, long gpv_zins_id, long gpv_id, decimal satz, DateTime von, DateTime bis)
        {
            if ((savemode & CU_Savemode.Modify) == 0)
            {
                InsertZinssatz(gpv_id, satz, von, bis, 0);
                return;
            }
            DBC_Sql.InTransaction("WriteZinssatz", cmd =>
            {
                cmd.CommandText = "INSERT INTO T_GPV_ZINSSAETZE (GPV_ID, SatzNr, RevisionsNr, StaffelNr, Zinssatz, GueltigVon, GueltigBis, ValidSince, ChangedBy) " +
                                  "SELECT GPV_ID, SatzNr, RevisionsNr, StaffelNr, Zinssatz, GueltigVon, GueltigBis, ValidSince, ChangedBy FROM T_GPV_ZINSSAETZE WHERE GPV_ZINS_ID=@GPV_ZINS_ID";
                CU_DBAccess.getInstance.CmdAddParameter(cmd, "GPV_ZINS_ID", DbType.Int64, gpv_zins_id);
                if (cmd.ExecuteNonQuery() == 0)
                {
                    throw new Exception(string.Format("Zinssatz {0} nicht vorhanden", gpv_zins_id));
                }
                cmd.CommandText = "UPDATE T_GPV_ZINSSAETZE SET GPV_ID=@GPV_ID, Zinssatz=@Zinssatz, GueltigVon=@GueltigVon, GueltigBis=@GueltigBis, " +
                                  "RevisionsNr=RevisionsNr+1, ValidSince=@ValidSince, ChangedBy=@ChangedBy WHERE GPV_ZINS_ID=@GPV_ZINS_ID";
                CU_DBAccess.getInstance.CmdAddParameter(cmd, "GPV_ID", DbType.Int64, gpv_id);
                CU_DBAccess.getInstance.CmdAddParameter(cmd, "Zinssatz", DbType.Decimal, satz);
                CU_DBAccess.getInstance.CmdAddParameter(cmd, "GueltigVon", DbType.DateTime, von.Date);
                CU_DBAccess.getInstance.CmdAddParameter(cmd, "GueltigBis", DbType.DateTime, bis.Date);
                CU_DBAccess.getInstance.CmdAddParameter(cmd, "ValidSince", DbType.DateTime, Now);
                CU_DBAccess.getInstance.CmdAddParameter(cmd, "ChangedBy", DbType.String, User);
                cmd.ExecuteNonQuery();
            });
        }

        /// <summary>
        /// Wie WriteZinssatz, für einen über MU_GetZinssaetzeZuGPV gelesenen Stand: wurde der Satz
        /// inzwischen von anderer Seite geändert (RevisionsNr), wird nicht geschrieben. Danach wird
        /// dataset neu gelesen.
        /// </summary>
        public static void MU_WriteZinssatz(DbDataAdapter adapter, DataSet dataset, CU_Savemode savemode, long gpv_zins_id, long gpv_id, decimal satz, DateTime von, DateTime bis)
        {
            if ((savemode & CU_Savemode.Modify) != 0)
            {
                DataRow gelesen = FindRow(dataset, "GPV_ZINS_ID", gpv_zins_id);
                DataRow aktuell = DBC_Sql.LookUp("SELECT RevisionsNr FROM T_GPV_ZINSSAETZE WHERE GPV_ZINS_ID=@GPV_ZINS_ID", "GPV_ZINS_ID", gpv_zins_id);
                if (gelesen == null || aktuell == null || Convert.ToInt64(gelesen["RevisionsNr"]) != Convert.ToInt64(aktuell["RevisionsNr"]))
                {
                    throw new Exception("Der Zinssatz wurde zwischenzeitlich geändert. Bitte neu einlesen.");
                }
            }
            WriteZinssatz(savemode, gpv_zins_id, gpv_id, satz, von, bis);
            Refill(adapter, dataset);
        }

        /// <summary>
        /// Ist für die Variante im Zeitraum [von, bis] schon Zins gebucht worden (ZINS-Nachträge ihrer
        /// Konten), wird von auf den Tag nach der letzten solchen Buchung gesetzt und true geliefert.
        /// </summary>
        public static bool CheckZinssatzBenutzung(long gpvid, ref DateTime von, DateTime bis)
        {
            DataRow row = DBC_Sql.LookUp("SELECT MAX(N.BUCHUNGS_TAG) AS Letzte FROM T_NACHTRAEGE N INNER JOIN T_KONTEN K ON N.KONTO_ID = K.KONTO_ID " +
                                 "WHERE K.GPV_ID=@GPV_ID AND N.NACHTRAGS_TEXTZ=@TEXTZ AND N.BUCHUNGS_TAG>=@von AND DATE(N.BUCHUNGS_TAG)<=@bis",
                "GPV_ID", gpvid, "TEXTZ", GetNTTEXTZByTechName("ZINS"), "von", von.Date, "bis", bis.Date);
            return Benutzt(row, ref von);
        }

        private static bool Benutzt(DataRow row, ref DateTime von)
        {
            if (row == null || row["Letzte"] == DBNull.Value)
            {
                return false;
            }
            von = Convert.ToDateTime(row["Letzte"]).Date.AddDays(1);
            return true;
        }

        /// <summary>
        /// Der Zinssatz der Variante, der über den ganzen Zeitraum gilt (bei mehreren der zuletzt
        /// begonnene). Ohne einen solchen: Exception.
        /// </summary>
        public static decimal GetZinssatzZuGpvUndZeitraum(long gpv_id, DateTime von, DateTime bis)
        {
            return Convert.ToDecimal(ZinssatzZeile(gpv_id, von, bis)["Zinssatz"]);
        }

        /// <summary>Die StaffelNr des im Zeitraum gültigen Zinssatzes der Variante, 0 ohne Staffel.</summary>
        public static int GetStaffelNrZuGpvUndZeitraum(long gpv_id, DateTime von, DateTime bis)
        {
            DataRow row = ZinssatzZeile(gpv_id, von, bis);
            return row["StaffelNr"] == DBNull.Value ? 0 : Convert.ToInt32(row["StaffelNr"]);
        }

        private static DataRow ZinssatzZeile(long gpv_id, DateTime von, DateTime bis)
        {
            DataRow row = DBC_Sql.LookUp("SELECT * FROM T_GPV_ZINSSAETZE Z WHERE GPV_ID=@GPV_ID AND GueltigVon<=@von AND GueltigBis>=@bis AND " + ZS_AKTUELL +
                                 " ORDER BY GueltigVon DESC, SatzNr DESC",
                "GPV_ID", gpv_id, "von", von.Date, "bis", bis.Date);
            if (row == null)
            {
                throw new Exception(string.Format("keine Zinsfaktoren für Produktvariante {0} ({1}) im Zeitraum {2:dd.MM.yyyy} bis {3:dd.MM.yyyy}",
                    GetTechNamefromGPVID(gpv_id), gpv_id, von, bis));
            }
            return row;
        }

        #endregion

        #region Staffelzins

        public static DataTable GetStaffelZinsen(int staffelnr)
        {
            return DBC_Sql.Read("SELECT * FROM T_GPV_STAFFELZINS WHERE StaffelNr=@StaffelNr ORDER BY VonSaldo", "StaffelNr", staffelnr);
        }

        public static int GetAnzahlStaffelZins(int staffelnr)
        {
            return GetStaffelZinsen(staffelnr).Rows.Count;
        }

        /// <summary>Der Satz der Stufe, in die saldo fällt (die höchste mit VonSaldo &lt;= saldo); 0 unter der ersten Stufe.</summary>
        public static decimal GetStaffelZinsSatz(int staffelnr, decimal saldo)
        {
            DataRow row = DBC_Sql.LookUp("SELECT Zinssatz FROM T_GPV_STAFFELZINS WHERE StaffelNr=@StaffelNr AND VonSaldo<=@Saldo ORDER BY VonSaldo DESC",
                "StaffelNr", staffelnr, "Saldo", saldo);
            return row == null ? 0.0m : Convert.ToDecimal(row["Zinssatz"]);
        }

        #endregion

        #region Zinsfaktoren

        /// <summary>
        /// Prüft, ob für die Variante ein Zinssatz über den ganzen Zeitraum gilt; sonst Exception
        /// "keine Zinsfaktoren …". Der Jahreszinslauf prüft so vorab alle Zeiträume.
        /// </summary>
        public static void TestTimespanFactors(DateTime von, DateTime bis, long gpv_id)
        {
            ZinssatzZeile(gpv_id, von, bis);
        }

        /// <summary>
        /// Die Faktoren eines Zeitraums für das Konto: Start/Ende, Zinssatz (Standard oder, bei
        /// staffelzins, der Staffelsatz zum Kontosaldo) in Zinsaufwand, Kontosaldo_alt und DCF
        /// (30E/360, einschließlich des Endtags). Ob ein EK-Konto verzinst wird, entscheidet der
        /// Aufrufer (ignoreEKW); die Faktoren sind dieselben.
        /// </summary>
        public static C_Factors GetTimespanFactors(CKonto konto, bool staffelzins, DateTime von, DateTime bis, bool ignoreEKW)
        {
            C_Factors f = new C_Factors(von, bis);
            f.Kontosaldo_alt = konto.KontoSaldo;
            if (staffelzins)
            {
                f.Modus = C_Factors.MODUS.STAFFEL_ZINS;
                int staffelnr = GetStaffelNrZuGpvUndZeitraum(konto.GPV_ID, von, bis);
                f.Zinsaufwand = staffelnr > 0 ? GetStaffelZinsSatz(staffelnr, konto.KontoSaldo) : 0.0m;
            }
            else
            {
                f.Modus = C_Factors.MODUS.STANDARD;
                f.Zinsaufwand = GetZinssatzZuGpvUndZeitraum(konto.GPV_ID, von, bis);
            }
            f.DCF = CU_DCF.get30E_360(von, bis, true, false);
            return f;
        }

        /// <summary>
        /// Das Ergebnis des i-ten Zeitraums: Zinsen = Saldo * Zinssatz/100 * DCF (ungerundet; gerundet
        /// wird die Summe). Saldo ist bei mit_salden der Saldo des Zeitraums (cf.Kontosaldo_alt),
        /// sonst akt_saldo. DCF nach 30E/360 mit tageswechsel (Endtag zählt mit) und dodcf (ein
        /// weiterer Zeitraum folgt).
        /// </summary>
        public static C_Factors CalcFactors(int i, decimal akt_saldo, C_Factors cf, bool tageswechsel, bool mit_salden, bool dodcf)
        {
            C_Factors r = new C_Factors(cf.Start, cf.Ende);
            r.Modus = cf.Modus;
            r.AGST = cf.AGST;
            r.SOLI = cf.SOLI;
            r.KIST = cf.KIST;
            r.Kontosaldo_alt = mit_salden ? cf.Kontosaldo_alt : akt_saldo;
            r.DCF = CU_DCF.get30E_360(cf.Start, cf.Ende, tageswechsel, dodcf);
            r.Zinsaufwand = r.Kontosaldo_alt * cf.Zinsaufwand / 100m * r.DCF;
            r.Kontosaldo_neu = r.Kontosaldo_alt + r.Zinsaufwand;
            return r;
        }

        #endregion

        #region Steuern

        public static DataTable GetdtSTEUERN()
        {
            return DBC_Sql.Read("SELECT * FROM T_STEUERN ORDER BY STEUER_ID");
        }

        public static DataTable GetdtAktiveSTEUERN()
        {
            return DBC_Sql.Read("SELECT * FROM T_STEUERN WHERE Aktiv=1 ORDER BY STEUER_ID");
        }

        public static long GetSTEUERID_by_Name(string name)
        {
            DataRow row = DBC_Sql.LookUp("SELECT STEUER_ID FROM T_STEUERN WHERE Name=@Name", "Name", name);
            return row == null ? 0 : Convert.ToInt64(row["STEUER_ID"]);
        }

        public static long GetSTEUERID_by_TechName(string techname)
        {
            DataRow row = GetSteuerRow(techname);
            return row == null ? 0 : Convert.ToInt64(row["STEUER_ID"]);
        }

        public static DataRow GetSteuerRow(string techname)
        {
            return DBC_Sql.LookUp("SELECT * FROM T_STEUERN WHERE TechName=@TechName", "TechName", techname);
        }

        public static string GetTechName_by_STEUERID(long steuer_id)
        {
            return Str(DBC_Sql.LookUp("SELECT TechName FROM T_STEUERN WHERE STEUER_ID=@STEUER_ID", "STEUER_ID", steuer_id), "TechName");
        }

        public static string GetName_by_STEUERID(long steuer_id)
        {
            return Str(DBC_Sql.LookUp("SELECT Name FROM T_STEUERN WHERE STEUER_ID=@STEUER_ID", "STEUER_ID", steuer_id), "Name");
        }

        /// <summary>Die Sätze der Steuerart, der jüngste (GueltigVon) zuerst.</summary>
        public static DataTable GetSteuersaetzeZuSteuerID(long steuer_id)
        {
            return DBC_Sql.Read("SELECT * FROM T_STEUERSAETZE WHERE STEUER_ID=@STEUER_ID ORDER BY GueltigVon DESC", "STEUER_ID", steuer_id);
        }

        public static DataSet MU_GetSteuersaetzeZuSteuerID(long steuer_id, out DbDataAdapter adapter)
        {
            DbCommand cmd = DBC_Sql.Cmd("SELECT * FROM T_STEUERSAETZE WHERE STEUER_ID=@STEUER_ID ORDER BY GueltigVon DESC", "STEUER_ID", steuer_id);
            return CU_DBAccess.getInstance.DBDataSet_Read(cmd, out adapter);
        }

        /// <summary>New: ein neuer Satz; Modify: der Satz steuersatz_id erhält die neuen Werte.</summary>
        public static void WriteSteuersatz(CU_Savemode savemode, long steuersatz_id, long steuer_id, decimal satz, decimal satz_2, DateTime von, DateTime bis)
        {
            string sql = (savemode & CU_Savemode.Modify) == 0
                ? "INSERT INTO T_STEUERSAETZE (STEUER_ID, Steuersatz, Steuersatz_2, GueltigVon, GueltigBis, ValidSince, ChangedBy) " +
                  "VALUES (@STEUER_ID, @Steuersatz, @Steuersatz_2, @GueltigVon, @GueltigBis, @ValidSince, @ChangedBy)"
                : "UPDATE T_STEUERSAETZE SET STEUER_ID=@STEUER_ID, Steuersatz=@Steuersatz, Steuersatz_2=@Steuersatz_2, GueltigVon=@GueltigVon, " +
                  "GueltigBis=@GueltigBis, ValidSince=@ValidSince, ChangedBy=@ChangedBy WHERE STEUERSATZ_ID=@STEUERSATZ_ID";
            int n = DBC_Sql.Execute(sql, "STEUER_ID", steuer_id, "Steuersatz", satz, "Steuersatz_2", satz_2, "GueltigVon", von.Date, "GueltigBis", bis.Date,
                "ValidSince", Now, "ChangedBy", User, "STEUERSATZ_ID", steuersatz_id);
            if (n == 0)
            {
                throw new Exception(string.Format("WriteSteuersatz: Steuersatz {0} nicht vorhanden", steuersatz_id));
            }
        }

        /// <summary>
        /// Wie WriteSteuersatz, für einen über MU_GetSteuersaetzeZuSteuerID gelesenen Stand: wurde
        /// der Satz inzwischen geändert (ValidSince), wird nicht geschrieben. Danach wird dataset neu gelesen.
        /// </summary>
        public static void MU_WriteSteuersatz(DbDataAdapter adapter, DataSet dataset, CU_Savemode savemode, long steuersatz_id, long steuer_id, decimal satz, decimal satz_2, DateTime von, DateTime bis)
        {
            if ((savemode & CU_Savemode.Modify) != 0)
            {
                DataRow gelesen = FindRow(dataset, "STEUERSATZ_ID", steuersatz_id);
                DataRow aktuell = DBC_Sql.LookUp("SELECT ValidSince FROM T_STEUERSAETZE WHERE STEUERSATZ_ID=@STEUERSATZ_ID", "STEUERSATZ_ID", steuersatz_id);
                if (gelesen == null || aktuell == null || !Equals(gelesen["ValidSince"], aktuell["ValidSince"]))
                {
                    throw new Exception("Der Steuersatz wurde zwischenzeitlich geändert. Bitte neu einlesen.");
                }
            }
            WriteSteuersatz(savemode, steuersatz_id, steuer_id, satz, satz_2, von, bis);
            Refill(adapter, dataset);
        }

        /// <summary>
        /// Sind im Zeitraum [von, bis] schon Steuern (AGST, SOLI, KIST) gebucht worden, wird von auf
        /// den Tag nach der letzten solchen Buchung gesetzt und true geliefert.
        /// </summary>
        public static bool CheckSteuersatzBenutzung(ref DateTime von, DateTime bis)
        {
            DataRow row = DBC_Sql.LookUp("SELECT MAX(N.BUCHUNGS_TAG) AS Letzte FROM T_NACHTRAEGE N INNER JOIN T_NTART A ON N.NACHTRAGS_TEXTZ = A.NACHTRAGS_TEXTZ " +
                                 "WHERE A.TechName IN ('AGST','SOLI','KIST') AND N.BUCHUNGS_TAG>=@von AND DATE(N.BUCHUNGS_TAG)<=@bis",
                "von", von.Date, "bis", bis.Date);
            return Benutzt(row, ref von);
        }

        /// <summary>Steuersatz (in %) der Steuerart techname (AGST, SOLI) am Zeitpunkt; ohne gültigen Satz: Exception.</summary>
        public static decimal GetAgStSoliSatzZuTechNameUndZeitpunkt(string techname, DateTime zeitpunkt)
        {
            return Convert.ToDecimal(SteuersatzZeile(techname, zeitpunkt)["Steuersatz"]);
        }

        /// <summary>
        /// Kirchensteuersatz (in %) am Zeitpunkt für das Bundesland: Steuersatz_2 der KIST, wenn das
        /// Land den zweiten Satz hat (T_BLAENDER.KiSt_Satz2, z. B. BY, BW mit 8 %), sonst Steuersatz.
        /// Ohne KIST-Satz am Zeitpunkt 0 (keine Kirchensteuer).
        /// </summary>
        public static decimal GetKiStSatzZuBLandUndZeitpunkt(string bland_id, DateTime zeitpunkt)
        {
            DataRow satz = SteuersatzZeile("KIST", zeitpunkt, false);
            if (satz == null)
            {
                return 0.0m;
            }
            DataRow bland = DBC_Sql.LookUp("SELECT KiSt_Satz2 FROM T_BLAENDER WHERE BLAND_ID=@BLAND_ID", "BLAND_ID", bland_id);
            bool satz2 = bland != null && bland["KiSt_Satz2"] != DBNull.Value && Convert.ToBoolean(bland["KiSt_Satz2"]);
            return Convert.ToDecimal(satz[satz2 ? "Steuersatz_2" : "Steuersatz"]);
        }

        private static DataRow SteuersatzZeile(string techname, DateTime zeitpunkt, bool pflicht = true)
        {
            DataRow row = DBC_Sql.LookUp("SELECT S.* FROM T_STEUERSAETZE S INNER JOIN T_STEUERN T ON S.STEUER_ID = T.STEUER_ID " +
                                 "WHERE T.TechName=@TechName AND S.GueltigVon<=@Zeitpunkt AND S.GueltigBis>=@Zeitpunkt ORDER BY S.GueltigVon DESC",
                "TechName", techname, "Zeitpunkt", zeitpunkt.Date);
            if (row == null && pflicht)
            {
                throw new Exception(string.Format("Stammdaten Steuern: kein Steuersatz {0} am {1:dd.MM.yyyy}", techname, zeitpunkt));
            }
            return row;
        }

        #endregion

        #region Nachtragsarten und -texte

        private static readonly string[,] m_NTArten =
        {
            { "01", "EINZ", "Einzahlung" },
            { "02", "AUSZ", "Auszahlung" },
            { "M3", "ZINS", "Zinsen" },
            { "24", "AGST", "Abgeltungsteuer" },
            { "05", "SOLI", "Solidaritätszuschlag" },
            { "X5", "KIST", "Kirchensteuer" },
            { "07", "EURO", "Umstellung auf Euro" },
            { "08", "AUFL", "Auflösung" },
            { "X8", "STOE", "Storno Einzahlung" },
            { "X9", "STOA", "Storno Auszahlung" },
            { "SG", "STGS", "Steuergutschrift" },
            { "X1", "UEBN", "Übernahme Buchsaldo" },
            { "YE", "MEIN", "Einzahlung Mietkaution" },
            { "YA", "MAUS", "Auszahlung Mietkaution" }
        };

        /// <summary>
        /// Legt die fehlenden Standard-Nachtragsarten (nach TechName) an; true, wenn eine angelegt wurde.
        /// </summary>
        public static bool CreateNTArtAndText()
        {
            bool angelegt = false;
            for (int i = 0; i < m_NTArten.GetLength(0); i++)
            {
                if (GetNTTEXTZByTechName(m_NTArten[i, 1]).Length == 0)
                {
                    DBC_Sql.Execute("INSERT INTO T_NTART (NACHTRAGS_TEXTZ, TechName, Text, AEOI_Zins) VALUES (@TEXTZ, @TechName, @Text, @AEOI_Zins)",
                        "TEXTZ", m_NTArten[i, 0], "TechName", m_NTArten[i, 1], "Text", m_NTArten[i, 2], "AEOI_Zins", m_NTArten[i, 1] == "ZINS");
                    angelegt = true;
                }
            }
            return angelegt;
        }

        public static DataTable GetNTArten()
        {
            return DBC_Sql.Read("SELECT * FROM T_NTART ORDER BY NACHTRAGS_TEXTZ");
        }

        /// <summary>Der Textschlüssel (NACHTRAGS_TEXTZ) der Nachtragsart, "" wenn es sie nicht gibt.</summary>
        public static string GetNTTEXTZByTechName(string techname)
        {
            return Str(DBC_Sql.LookUp("SELECT NACHTRAGS_TEXTZ FROM T_NTART WHERE TechName=@TechName", "TechName", techname), "NACHTRAGS_TEXTZ");
        }

        public static string GetTechNameByNTTEXTZ(string textz)
        {
            return Str(DBC_Sql.LookUp("SELECT TechName FROM T_NTART WHERE NACHTRAGS_TEXTZ=@TEXTZ", "TEXTZ", textz), "TechName");
        }

        public static string GetNTTextByTEXTZ(string textz)
        {
            return Str(DBC_Sql.LookUp("SELECT Text FROM T_NTART WHERE NACHTRAGS_TEXTZ=@TEXTZ", "TEXTZ", textz), "Text");
        }

        /// <summary>Die Buchungstexte ohne die für die Filiale gesperrten.</summary>
        public static DataTable GetNTTexte()
        {
            return DBC_Sql.Read("SELECT * FROM T_NTTEXTE WHERE FilialeGesperrt=0 ORDER BY Text");
        }

        /// <summary>Alle Buchungstexte, zum Pflegen.</summary>
        public static DataSet MU_GetNTTexte(out DbDataAdapter adapter)
        {
            return CU_DBAccess.getInstance.DBDataSet_Read(DBC_Sql.Cmd("SELECT * FROM T_NTTEXTE ORDER BY Text"), out adapter);
        }

        public static string GetNTTextByNTTEXTID(long id)
        {
            return Str(DBC_Sql.LookUp("SELECT Text FROM T_NTTEXTE WHERE NTTEXT_ID=@NTTEXT_ID", "NTTEXT_ID", id), "Text");
        }

        /// <summary>Ein neuer Buchungstext (flag: für die Filiale gesperrt); gibt seine NTTEXT_ID zurück.</summary>
        public static long InsertNTText(string text, bool flag)
        {
            return DBC_Sql.Run(cn => DBC_Sql.Insert(cn, null, "T_NTTEXTE", "Text", text, "FilialeGesperrt", flag, "ValidSince", Now, "ChangedBy", User));
        }

        public static void UpdateNTText(long id, string text)
        {
            if (DBC_Sql.Execute("UPDATE T_NTTEXTE SET Text=@Text, ValidSince=@ValidSince, ChangedBy=@ChangedBy WHERE NTTEXT_ID=@NTTEXT_ID",
                "Text", text, "ValidSince", Now, "ChangedBy", User, "NTTEXT_ID", id) == 0)
            {
                throw new Exception(string.Format("UpdateNTText: Text {0} nicht vorhanden", id));
            }
        }

        /// <summary>Fügt den Text in dataset ein und schreibt ihn über adapter; true bei Erfolg.</summary>
        public static bool MU_InsertNTText(DbDataAdapter adapter, DataSet dataset, string text, bool flag)
        {
            DataTable dt = dataset.Tables[0];
            DataRow row = dt.NewRow();
            row["Text"] = text;
            row["FilialeGesperrt"] = flag;
            row["ValidSince"] = Now;
            row["ChangedBy"] = User;
            dt.Rows.Add(row);
            return Update(adapter, dataset);
        }

        /// <summary>
        /// Ändert den Text der Zeile id in dataset und schreibt ihn über adapter; ist die Zeile
        /// inzwischen in der Datenbank geändert worden, wird nichts geschrieben (false).
        /// </summary>
        public static bool MU_UpdateNTText(DbDataAdapter adapter, DataSet dataset, long id, string text)
        {
            DataRow row = FindRow(dataset, "NTTEXT_ID", id);
            if (row == null)
            {
                return false;
            }
            row["Text"] = text;
            row["ValidSince"] = Now;
            row["ChangedBy"] = User;
            return Update(adapter, dataset);
        }

        private static bool Update(DbDataAdapter adapter, DataSet dataset)
        {
            try
            {
                CU_DBAccess.getInstance.DBDataSet_Update(adapter, dataset);
                return true;
            }
            catch (DBConcurrencyException)
            {
                dataset.RejectChanges();
                return false;
            }
        }

        #endregion

        #region Bundesländer, Konfessionen, Religionen

        /// <summary>Die Bundesländer (aus der Datenbank gelesen).</summary>
        public static DataTable dtBLAND
        {
            get { return GetdtBLaender(); }
        }

        public static DataTable dtKONF
        {
            get { return GetdtKonfessionen(); }
        }

        public static DataTable dtRELIGION
        {
            get { return DBC_Sql.Read("SELECT * FROM T_RELIGIONEN ORDER BY RELIGION_ID"); }
        }

        public static DataTable GetdtBLaender()
        {
            return DBC_Sql.Read("SELECT * FROM T_BLAENDER ORDER BY ID");
        }

        public static string BLANDGetName(string bland_id)
        {
            return Str(DBC_Sql.LookUp("SELECT Bundesland FROM T_BLAENDER WHERE BLAND_ID=@BLAND_ID", "BLAND_ID", bland_id), "Bundesland");
        }

        /// <summary>Das Bundesland, in dessen Postleitzahlbereich (T_BLAND_PLZ) plz fällt; null sonst.</summary>
        public static DataRow GetBLandZuPLZ(string plz)
        {
            plz = (plz ?? "").Trim();
            if (plz.Length != 5)
            {
                return null;
            }
            return DBC_Sql.LookUp("SELECT B.* FROM T_BLAENDER B INNER JOIN T_BLAND_PLZ P ON P.fk_BLAND_ID = B.BLAND_ID " +
                          "WHERE P.PLZ_Von<=@PLZ AND P.PLZ_Bis>=@PLZ", "PLZ", plz);
        }

        public static DataRow GetBLandZuBundesland(string bundesland)
        {
            return DBC_Sql.LookUp("SELECT * FROM T_BLAENDER WHERE Bundesland=@Bundesland", "Bundesland", bundesland);
        }

        public static DataTable GetdtKonfessionen()
        {
            return DBC_Sql.Read("SELECT * FROM T_KONFESSIONEN ORDER BY KONFESSION_ID");
        }

        /// <summary>Der Name (Spalte Religion) der Konfession mit dem Schlüssel; "" wenn es keine gibt.</summary>
        public static string KONFESSIONGetName(string schluessel)
        {
            return Str(DBC_Sql.LookUp("SELECT Religion FROM T_KONFESSIONEN WHERE Schluessel=@Schluessel", "Schluessel", schluessel), "Religion");
        }

        public static string KONFESSIONGetName(long id)
        {
            return Str(DBC_Sql.LookUp("SELECT Religion FROM T_KONFESSIONEN WHERE KONFESSION_ID=@ID", "ID", id), "Religion");
        }

        public static string KONFESSIONGetSchluessel(long id)
        {
            return Str(DBC_Sql.LookUp("SELECT Schluessel FROM T_KONFESSIONEN WHERE KONFESSION_ID=@ID", "ID", id), "Schluessel");
        }

        public static string RELIGIONGetName(long id)
        {
            return Str(Religion(id), "Name");
        }

        public static string RELIGIONGetSchluessel(long id)
        {
            return Str(Religion(id), "Schluessel");
        }

        public static string RELIGIONGetStOEID(long id)
        {
            return Str(Religion(id), "StOEID");
        }

        private static DataRow Religion(long id)
        {
            return DBC_Sql.LookUp("SELECT * FROM T_RELIGIONEN WHERE RELIGION_ID=@ID", "ID", id);
        }

        #endregion

        #region DataSet-Helfer

        private static DataRow FindRow(DataSet dataset, string col, long id)
        {
            if (dataset == null || dataset.Tables.Count == 0)
            {
                return null;
            }
            foreach (DataRow row in dataset.Tables[0].Rows)
            {
                if (row.RowState != DataRowState.Deleted && Convert.ToInt64(row[col]) == id)
                {
                    return row;
                }
            }
            return null;
        }

        private static void Refill(DbDataAdapter adapter, DataSet dataset)
        {
            if (adapter != null && dataset != null && dataset.Tables.Count > 0)
            {
                dataset.Tables[0].Clear();
                adapter.Fill(dataset.Tables[0]);
            }
        }

        #endregion
    }
}
