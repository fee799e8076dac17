// A replacement of the maker's framework (ZenmeVio) written for this project: small read helpers and parameter conditions over CU_DBAccess.
using System.Data;
using System.Data.Common;

namespace ZenmeVio
{
    public static class DBGet
    {
        /// <summary>
        /// The condition "column op @para" of a parameterised statement; the parameter is named
        /// after the column when no name is given. GenPara("Datum", "&lt;", "bis") gives
        /// "Datum&lt;@bis".
        /// </summary>
        public static string GenPara(string column, string op = "=", string para = null)
        {
            return string.Format("{0}{1}@{2}", column, op, string.IsNullOrEmpty(para) ? column : para);
        }

        /// <summary>
        /// The given columns (a comma list, or *) of all rows of table where column = value, on
        /// the connection cn or on a new one.
        /// </summary>
        private static DataTable Read(string columns, string table, string column, DbType type, object value, DbConnection cn)
        {
            CU_DBAccess db = CU_DBAccess.getInstance;
            using (DbCommand cmd = db.Provider.CreateCommand())
            {
                cmd.Connection = cn;
                cmd.CommandText = string.Format("SELECT {0} FROM {1} WHERE {2}", columns, table, GenPara(column));
                db.CmdAddParameter(cmd, column, type, value);
                return db.DBRead(cmd);
            }
        }

        public static DataTable getAllfromTableWhereTxteqTxt(string table, string column, string text)
        {
            return Read("*", table, column, DbType.String, text, null);
        }

        public static DataTable getAllfromTableWhereValeqVal(string table, string column, long value, DbConnection cn = null)
        {
            return Read("*", table, column, DbType.Int64, value, cn);
        }

        public static DataTable getColumnsFromTableWhereTxteqTxt(string columns, string table, string column, string text)
        {
            return Read(columns, table, column, DbType.String, text, null);
        }

        public static DataTable getColumnsFromTableWhereValeqVal(string columns, string table, string column, long value)
        {
            return Read(columns, table, column, DbType.Int64, value, null);
        }
    }
}
