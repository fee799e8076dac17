// A replacement of the maker's framework (ZenmeVio) written for this project: the database-wide lock (table T_DBBLOCK, one row ID=1) taken by long runs such as the year-end interest run.
using System;
using System.Data;
using System.Data.Common;

namespace ZenmeVio
{
    public static class CU_DBBlock
    {
        /// <summary>
        /// True while the database is locked.
        /// </summary>
        public static bool GetBlock()
        {
            DataRow r = CU_DBAccess.getInstance.DBLookUp("SELECT Blocked FROM T_DBBLOCK WHERE ID=1");
            return r != null && r["Blocked"] != DBNull.Value && Convert.ToBoolean(r["Blocked"]);
        }

        /// <summary>
        /// SetBlock(true) takes the lock and returns true only when this call took it (false when
        /// it was already taken). SetBlock(false) releases it and returns true.
        /// </summary>
        public static bool SetBlock(bool block)
        {
            CU_DBAccess db = CU_DBAccess.getInstance;
            using (DbConnection cn = db.DBOpen())
            using (DbCommand cmd = cn.CreateCommand())
            {
                cmd.CommandText = "UPDATE T_DBBLOCK SET Blocked=@Blocked, BlockedBy=@BlockedBy, BlockedSince=@BlockedSince WHERE ID=1"
                    + (block ? " AND Blocked=0" : "");
                db.CmdAddParameter(cmd, "Blocked", DbType.Boolean, block);
                db.CmdAddParameter(cmd, "BlockedBy", DbType.String, block ? Environment.UserName : null);
                db.CmdAddParameter(cmd, "BlockedSince", DbType.DateTime, block ? (object)CU_DBAccess.OleDbTime(DateTime.Now) : null);
                return cmd.ExecuteNonQuery() > 0;
            }
        }
    }
}
