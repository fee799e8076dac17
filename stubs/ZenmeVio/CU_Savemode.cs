// A replacement of the maker's framework (ZenmeVio) written for this project: how a record or report file is saved.
using System;

namespace ZenmeVio
{
    /// <summary>
    /// Save modes as flags: New inserts, Modify updates, SM_Both does either. The other names are
    /// aliases the callers use for the same mode.
    /// </summary>
    [Flags]
    public enum CU_Savemode
    {
        New = 1,
        Add = New,
        Insert = New,
        INSERT = New,
        IU_INSERT = New,
        Save_anew = New,
        Modify = 2,
        UPDATE = Modify,
        SM_Update = Modify,
        SM_Both = New | Modify,
        SM_Export = 4,
        Export_EXP = SM_Export,
        CompleteFile = SM_Export,
        SM_Replace_class_Report = 8
    }
}
