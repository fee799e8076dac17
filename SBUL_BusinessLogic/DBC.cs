using System;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using SCUser;
using ZenmeVio;

namespace SBUL_BusinessLogic
{
    /// <summary>Small ADO.NET helpers of the business logic: commands with named parameters (name, value, name, value …).</summary>
    internal static class DBC_Sql
    {
        private static DbType TypeOf(object value)
        {
            if (value is long) return DbType.Int64;
            if (value is int) return DbType.Int32;
            if (value is decimal) return DbType.Decimal;
            if (value is DateTime) return DbType.DateTime;
            if (value is bool) return DbType.Boolean;
            return DbType.String;
        }

        /// <summary>Sets text and parameters on cmd, replacing those it had.</summary>
        public static DbCommand Prepare(DbCommand cmd, string sql, params object[] nameValues)
        {
            cmd.Parameters.Clear();
            cmd.CommandText = sql;
            for (int i = 0; i + 1 < nameValues.Length; i += 2)
                CU_DBAccess.getInstance.CmdAddParameter(cmd, nameValues[i].ToString(), TypeOf(nameValues[i + 1]), nameValues[i + 1]);
            return cmd;
        }

        /// <summary>A command of the provider, without connection.</summary>
        public static DbCommand Cmd(string sql, params object[] nameValues)
        {
            return Prepare(CU_DBAccess.getInstance.Provider.CreateCommand(), sql, nameValues);
        }

        public static DbCommand Cmd(DbConnection cn, DbTransaction tr, string sql, params object[] nameValues)
        {
            DbCommand cmd = cn.CreateCommand();
            cmd.Transaction = tr;
            return Prepare(cmd, sql, nameValues);
        }

        /// <summary>Reads on a connection of its own.</summary>
        public static DataTable Read(string sql, params object[] nameValues)
        {
            using (DbCommand cmd = Cmd(sql, nameValues))
                return CU_DBAccess.getInstance.DBRead(cmd);
        }

        /// <summary>The first row read, null when there is none.</summary>
        public static DataRow LookUp(string sql, params object[] nameValues)
        {
            DataTable dt = Read(sql, nameValues);
            return dt.Rows.Count > 0 ? dt.Rows[0] : null;
        }

        /// <summary>Executes on a connection of its own; returns the number of rows changed.</summary>
        public static int Execute(string sql, params object[] nameValues)
        {
            return Run(cn => Cmd(cn, null, sql, nameValues).ExecuteNonQuery());
        }

        /// <summary>Inserts one row (column, value, column, value …) and returns its new id.</summary>
        public static long Insert(DbConnection cn, DbTransaction tr, string table, params object[] nameValues)
        {
            string cols = "", pars = "";
            for (int i = 0; i + 1 < nameValues.Length; i += 2)
            {
                cols += (cols.Length > 0 ? "," : "") + nameValues[i];
                pars += (pars.Length > 0 ? ",@" : "@") + nameValues[i];
            }
            Cmd(cn, tr, "INSERT INTO " + table + " (" + cols + ") VALUES (" + pars + ")", nameValues).ExecuteNonQuery();
            return CU_DBAccess.getInstance.DBCLastInsertId(cn, tr);
        }

        /// <summary>Runs work on a new connection and closes it again.</summary>
        public static T Run<T>(Func<DbConnection, T> work)
        {
            DbConnection cn = CU_DBAccess.getInstance.DBOpen();
            try { return work(cn); }
            finally { CU_DBAccess.getInstance.DBClose(cn); }
        }

        /// <summary>
        /// Runs work in one transaction of its own (cmd carries the connection and the transaction); commits, or rolls back
        /// on error. With a name the errors name the caller ("name: keine Verbindung zur Datenbank", "name\n" + the message);
        /// without one the error is passed on as it is.
        /// </summary>
        public static void InTransaction(string name, Action<DbCommand> work)
        {
            DbConnection cn;
            DbCommand cmd;
            DbTransaction trans;
            if (!CU_DBAccess.getInstance.DBTAStart(out cn, out cmd, out trans))
                throw new Exception(name == null ? "Keine Verbindung zur Datenbank" : name + ": keine Verbindung zur Datenbank");
            try
            {
                work(cmd);
                trans.Commit();
            }
            catch (Exception ex)
            {
                trans.Rollback();
                if (name == null)
                    throw;
                throw new Exception(name + "\n" + ex.Message);
            }
            finally
            {
                CU_DBAccess.getInstance.DBClose(cn);
            }
        }

