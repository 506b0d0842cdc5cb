/*
 * Record holding the total, available and used core counts of a CPU pool.
 */
namespace DorviLia.FC.Library.Helpers;

public record CpuPoolLoad(
    int TotalCores,
    int AvailableCores,
    int UsedCores);
