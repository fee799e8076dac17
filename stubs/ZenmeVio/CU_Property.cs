// A replacement of the maker's framework (ZenmeVio) written for this project: program settings kept in the table T_PROPERTY.
using System;
using System.Data;
using System.Data.Common;

namespace ZenmeVio
{
    /// <summary>
    /// Each property (PROP_NAME) holds a string, an int and a bool value. A read of a missing property
    /// writes the caller's current value as its default, leaves it unchanged and returns false.
    /// </summary>
    public static class CU_Property
    {
        private static DataRow Read(DbConnection cn, string name)
        {
            CU_DBAccess db = CU_DBAccess.getInstance;
            using (DbCommand cmd = cn.CreateCommand())
            {
                cmd.CommandText = "SELECT * FROM T_PROPERTY WHERE PROP_NAME=@PROP_NAME";
                db.CmdAddParameter(cmd, "PROP_NAME", DbType.String, name);
                return db.DBLookUp(cmd);
            }
        }

        public static bool DBCReadStringProperty(DbConnection cn, string name, ref string value)
        {
            DataRow r = Read(cn, name);
            if (r == null)
            {
                DBCWriteProperty(cn, name, value);
                return false;
            }
            value = r["PROP_STRING"] == DBNull.Value ? "" : r["PROP_STRING"].ToString();
            return true;
        }

        public static bool DBCReadIntProperty(DbConnection cn, string name, ref int value)
        {
            DataRow r = Read(cn, name);
            if (r == null)
            {
                DBCWriteProperty(cn, name, "", value);
                return false;
            }
            value = r["PROP_INT"] == DBNull.Value ? 0 : Convert.ToInt32(r["PROP_INT"]);
            return true;
        }

        public static bool DBCReadBoolProperty(DbConnection cn, string name, ref bool value)
        {
            DataRow r = Read(cn, name);
            if (r == null)
            {
                DBCWriteProperty(cn, name, "", 0, value);
                return false;
            }
            value = r["PROP_BOOL"] != DBNull.Value && Convert.ToBoolean(r["PROP_BOOL"]);
            return true;
        }

        /// <summary>
        /// Inserts the property or overwrites all three of its values.
        /// </summary>
        public static void DBCWriteProperty(DbConnection cn, string name, string svalue, int ivalue = 0, bool bvalue = false)
        {
            CU_DBAccess db = CU_DBAccess.getInstance;
            using (DbCommand cmd = cn.CreateCommand())
            {
                cmd.CommandText = CU_DBAccess.CreateInsertCmdtxt("T_PROPERTY", new string[] { "PROP_NAME", "PROP_STRING", "PROP_INT", "PROP_BOOL" })
                    + " ON DUPLICATE KEY UPDATE PROP_STRING=@PROP_STRING, PROP_INT=@PROP_INT, PROP_BOOL=@PROP_BOOL";
                db.CmdAddParameter(cmd, "PROP_NAME", DbType.String, name);
                db.CmdAddParameter(cmd, "PROP_STRING", DbType.String, svalue ?? "");
                db.CmdAddParameter(cmd, "PROP_INT", DbType.Int32, ivalue);
                db.CmdAddParameter(cmd, "PROP_BOOL", DbType.Boolean, bvalue);
                cmd.ExecuteNonQuery();
            }
        }

        public static bool DBReadIntProperty(string name, ref int value)
        {
            using (DbConnection cn = CU_DBAccess.getInstance.DBOpen())
                return DBCReadIntProperty(cn, name, ref value);
        }

        public static void DBWriteProperty(string name, string svalue, int ivalue, bool bvalue)
        {
            using (DbConnection cn = CU_DBAccess.getInstance.DBOpen())
                DBCWriteProperty(cn, name, svalue, ivalue, bvalue);
        }
    }
}
