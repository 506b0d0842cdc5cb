namespace DorviLia.Core.Library;

public enum DorviLiaOsTypes
{
    /// <summary>
    /// Zero, and so the default value. CustomAwk registers no program for it.
    /// </summary>
    NOT_FOUND,
    Linux,
    FreeBSD,
    Windows,
    OS_X
}
