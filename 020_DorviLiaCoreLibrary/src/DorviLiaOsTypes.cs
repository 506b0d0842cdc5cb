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
    OS_X,
    LinuxCore,

    // Other names for the same systems: programs registered for Linux, Windows or OS_X run under
    // these too.
    Unknown = NOT_FOUND,
    OS_LINUX = Linux,
    Linux_Debian = Linux,
    SynergyLinux = Linux,
    LinuxDocker = Linux,
    Windows_Server_2022 = Windows,
    MacOSX = OS_X
}
