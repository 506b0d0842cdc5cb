namespace DorviLia.Core.Library;

public static class ListExtensions
{
    /// <summary>
    /// Add an item to list if the item isnt null
    /// </summary>
    public static void AddIfNotNull<T>(this List<T> list, T item)
    {
        if (item != null)
        {
            list.Add(item);
        }
    }
    
    /// <summary>
    ///     Add an item to a list if the item is not already there
    /// </summary>
    public static void AddIfNotContains<T>(this List<T> list, T item)
    {
        // Uses the type's default equality and a linear scan, so building n items this way costs
        // about n²/2 comparisons.
        if (!list.Contains(item))
        {
            list.Add(item);
        }
    }

    /// <summary>
    ///     <see cref="AddIfNotContains{T}"/>
    /// </summary>
    public static void AddIfNotContainsAndNotNull<T>(this List<T> list, T item)
    {
        // Null items are never added, even to a list that has no null in it yet.
        if (!list.Contains(item) && item != null)
        {
            list.Add(item);
        }
    }

    /// <summary>
    ///     Clears the list and adds rage to it
    /// </summary>
    public static void ClearAndAddRange<T>(this List<T> list, IEnumerable<T> collection)
    {
        // The list is cleared even when collection is null, leaving it empty.
        list.Clear();
        if (collection != null)
        {
            list.AddRange(collection);
        }
    }
}
