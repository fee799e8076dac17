/*
 * Combinable flags; Gebucht is 2 and Geprueft 4, the reverse of Unterschriften.
 */
using System;

namespace TelraRa
{
    [Flags]
    public enum UZeile
    {
        Erstellt = 1,
        Gebucht = 2,
        Geprueft = 4
    }
}
