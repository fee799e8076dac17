/*
 * Numbers four sections 0 to 3, with Max following at 4.
 */
namespace TelraRa
{
    public enum MESection : int
    {
        BV = 0,
        Aktion = 1,
        S2008 = 2,
        Konto = 3,
        Max = 4
    }
}
