using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using ZenmeVio;

namespace SBUL_BusinessLogic
{
    /// <summary>
    /// Freistellungsauftrag control report (FSAK) to the BZSt: the used saver's allowance (IAFSB) per person and year
    /// as the CSV report "#v6.2", one record per person (with the spouse's data for a joint exemption order).
    /// The yearly amounts and their "exported" flag are kept in T_FSAK_EXP (ID, PERSON_ID, PERSON_ID_EHE, Jahr, Betrag, Exportiert).
    /// </summary>
    public class C_FSAK : C_ElmaBase
    {
        private static readonly CultureInfo s_De = new CultureInfo("de-DE");

        /// <summary>The amount of a year: the interest of the year's reports made under an exemption order (T_REPORTS.FSA=1), per first holder.</summary>
        private const string csSumme = "SELECT SUM(R.Zinsaufwand) FROM T_REPORTS R INNER JOIN T_KONTEN K ON R.KONTO_ID=K.KONTO_ID " +
            "WHERE R.Jahr=@Jahr AND R.Storniert=0 AND R.FSA=1 AND K.PERSON_ID=E.PERSON_ID";

        /// <summary>
        /// The records of the year: brings T_FSAK_EXP up to date (a row per first holder with reports under an exemption
        /// order, amounts of unexported rows recomputed) and returns them with the person's and the spouse's data
        /// (spouse = second holder of a joint account, T_KONTEN.EheKto=1). filter: only records not yet exported.
        /// Columns: ID, Meldejahr, Betrag, Exportiert, PERSON_ID, IdNr, Nachname, VornameTitel, Namenszusatz, Geburtsname,
        /// Geburtsort, Geburtsdatum, AuslandsAdresse, Strasse, HausNr, HausNr_Zusatz, Postleitzahl, Ort, AdrZusatz, Land,
        /// PERSON_ID_EHE and the same with the suffix _E for the spouse.
        /// </summary>
        public static DataTable IAFSB_Read(int meldejahr, bool filter)
        {
            return Run("IAFSB_Read", cmd =>
            {
                cmd.CommandText = "INSERT INTO T_FSAK_EXP (PERSON_ID, PERSON_ID_EHE, Jahr, Betrag, Exportiert) " +
                    "SELECT K.PERSON_ID, MAX(CASE WHEN K.EheKto=1 THEN K.PERSON_ID2 END), @Jahr, SUM(R.Zinsaufwand), 0 " +
                    "FROM T_REPORTS R INNER JOIN T_KONTEN K ON R.KONTO_ID=K.KONTO_ID " +
                    "WHERE R.Jahr=@Jahr AND R.Storniert=0 AND R.FSA=1 AND K.PERSON_ID IS NOT NULL " +
                    "AND NOT EXISTS (SELECT 1 FROM T_FSAK_EXP X WHERE X.PERSON_ID=K.PERSON_ID AND X.Jahr=@Jahr) " +
                    "GROUP BY K.PERSON_ID";
                CU_DBAccess.getInstance.CmdAddParameter(cmd, "Jahr", DbType.Int32, meldejahr);
                cmd.ExecuteNonQuery();

                cmd.CommandText = "UPDATE T_FSAK_EXP E SET E.Betrag=IFNULL((" + csSumme + "),0) WHERE E.Jahr=@Jahr AND E.Exportiert=0";
                cmd.ExecuteNonQuery();

                cmd.CommandText = "SELECT E.ID, E.Jahr AS Meldejahr, E.Betrag, E.Exportiert, E.PERSON_ID, " + Felder("P", "") + ", E.PERSON_ID_EHE, " + Felder("S", "_E") +
                    " FROM T_FSAK_EXP E INNER JOIN T_PERSONEN P ON E.PERSON_ID=P.PERSON_ID LEFT JOIN T_PERSONEN S ON E.PERSON_ID_EHE=S.PERSON_ID" +
                    " WHERE E.Jahr=@Jahr" + (filter ? " AND E.Exportiert=0" : "") + " ORDER BY P.NAME, P.VORNAME";
                return CU_DBAccess.getInstance.DBRead(cmd);
            });
        }

        private static string Felder(string t, string suffix)
        {
            string[,] f = {
                { "Steuer_IdNr", "IdNr" }, { "NAME", "Nachname" }, { "VORNAME", "VornameTitel" }, { "NAMENSERW", "Namenszusatz" },
                { "GEBURTSNAME", "Geburtsname" }, { "GEBURTSORT", "Geburtsort" }, { "GEBURTSDATUM", "Geburtsdatum" },
                { "AuslandsAdresse", "AuslandsAdresse" }, { "Strasse", "Strasse" }, { "HausNr", "HausNr" }, { "HausNr_Zusatz", "HausNr_Zusatz" },
                { "POSTLEITZAHL", "Postleitzahl" }, { "ORT", "Ort" }, { "AdrZusatz", "AdrZusatz" }, { "LAND", "Land" } };
            string s = "";
            for (int i = 0; i < f.GetLength(0); i++)
                s += (i > 0 ? ", " : "") + string.Format("{0}.{1} AS {2}{3}", t, f[i, 0], f[i, 1], suffix);
            return s;
        }

