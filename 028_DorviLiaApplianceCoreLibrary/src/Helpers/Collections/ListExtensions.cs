using System.Collections;

namespace DorviLia.Appliance.Core.Library.Helpers.Collections;

public static class ListExtensions
{
    /// <summary>
    /// Replaces the first element equal to oldValue with a replacement element.
    /// If the element to replace is not in the list, the replacement will be added to the end of the list.
    /// </summary>
    /// <param name="list">The list of elements.</param>
    /// <param name="newValue">The element we want to replace with.</param>
    /// <param name="oldValue">The element to replace.</param>
    /// <typeparam name="T">The type of the element.</typeparam>
    public static void AddOrReplace<T>(this List<T> list, T oldValue, T newValue)
    {
        bool replaced = false;
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i]!.Equals(oldValue))
            {
                list[i] = newValue;
                replaced = true;
                break;
            }
        }
        // If it wasn't in the list, add it (upsert behavior)
        if (!replaced)
        {
            list.Add(newValue);
        }
    }
    
    /// <summary>
    /// Replaces the first element the comparer finds equal to newValue with newValue.
    /// If no such element is in the list, newValue will be added to the end of the list.
    /// </summary>
    /// <param name="list">The list of elements.</param>
    /// <param name="newValue">The element we want to replace with.</param>
    /// <param name="comparer">Decides which element is replaced.</param>
    /// <typeparam name="T">The type of the element.</typeparam>
    public static void AddOrReplace<T>(this List<T> list, T newValue, IEqualityComparer<T> comparer)
    {
        bool replaced = false;
 
        for (int i = 0; i < list.Count; i++)
        {
            if (comparer.Equals(list[i], newValue))
            {
                list[i] = newValue;
                replaced = true;
                break;
            }
        }
 
        // Upsert: add if not found
        if (!replaced)
        {
            list.Add(newValue);
        }
    }
    
    /// <summary>
    /// This is true if any element of list1 is also in list2, and false when either list is empty.
    /// The cost is list1.Count times list2.Count comparisons.
    /// </summary>
    public static bool ContainsAny<T>(this List<T> list1, List<T> list2)
    {
        return list1.Any(x => list2.Contains(x));
    }
}
