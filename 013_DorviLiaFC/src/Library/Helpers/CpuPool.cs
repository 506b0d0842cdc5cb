/*
 * Tracks which CPU ids are free in one or more pools and hands out a set of cores to each call,
 * with all state guarded by one lock. Pools come from constructor arguments, from the THREAD_POOL
 * variable (bracketed cpu lists), or by default from every CPU numbered 2 and up. TryGet takes the
 * single pool that fits most tightly, and if allowed falls back to splitting across two pools.
 * Release and TryParseCpuAllocationAndAdd find each CPU's owning pool through a map built once at
 * construction. Allocations carry a compact cpuset string such as "2-5,8".
 */
namespace DorviLia.FC.Library.Helpers;

using DorviLia.Core.Library;

public class CpuPool
{
    private readonly List<ThreadPoolState> _pools;
    /// <summary>
    /// Built from the initial free sets, so every configured CPU maps to exactly one pool.
    /// </summary>
    private readonly Dictionary<int, ThreadPoolState> _cpuToPool;
    private readonly int _cpuCoresPerCall;
    private readonly int _extraCoresPerDual;
    private readonly bool _allowCallsBetweenPools;
    private readonly object _lock = new();

    /// <summary>
    /// Free is sorted, so Take always hands out the lowest ids first. TotalCores counts distinct
    /// ids, so duplicates in the input collapse.
    /// </summary>
    private class ThreadPoolState
    {
        public ThreadPoolState(IEnumerable<int> cpuIds)
        {
            Free = new SortedSet<int>(cpuIds);
            TotalCores = Free.Count;

            if (TotalCores == 0)
                throw new ArgumentException("CPU pool is empty.");
        }

        public SortedSet<int> Free { get; }
        public int TotalCores { get; }
    }

    public CpuPool()
    {
        var totalCpuCount = Environment.ProcessorCount;
        _cpuCoresPerCall = EnvironmentVariable.GetInt("CPU_CORE_PER_CALL");
        _extraCoresPerDual = EnvironmentVariable.GetInt("CPU_CORE_EXTRA_PER_CALL_PRESENTATION");
        _allowCallsBetweenPools = EnvironmentVariable.GetBool("ALLOW_CALLS_BETWEEN_POOLS", false);
        _pools = BuildPools(totalCpuCount);
        _cpuToPool = CreateCpuToPoolMap(_pools);
    }

    /// <summary>
    /// Wraps the ids as one pool with cross-pool calls disabled.
    /// </summary>
    public CpuPool(IEnumerable<int> cpuIds, int cpuCores, int dualCores) : this([cpuIds], cpuCores, dualCores, false)
    {
    }

    public CpuPool(IEnumerable<IEnumerable<int>> threadPools, int cpuCores, int dualCores, bool allowCallsBetweenPools = false)
    {
        // An empty inner sequence throws inside ThreadPoolState. A CPU listed in two pools throws
        // in CreateCpuToPoolMap.
        _pools = [.. threadPools.Select(cpuPool => new ThreadPoolState(cpuPool))];

        if (_pools.Count == 0)
            throw new ArgumentException("CPU pool is empty.");

        _cpuToPool = CreateCpuToPoolMap(_pools);
        _cpuCoresPerCall = cpuCores;
        _extraCoresPerDual = dualCores;
        _allowCallsBetweenPools = allowCallsBetweenPools;
    }

    public int FreeCount
    {
        get
        {
            lock (_lock)
                return _pools.Sum(pool => pool.Free.Count);
        }
    }

    public CpuPoolLoad GetCurrentLoad()
    {
        lock (_lock)
        {
            var total = _pools.Sum(pool => pool.TotalCores);
            var free = _pools.Sum(pool => pool.Free.Count);
            var used = total - free;

            return new CpuPoolLoad(total, free, used);
        }
    }

