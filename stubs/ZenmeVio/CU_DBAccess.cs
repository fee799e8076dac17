// A replacement of the maker's framework (ZenmeVio) written for this project: database access over MySqlConnector to MariaDB, the stand-in for SQL Server.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace ZenmeVio
{
    /// <summary>
    /// Plain ADO.NET over MySqlConnector. Every statement that runs through these helpers passes
    /// ToMariaDb first, which turns the SQL Server forms of the callers' SQL into MariaDB.
    /// </summary>
    public class CU_DBAccess
    {
        private static CU_DBAccess m_Instance;
        private int m_iReads;
        private int m_iWrites;

        public static CU_DBAccess getInstance
        {
            get
            {
                if (m_Instance == null)
                    m_Instance = new CU_DBAccess();
                return m_Instance;
            }
        }

        public DbProviderFactory Provider
        {
            get { return MySqlConnectorFactory.Instance; }
        }

        /// <summary>
        /// From the environment variable TELRARA_DB, else the server that db/start starts. The
        /// command's transaction is not checked by the driver (as with the maker's driver), so a
        /// lookup on a connection inside a transaction runs in that transaction.
        /// </summary>
        private string ConnectionString
        {
            get
            {
                string cs = Environment.GetEnvironmentVariable("TELRARA_DB");
                if (string.IsNullOrEmpty(cs))
                    cs = "Server=127.0.0.1;Port=3307;Database=telrara;User ID=telrara;Password=telrara;";
                return new MySqlConnectionStringBuilder(cs) { IgnoreCommandTransaction = true }.ConnectionString;
            }
        }

        public int Reads { get { return m_iReads; } }
        public int Writes { get { return m_iWrites; } }

        public void ResetCounters()
        {
            m_iReads = 0;
            m_iWrites = 0;
        }

        #region SQL Server -> MariaDB

        private static readonly Regex m_rxLiteral = new Regex("'(?:[^']|'')*'");

        /// <summary>
        /// The one translation of SQL Server-only forms: TOP n, CONVERT(DATETIME,'…',102),
        /// CONVERT(NVARCHAR,x,104|105), LEN(, GETDATE(), ISNULL(, dbo., [name], N'…' and + between
        /// strings (the server runs with PIPES_AS_CONCAT, so || concatenates). String literals are
        /// left alone.
        /// </summary>
        public static string ToMariaDb(string sql)
        {
            if (string.IsNullOrEmpty(sql))
                return sql;
            RegexOptions ic = RegexOptions.IgnoreCase;
            sql = Regex.Replace(sql, @"CONVERT\s*\(\s*DATETIME\s*,\s*('[^']*')\s*,\s*1\d\d\s*\)", "CAST($1 AS DATETIME)", ic);
            sql = Regex.Replace(sql, @"CONVERT\s*\(\s*N?VARCHAR\s*(\(\s*\d+\s*\))?\s*,\s*([^,()]+?)\s*,\s*104\s*\)", "DATE_FORMAT($2,'%d.%m.%Y')", ic);
            sql = Regex.Replace(sql, @"CONVERT\s*\(\s*N?VARCHAR\s*(\(\s*\d+\s*\))?\s*,\s*([^,()]+?)\s*,\s*105\s*\)", "DATE_FORMAT($2,'%d-%m-%Y')", ic);

            // outside string literals only
            string[] code = m_rxLiteral.Split(sql);
            MatchCollection lits = m_rxLiteral.Matches(sql);
            for (int i = 0; i < code.Length; i++)
            {
                string s = code[i];
                s = Regex.Replace(s, @"\bdbo\.", "", ic);
                s = Regex.Replace(s, @"\[([^\[\]]+)\]", "`$1`");
                s = Regex.Replace(s, @"\bLEN\s*\(", "CHAR_LENGTH(", ic);
                s = Regex.Replace(s, @"\bGETDATE\s*\(\s*\)", "NOW()", ic);
                s = Regex.Replace(s, @"\bISNULL\s*\(", "IFNULL(", ic);
                if (i < lits.Count)
                {
                    s = Regex.Replace(s, @"\bN$", "");
                    s = Regex.Replace(s, @"\+(\s*)$", "||$1");
                }
                if (i > 0)
                    s = Regex.Replace(s, @"^(\s*)\+", "$1||");
                code[i] = s;
            }
            System.Text.StringBuilder sb = new System.Text.StringBuilder(code[0]);
            for (int i = 0; i < lits.Count; i++)
                sb.Append(lits[i].Value).Append(code[i + 1]);
            sql = sb.ToString();

            Match top = Regex.Match(sql, @"^(\s*SELECT\s+(?:DISTINCT\s+)?)TOP\s+(\d+)\s+", ic);
            if (top.Success)
                sql = top.Groups[1].Value + sql.Substring(top.Length).TrimEnd(' ', '\t', '\r', '\n', ';') + " LIMIT " + top.Groups[2].Value;
            return sql;
        }

        #endregion

        #region Connection

        public DbConnection DBOpen()
        {
            DbConnection cn = Provider.CreateConnection();
            cn.ConnectionString = ConnectionString;
            cn.Open();
            return cn;
        }

        public void DBClose(DbConnection cn)
        {
            if (cn != null)
                cn.Dispose();
        }

        /// <summary>
        /// Opens a connection, begins a transaction and hands out a command bound to both. False
        /// when the server cannot be reached.
        /// </summary>
        public bool DBTAStart(out DbConnection cn, out DbCommand cmd, out DbTransaction trans)
        {
            cn = null;
            cmd = null;
            trans = null;
            try
            {
                cn = DBOpen();
                trans = cn.BeginTransaction();
                cmd = cn.CreateCommand();
                cmd.Transaction = trans;
                return true;
            }
            catch (Exception ex)
            {
                CU_Logging.Log(U_LogType.Error, "DBTAStart", ex.Message, ex.StackTrace);
                DBClose(cn);
                cn = null;
                trans = null;
                return false;
            }
        }

        #endregion

        #region Read

        /// <summary>An adapter that reads cmd, its text translated for MariaDB.</summary>
        private DbDataAdapter Adapter(DbCommand cmd)
        {
            cmd.CommandText = ToMariaDb(cmd.CommandText);
            DbDataAdapter da = Provider.CreateDataAdapter();
            da.SelectCommand = cmd;
            return da;
        }

        private DataTable Fill(DbCommand cmd)
        {
            DataTable dt = new DataTable();
            Adapter(cmd).Fill(dt);
            m_iReads++;
            return dt;
        }

        public DataTable DBCTRead(DbCommand cmd, DbConnection cn, DbTransaction trans)
        {
            cmd.Connection = cn;
            cmd.Transaction = trans;
            return Fill(cmd);
        }

        public DataTable DBCTRead(string sql, DbConnection cn, DbTransaction trans)
        {
            using (DbCommand cmd = Provider.CreateCommand())
            {
                cmd.CommandText = sql;
                return DBCTRead(cmd, cn, trans);
            }
        }

        public DataTable DBCRead(string sql, DbConnection cn)
        {
            return DBCTRead(sql, cn, null);
        }

        /// <summary>
        /// Runs the command on its own connection, or on a new one when it has none.
        /// </summary>
        public DataTable DBRead(DbCommand cmd)
        {
            if (cmd.Connection != null)
                return Fill(cmd);
            using (DbConnection cn = DBOpen())
            {
                cmd.Connection = cn;
                try { return Fill(cmd); }
                finally { cmd.Connection = null; }
            }
        }

        public DataTable DBRead(string sql)
        {
            using (DbCommand cmd = Provider.CreateCommand())
            {
                cmd.CommandText = sql;
                return DBRead(cmd);
            }
        }

        private static DataRow First(DataTable dt)
        {
            return (dt != null && dt.Rows.Count > 0) ? dt.Rows[0] : null;
        }

        public DataRow DBLookUp(string sql) { return First(DBRead(sql)); }
        public DataRow DBLookUp(DbCommand cmd) { return First(DBRead(cmd)); }
        public DataRow DBCLookUp(string sql, DbConnection cn) { return First(DBCRead(sql, cn)); }

        /// <summary>
        /// Runs sql on the connection and transaction of cmd, leaving cmd itself unchanged.
        /// </summary>
        public DataRow DBCTLookUp(string sql, DbCommand cmd)
        {
            return First(DBCTRead(sql, cmd.Connection, cmd.Transaction));
        }

        /// <summary>
        /// The DataTable of all table names of the database (column TABLE_NAME), upper case as
        /// the schema spells them (the server stores them in lower case).
        /// </summary>
        public DataTable GetTableNames()
        {
            return DBRead("SELECT UPPER(TABLE_NAME) AS TABLE_NAME FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() ORDER BY TABLE_NAME");
        }

        /// <summary>
        /// The rows of the command in a DataSet, with an adapter (and command builder) that writes
        /// changes back. The adapter opens and closes its connection itself.
        /// </summary>
        public DataSet DBDataSet_Read(DbCommand cmd, out DbDataAdapter da)
        {
            if (cmd.Connection == null)
            {
                cmd.Connection = Provider.CreateConnection();
                cmd.Connection.ConnectionString = ConnectionString;
            }
            da = Adapter(cmd);
            DbCommandBuilder cb = Provider.CreateCommandBuilder();
            cb.DataAdapter = da;
            DataSet ds = new DataSet();
            da.Fill(ds);
            m_iReads++;
            return ds;
        }

        public int DBDataSet_Update(DbDataAdapter da, DataSet ds)
        {
            int n = da.Update(ds);
            m_iWrites++;
            return n;
        }

        #endregion

        #region Write

        /// <summary>
        /// Runs the write command on its connection and notes the change (table, id, mode) in
        /// T_CHANGELOG within the same transaction.
        /// </summary>
        public int DBCWrite(CU_Savemode savemode, DbCommand cmd, string table, long id)
        {
            cmd.CommandText = ToMariaDb(cmd.CommandText);
            int n = cmd.ExecuteNonQuery();
            m_iWrites++;
            using (DbCommand log = cmd.Connection.CreateCommand())
            {
                log.Transaction = cmd.Transaction;
                log.CommandText = CreateInsertCmdtxt("T_CHANGELOG", new string[] { "DATUM", "TABELLE", "ID", "SAVEMODE", "ChangedBy" });
                CmdAddParameter(log, "DATUM", DbType.DateTime, OleDbTime(DateTime.Now));
                CmdAddParameter(log, "TABELLE", DbType.String, table);
                CmdAddParameter(log, "ID", DbType.Int64, id);
                CmdAddParameter(log, "SAVEMODE", DbType.Int32, (int)savemode);
                CmdAddParameter(log, "ChangedBy", DbType.String, Environment.UserName);
                log.ExecuteNonQuery();
            }
            return n;
        }

        /// <summary>
        /// As DBCWrite, on a new connection when the command has none.
        /// </summary>
        public int DBWrite(CU_Savemode savemode, DbCommand cmd, string table, long id)
        {
            if (cmd.Connection != null)
                return DBCWrite(savemode, cmd, table, id);
            using (DbConnection cn = DBOpen())
            {
                cmd.Connection = cn;
                try { return DBCWrite(savemode, cmd, table, id); }
                finally { cmd.Connection = null; }
            }
        }

        /// <summary>
        /// The id that the last insert on this connection generated.
        /// </summary>
        public long DBCLastInsertId(DbConnection cn, DbTransaction trans = null)
        {
            using (DbCommand cmd = cn.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandText = "SELECT LAST_INSERT_ID()";
                return Convert.ToInt64(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// "INSERT INTO table (a,b) VALUES (@a,@b)"; the parameters are added by CmdAddParameter
        /// under the column names.
        /// </summary>
        public static string CreateInsertCmdtxt(string table, string[] columns)
        {
            return string.Format("INSERT INTO {0} ({1}) VALUES (@{2})", table,
                string.Join(",", columns), string.Join(",@", columns));
        }

        /// <summary>
        /// "UPDATE table SET a=@a,b=@b" plus " WHERE key=@key" when a key column is given.
        /// </summary>
        public string CreateUpdateCmdtxt(string table, string[] columns, string where = null)
        {
            List<string> set = new List<string>();
            foreach (string c in columns)
                set.Add(string.Format("{0}=@{0}", c));
            string sql = string.Format("UPDATE {0} SET {1}", table, string.Join(",", set));
            if (!string.IsNullOrEmpty(where))
                sql += string.Format(" WHERE {0}=@{0}", where);
            return sql;
        }

        public string CreateUpdateCmdtxt(string table, string column, string where)
        {
            return CreateUpdateCmdtxt(table, new string[] { column }, where);
        }

        private static string ParaName(string name)
        {
            return name.StartsWith("@") ? name : "@" + name;
        }

        /// <summary>
        /// Adds the parameter @name (the '@' may be given or not). Null becomes DBNull, an enum
        /// its number; size, when not 0, limits the parameter's size.
        /// </summary>
        public DbParameter CmdAddParameter(DbCommand cmd, string name, DbType type, object value, int size = 0)
        {
            DbParameter p = cmd.CreateParameter();
            p.ParameterName = ParaName(name);
            p.DbType = type;
            if (size > 0)
                p.Size = size;
            p.Value = ParaValue(value);
            cmd.Parameters.Add(p);
            return p;
        }

        /// <summary>
        /// Sets the value of the parameter @name that the command already holds.
        /// </summary>
        public void CmdSetParameter(DbCommand cmd, string name, object value)
        {
            cmd.Parameters[ParaName(name)].Value = ParaValue(value);
        }

        private static object ParaValue(object value)
        {
            if (value == null)
                return DBNull.Value;
            if (value is Enum)
                return Convert.ToInt64(value);
            return value;
        }

        /// <summary>
        /// A DateTime as the database stores it: to the whole second.
        /// </summary>
        public static DateTime OleDbTime(DateTime dt)
        {
            return new DateTime(dt.Ticks - dt.Ticks % TimeSpan.TicksPerSecond, dt.Kind);
        }

        #endregion

        #region History, report files

        private const string m_sKeyQuery = "SELECT COLUMN_NAME FROM information_schema.KEY_COLUMN_USAGE WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @t AND CONSTRAINT_NAME = 'PRIMARY'";
        private const string m_sColQuery = "SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @t ORDER BY ORDINAL_POSITION";

        /// <summary>
        /// Copies the row with key id of table into table + "HISTORY" (all its columns, plus
        /// TRANS_ID_HISTORY, USER_ID_HISTORY, GRUND_HISTORY, DATUM_HISTORY), on the caller's
        /// connection and transaction. Returns the number of rows copied.
        /// </summary>
        public int DBCTWriteHistory(long trans_id, string table, long id, long user_id, string grund, DbConnection cn, DbTransaction trans)
        {
            using (DbCommand cmd = cn.CreateCommand())
            {
                cmd.Transaction = trans;
                CmdAddParameter(cmd, "t", DbType.String, table);
                cmd.CommandText = m_sKeyQuery;
                string key = Convert.ToString(cmd.ExecuteScalar());
                cmd.CommandText = m_sColQuery;
                List<string> cols = new List<string>();
                using (DbDataReader rd = cmd.ExecuteReader())
                    while (rd.Read())
                        cols.Add(rd.GetString(0));
                if (key.Length == 0 || cols.Count == 0)
                    throw new Exception(string.Format("DBCTWriteHistory: Tabelle {0} ohne Schlüssel", table));

                string list = string.Join(",", cols);
                cmd.Parameters.Clear();
                cmd.CommandText = string.Format(
                    "INSERT INTO {0}HISTORY ({1},TRANS_ID_HISTORY,USER_ID_HISTORY,GRUND_HISTORY,DATUM_HISTORY) SELECT {1},@tid,@uid,@grund,@datum FROM {0} WHERE {2}=@id",
                    table, list, key);
                CmdAddParameter(cmd, "tid", DbType.Int64, trans_id);
                CmdAddParameter(cmd, "uid", DbType.Int64, user_id);
                CmdAddParameter(cmd, "grund", DbType.String, grund);
                CmdAddParameter(cmd, "datum", DbType.DateTime, OleDbTime(DateTime.Now));
                CmdAddParameter(cmd, "id", DbType.Int64, id);
                int n = cmd.ExecuteNonQuery();
                m_iWrites++;
                return n;
            }
        }

        /// <summary>
        /// Copies the T_REPORTFILES row r_id into T_REPORTFILESHISTORY.
        /// </summary>
        public int DBCTWriteHistoryReportFile(long r_id, long user_id, string grund, DbConnection cn, DbTransaction trans)
        {
            return DBCTWriteHistory(0, "T_REPORTFILES", r_id, user_id, grund, cn, trans);
        }

        /// <summary>
        /// Stores a report or export file in T_REPORTFILES and returns its R_ID. With
        /// SM_Replace_class_Report an existing row of the same report type and file name is
        /// overwritten; with SM_Update (and r_id &gt; 0) the row r_id is; otherwise a row is added.
        /// </summary>
        public long DBWriteReportFile(CU_Savemode savemode, int reporttyp, string datei, byte[] data, string user, long trans_id, long r_id)
        {
            using (DbConnection cn = DBOpen())
            using (DbCommand cmd = cn.CreateCommand())
            {
                if (savemode == CU_Savemode.SM_Replace_class_Report)
                {
                    cmd.CommandText = "SELECT R_ID FROM T_REPORTFILES WHERE ReportTyp=@ReportTyp AND Datei=@Datei ORDER BY R_ID DESC";
                    CmdAddParameter(cmd, "ReportTyp", DbType.Int32, reporttyp);
                    CmdAddParameter(cmd, "Datei", DbType.String, datei);
                    object o = cmd.ExecuteScalar();
                    r_id = (o == null || o == DBNull.Value) ? 0 : Convert.ToInt64(o);
                    cmd.Parameters.Clear();
                }
                else if (savemode != CU_Savemode.SM_Update)
                    r_id = 0;

                string[] cols = { "ReportTyp", "Datei", "Data", "TRANS_ID", "ValidSince", "ChangedBy" };
                cmd.CommandText = r_id > 0 ? CreateUpdateCmdtxt("T_REPORTFILES", cols, "R_ID") : CreateInsertCmdtxt("T_REPORTFILES", cols);
                CmdAddParameter(cmd, "ReportTyp", DbType.Int32, reporttyp);
                CmdAddParameter(cmd, "Datei", DbType.String, datei);
                CmdAddParameter(cmd, "Data", DbType.Binary, data);
                CmdAddParameter(cmd, "TRANS_ID", DbType.Int64, trans_id);
                CmdAddParameter(cmd, "ValidSince", DbType.DateTime, OleDbTime(DateTime.Now));
                CmdAddParameter(cmd, "ChangedBy", DbType.String, user);
                if (r_id > 0)
                    CmdAddParameter(cmd, "R_ID", DbType.Int64, r_id);
                cmd.ExecuteNonQuery();
                m_iWrites++;
                return r_id > 0 ? r_id : DBCLastInsertId(cn);
            }
        }

        /// <summary>
        /// Stores the PDF of a tax certificate in its T_STEUERBESCH row; false when there is no
        /// such row.
        /// </summary>
        public bool DBUpdateSteuerBesch(byte[] data, long stbID)
        {
            using (DbConnection cn = DBOpen())
            using (DbCommand cmd = cn.CreateCommand())
            {
                cmd.CommandText = CreateUpdateCmdtxt("T_STEUERBESCH", new string[] { "Original_Doc", "Original_Len" }, "STEUERBESCH_ID");
                CmdAddParameter(cmd, "Original_Doc", DbType.Binary, data);
                CmdAddParameter(cmd, "Original_Len", DbType.Int32, data.Length);
                CmdAddParameter(cmd, "STEUERBESCH_ID", DbType.Int64, stbID);
                m_iWrites++;
                return cmd.ExecuteNonQuery() > 0;
            }
        }

        #endregion
    }
}