        public static object Val(DataRow dr, string col)
        {
            return dr.Table.Columns.Contains(col) ? dr[col] : DBNull.Value;
        }

        public static decimal Dec(DataRow dr, string col)
        {
            object v = Val(dr, col);
            return v == DBNull.Value ? 0m : Convert.ToDecimal(v);
        }

        public static long Long(DataRow dr, string col)
        {
            object v = Val(dr, col);
            return v == DBNull.Value ? 0 : Convert.ToInt64(v);
        }

        public static bool Bool(DataRow dr, string col)
        {
            object v = Val(dr, col);
            return v != DBNull.Value && Convert.ToBoolean(v);
        }

        public static string Str(DataRow dr, string col)
        {
            return Val(dr, col).ToString();
        }

        public static DateTime Date(DataRow dr, string col)
        {
            object v = Val(dr, col);
            return v == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(v);
        }

        /// <summary>Fills a new row with defaults: ids and dates stay empty, flags false, numbers 0, texts "".</summary>
        public static void InitRow(DataRow dr)
        {
            foreach (DataColumn c in dr.Table.Columns)
            {
                if (c.AutoIncrement || c.ReadOnly || Regex.IsMatch(c.ColumnName.ToUpper(), @"_ID(\d*$|_)"))
                    continue;
                Type t = c.DataType;
                if (t == typeof(bool))
                    dr[c] = false;
                else if (t == typeof(string))
                    dr[c] = "";
                else if (t.IsPrimitive || t == typeof(decimal))
                    dr[c] = Convert.ChangeType(0, t);
            }
            foreach (var kv in new[] { Tuple.Create<string, object>(GV.Fld_Base.Status, true),
                                       Tuple.Create<string, object>(GV.Fld_Base.RevisionsNr, 0),
                                       Tuple.Create<string, object>(GV.Fld_Base.ValidSince, CU_GV.Now),
                                       Tuple.Create<string, object>(GV.Fld_Base.ChangedBy, CUser.getInstance.WinLogin) })
            {
                if (dr.Table.Columns.Contains(kv.Item1))
                    dr[kv.Item1] = Convert.ChangeType(kv.Item2, dr.Table.Columns[kv.Item1].DataType);
            }
        }
    }

    /// <summary>A row of T_TRANS: one business transaction (its Typ letter, user, account and state).</summary>
    public class DBC_Trans
    {
        private long m_TransID;
        private readonly string m_Typ;
        private DateTime m_Datum;

        public long KONTO_ID;
        public long USER_ID;
        /// <summary>approval state of the transaction (e.g. 10 = imported, 11 = closing started manually)</summary>
        public long TRANS_ID_appr;
        /// <summary>the transaction this one follows up (0 = none)</summary>
        public long Prev_TRANS_ID;
        public bool Storniert;

        /// <summary>A new transaction of the given type, not yet written.</summary>
        public DBC_Trans(string typ) : this(typ, 0)
        {
        }

        /// <summary>A new transaction of the given type for one account, not yet written.</summary>
        public DBC_Trans(string typ, long konto_id)
        {
            m_Typ = typ;
            KONTO_ID = konto_id;
            USER_ID = CUser.getInstance.USER_ID;
        }