    /// <summary>
    /// Runs the same tests as TryGet without allocating anything. The answer can be stale once the
    /// lock is released.
    /// </summary>
    public bool hasCapacityForCall(bool isDual)
    {
        int count = GetCoreCountForCall(isDual);
        lock (_lock)
        {
            if (_pools.Any(pool => pool.Free.Count >= count))
                return true;
            if (_allowCallsBetweenPools && TryGetBestPoolPair(count, out _))
                return true;
        }

        return false;
    }

    /// <summary>
    /// The single-pool search always runs first, so a call spans two pools only when no single pool
    /// fits.
    /// </summary>
    public bool TryGet(bool isDual, out CpuAllocation allocation)
    {
        var count = GetCoreCountForCall(isDual);

        if (count <= 0)
            throw new ArgumentException("Count needs to be > 0");

        lock (_lock)
        {
            var selectedPool = TryGetBestSinglePool(count);
            if (selectedPool != null)
            {
                allocation = AllocateFromSinglePool(selectedPool, count);
                return true;
            }

            if (_allowCallsBetweenPools && TryGetBestPoolPair(count, out var selectedPair))
            {
                allocation = AllocateFromPoolPair(selectedPair, count);
                return true;
            }

            allocation = null!;
            return false;
        }
    }

    /// <summary>
    /// Example: with 4 cores per call and 2 extra, a dual call needs 6 cores and a normal call
    /// needs 4.
    /// </summary>
    private int GetCoreCountForCall(bool isDual)
    {
        if (!isDual)
            return _cpuCoresPerCall;
        return _cpuCoresPerCall + _extraCoresPerDual;
    }

    private static List<ThreadPoolState> BuildPools(int totalCpuCount)
    {
        var configuredThreadPool = Environment.GetEnvironmentVariable("THREAD_POOL");
        var definitions = string.IsNullOrWhiteSpace(configuredThreadPool)
            ? BuildDefaultPoolDefinition(totalCpuCount)
            : ParseThreadPoolConfiguration(configuredThreadPool, totalCpuCount);

        return [.. definitions.Select(pool => new ThreadPoolState(pool))];
    }

    /// <summary>
    /// CPUs 0 and 1 are left out. With 8 CPUs the pool is 2..7 (6 cores). With 2 or fewer CPUs the
    /// range is empty and ThreadPoolState throws.
    /// </summary>
    private static List<List<int>> BuildDefaultPoolDefinition(int totalCpuCount)
    {
        return [
            [.. Enumerable.Range(2, Math.Max(0, totalCpuCount - 2))]
        ];
    }

    /// <summary>
    /// Example: "[2-5] [6,7]" gives pools {2,3,4,5} and {6,7}. Whitespace between brackets is
    /// skipped, and any other character outside brackets throws. Ids must lie in 0..totalCpuCount-1
    /// and appear only once across all pools.
    /// </summary>
    private static List<List<int>> ParseThreadPoolConfiguration(string configuredThreadPool, int totalCpuCount)
    {
        var allocatedCpuIds = new HashSet<int>();
        var pools = new List<List<int>>();
        var index = 0;

        while (index < configuredThreadPool.Length)
        {
            if (char.IsWhiteSpace(configuredThreadPool[index]))
            {
                index++;
                continue;
            }

            if (configuredThreadPool[index] != '[')
                throw new ArgumentException($"Invalid thread pool configuration '{configuredThreadPool}'. Expected '[' at position {index}.");

            var closingBracketIndex = configuredThreadPool.IndexOf(']', index + 1);
            if (closingBracketIndex < 0)
                throw new ArgumentException($"Invalid thread pool configuration '{configuredThreadPool}'. Missing closing ']'.");

            var pool = ParseCpuSetStatic(configuredThreadPool[(index + 1)..closingBracketIndex].Trim());
            foreach (var cpuId in pool)
            {
                if (cpuId < 0 || cpuId >= totalCpuCount)
                    throw new ArgumentException($"Invalid thread pool configuration '{configuredThreadPool}'. Cpu id {cpuId} does not exist on this machine.");
                if (!allocatedCpuIds.Add(cpuId))
                    throw new ArgumentException($"Invalid thread pool configuration '{configuredThreadPool}'. Cpu id {cpuId} is configured in more than one pool.");
            }

            pools.Add(pool);
            index = closingBracketIndex + 1;
        }

        if (pools.Count == 0)
            throw new ArgumentException($"Invalid thread pool configuration '{configuredThreadPool}'.");

        return pools;
    }

