/*
 * Flags P0001 to P0016 each take one bit, so any set of them fits in one int.
 */
using System;

namespace TelraRa
{
    [Flags]
    public enum Patches: int
    {
        P0001 = 1 << 0,     //   1
        P0002 = 1 << 1,     //   2
        P0003 = 1 << 2,     //   4
        P0004 = 1 << 3,     //   8
        P0005 = 1 << 4,     //  16
        P0006 = 1 << 5,     //  32
        P0007 = 1 << 6,     //  64
        P0008 = 1 << 7,     // 128
        P0009 = 1 << 8,     // 256
        P0010 = 1 << 9,     // 512
        P0011 = 1 << 10,    //1024
        P0012 = 1 << 11,    //2048
        P0013 = 1 << 12,    //4096
        P0014 = 1 << 13,    //8192
        P0015 = 1 << 14,    //0x4000
        P0016 = 1 << 15,    //0x8000

        /// <summary>
        /// P_Max ORs only P0001 through P0012, giving 4095, so P0013 to P0016 are not part of it.
        /// </summary>
        P_Max = P0012 | P0011 | P0010 | P0009 | P0008 | P0007 | P0006 | P0005 |
                P0004 | P0003 | P0002 | P0001
    }
}
