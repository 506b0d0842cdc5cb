/*
 * Log severity flags; FAT is zero and DEBUG aliases DBG.
 */
using System;

namespace DorviLia.Core.Library.Log
{
    [Flags]
    public enum Severity
    {
        FAT = 0,
        ERR = 1,
        WAR = 2,
        NFO = 4,
        DBG = 8,
        TRC = 16,
        DEBUG = DBG
    }
}
