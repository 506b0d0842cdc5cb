/*
 * Platform codes that GetCurrentMachineIdGenerator uses to pick a machine ID reader.
 */
namespace DorviLia.DalroTra.Client.Enums
{
    public enum Platforms
    {
        LINUX = 5,
        FREEBSD = 10,
        WINDOWS = 15,
        Server = 20,
        SynergySMS = 25,
    }
}
