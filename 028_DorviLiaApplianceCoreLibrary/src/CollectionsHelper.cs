using System;
using System.Collections.Generic;
using System.Linq;

namespace DorviLia.Appliance.Core.Library
{
    public static class CollectionsHelper
    {
        /// <summary>
        /// Performs a Fisher-Yates shuffle on a list and returns a new list containing the shuffled elements.
        /// </summary>
        public static List<T> ShuffleNew<T>(this IList<T> list)
        {
            List<T> returnList = new List<T>();

            if (list != null && list.Count > 0)
            {
                Random rng = new Random(Guid.NewGuid().GetHashCode());
                while (list.Count > 0)
                {
                    int k = rng.Next(0, list.Count);
                    returnList.Add(list[k]);
                    list.RemoveAt(k);
                }
            }

            return returnList;
        }

    }
}
