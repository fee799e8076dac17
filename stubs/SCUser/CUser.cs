// Stand-in for the front end's sign-in component (SCUser), written for this project: the signed-in user is the OS login, looked up in T_USER.
using System;
using System.Data;
using System.Data.Common;
using ZenmeVio;

namespace SCUser
{
    /// <summary>
    /// The signed-in user: the OS login (Environment.UserName) looked up by WinLogin in T_USER.
    /// The row is read on each access, so a user entered after start is seen at once.
    /// </summary>
    public class CUser
    {
        private static readonly CUser m_Instance = new CUser();

        public static CUser getInstance { get { return m_Instance; } }

        /// <summary>The user control (sign-in with rights) is switched on.</summary>
        public static bool UsrCtrlActivated { get { return true; } }

        public string WinLogin { get { return Environment.UserName; } }

        public long USER_ID
        {
            get
            {
                DataRow dr = Row();
                return dr != null && dr["USER_ID"] != DBNull.Value ? Convert.ToInt64(dr["USER_ID"]) : 0;
            }
        }

        /// <summary>Surname (T_USER.Nachname), "" when the user is not entered.</summary>
        public string Name { get { return Text("Nachname"); } }

        public string Vorname { get { return Text("Vorname"); } }

        /// <summary>The user is entered in T_USER and active.</summary>
        public bool Aktive
        {
            get
            {
                DataRow dr = Row();
                return dr != null && dr["Aktiv"] != DBNull.Value && Convert.ToBoolean(dr["Aktiv"]);
            }
        }

        /// <summary>May the user run the function appopt? The stand-in keeps no rights per function: yes for an active user entered in T_USER, otherwise no.</summary>
        public bool Allowed(long appopt)
        {
            return Aktive;
        }

        private string Text(string spalte)
        {
            DataRow dr = Row();
            return dr != null && dr[spalte] != DBNull.Value ? dr[spalte].ToString() : string.Empty;
        }

        /// <summary>The T_USER row of the OS login, or null.</summary>
        private DataRow Row()
        {
            CU_DBAccess db = CU_DBAccess.getInstance;
            using (DbCommand cmd = db.Provider.CreateCommand())
            {
                cmd.CommandText = "SELECT * FROM T_USER WHERE WinLogin=@WinLogin";
                db.CmdAddParameter(cmd, "WinLogin", DbType.String, Environment.UserName);
                return db.DBLookUp(cmd);
            }
        }
    }
}
