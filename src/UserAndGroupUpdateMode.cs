/*
 * Seven groups, 0 to 6, which C_User.UserAndGroupUpdate maps to Groupname strings.
 */
namespace TelraRa
{
    public enum UserAndGroupUpdateMode : int
    {
        G_WU_Verwaltung = 0,
        G_WU_Freigabe = 1,
        G_WU_Revision = 2,
        G_WU_Vermieter = 3,
        G_SK_Administration = 4,
        G_SK_Marktfolge = 5,
        G_SK_Revision = 6
    }
}
