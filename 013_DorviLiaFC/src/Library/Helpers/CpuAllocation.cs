/*
 * Record pairing a list of CPU ids with their matching cpuset string.
 */
namespace DorviLia.FC.Library.Helpers;

public record CpuAllocation(
    IReadOnlyList<int> CpuIds,
    string CpuSet);
