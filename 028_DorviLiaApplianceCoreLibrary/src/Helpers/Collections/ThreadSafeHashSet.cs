/*
 * Wraps a HashSet so that every read and write runs under one private lock, which makes each
 * single operation atomic with respect to the others. A sequence of calls, such as Contains
 * followed by Add, is not atomic as a whole. Elements are compared with the default equality
 * comparer for T.
 */
namespace DorviLia.Appliance.Core.Library.Helpers.Collections;

public class ThreadSafeHashSet<T>
{
    private object _lock = new object();
    private HashSet<T> _values = new HashSet<T>();
    
    public void Add(T value)
    {
        lock (_lock)
        {
            _values.Add(value);
        }
    }
    
    /// <summary>
    /// The input is enumerated while the lock is held, so a slow sequence holds up every other
    /// caller; elements already present change nothing.
    /// </summary>
    public void AddRange(IEnumerable<T> values)
    {
        lock (_lock)
        {
            _values.UnionWith(values);
        }
    }
    
    public bool Contains(T value)
    {
        lock (_lock)
        {
            return _values.Contains(value);
        }
    }
    
    public void Remove(T value)
    {
        lock (_lock)
        {
            _values.Remove(value);
        }
    }
    
    public void RemoveRange(IEnumerable<T> values)
    {
        lock (_lock)
        {
            _values.ExceptWith(values);
        }
    }
    
    public void Clear()
    {
        lock (_lock)
        {
            _values.Clear();
        }
    }
    
    /// <summary>
    /// Returns a copy taken under the lock, so later changes to the set do not affect it and it can
    /// be enumerated without holding the lock.
    /// </summary>
    public List<T> ToList()
    {
        lock (_lock)
        {
            return _values.ToList();
        }
    }
    
    public int Count
    {
        get
        {
            lock (_lock)
            {
                return _values.Count;
            }
        }
    }
}
