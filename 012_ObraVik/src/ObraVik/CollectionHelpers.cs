using System;
using System.Collections.Generic;

namespace ObraVik
{
    public static class CollectionHelpers
    {
        /// <summary>A dictionary of the pairs the selector makes of the items (a later key replaces an earlier one); null for null items</summary>
        public static Dictionary<TKey, TValue> MakeDictionary<TItem, TKey, TValue>(IEnumerable<TItem> items, Func<TItem, KeyValuePair<TKey, TValue>> selector)
        {
            if (items == null)
                return null;
            var result = new Dictionary<TKey, TValue>();
            foreach (var item in items)
            {
                var pair = selector(item);
                result[pair.Key] = pair.Value;
            }
            return result;
        }

        /// <summary>The index of the first item that matches; -1 when none does or there are no items</summary>
        public static int IndexOf<T>(IEnumerable<T> items, Func<T, bool> predicate)
        {
            if (items == null)
                return -1;
            int index = 0;
            foreach (var item in items)
            {
                if (predicate(item))
                    return index;
                index++;
            }
            return -1;
        }
    }
}
