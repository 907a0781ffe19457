/*
 * Lazily splits a sequence into consecutive lists of at most maxItemsCount items, in source order,
 * so only the last list can be shorter; as an iterator, it checks its arguments only when
 * enumeration starts.
 */
using System.Collections.Generic;

namespace Obrotro.Networking.WebSocket.Rpc
{
    internal static class EnumerableSubsetExtension
    {
        public static IEnumerable<List<T>> SubsetsOf<T>(this IEnumerable<T> set, int maxItemsCount)
        {
            if (set == null)
                throw new System.ArgumentNullException(nameof(set));

            if (maxItemsCount <= 0)
                throw new System.ArgumentOutOfRangeException(nameof(maxItemsCount));

            using (var enumerator = set.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    var subset = new List<T>(maxItemsCount);
                    int addItems = maxItemsCount;
                    // The outer MoveNext has already moved to the first item. The decrement is
                    // tested before MoveNext, so a full chunk never consumes the next item. For
                    // example, 5 items with max 2 give [1,2], [3,4], [5].
                    do
                    {
                        subset.Add(enumerator.Current);
                    }
                    while (--addItems > 0 && enumerator.MoveNext());

                    yield return subset;
                }
            }
        }
    }
}