        /// <summary>The stored transaction with this id.</summary>
        public DBC_Trans(long trans_id)
        {
            DataRow dr = DBC_Sql.LookUp("SELECT * FROM T_TRANS WHERE TRANS_ID=@TRANS_ID", "TRANS_ID", trans_id);
            if (dr == null)
                throw new Exception("Transaktion " + trans_id + " nicht gefunden");
            m_TransID = trans_id;
            m_Typ = DBC_Sql.Str(dr, "Typ");
            m_Datum = DBC_Sql.Date(dr, "Datum");
            KONTO_ID = DBC_Sql.Long(dr, "KONTO_ID");
            USER_ID = DBC_Sql.Long(dr, "USER_ID");
            TRANS_ID_appr = DBC_Sql.Long(dr, "TRANS_ID_appr");
            Prev_TRANS_ID = DBC_Sql.Long(dr, "Prev_TRANS_ID");
            Storniert = DBC_Sql.Bool(dr, "Storniert");
        }

        /// <summary>Inserts the transaction (dated now) and returns its new TRANS_ID.</summary>
        public long Add()
        {
            m_Datum = CU_GV.Now;
            m_TransID = DBC_Sql.Run(cn => DBC_Sql.Insert(cn, null, "T_TRANS",
                "Typ", m_Typ, "Datum", m_Datum, "USER_ID", USER_ID, "KONTO_ID", KONTO_ID,
                "TRANS_ID_appr", TRANS_ID_appr, "Prev_TRANS_ID", Prev_TRANS_ID > 0 ? (object)Prev_TRANS_ID : null,
                "Storniert", Storniert));
            return m_TransID;
        }

        /// <summary>Writes account, user, approval state, predecessor and cancel flag of the stored transaction.</summary>
        public bool Update()
        {
            if (m_TransID <= 0)
                throw new Exception("Transaktion ist noch nicht gespeichert");
            return DBC_Sql.Execute(
                "UPDATE T_TRANS SET KONTO_ID=@KONTO_ID, USER_ID=@USER_ID, TRANS_ID_appr=@TRANS_ID_appr, Prev_TRANS_ID=@Prev_TRANS_ID, Storniert=@Storniert WHERE TRANS_ID=@TRANS_ID",
                "KONTO_ID", KONTO_ID, "USER_ID", USER_ID, "TRANS_ID_appr", TRANS_ID_appr,
                "Prev_TRANS_ID", Prev_TRANS_ID > 0 ? (object)Prev_TRANS_ID : null, "Storniert", Storniert,
                "TRANS_ID", m_TransID) == 1;
        }
    }

    /// <summary>
    /// A row of T_REPORTS: counts, balances, interest and taxes of one report entry (Typ letter as the
    /// transaction: Z interest run, E equity, A closing, C/D deposit/payout, V conversion, I capture,
    /// L deletion, 0/9 GPV move), for one account or summed per GPV.
    /// </summary>
    public class DBC_Report
    {
        public long TRANS_ID;
        public string Typ;
        /// <summary>sub type (e.g. "M" manual capture)</summary>
        public string TypS = "";
        public int Jahr;
        public DateTime Datum;
        public long KONTO_ID;
        public string KONTONR = "";
        public long GPV_ID;
        public bool Eigenkapital;
        public int Anzahl;
        public decimal Saldo_alt;
        public decimal Saldo_neu;
        public decimal Zinsaufwand;
        public decimal zvZinsaufwand;
        public decimal AOZinsaufwand;
        public decimal AGST;
        public decimal AGST_G;
        public decimal SOLI;
        public decimal SOLI_G;
        public decimal KIST;
        public decimal KIST_G;
        public decimal Kautions_Soll;
        public decimal RZA_Mieter;
        public decimal RZA_WU;
        public int RevisionsNr;
        /// <summary>false for the provisional rows of a GPV interest run</summary>
        public bool Status = true;

        /// <summary>An empty entry of the given type, dated now.</summary>
        public DBC_Report(string typ)
        {
            Typ = typ;
            Datum = CU_GV.Now;
            Jahr = Datum.Year;
        }

