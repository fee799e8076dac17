/*
 * Combinable flags with None = 0; U_GEPRUEFT is 2, U_GEBUCHT 4.
 */
using System;

namespace TelraRa
{
    [Flags]
    public enum Unterschriften
    {
        None = 0,
        U_ERSTELLT = 1,
        U_GEPRUEFT = 2,
        U_GEBUCHT = 4
    }
}
