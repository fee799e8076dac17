// Replacement of the maker's framework (ZenmeVio), written for this project: the program log (table T_LOG, a text file when the database can't be reached).
using System;
using System.Data;
using System.Data.Common;
using System.IO;

namespace ZenmeVio
{
    /// <summary>
    /// Log levels. The files name the same few levels in several ways; each name is an alias of one level.
    /// </summary>
    public enum U_LogType
    {
        Debug = 0,
        ltDebug = Debug,

        Info = 1,
        INFO = Info,
        Information = Info,
        LOG_USER = Info,
        LT_Info = Info,
        LT_InfoMsg = Info,
        LT_Information = Info,
        LT_Startup = Info,
        LogOut = Info,
        ULOG_STATION = Info,
        ltINFO = Info,

        Warning = 2,
        LOG_WARNING = Warning,

        Error = 3,
        ERROR = Error,
        Err = Error,
        Fehler = Error,
        LOG_ERROR = Error,
        LT_Error = Error,
        LT_Exception = Error,
        LogError = Error,
        ULOG_ERROR = Error,
        ltERROR = Error,
        ltError = Error,
        CU_LT_EXCEPTION = Error,
        DBCmd = Error,

        Crash = 4,
        LT_BlockingError = Crash,
    }

    /// <summary>
    /// Writes a line to the program log: table T_LOG (DATUM, TYP, WINLOGIN, MELDUNG, INFO, DETAIL).
    /// If the database can't take it, the line goes to TelraRa.log in the temp folder. Never throws.
    /// </summary>
    public static class CU_Logging
    {
        public static void Log(U_LogType typ, string meldung)
        {
            Log(typ, meldung, string.Empty, string.Empty);
        }

        public static void Log(U_LogType typ, string meldung, string info, string detail)
        {
            DateTime jetzt = DateTime.Now;
            try
            {
                LogDB(jetzt, typ, meldung, info, detail);
                return;
            }
            catch (Exception)
            {
            }
            try
            {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "TelraRa.log"),
                    string.Format("{0:yyyy-MM-dd HH:mm:ss}\t{1}\t{2}\t{3}\t{4}\t{5}{6}",
                        jetzt, Stufe(typ), Environment.UserName, meldung, info, detail, Environment.NewLine));
            }
            catch (Exception)
            {
            }
        }

        private static void LogDB(DateTime jetzt, U_LogType typ, string meldung, string info, string detail)
        {
            CU_DBAccess db = CU_DBAccess.getInstance;
            using (DbConnection cn = db.DBOpen())
            using (DbCommand cmd = cn.CreateCommand())
            {
                cmd.CommandText = CU_DBAccess.CreateInsertCmdtxt("T_LOG", new string[] { "DATUM", "TYP", "WINLOGIN", "MELDUNG", "INFO", "DETAIL" });
                db.CmdAddParameter(cmd, "DATUM", DbType.DateTime, CU_DBAccess.OleDbTime(jetzt));
                db.CmdAddParameter(cmd, "TYP", DbType.String, Stufe(typ));
                db.CmdAddParameter(cmd, "WINLOGIN", DbType.String, Environment.UserName);
                db.CmdAddParameter(cmd, "MELDUNG", DbType.String, meldung ?? string.Empty);
                db.CmdAddParameter(cmd, "INFO", DbType.String, info ?? string.Empty);
                db.CmdAddParameter(cmd, "DETAIL", DbType.String, detail ?? string.Empty);
                cmd.ExecuteNonQuery();
            }
        }

        private static string Stufe(U_LogType typ)
        {
            switch (typ)
            {
                case U_LogType.Debug: return "Debug";
                case U_LogType.Info: return "Info";
                case U_LogType.Warning: return "Warnung";
                case U_LogType.Error: return "Fehler";
                default: return "Absturz";
            }
        }
    }
}