        /// <summary>An entry from a row read from T_REPORTS (or a sum query with its column names).</summary>
        public DBC_Report(DataRow dr)
        {
            TRANS_ID = DBC_Sql.Long(dr, "TRANS_ID");
            Typ = DBC_Sql.Str(dr, "Typ");
            TypS = DBC_Sql.Str(dr, "TypS");
            Jahr = (int)DBC_Sql.Long(dr, "Jahr");
            Datum = DBC_Sql.Date(dr, "Datum");
            KONTO_ID = DBC_Sql.Long(dr, "KONTO_ID");
            KONTONR = DBC_Sql.Str(dr, "KONTONR");
            GPV_ID = DBC_Sql.Long(dr, "GPV_ID");
            Eigenkapital = DBC_Sql.Bool(dr, "Eigenkapital");
            Anzahl = (int)DBC_Sql.Long(dr, "Anzahl");
            Saldo_alt = DBC_Sql.Dec(dr, "Saldo_alt");
            Saldo_neu = DBC_Sql.Dec(dr, "Saldo_neu");
            Zinsaufwand = DBC_Sql.Dec(dr, "Zinsaufwand");
            zvZinsaufwand = DBC_Sql.Dec(dr, "zvZinsaufwand");
            AOZinsaufwand = DBC_Sql.Dec(dr, "AOZinsaufwand");
            AGST = DBC_Sql.Dec(dr, "AGST");
            AGST_G = DBC_Sql.Dec(dr, "AGST_G");
            SOLI = DBC_Sql.Dec(dr, "SOLI");
            SOLI_G = DBC_Sql.Dec(dr, "SOLI_G");
            KIST = DBC_Sql.Dec(dr, "KIST");
            KIST_G = DBC_Sql.Dec(dr, "KIST_G");
            Kautions_Soll = DBC_Sql.Dec(dr, "Kautions_Soll");
            RZA_Mieter = DBC_Sql.Dec(dr, "RZA_Mieter");
            RZA_WU = DBC_Sql.Dec(dr, "RZA_WU");
            RevisionsNr = (int)DBC_Sql.Long(dr, "RevisionsNr");
            Status = DBC_Sql.Val(dr, "Status") == DBNull.Value || DBC_Sql.Bool(dr, "Status");
        }

        /// <summary>Sum of two entries: counts, balances and amounts added; type, year and GPV of a.</summary>
        public static DBC_Report operator +(DBC_Report a, DBC_Report b)
        {
            DBC_Report r = (DBC_Report)a.MemberwiseClone();
            r.Anzahl += b.Anzahl;
            r.Saldo_alt += b.Saldo_alt;
            r.Saldo_neu += b.Saldo_neu;
            r.Zinsaufwand += b.Zinsaufwand;
            r.zvZinsaufwand += b.zvZinsaufwand;
            r.AOZinsaufwand += b.AOZinsaufwand;
            r.AGST += b.AGST;
            r.AGST_G += b.AGST_G;
            r.SOLI += b.SOLI;
            r.SOLI_G += b.SOLI_G;
            r.KIST += b.KIST;
            r.KIST_G += b.KIST_G;
            r.Kautions_Soll += b.Kautions_Soll;
            r.RZA_Mieter += b.RZA_Mieter;
            r.RZA_WU += b.RZA_WU;
            r.RevisionsNr += b.RevisionsNr;
            return r;
        }

        /// <summary>Inserts the entry on its own connection and returns its REPORT_ID.</summary>
        public long DBWrite()
        {
            return DBC_Sql.Run(cn => Insert(cn, null));
        }

        /// <summary>Inserts the entry (every save mode adds a new row) and returns its REPORT_ID.</summary>
        public long DBWrite(CU_Savemode mode)
        {
            return DBWrite();
        }

        /// <summary>Inserts the entry on the caller's connection and transaction and returns its REPORT_ID.</summary>
        public long DBCTWrite(CU_Savemode mode, DbConnection cn, DbTransaction tr)
        {
            return Insert(cn, tr);
        }