    private static Dictionary<int, ThreadPoolState> CreateCpuToPoolMap(IEnumerable<ThreadPoolState> pools)
    {
        var dict = new Dictionary<int, ThreadPoolState>();

        foreach (var pool in pools)
        {
            foreach (var cpu in pool.Free)
            {
                if (!dict.TryAdd(cpu, pool))
                    throw new ArgumentException($"CPU {cpu} is configured in more than one pool.");
            }
        }

        return dict;
    }

    /// <summary>
    /// Chooses the pool with the least leftover. With free counts 8 and 5 and a need of 4, the pool
    /// with 5 wins (leftover 1). Because OrderBy is stable, ties go to the earlier pool.
    /// </summary>
    private ThreadPoolState? TryGetBestSinglePool(int count)
    {
        return _pools
            .Where(pool => pool.Free.Count >= count)
            .OrderBy(pool => pool.Free.Count - count)
            .FirstOrDefault();
    }

    /// <summary>
    /// Checks every unordered pair of pools and keeps the one with the smallest combined leftover.
    /// The strict &lt; keeps the first pair found when leftovers tie.
    /// </summary>
    private bool TryGetBestPoolPair(int count, out (ThreadPoolState First, ThreadPoolState Second) selectedPair)
    {
        (ThreadPoolState First, ThreadPoolState Second)? bestPair = null;
        var bestRemaining = int.MaxValue;

        for (int firstIndex = 0; firstIndex < _pools.Count; firstIndex++)
        {
            for (int secondIndex = firstIndex + 1; secondIndex < _pools.Count; secondIndex++)
            {
                var combinedFreeCount = _pools[firstIndex].Free.Count + _pools[secondIndex].Free.Count;
                if (combinedFreeCount < count)
                    continue;

                var remaining = combinedFreeCount - count;
                if (remaining < bestRemaining)
                {
                    bestRemaining = remaining;
                    bestPair = (_pools[firstIndex], _pools[secondIndex]);
                }
            }
        }

        if (bestPair == null)
        {
            selectedPair = default;
            return false;
        }

        selectedPair = bestPair.Value;
        return true;
    }

    private static CpuAllocation AllocateFromSinglePool(ThreadPoolState pool, int count)
    {
        // ToList copies the ids before the set is modified, since removing items while enumerating
        // the SortedSet would throw.
        var taken = pool.Free.Take(count).ToList();

        foreach (var cpu in taken)
            pool.Free.Remove(cpu);

        return new CpuAllocation(taken, ToCpuSetString(taken));
    }

    private static CpuAllocation AllocateFromPoolPair((ThreadPoolState First, ThreadPoolState Second) selectedPair, int count)
    {
        // The pool with fewer free cores is drained first. With free counts 2 and 5 and a need of
        // 6, it takes 2 from the first and 4 from the second, leaving 1.
        var orderedPools = new List<ThreadPoolState> { selectedPair.First, selectedPair.Second }
            .OrderBy(pool => pool.Free.Count)
            .ToList();
        var taken = new List<int>(count);
        var remaining = count;

        foreach (var pool in orderedPools)
        {
            var takeCount = Math.Min(pool.Free.Count, remaining);
            var pooledTaken = pool.Free.Take(takeCount).ToList();

            foreach (var cpu in pooledTaken)
                pool.Free.Remove(cpu);

            taken.AddRange(pooledTaken);
            remaining -= pooledTaken.Count;

            if (remaining == 0)
                break;
        }

        // Sorted so that CpuIds come out ascending, whichever pool supplied them.
        taken = [.. taken.OrderBy(cpu => cpu)];
        return new CpuAllocation(taken, ToCpuSetString(taken));
    }