        /// <summary>Marks a record of T_FSAK_EXP as exported (or not).</summary>
        public static void IAFSB_SetExportiert(long id, bool SetExport)
        {
            Run("IAFSB_SetExportiert", cmd =>
            {
                cmd.CommandText = CU_DBAccess.getInstance.CreateUpdateCmdtxt("T_FSAK_EXP", "Exportiert", "ID");
                CU_DBAccess.getInstance.CmdAddParameter(cmd, "Exportiert", DbType.Boolean, SetExport);
                CU_DBAccess.getInstance.CmdAddParameter(cmd, "ID", DbType.Int64, id);
                return cmd.ExecuteNonQuery();
            });
        }

        /// <summary>Runs work with a command on a connection of its own; an error is logged and thrown again as "name: message".</summary>
        private static T Run<T>(string name, Func<DbCommand, T> work)
        {
            DbConnection cn = null;
            try
            {
                cn = CU_DBAccess.getInstance.DBOpen();
                return work(cn.CreateCommand());
            }
            catch (Exception e)
            {
                CU_Logging.Log(U_LogType.Error, name, e.Message, e.Source);
                throw new Exception(name + ": " + e.Message, e.InnerException);
            }
            finally
            {
                CU_DBAccess.getInstance.DBClose(cn);
            }
        }

        public void CheckBasics()
        {
            CheckAngaben("FSAK");
        }

        /// <summary>
        /// Starts a file: sets Filename and gives the file's UUID. For ELMA (ziel 0) the content starts with the
        /// version line "#v6.2"; for the BZSt online portal (ziel 1) it starts empty, because the caller writes the version
        /// line and the column header. Each record begins with a line break.
        /// </summary>
        public string CreateEnvelope(int ziel, out string msgIdent)
        {
            msgIdent = Guid.NewGuid().ToString();
            Filename = MakeFilename("FSAK", "csv");
            return ziel == 1 ? "" : "#v6.2";
        }

        /// <summary>
        /// One record (42 fields, Ordnungsbegriff … Staat Ehegatte) of a row of IAFSB_Read, starting with a line break.
        /// Meldeart 1 = single person, 2 = spouses (joint exemption order). Empty when the amount is 0.
        /// Throws without name or without both IdNr and birth date; err holds a warning (no IdNr).
        /// </summary>
        public string Create_Meldung(int ziel, DataRow row, out string err)
        {
            err = "";
            decimal betrag = Dec(row, "Betrag");
            if (betrag <= 0m)
                return "";
            if (Val(row, "Nachname").Length == 0)
                throw new Exception("Kein Nachname");
            if (Val(row, "IdNr").Length == 0)
            {
                if (Val(row, "Geburtsdatum").Length == 0)
                    throw new Exception("Keine Steuer-IdNr und kein Geburtsdatum");
                err = "Keine Steuer-IdNr";
            }
            bool ehe = Val(row, "PERSON_ID_EHE").Length > 0 && Val(row, "Nachname_E").Length > 0;
            string[] kopf = {
                Val(row, "ID"), CU_GV.Now.ToString("dd.MM.yyyy"), Val(row, "Meldejahr"), ehe ? "2" : "1", "0",
                betrag.ToString("0.00", s_De) };
            string s = "\n" + string.Join(";", kopf) + ";" + Person(row, "");
            s += ";" + (ehe ? Person(row, "_E") : new string(';', 17));
            return s;
        }

        /// <summary>The 18 person fields IdNr … Staat.</summary>
        private static string Person(DataRow row, string sfx)
        {
            bool ausland = Flag(row, "AuslandsAdresse" + sfx);
            string geb = Datum(row, "Geburtsdatum" + sfx, "dd.MM.yyyy");
            return CsvZeile(false,
                Val(row, "IdNr" + sfx), "", "", Val(row, "Nachname" + sfx), Val(row, "Namenszusatz" + sfx),
                Val(row, "Geburtsname" + sfx), Val(row, "Geburtsort" + sfx), "", Val(row, "VornameTitel" + sfx), geb,
                ausland ? "A" : "I", Val(row, "Strasse" + sfx), Val(row, "HausNr" + sfx), Val(row, "HausNr_Zusatz" + sfx),
                Val(row, "Postleitzahl" + sfx), Val(row, "Ort" + sfx), Val(row, "AdrZusatz" + sfx),
                ausland ? Val(row, "Land" + sfx) : "");
        }
    }
}