        private long Insert(DbConnection cn, DbTransaction tr)
        {
            return DBC_Sql.Insert(cn, tr, "T_REPORTS",
                "TRANS_ID", TRANS_ID, "Typ", Typ, "TypS", TypS, "Jahr", Jahr, "Datum", Datum,
                "KONTO_ID", KONTO_ID, "KONTONR", KONTONR, "GPV_ID", GPV_ID, "Eigenkapital", Eigenkapital,
                "Anzahl", Anzahl, "Saldo_alt", Saldo_alt, "Saldo_neu", Saldo_neu,
                "Zinsaufwand", Zinsaufwand, "zvZinsaufwand", zvZinsaufwand, "AOZinsaufwand", AOZinsaufwand,
                "AGST", AGST, "AGST_G", AGST_G, "SOLI", SOLI, "SOLI_G", SOLI_G, "KIST", KIST, "KIST_G", KIST_G,
                "Kautions_Soll", Kautions_Soll, "RZA_Mieter", RZA_Mieter, "RZA_WU", RZA_WU,
                "RevisionsNr", RevisionsNr, "Status", Status, "Storniert", false,
                "ValidSince", CU_GV.Now, "ChangedBy", CUser.getInstance.WinLogin);
        }
    }

    /// <summary>
    /// A row of T_STEUERBESCH: the tax certificate of one account for a period, with the holder's and
    /// (rental deposits) the landlord's address read from the account when loaded.
    /// </summary>
    public class DBC_Steuerbesch
    {
        private readonly long m_TransID;
        private readonly bool m_Ersatz, m_NSP, m_Status;
        private readonly DateTime m_ValidSince;
        private readonly string m_ChangedBy;
        private readonly int m_RevisionsNr;

        public long KONTO_ID;
        public DateTime Datum;
        public DateTime Zeitraum_von;
        public DateTime Zeitraum_bis;
        /// <summary>capital income (gross interest)</summary>
        public decimal Zinsaufwand;
        /// <summary>part covered by the exemption order</summary>
        public decimal IAFSB;
        public decimal AGST;
        public decimal SOLI;
        public decimal KIST;

        public string KontoNr = "";
        public bool IsAuffang;
        public bool IsTREUHAND;
        public string MieterNr = "";
        public string NAME = "";
        public string VORNAME = "";
        public string Strasse = "";
        public string HausNr = "";
        public string POSTLEITZAHL = "";
        public string ORT = "";
        public string WU_Bezeichnung = "";
        public string WU_STRASSE_NR = "";
        public string WU_POSTLEITZAHL = "";
        public string WU_ORT = "";

        /// <summary>A new certificate from the totals of an interest run (taxes stored as positive amounts).</summary>
        public DBC_Steuerbesch(long konto_id, long trans_id, DateTime datum, DateTime zeitraum_von, DateTime zeitraum_bis,
            bool ersatz, bool nsp, C_Factors summen, DateTime validSince, string changedBy, int revisionsNr = 0, bool status = true)
        {
            KONTO_ID = konto_id;
            m_TransID = trans_id;
            Datum = datum;
            Zeitraum_von = zeitraum_von;
            Zeitraum_bis = zeitraum_bis;
            m_Ersatz = ersatz;
            m_NSP = nsp;
            Zinsaufwand = summen.Zinsaufwand;
            IAFSB = summen.IAFSB;
            AGST = Math.Abs(summen.AGST);
            SOLI = Math.Abs(summen.SOLI);
            KIST = Math.Abs(summen.KIST);
            m_ValidSince = validSince;
            m_ChangedBy = changedBy;
            m_RevisionsNr = revisionsNr;
            m_Status = status;
        }