    /// <summary>
    /// "2-4,7" gives [2,3,4,7]. A reversed range such as "5-3" adds nothing, and duplicates are
    /// kept.
    /// </summary>
    private static List<int> ParseCpuSetStatic(string cpuSet)
    {
        var result = new List<int>();
        var parts = cpuSet.Split(',');

        foreach (var part in parts)
        {
            if (part.Contains('-'))
            {
                var range = part.Split('-');
                var start = int.Parse(range[0]);
                var end = int.Parse(range[1]);

                for (var i = start; i <= end; i++)
                    result.Add(i);
            }
            else
            {
                result.Add(int.Parse(part));
            }
        }

        return result;
    }

    private List<int> ParseCpuSet(string cpuSet)
    {
        return ParseCpuSetStatic(cpuSet);
    }

    /// <summary>
    /// Example: "img-cpu2-4_7" splits at the last "-cpu" into "2-4_7", which becomes "2-4,7" and
    /// then [2,3,4,7]. A non-numeric suffix makes int.Parse throw.
    /// </summary>
    public bool TryParseCpuAllocationAndAdd(string instanceId, out CpuAllocation alloc)
    {
        // instanceId = {imagename}-cpu{cpuset}
        alloc = null;

        int idx = instanceId.LastIndexOf("-cpu", StringComparison.Ordinal);
        if (idx < 0)
            return false;

        var cpusetPart = instanceId[(idx + 4)..].Replace("_", ",");    // map "xxx_yyy" → "xxx,yyy"

        List<int> cpuIds = ParseCpuSet(cpusetPart);

        lock (_lock)
        {
            // Check the requested cpus are free
            foreach (var cpu in cpuIds)
            {
                // All requested CPUs are checked before any is removed, so a partial conflict
                // leaves the pool untouched.
                if (!_cpuToPool.TryGetValue(cpu, out var pool) || !pool.Free.Contains(cpu))
                    return false;
            }

            // Mark them as taken
            foreach (var cpu in cpuIds)
                _cpuToPool[cpu].Free.Remove(cpu);
        }

        // The cpuset string is the parsed text as given, not rebuilt by ToCpuSetString.
        alloc = new CpuAllocation(cpuIds, cpusetPart);
        return true;
    }

    /// <summary>
    /// A null allocation is ignored. Ids that belong to no pool are skipped, and releasing an
    /// already-free id has no effect because SortedSet.Add ignores duplicates.
    /// </summary>
    public void Release(CpuAllocation allocation)
    {
        if (allocation == null)
            return;

        lock (_lock)
        {
            foreach (var cpu in allocation.CpuIds)
            {
                if (_cpuToPool.TryGetValue(cpu, out var pool))
                    pool.Free.Add(cpu);
            }
        }
    }

    /// <summary>
    /// Collapses consecutive runs into ranges. For example, [7,2,3,4,3] becomes [2,3,4,7] after
    /// Distinct and sorting, which gives "2-4,7". An empty input returns "".
    /// </summary>
    public static string ToCpuSetString(IEnumerable<int> cpuIds)
    {
        var ids = cpuIds.Distinct().OrderBy(x => x).ToArray();

        if (ids.Length == 0)
            return "";

        var parts = new List<string>();

        int start = ids[0];
        int prev = ids[0];

        for (int i = 1; i < ids.Length; i++)
        {
            var cur = ids[i];

            if (cur == prev + 1)
            {
                prev = cur;
            }
            else
            {
                parts.Add(start == prev ? $"{start}" : $"{start}-{prev}");
                start = prev = cur;
            }
        }

        parts.Add(start == prev ? $"{start}" : $"{start}-{prev}");

        return string.Join(",", parts);
    }
}
