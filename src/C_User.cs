/*
 * Builds SQL text that reads a user's group memberships or adds or removes one membership; neither
 * method runs its query. UserAndGroupUpdate turns a UserAndGroupUpdateMode into a Groupname and
 * resolves the group ID with a subquery on T_USERGROUP.
 */
namespace TelraRa
{
    public static class C_User
    {
        /// <summary>
        /// Returns one row per group the user belongs to. Both joins are inner, so a user with no
        /// T_USER2GROUP rows yields no rows at all. The spaces and line break inside the text are
        /// only padding.
        /// </summary>
        public static string UserAndGroupsInfo(long USER_ID)
        {
            return string.Format(
                "\r\n" +
                "                select " +
                "                    T_USER.USER_ID" +
                "                    ,WinLogin" +
                "                    ,T_USER.Nachname" +
                "                    ,T_USER.Vorname" +
                "                    ,Abteilung" +
                "                    ,T_USER.Aktiv as UserAktiv" +
                "                    ,T_USERGROUP.GROUP_ID" +
                "                    ,Bezeichnung" +
                "                    ,Kommentar" +
                "                    ,T_USERGROUP.Aktiv as GroupAktiv" +
                "                    ,T_USERGROUP.Groupname" +
                "                from T_USER" +
                "                    inner join T_USER2GROUP on T_USER.USER_ID = T_USER2GROUP.fk_USER_ID" +
                "                    inner join T_USERGROUP on T_USER2GROUP.fk_GROUP_ID = T_USERGROUP.GROUP_ID" +
                "                where T_USER.USER_ID = {0}" +
                "                order by WinLogin asc " +
                "            ",
                USER_ID.ToString());
        }

        public static string UserAndGroupUpdate(long USER_ID, UserAndGroupUpdateMode mode, bool add)
        {
            string group = "";
            // Each of the seven modes maps to one Groupname. Any other value leaves group empty,
            // and that empty name is what the subquery then compares against.
            switch (mode)
            {
                case UserAndGroupUpdateMode.G_WU_Verwaltung:
                    group = "WU-Verwaltung";
                    break;
                case UserAndGroupUpdateMode.G_WU_Freigabe:
                    group = "WU-Freigabe";
                    break;
                case UserAndGroupUpdateMode.G_WU_Revision:
                    group = "WU-Revision";
                    break;
                case UserAndGroupUpdateMode.G_WU_Vermieter:
                    group = "WU-Vermieter";
                    break;

                case UserAndGroupUpdateMode.G_SK_Administration:
                    group = "SK-Administration";
                    break;
                case UserAndGroupUpdateMode.G_SK_Marktfolge:
                    group = "SK-Marktfolge";
                    break;
                case UserAndGroupUpdateMode.G_SK_Revision:
                    group = "SK-Revision";
                    break;
            }
            string strSqlCommand;
            if (add)
            {
                // The insert names no columns, so its two values are matched to the table's
                // columns by position: the user ID first, then the group ID from the subquery.
                strSqlCommand = string.Format(
                    "\r\n" +
                    "                    insert into T_USER2GROUP values ({0}, (select GROUP_ID from T_USERGROUP where Groupname='{1}'))\r\n" +
                    "                    ",
                    USER_ID, group);
            }
            else
            {
                // Removes only this user's membership in the named group and leaves all other
                // memberships in place.
                strSqlCommand = string.Format(
                    "\r\n" +
                    "                    delete from T_USER2GROUP where fk_USER_ID={0} and fk_GROUP_ID=(select GROUP_ID from T_USERGROUP where Groupname='{1}')\r\n" +
                    "                    ",
                    USER_ID, group);
            }
            return strSqlCommand;
        }
    }
}