        /// <summary>The stored certificate with this id, with account, holder and landlord data.</summary>
        public DBC_Steuerbesch(long steuerbesch_id)
        {
            DataRow dr = DBC_Sql.LookUp(
                "SELECT S.*, K.KONTONR, K.IsAuffang, K.MieterNr, P.NAME, P.VORNAME, P.Strasse, P.HausNr, P.HausNr_Zusatz, P.POSTLEITZAHL, P.ORT," +
                " W.NAME AS WU_NAME, W.Bezeichnung AS WU_Bezeichnung, W.STRASSE_NR AS WU_STRASSE_NR, W.POSTLEITZAHL AS WU_POSTLEITZAHL, W.ORT AS WU_ORT" +
                " FROM T_STEUERBESCH S INNER JOIN T_KONTEN K ON K.KONTO_ID = S.KONTO_ID" +
                " LEFT JOIN T_PERSONEN P ON P.PERSON_ID = K.PERSON_ID" +
                " LEFT JOIN T_MKK_WU W ON W.WU_ID = K.WU_ID" +
                " WHERE S.STEUERBESCH_ID=@STEUERBESCH_ID", "STEUERBESCH_ID", steuerbesch_id);
            if (dr == null)
                throw new Exception("Steuerbescheinigung " + steuerbesch_id + " nicht gefunden");
            KONTO_ID = DBC_Sql.Long(dr, "KONTO_ID");
            Datum = DBC_Sql.Date(dr, "Datum");
            Zeitraum_von = DBC_Sql.Date(dr, "Zeitraum_von");
            Zeitraum_bis = DBC_Sql.Date(dr, "Zeitraum_bis");
            Zinsaufwand = DBC_Sql.Dec(dr, "Zinsaufwand");
            IAFSB = DBC_Sql.Dec(dr, "IAFSB");
            AGST = DBC_Sql.Dec(dr, "AGST");
            SOLI = DBC_Sql.Dec(dr, "SOLI");
            KIST = DBC_Sql.Dec(dr, "KIST");
            KontoNr = DBC_Sql.Str(dr, "KONTONR");
            IsAuffang = DBC_Sql.Bool(dr, "IsAuffang");
            IsTREUHAND = CBuloKonto.IsTreuhandkonto(KONTO_ID);
            MieterNr = DBC_Sql.Str(dr, "MieterNr");
            NAME = DBC_Sql.Str(dr, "NAME");
            VORNAME = DBC_Sql.Str(dr, "VORNAME");
            Strasse = DBC_Sql.Str(dr, "Strasse");
            HausNr = (DBC_Sql.Str(dr, "HausNr") + " " + DBC_Sql.Str(dr, "HausNr_Zusatz")).Trim();
            POSTLEITZAHL = DBC_Sql.Str(dr, "POSTLEITZAHL");
            ORT = DBC_Sql.Str(dr, "ORT");
            // the landlord's name, or its description where no name is stored (as in the statistics headers)
            WU_Bezeichnung = DBC_Sql.Str(dr, "WU_NAME").Length > 0 ? DBC_Sql.Str(dr, "WU_NAME") : DBC_Sql.Str(dr, "WU_Bezeichnung");
            WU_STRASSE_NR = DBC_Sql.Str(dr, "WU_STRASSE_NR");
            WU_POSTLEITZAHL = DBC_Sql.Str(dr, "WU_POSTLEITZAHL");
            WU_ORT = DBC_Sql.Str(dr, "WU_ORT");
        }

        /// <summary>Inserts the certificate and returns its STEUERBESCH_ID.</summary>
        public long DBInsert()
        {
            return DBC_Sql.Run(cn => DBC_Sql.Insert(cn, null, "T_STEUERBESCH",
                "KONTO_ID", KONTO_ID, "TRANS_ID", m_TransID, "Datum", Datum,
                "Zeitraum_von", Zeitraum_von, "Zeitraum_bis", Zeitraum_bis, "Ersatz", m_Ersatz, "NSP", m_NSP,
                "Zinsaufwand", Zinsaufwand, "IAFSB", IAFSB, "AGST", AGST, "SOLI", SOLI, "KIST", KIST,
                "ValidSince", m_ValidSince, "ChangedBy", m_ChangedBy, "RevisionsNr", m_RevisionsNr, "Status", m_Status));
        }
    }

    /// <summary>Defaults of a new T_KONTEN row.</summary>
    public static class DBC_Konto
    {
        public static void InitRow(DataRow dr)
        {
            DBC_Sql.InitRow(dr);
        }
    }

    /// <summary>Defaults of a new T_PERSONEN row.</summary>
    public static class DBC_Person
    {
        public static void InitRow(DataRow dr)
        {
            DBC_Sql.InitRow(dr);
        }
    }
}
